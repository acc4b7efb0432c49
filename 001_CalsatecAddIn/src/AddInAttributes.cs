using System;

namespace Calsatec.AddIn
{
    /// <summary>
    /// Attribute to marked elements which are not available for add-ins users
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
    public sealed class AddInVisibilityAttribute: Attribute
    {
        /// <summary>
        /// Defaults to false. AddInScout.IsTypeVisible treats a class without this attribute as
        /// visible.
        /// </summary>
        readonly bool visible;
        
        /// <summary>
        /// Specify whether the add-in is usable by end users.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInVisibilityAttribute" /> class.
        /// The <see cref="AddInVisibilityAttribute" /> applies to those components that can work as add-in components or plugins.
        /// By managing the visibility of a plugin class you can tell the add-in store whether to include the class locator or not.
        /// </summary>
        /// <param name="visible">Visibility.</param>
        public AddInVisibilityAttribute(bool visible)
        {
            // Fixed at construction and read-only afterwards, since attribute arguments must be
            // compile-time constants.
            this.visible = visible;
        }
    }
    
    /// <summary>
    /// This attribute links an .NET assembly to an add-in.
    /// <para>Each implementation of an add-in should have this attribute in each (see assemblyinfo.cs file in your application or code).
    /// The Name field defines a fully qualified typename whick implements the add-in.</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
    public sealed class AddInAssemblyAttribute: Attribute
    {
        /// <summary>
        /// Holds the add-in class name. AddInScout looks it up with a case-insensitive GetType and
        /// skips it when it is null or empty.
        /// </summary>
        readonly string name;

        /// <summary>
        /// Gets name (classname) implementing the add-in for this assembly.
        /// </summary>
        public string Name
        {
            get { return name;}
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInAssemblyAttribute" /> class.
        /// </summary>
        /// <param name="name">The class implementing the add-in.</param>
        public AddInAssemblyAttribute(string name)
        {
            // A value that names no type in the same assembly is not an error. The search silently
            // ignores that assembly.
            this.name = name;
        }
    }
  
    /// <summary>
    /// Marks the add-in class. The scout only returns a class that has this attribute and also
    /// implements ICalsatecAddIn. Its Name is what FindAddIn matches, ignoring case.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
    public sealed class AddInAttribute: Attribute
    {
        readonly string name;
        readonly string description;
        readonly string version;
        readonly string publisher;
        
        /// <summary>
        /// Description, version and publisher stay null here. Version and Publisher then fall back
        /// to their defaults.
        /// </summary>
        public AddInAttribute(string name)
        {
            this.name = name;
        }
        
        public AddInAttribute(string name, string description, string version, string publisher)
        {
            this.name = name;
            this.description = description;
            this.version = version;
            this.publisher = publisher;
        }
        
        public string Name
        {
            get { return name;}
        }
        
        public string Description
        {
            get { return description;}
        }
        
        #region Version property
        /// <summary>
        /// Gets full version of adding implementation. 
        /// Ex: "version of assembly", version of component, version of interface, version of compatiblity...
        /// </summary>
        public string Version
        {
            get 
            {
                if (string.IsNullOrEmpty(version))
                {
                    return "1.0.0.0";
                }
                else
                {
                    return version;
                }
            }
        }
        #endregion
        
        #region Publisher
        /// <summary>
        /// Gets the publisher of add-in.
        /// </summary>
        public string Publisher
        {
            get 
            {
                // A missing publisher reads as "Unknown" rather than null.
                if (string.IsNullOrEmpty(publisher))
                {
                    return "Unknown";
                }
                else
                {
                    return publisher;
                }
            }
        }
        #endregion
    }  
    
    
    /// <summary>
    /// This attribute is directly linked with the System.Drawing namespace and its Image class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
    public sealed class AddInLogoAttribute: Attribute
    {
        /// <summary>
        /// When true, the logo is a file path. Otherwise it is a manifest resource found through
        /// resourceFinder's assembly and namespace.
        /// </summary>
        bool fromFile;
        string imageFile;
        Type resourceFinder;
        string name;
        
        public AddInLogoAttribute(string imageFile)
        {
            // Only this constructor sets fromFile. The other keeps the default false.
            fromFile = true;
            this.imageFile = imageFile;
        }
        
        public AddInLogoAttribute(Type resourceFinder, string name)
        {
            this.resourceFinder = resourceFinder;
            this.name = name;
        }
        
        /// <summary>
        /// Each call creates a new Bitmap, which the caller owns and must dispose. A missing file
        /// or resource throws.
        /// </summary>
        public System.Drawing.Image Logo()
        {
            if (fromFile)
            {
                return new System.Drawing.Bitmap(imageFile);
            }
            else {
                // Bitmap(Type, string) looks for the resource name relative to the namespace of
                // resourceFinder.
                return new System.Drawing.Bitmap(resourceFinder, name);
            }
        }
    }
    
    /// <summary>
    /// Dummy class.
    /// </summary>
    internal class resfinder
    {
        public resfinder() { }
    }
}
