using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Policy;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Drawing;
using System.ComponentModel;
using System.Threading;

namespace Calsatec.AddIn
{
    /// <summary>
    /// The central object of addins and hostengines
    /// </summary>
    public sealed class AddInController
    {
        private Image defaultLogo;
        private string addInRootFolder;
        private string addInExtension;
        private List<AddInHostEngine> running;
        private List<AddInMetadata> installed;
        private String configurationFileName;
        private String storeFileName;
        bool useDefaultConfigurationFile;
        bool useDefaultStoreFile;
        bool useShadowCopy;

        /// <summary>
        /// initializes a new instance of the AddInController
        /// </summary>
        public AddInController()
        {
            installed = new List<AddInMetadata>();
            running = new List<AddInHostEngine>();
        }

        /// <summary>
        /// gets or sets the flag defining whether to use the default configuration file or not
        /// </summary>
        [DefaultValue(false)]
        public bool UseDefaultConfigurationFile
        {
            get { return this.useDefaultConfigurationFile; }
            set { this.useDefaultConfigurationFile = value; }
        }

        /// <summary>
        /// gets or sets the flag defining whether to use the default store file or not
        /// </summary>
        [DefaultValue(false)]
        public bool UseDefaultStoreFile
        {
            get { return this.useDefaultStoreFile; }
            set { this.useDefaultStoreFile = value; }
        }

        /// <summary>
        /// gets or sets the flag defining whether to use the shadowcopy or not
        /// </summary>
        [DefaultValue(false)]
        public bool UseShadowCopy
        {
            get { return this.useShadowCopy; }
            set { this.useShadowCopy = value; }
        }

        /// <summary>
        /// gets the embedded default logo
        /// </summary>
        internal static Image InternalLogo
        {
            get 
            {
                try
                {
                    // Each read builds a new Bitmap from the embedded resource. If the resource is
                    // missing, the constructor throws ArgumentException, so callers must expect a
                    // null logo.
                    return new Bitmap(typeof(resfinder), "DefaultLogo.png"); 
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }

        internal static string GetDefaultConfigurationFileName()
        {
            // The path is ApplicationData, then the product name, then the file. For example,
            // "...\Roaming\<product>\settings.ini". The folder may not exist yet, so
            // EnsureConfigurationFolder creates it.
            String appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + '\\' + Application.ProductName + '\\';
            return appPath + "settings.ini";
        }

        internal static string GetDefaultStoreFileName()
        {
            String appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + '\\' + Application.ProductName + '\\';
            return appPath + "store.dat";
        }

        /// <summary>
        /// gets or sets the configuration and settings file name
        /// </summary>
        public string ConfigurationFileName
        {
            get { return this.configurationFileName; }
            set { this.configurationFileName = value; }
        }

        /// <summary>
        /// gets or sets the addin stor file name
        /// </summary>
        public string StoreFileName
        {
            get { return this.storeFileName; }
            set { this.storeFileName = value; }
        }


        /// <summary>
        /// retrieves the installed addin info at the given index
        /// </summary>
        public AddInMetadata this[int index]
        {
            get
            {
                // An index out of range returns null instead of throwing, so callers must check
                // the result.
                if (installed == null) return null;

                if (index < 0 || index >= installed.Count) return null;

                return installed[index];
            }
        }

        /// <summary>
        /// gets the number of installed addins
        /// </summary>
        public int Count
        {
            get 
            {
                // Returns -1 only when there is no list, which keeps it apart from an empty list
                // (0).
                if (installed == null) return -1;
                return installed.Count;
            }
        }

        /// <summary>
        /// returns a semicolon delimted file extensions scheme like: "*.dll;*.exe;" etc
        /// used in AddInScout class.
        /// </summary>
        public string AddInExtension
        {
            get{ return this.addInExtension; }
            set { this.addInExtension = value; }
        }

        /// <summary>
        /// gets or sets the root folder
        /// </summary>
        public string AddInRootFolder
        {
            get { return this.addInRootFolder; }
            set { this.addInRootFolder = value; }
        }

        /// <summary>
        /// resolves default configuration file name.
        /// </summary>
        internal string ResolveConfigurationFile()
        {
            String fileName;
            if (this.useDefaultConfigurationFile)
            {
                fileName = GetDefaultConfigurationFileName();
            }
            else
            {
                fileName = this.configurationFileName;
            }

            // A null or empty custom name falls back to the default even when the flag is false,
            // so the result is never empty.
            if (String.IsNullOrEmpty(fileName))
            {
                fileName = GetDefaultConfigurationFileName();
            }
            return fileName;
        }

        /// <summary>
        /// resolves deafult store file name.
        /// </summary>
        internal String ResolveStoreFile()
        {
            String fileName;
            if (this.useDefaultStoreFile)
            {
                fileName = GetDefaultStoreFileName();
            }
            else
            {
                fileName = this.storeFileName;
            }

            // Same fallback as the configuration file: an unset StoreFileName still gives the
            // default store path.
            if (String.IsNullOrEmpty(fileName))
            {
                fileName = GetDefaultStoreFileName();
            }
            return fileName;
        }

        /// <summary>
        /// loads a store into the memory
        /// </summary>
        public void LoadFromStore()
        {
            
            // If the store folder cannot be created, or the file does not exist, loading is a
            // no-op and the installed list is left as it was.
            if (!EnsureStoreFolder()) return;
            String fileName = ResolveStoreFile();
            AddInStore store = null;
            if (!File.Exists(fileName))
            {
                return;
            }
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(AddInStore));

                using (StreamReader reader = new StreamReader(fileName))
                {
                    store = (AddInStore)ser.Deserialize(reader);
                    reader.Close();
                }
            }
            catch (InvalidOperationException)
            {
                return;
            }
            if (store == null)
            {
                return;
            }

            // Entries are merged, not replaced. Names already installed are skipped, and clones
            // are kept so the deserialized store is not shared.
            for (int i = 0; i < store.Installed.Count; i++)
            {
                if (!IsInstalled(store.Installed[i]))
                {
                    installed.Add(store.Installed[i].Clone());
                }
            }

        }

        /// <summary>
        /// saves the installed addins into a file
        /// </summary>
        public void SaveToStore()
        {
            // The whole installed list overwrites the store file on every save. The list is
            // serialized into memory first, so a serialization error, which is swallowed, leaves
            // the file as it was; IO exceptions from writing the file propagate.
            if (!EnsureStoreFolder()) return;
            String fileName = ResolveStoreFile();
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(AddInStore));
                MemoryStream data = new MemoryStream();
                using (StreamWriter writer = new StreamWriter(data))
                {
                    AddInStore store = new AddInStore(installed.ToArray());
                    ser.Serialize(writer, store);
                    writer.Close();
                }
                File.WriteAllBytes(fileName, data.ToArray());
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// shuts all running addins down, clear the list of installed ones, reload the store and activates all addins
        /// </summary>
        /// <param name="refreshMetadata">if true the list of installed addins will be refreshed by a call to 
        /// RefreshMetadata</param>
        public void ReloadFromStore(bool refreshMetadata)
        {
            // Running engines are shut down before the list is cleared, because the list no longer
            // holds their metadata once it is emptied. The store is then reloaded and optionally
            // refreshed, and activation comes last so it sees the refreshed metadata.
            ShutdownAll();
            installed.Clear();
            LoadFromStore();
            if (refreshMetadata)
            {
                RefreshMetadata();
            }
            ActivateAll();
        }

        /// <summary>
        /// gets or sets the default logo
        /// </summary>
        public Image DefaultLogo
        {
            get 
            {
                // Without an assigned logo, the embedded one is returned, which may itself be
                // null.
                if (this.defaultLogo == null) return InternalLogo;
                return this.defaultLogo; 
            }
            set { this.defaultLogo = value; }
        }

        /// <summary>
        /// checks the existence of configuration folder
        /// </summary>
        /// <returns>true if the folder exists or is created successfully</returns>
        [SecurityTreatAsSafe]
        [SecurityCritical]
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        internal bool EnsureConfigurationFolder()
        {
            bool r = false;
            string path = Path.GetDirectoryName(this.ResolveConfigurationFile());
            string pathRoot = Path.GetPathRoot(path);
            // The assert covers the whole drive root of the target folder. It stays in effect
            // until this method returns, so the directory check and creation work even when
            // callers lack file IO permission.
            new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write | FileIOPermissionAccess.PathDiscovery, pathRoot).Assert();
            if (!Directory.Exists(path))
            {
                try
                {
                    // Any failure to create the folder is reported as false rather than thrown.
                    Directory.CreateDirectory(path);
                    return true;
                }
                catch
                {
                    return false;
                }                
            }
            else
            {
                r = true;
            }
            return r;
        }

        /// <summary>
        /// checks the existence of solution store folder and creates it if neccessary
        /// </summary>
        /// <returns>true if the folder exists or is created successfully</returns>
        [SecurityCritical]
        [SecurityTreatAsSafe]
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        internal bool EnsureStoreFolder()
        {
            bool r = false;
            string path = Path.GetDirectoryName(this.ResolveStoreFile());
            string pathRoot = Path.GetPathRoot(path);
            // Same permission assert as EnsureConfigurationFolder, applied to the drive root of
            // the store folder.
            new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write | FileIOPermissionAccess.PathDiscovery, pathRoot).Assert();
            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                r = true;
            }
            return r;
        }

        /// <summary>
        /// shuts the given host engine down and unload its appdomain
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        internal void Shutdown(AddInHostEngine hostEngine)
        {
            // Serialized on the controller instance so that two shutdowns do not dispose engines
            // concurrently.
            lock (this)
            {
                if (hostEngine != null)
                {
                    try
                    {
                        DisposeOutside(hostEngine);
                    }
                    catch(AppDomainUnloadedException)
                    {
                        // swallow it
                    }
                    catch (RemotingException)
                    {
                        // swallow it
                        // it is not a valid state for addin for lingering on
                        // so if a crach happens we simply remove it
                    }
                    catch (SerializationException)
                    {
                        // swallow it
                    }
                    catch (Exception exc)
                    {
                        throw new AddInShutdownException(exc.Message);
                    }
                }
                // Finalizers are drained and a collection is forced so proxies and objects left
                // from the disposed engine are released right away.
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Disposes the engine from a thread of its own. The engine's domain unloads itself
        /// while that thread may still be inside it, and Mono then aborts that thread even after
        /// it has left the domain; the caller's thread never enters the domain.
        /// </summary>
        private static void DisposeOutside(AddInHostEngine hostEngine)
        {
            Exception error = null;
            Thread disposer = new Thread(delegate()
            {
                try
                {
                    hostEngine.Dispose();
                }
                catch (Exception exc) when (!(exc is ThreadAbortException))
                {
                    error = exc;
                }
            });
            disposer.Start();
            disposer.Join();
            if (error != null)
                throw error;
        }

        /// <summary>
        /// activates the addin specified by the assembly name and class name
        /// </summary>
        internal AddInHostEngine Activate(string assemblyName, string className)
        {
            if (string.IsNullOrEmpty(assemblyName) || string.IsNullOrEmpty(className))
            {
                return null;
            }
            // assemblyName is relative to AddInRootFolder. A missing file returns null before any
            // domain is created.
            string fileName = Path.Combine(AddInRootFolder, assemblyName);
            if (!File.Exists(fileName))
            {
                return null;
            }

            AppDomain hostDomain;
            if (this.useShadowCopy)
            {
                AppDomainSetup ads = new AppDomainSetup();
                ads.ApplicationName = Application.ProductName;
                ads.LoaderOptimization = LoaderOptimization.SingleDomain;
                Evidence evidence = AppDomain.CurrentDomain.Evidence;
                ads.ApplicationBase = Environment.CurrentDirectory;
                // This takes the last folder name of the root as the private bin path, relative to
                // ApplicationBase. For example, "C:\App\AddIns\" and "C:\App\AddIns" both give
                // "AddIns".
                string privatePath = addInRootFolder.TrimEnd(Path.DirectorySeparatorChar);
                privatePath = privatePath.Substring(privatePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                ads.PrivateBinPath = privatePath;
                
                // Shadow copies go to "%TEMP%\cache\".
                ads.CachePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    string.Concat("cache", Path.DirectorySeparatorChar));
                
                ads.ShadowCopyFiles = "true";
                // Only assemblies under the add-in root are shadow copied, so the originals stay
                // unlocked and can be replaced while the add-in runs.
                ads.ShadowCopyDirectories = addInRootFolder;

                // Each domain gets a fresh GUID as its name, so repeated activations of the same
                // add-in never share a domain name.
                Guid g = InternalHelper.NewGuid();  

                hostDomain = AppDomain.CreateDomain(g.ToString(), evidence, ads);
            }
            else
            {
                Guid g = InternalHelper.NewGuid();
                hostDomain = AppDomain.CreateDomain(g.ToString());
            }
            Type hostType = typeof(AddInHostEngine);

            Assembly hostAssembly = hostType.Assembly;
            // The host assembly is loaded into the new domain first. The engine is then created
            // there with (assemblyName, className) as constructor arguments, and only a proxy
            // comes back to this domain.
            hostDomain.Load(hostAssembly.FullName);
            string[] ctorArg = new string[] { assemblyName, className };

            AddInHostEngine hostEngine = (AddInHostEngine)Activator.CreateInstance(
                hostDomain, hostType.Assembly.FullName,
                hostType.FullName, false, BindingFlags.Instance | BindingFlags.Public, null,
                ctorArg, null, null, null).Unwrap();

            if (hostEngine == null)
            {
                return null;
            }
            hostEngine.ConfigurationFileName = ResolveConfigurationFile();
            hostEngine.RootFolder = this.AddInRootFolder;
            // The configuration folder must exist before the add-in activates and loads its
            // settings. The result is not checked.
            EnsureConfigurationFolder();
            bool initialized;
            try
            {
                initialized = hostEngine.Activate();
            }
            catch (AddInActivationException)
            {
                initialized = false;
            }
            catch
            {
                // Any other exception is passed on once the engine and its domain are released.
                Shutdown(hostEngine);
                throw;
            }
            // Only engines that initialized are tracked in running. A failed engine is disposed
            // and null is returned.
            if (initialized)
            {
                lock (this.running)
                {
                    running.Add(hostEngine);
                }
                return hostEngine;
            }
            else
            {
                Shutdown(hostEngine);
                return null;
            }
        }

        /// <summary>
        /// returns the remoted object from the given meta
        /// </summary>
        internal AddInHostEngine GetEngineFromMeta(AddInMetadata meta)
        {
            if (meta == null) return null;
            for (int i = 0; i < running.Count; i++)
            {
                // Engines are matched to metadata by add-in name through SameText, not by
                // reference, so any metadata object with the same name finds the engine.
                if (InternalHelper.SameText(running[i].AddInName, meta.AddInName))
                {
                    return running[i];
                }
            }
            return null;
        }

        /// <summary>
        /// shut an addin down.
        /// </summary>
        public bool Shutdown(AddInMetadata meta)
        {
            if (meta == null) return false;
            AddInHostEngine hostEngine = GetEngineFromMeta(meta);
            if (hostEngine == null)
            {
                return false;
            }

            // The internal Shutdown does not touch the running list, so removal happens here,
            // before the engine's domain starts to unload: Remove compares through the proxy.
            bool removed = running.Remove(hostEngine);
            Shutdown(hostEngine);

            return removed;
        }


        /// <summary>
        /// gets whether an addin is running or not
        /// </summary>
        public bool IsRunning(AddInMetadata meta)
        {
            return GetEngineFromMeta(meta) != null;
        }

        /// <summary>
        /// gets whether an addin is installed or not
        /// </summary>
        public bool IsInstalled(AddInMetadata meta)
        {
            if (meta == null) return false;
            for (int i = 0; i < installed.Count; i++)
            {
                if (InternalHelper.SameText(installed[i].AddInName, meta.AddInName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Shuts all the running addins down.
        /// </summary>
        public void ShutdownAll()
        {
            try
            {
                // The finally clears running even when a shutdown throws, so engines that were
                // never disposed are dropped from tracking as well.
                for (int i = 0; i < running.Count; i++)
                {
                    Shutdown(running[i]);
                }
            }
            finally
            {
                running.Clear();
            }
        }

        /// <summary>
        /// Activates all the installed addin that arenot running
        /// </summary>
        public void ActivateAll()
        {
            for (int i = 0; i < installed.Count; i++)
            {
                if (!IsRunning(installed[i]))
                {
                    Activate(installed[i]);
                }
            }
        }

        /// <summary>
        /// activates an installed addin.
        /// </summary>
        public bool Activate(AddInMetadata meta)
        {
            if (meta == null) return false;
            // Activating an add-in that is not installed installs it first, and that changes the
            // installed list.
            if (!IsInstalled(meta))
            {
                InstallAddIn(meta);
            }
            if (IsRunning(meta))
            {
                return true;
            }
            // The metadata's AssemblyName and ClassName drive activation; empty values make it
            // return false.
            return Activate(meta.AssemblyName, meta.ClassName) != null;
        }

        /// <summary>
        /// restarts the addin by calling Shutdown and Activate
        /// </summary>
        public bool RestartAddIn(AddInMetadata meta)
        {
            // A null meta is not installed, so it returns false here.
            if (!IsInstalled(meta))
            {
                return false;
            }
            try
            {
                // A shutdown failure aborts the restart and returns false, and the add-in is not
                // reactivated.
                if (IsRunning(meta))
                {
                    Shutdown(meta);
                }
            }
            catch (AddInShutdownException)
            {
                return false;
            }
            return Activate(meta);
        }

        /// <summary>
        /// Installs an addin to the list of installed addins
        /// </summary>
        public bool InstallAddIn(AddInMetadata meta)
        {
            if (!IsInstalled(meta))
            {
                lock (this.installed)
                {
                    // A clone is stored, so later changes to the caller's object do not affect the
                    // installed entry.
                    installed.Add(meta.Clone());
                }
            }
            else
            {
                return false;
                
            }
            return true;
        }

        /// <summary>
        /// Uninstall the addin and shuts it down if it is still running.
        /// </summary>
        public bool UninstallAddIn(AddInMetadata meta)
        {
            if (meta == null)
            {
                return false;
            }
            if (!IsInstalled(meta))
            {
                // Uninstalling something that is not installed counts as success.
                return true;
            }
            AddInHostEngine engine;
            if (IsRunning(meta))
            {
                engine = GetEngineFromMeta(meta);
                if (engine != null)
                {
                    running.Remove(engine);
                    Shutdown(engine);
                }
            }
            lock (this.installed)
            {
                installed.Remove(FindByName(meta.AddInName));
            }
            return true;
        }

        /// <summary>
        /// returns the list of found AddInMetadata from a list of available ones
        /// </summary>
        public AddInMetadata[] FindAvailableAddIns()
        {
            AddInScout scout = new AddInScout(this.addInExtension);
            // Both a null result and an empty result from the scout come back as null, never as an
            // empty array.
            List<AddInMetadata> list = scout.FindAddIns(this.addInRootFolder);
            if (list != null)
            {
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Add-ins without a logo get DefaultLogo, which may itself be null.
                        if (list[i].Logo == null)
                        {
                            list[i].Logo = DefaultLogo;
                        }
                    }
                    return list.ToArray();
                }
                return null;
            }
            return null;
        }

        internal AddInMetadata FindByName(string addInName)
        {
            for (int i = 0; i < this.installed.Count; i++)
            {
                
                // Lookup is by name through SameText. The first match wins and null means not
                // found.
                if (InternalHelper.SameText(installed[i].AddInName, addInName))
                {
                    return installed[i];
                }
            }
            return null;
        }

        /// <summary>
        /// refreshes the list of Available AddInMetata by rescanning the AddInRootFolder and comparing the new ones to old.
        /// </summary>
        public void RefreshMetadata()
        {
            AddInMetadata[] found = FindAvailableAddIns();
            if (found != null && found.Length > 0)
            {
               
                for (int i = 0; i < found.Length; i++)
                {
                    AddInMetadata meta = found[i];
                    // Only add-ins that are already installed are updated from the rescan. Newly
                    // found ones are not added; InstallAllAvailable does that.
                    AddInMetadata oldMeta = this.FindByName(meta.AddInName);
                    if (oldMeta != null)
                    {
                        oldMeta.Assign(meta);
                        
                        // Assign may clear the logo, so the default is applied again afterwards.
                        if (oldMeta.Logo == null)
                        {
                            oldMeta.Logo = DefaultLogo;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Discovers the available addins and installes all of them
        /// </summary>
        public void InstallAllAvailable()
        {
            AddInMetadata[] res = this.FindAvailableAddIns();
            if (res != null && res.Length > 0) 
            {
                for (int i = 0; i < res.Length; i++)
                {
                    // Add-ins whose name is already installed are skipped, so running this
                    // repeatedly adds no duplicates.
                    if (!IsInstalled(res[i])) InstallAddIn(res[i]);
                }
            }
        }
    }
}
