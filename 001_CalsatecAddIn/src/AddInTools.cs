/*
 * Finds add-in classes in a folder of assemblies and describes them as AddInMetadata. FindAddIns
 * creates a temporary AppDomain with a GUID name, creates a second AddInScout inside it through a
 * proxy, copies the extension over, runs InternalSearch there and unloads the domain, so the
 * scanned assemblies are loaded only into that domain. InternalSearch accepts a class only when
 * its assembly names it through AddInAssemblyAttribute, it is visible, carries AddInAttribute,
 * implements ICalsatecAddIn and, if asked, matches a name. InternalHelper supplies the domain name
 * and resolves assembly requests against already loaded assemblies, and AddInStore holds metadata
 * for XML serialization.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;

using System.IO;

namespace Calsatec.AddIn
{
    #region AddInScout class
    /// <summary>
    /// This class is roughly derived from the SharpDevelop add-in reference implementation. It provides a consisten way to look for add-ins.
    /// </summary>
    [Serializable()]
    sealed class AddInScout : MarshalByRefObject
    {
        /// <summary>
        /// Used when no extension, or an empty one, is given, so the file pattern becomes "*.dll".
        /// </summary>
        const string defaultAddInExtension = ".dll";
        
        /// <summary>
        /// Suffix used both in the Directory.GetFiles pattern and in the EndsWith filter of
        /// InternalSearch; both constructors set it to a non-empty value.
        /// </summary>
        string addInExtension;
        
        #region Constructors
        public AddInScout()
        {
            AddInExtension = defaultAddInExtension;
        }

        public AddInScout(string addInExtension)
        {
            // The setter ignores null or empty values, so this branch writes the default straight
            // into the field; through the setter the field would stay null.
            if (string.IsNullOrEmpty(addInExtension))
            {
                this.addInExtension = defaultAddInExtension;
            }
            else {
                AddInExtension = addInExtension;
            }
        }
        #endregion
        
        #region AddInExtension property
        public string AddInExtension
        {
            get { return addInExtension;}
            set {
                // Null or empty values are ignored and the previous extension is kept.
                if (!string.IsNullOrEmpty(value))
                {
                    addInExtension = value;
                }
            }
        }
        #endregion
        
        /// <summary>
        /// GetFullPath take into account security for I/O operations
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        [SecurityTreatAsSafe]
        [SecurityCritical]
        static string GetFullPath(string path) 
        {
            // Asserts path discovery on all files so Path.GetFullPath succeeds even when callers
            // higher on the stack lack that permission; the assertion ends when this method
            // returns.
            FileIOPermission fp = new FileIOPermission(PermissionState.None); 
            fp.AllFiles = FileIOPermissionAccess.PathDiscovery;
            fp.Assert();
            
            return Path.GetFullPath(path);
        }

        ///<summary>
        /// Checks if this add-in path is correct
        ///</summary>
        ///<param name="searchPath">searchpath folder</param>
        [SecurityCritical]
        [SecurityTreatAsSafe]
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        internal static bool ValidateSearchPath(string searchPath)
        {
            // Null or empty paths are rejected before any permission is built or the disk is
            // checked.
            if (string.IsNullOrEmpty(searchPath))
            {
                return false;
            }
            
            FileIOPermission fp = new FileIOPermission(FileIOPermissionAccess.Read, searchPath);
            fp.Assert();
            
            if (!Directory.Exists(searchPath))
            {
                return false;
            }
            else {
                return true;
            }            
        }
        
        #region GetAssemblyAttribute
        internal static AddInAssemblyAttribute GetAssemblyAttribute(Assembly assembly)
        {
            try 
            {
                // Only attributes declared on the assembly itself are read; any exception while
                // reading them gives null, so such an assembly is skipped like one without the
                // attribute.
                object[] attrib = assembly.GetCustomAttributes(typeof(AddInAssemblyAttribute), false);
                if (attrib != null && attrib.Length > 0)
                {
                    return (AddInAssemblyAttribute) attrib[0];
                }
                else {
                    return null;
                }
            }
            catch 
            {
                return null;
            }
        }
        #endregion
 
        internal static Type LoadTypeFromAssembly(string typeName, Assembly assembly)
        {
            if (assembly == null) return null;
            // throwOnError false and ignoreCase true: a missing type yields null rather than an
            // exception, and "calsatec.charts.addin" finds a class declared as
            // "Calsatec.Charts.AddIn".
            return assembly.GetType(typeName, false, true);
        }
        
        #region GetTypeAttributes
        internal static T TypeAttribute<T>(Type t)
        {
            // Takes the first T declared on t itself, not inherited; when none exists the result
            // is default(T), which is null for these attribute classes.
            object[] attribs = t.GetCustomAttributes(typeof(T), false);
            
            if (attribs != null  && attribs.Length > 0)
            {
                return (T) attribs[0];
            }
            else {
                return default(T);
            }
        }
        
        internal static AddInAttribute GetAddInAttribute(Type t)
        {
            return TypeAttribute<AddInAttribute>(t);
        }

        internal static AddInLogoAttribute GetLogoAttribute(Type t)
        {
            return TypeAttribute<AddInLogoAttribute>(t);
        }
        #endregion
        
        internal static bool IsTypeVisible(Type t)
        {
            if (t == null)
            {
                return false;
            }
            
            // A class without AddInVisibilityAttribute counts as visible; only an explicit false
            // hides it from the search.
            object[] attrib = t.GetCustomAttributes(typeof(AddInVisibilityAttribute), false);
            
            if (attrib != null && attrib.Length > 0)
            {
                AddInVisibilityAttribute addInVisible = (AddInVisibilityAttribute)attrib[0];
                return addInVisible.Visible;
            }
            else {
                // Default visibility is true
                return true;
            }
        }
        
        /// <summary>
        /// Runs inside the temporary domain created by FindAddIns, so every file it loads with
        /// Assembly.LoadFile lands in that domain; returns an empty list when the path is not an
        /// existing folder or nothing qualifies.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        [SecurityCritical()]
        internal List<AddInMetadata> InternalSearch(string searchPath, string addInName)
        {
            bool ok;
            Assembly testAssembly;
            List<AddInMetadata> addInMeta = new List<AddInMetadata>();
            
            // The path is made absolute first, so a relative search path is resolved against the
            // current directory.
            string path = GetFullPath(searchPath);
            
            if (ValidateSearchPath(path))
            {
                FileIOPermission fp = new FileIOPermission(FileIOPermissionAccess.PathDiscovery, path);
                fp.Assert();

                // A three-letter extension pattern such as "*.dll" also matches longer extensions
                // like ".dllx", which is why each name is checked again with EndsWith below.
                string[] files = Directory.GetFiles(path, "*" + addInExtension);               
            
                // Find for any assembly containing add-ins into the current location
                for(int i = 0, max = files.Length; i < max; i++)
                {
                    string file = files[i];
                    
                    if (file.EndsWith(addInExtension)) 
                    {
                        try {
                            // Files that are not managed assemblies throw BadImageFormatException
                            // and are skipped; any other load error leaves this method and makes
                            // FindAddIns return null.
                            testAssembly = Assembly.LoadFile(file);
                        }
                        catch(BadImageFormatException) 
                        {
                        	continue;
                        }
                        
                        AddInAssemblyAttribute assemblyAttribute = GetAssemblyAttribute(testAssembly);
                        if (assemblyAttribute != null) 
                        {
                            string typeName = assemblyAttribute.Name;
                            if (!string.IsNullOrEmpty(typeName)) 
                            {
                                Type t = LoadTypeFromAssembly(typeName, testAssembly);
                                // Each check below drops the candidate silently: type not found,
                                // hidden, no AddInAttribute, or no ICalsatecAddIn interface.
                                if (t != null && IsTypeVisible(t))
                                {
                                    AddInAttribute addInAttribute = GetAddInAttribute(t);
                                    if (addInAttribute != null) 
                                    {
                                        // Ok, we have got a valid candidate addin. Does it implements the needed interface?
                                        if (t.GetInterface(typeof(ICalsatecAddIn).FullName) != null)
                                        {
                                            // Is requested, a specific add-in?
                                            if (!string.IsNullOrEmpty(addInName))
                                            {
                                                // With addInName "charts" and an AddInAttribute name
                                                // of "Charts", the names compare equal and the
                                                // add-in is kept.
                                                ok = string.Equals(addInName, addInAttribute.Name, StringComparison.OrdinalIgnoreCase);
                                            }
                                            else {
                                                ok = true;
                                            }
                                            
                                            if (ok) {
                                                AddInMetadata addMeta= new AddInMetadata(addInAttribute.Name);
                                                addMeta.Description = addInAttribute.Description;
                                                addMeta.Publisher = addInAttribute.Publisher;
                                                addMeta.Version = addInAttribute.Version;
												addMeta.AssemblyName = Path.GetFileName(file);
                                                addMeta.ClassName = typeName;
                                                
                                                AddInLogoAttribute logo = GetLogoAttribute(t);
                                                if (logo != null)
                                                {
                                                    // The image is built during the search, so a missing
                                                    // file or resource throws here and ends the whole
                                                    // search with null from FindAddIns.
                                                    addMeta.Logo = logo.Logo();
                                                }
                                        
                                                addInMeta.Add(addMeta);
                                            }
                                        }
                                    }                            
                                }
                            }
                        }
                    }
                }
            }
            
            return addInMeta;
        }
        
        /// <summary>
        /// Returns null when searchPath is empty or the search fails, and an empty list when the
        /// search ran but found nothing.
        /// </summary>
        [SecurityCritical()]
        public List<AddInMetadata> FindAddIns(string searchPath)
        {
            // A null name returns every add-in.
            return FindAddIns(searchPath, null);
        }
        
        /// <summary>
        /// Returns the match only when exactly one add-in has that name, ignoring case; no match,
        /// two matches or a failed search all give null.
        /// </summary>
        public AddInMetadata FindAddIn(string searchPath, string addInName)
        {
            List<AddInMetadata> ok = FindAddIns(searchPath, addInName);
            if (ok != null && ok.Count == 1)
            {
                return ok[0];
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Hooked to the new domain's AssemblyResolve event in FindAddIns; returning null lets the
        /// load fail as usual.
        /// </summary>
        [SecurityTreatAsSafe]
        [SecurityCritical()]
        internal Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Answers resolve requests only with assemblies already loaded in the domain that runs
            // the handler, which is the caller's, where the scout that FindAddIns hooks up lives.
            return InternalHelper.FindLoadedAssembly(args.Name);
        }
        
        /// <summary>
        /// Runs the search in a fresh AppDomain so the loaded add-in assemblies go away with
        /// AppDomain.Unload; a null or empty addInName returns every add-in found.
        /// </summary>
        [SecurityCritical()]
        internal List<AddInMetadata>  FindAddIns(string searchPath, string addInName)
        {
            List<AddInMetadata> addInMeta = null;
            
            // Null here means no search was made, unlike the empty list a search with no results
            // returns.
            if (string.IsNullOrEmpty(searchPath))
            {
                // No search is done!!!
                return null;
            }
            
            try
            {
				// A new GUID per call gives every temporary domain its own name.
				AppDomain domain = AppDomain.CreateDomain(InternalHelper.NewGuid().ToString());

                try
                {
                    domain.AssemblyResolve += ResolveAssembly;

                    // The assembly that contains AddInScout is loaded into the new domain so the
                    // scout type can be created there.
                    string exeLocation = Assembly.GetExecutingAssembly().Location;

                    // AddInScout instances is added to the remote domain
                    AddInScout scout = (AddInScout) domain.CreateInstanceFromAndUnwrap(exeLocation, typeof(AddInScout).FullName);
                    // The remote scout was built with the parameterless constructor and holds the
                    // default extension, so this one's extension is copied across the proxy before
                    // searching.
                    scout.AddInExtension = this.AddInExtension;

                    // After the AddInScout instance is within the remote domain, the code is executed
                    addInMeta = scout.InternalSearch(searchPath, addInName);
                }
                finally 
                {
                    // Once you are done, you can unload the domain
                    AppDomain.Unload(domain);
                }
            }
            catch
            {
                // Any exception, from creating the domain, searching or unloading, becomes null,
                // the same result as an empty searchPath.
                return null;
            }
            
            return addInMeta;
        }
    }
    #endregion
    
    #region InternalHelper
    /// <summary>
    /// Provides internal help functions for add-in library. This code is roughly taken from 'Autorun.cs'.
    /// </summary>
    [Serializable()]
    static class InternalHelper
    {
        /// <summary>
        /// Ordinal, case-insensitive comparison; two nulls compare equal.
        /// </summary>
        internal static bool SameText(string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Looks through the assemblies loaded in the domain that runs this code; it first tries an
        /// exact full-name match, ignoring case, then a looser match on simple name and version.
        /// </summary>
        internal static Assembly FindLoadedAssembly(string assemblyRef)
        {
            if (string.IsNullOrEmpty(assemblyRef))
            {
                return null;
            }
            
            foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (SameText(assemblyRef, assembly.FullName))
                {
                    return assembly;
                }
                
                // The reference string is parsed again on every pass through the loop; a malformed
                // name makes this constructor throw.
                AssemblyName referenceName = new AssemblyName(assemblyRef);
                AssemblyName assemblyName = assembly.GetName();
                
                if ( (referenceName.Name == assemblyName.Name) && (referenceName.Version == null || (referenceName.Version.Major == assemblyName.Version.Major) && (referenceName.Version.MajorRevision == assemblyName.Version.MajorRevision)))
                {
                    return assembly;
                }
            }
            
            // No assemblies loaded... returning null
            return null;
        }
        
        public static System.Guid NewGuid()
        {
            Guid gid = Guid.Empty;

            // A non-zero result from CoCreateGuid counts as failure and becomes a Win32Exception
            // with the last Win32 error code.
            int error = NativeMethods.CoCreateGuid(ref gid);
            if (error != 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), Properties.Resources.NewGUIDError);
            }
            return gid;
        }
        
    }
    #endregion

    /// <summary>
    /// This class is made to be serializable to be later loaded with a XmlSerializer method.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("AddInStore", IsNullable=false)]
    public class AddInStore
    {
        /// <summary>
        /// Created by both constructors and never replaced, so Installed is never null.
        /// </summary>
        Collection<AddInMetadata> installed;
        
        public AddInStore()
        {
            installed = new Collection<AddInMetadata>();
        }
        
        public AddInStore(AddInMetadata[] meta)
        {
            installed = new Collection<AddInMetadata>();
            
            // A null array gives an empty store; entries are added in array order, and duplicates
            // are kept.
            if (meta != null)
            {
                for (int i = 0; i < meta.Length; i++)
                {
                    installed.Add(meta[i]);
                }
            }
        }
        
        public Collection<AddInMetadata> Installed
        {
            // The same collection instance is returned each time, so callers and XmlSerializer add
            // entries to it directly rather than assigning a new collection.
            get { return installed;}
        }
    }

}
