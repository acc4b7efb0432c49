using System;
using System.Drawing;
using Calsatec.Windows.Settings;

namespace Calsatec.AddIn
{    /// <summary>
     /// Defines the base class for a custom-written add-in.
     /// </summary>
     /// <remarks>
     /// <para>Callers must inherit from this class in order to create an add-in.</para>
     /// <para>The frame application instantiates the custom add-in class library with reflection and
     /// queries for custom configuration data. It is up to the frame application to present the
     /// configuration user interface by invoking the <see cref="ConfigurationBlock"/> method in order
     /// to obtain configuration data and creating appropriate user interface elements.</para>
     /// <para>The custom add-in class library also contains several properties that are not defined in
     /// this class. These properties should be declared using custom attributes.
     /// Particularly, the attributes <see
     /// cref="AddInAttribute"/>, <see cref="AddInVisibilityAttribute"/> and optionally
     /// <see cref="AddInLogoAttribute"/>can be applied to declare a logo image.
     /// </para>
     /// </remarks>
     /// <threadsafety>
     /// <para>This type is not safe for multithreaded operations.</para>
     /// <para>The <see cref="ConfigurationBlock"/> method must be used through a well-known thread
     /// that do not change its associated apartment except for Calsatec.Word only components. In
     /// this case, Calsatec.Word is the apartment holder for user interface objects and it is
     /// responsible to create user interface objects on a single apartment.</para>
     /// <para>The <see cref="Shutdown"/> and <see cref="Startup"/> methods must be used through a
     /// well-known thread that do not change its associated apartment.</para>
     /// <para>The frame application is responsible for synchronizing custom class library usage if
     /// more than one thread is required.</para>
     /// </threadsafety>
    [Serializable()]
    [AddInVisibility(false)]
    public abstract class CustomAddIn : ICalsatecAddIn, IPersistSettings
    {
        /// <summary>
        /// Null until the frame application assigns it through HostEngine, and it can be assigned
        /// only once. Both settings methods return false while it is null.
        /// </summary>
        private ICalsatecHostEngine hostEngine;
        /// <summary>
        /// Set by the first SaveSettings call, so settings are written at most once for each
        /// instance.
        /// </summary>
        private bool finalProcessed;
        #region virtual members
                
        /// <summary>
        /// Gets the configuration data in the form of a configuration block.
        /// </summary>
        /// <remarks>
        /// This method is invoked to obtain configuration data when the frame application starts.
        /// The frame application uses the <see cref="IniFileSettingsManager"/> class to read /
        /// write data from the configuration controls. The add-in can load previously stored
        /// configuration data from the registry or from a configuration file inside the
        /// <see cref="Startup"/> method. Because the configuration block is bound to already
        /// instantiated user interface elements, the persistence of configuration occurs outside
        /// the add-in.
        /// </remarks>
        protected abstract object ConfigurationBlock();

        /// <summary>
        /// When overridden in a derived class, finalizes the add-in instance.
        /// </summary>
        /// <remarks>
        /// This method is invoked when the frame application close the add-in instance. Release
        /// resources, save necessary configuration data and restore any environment changes that
        /// where requested by the add-in instance in this method.
        /// </remarks>
        public abstract void Shutdown();

        /// <summary>
        /// When overridden in a derived class, indicates that the add-in was initialized successfully by returning <c>true</c>.
        /// </summary>
        /// <remarks>
        /// Initializtion of the add-in includes, for example, reading configuration data in order
        /// to customize addin behavior. If the configuration data cannot be loaded or validated,
        /// the add-in can return <c>false</c> and the frame application will close the add-in
        /// instance.
        /// </remarks>
        /// <returns>
        /// <c>true</c> if the add-in was initialized successfully; otherwise <c>false</c>.
        /// </returns>
        public abstract bool Startup();

        ~CustomAddIn()
        {
        }

        #endregion

        #region IPersistSettings Members
        
        /// <summary>
        /// Loads the configuration data using the respective <see cref="IniFileSettingsManager"/> instance.
        /// </summary>
        public bool LoadSettings()
        {
            // Without a host engine there is nowhere to read from. The false result makes
            // InitializeAddIn fail, and AddInHostEngine.Activate then skips Startup.
            if (hostEngine == null)
                return false;

            // The block is requested again on every load and save. A null block means the add-in
            // has nothing to persist, and loading reports false.
            object block =  ConfigurationBlock();
            if (block == null)
                return false;

            // The name from AddInAttribute is passed to the host as the key under which the block
            // is read. A class without the attribute, or with an empty name, cannot load.
            string name = GetAddInName();
            if (string.IsNullOrEmpty(name))
                return false;

            return hostEngine.LoadSettings(name, block);
        }

        /// <summary>
        /// Saves the configuration data using the respective <see cref="IniFileSettingsManager"/> instance..
        /// </summary>
        public bool SaveSettings()
        {
            // Only the first call does any work, and later calls return true. The flag is set
            // before the checks below, so a save that returned false is never attempted again on
            // this instance.
            if (finalProcessed)
                return true;
            
            finalProcessed = true;
            
            if (hostEngine == null)
                return false;

            object block = ConfigurationBlock();
            if (block == null)
                return false;

            string name = GetAddInName();
            if (string.IsNullOrEmpty(name))
                return false;

            return hostEngine.SaveSettings(name, block);
        }
        #endregion

        #region Custom Attributes
        /// <summary>
        /// Reads only attributes declared on the runtime type itself (inherit is false). A class
        /// derived from an attributed add-in gets null unless it declares its own AddInAttribute.
        /// </summary>
        private string GetAddInName()
        {
            Type type = this.GetType();
            if (type != null)
            {
                object[] attributes = type.GetCustomAttributes(typeof(AddInAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return ((AddInAttribute)attributes[0]).Name;
                }
            }
            return null;
        }

        private AddInAttribute GetAddInAttribute()
        {
            Type type = this.GetType();
            if (type != null)
            {
                object[] attributes = type.GetCustomAttributes(typeof(AddInAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return (AddInAttribute)attributes[0];
                }
            }
            return null;
        }

        private AddInLogoAttribute GetLogoAttribute()
        {
            Type type = this.GetType();
            if (type != null)
            {
                object[] attributes = type.GetCustomAttributes(typeof(AddInLogoAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return (AddInLogoAttribute)attributes[0];
                }
            }
            return null;
        }

        /// <summary>
        /// No attribute means visible. Because inherit is false, the AddInVisibility(false) on
        /// CustomAddIn does not hide derived classes; each class must declare its own.
        /// </summary>
        private bool GetVisibility()
        {
            Type type = this.GetType();
            if (type != null)
            {
                object[] attributes = type.GetCustomAttributes(typeof(AddInVisibilityAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    return ((AddInVisibilityAttribute)attributes[0]).Visible;
                }
            }
            return true;
        }

        /// <summary>
        /// The assignment happens once. A second non-null assignment throws, even with the same
        /// engine. Assigning null while unset leaves the field null, so a later real assignment
        /// still succeeds.
        /// </summary>
        private void SetHostEngine(ICalsatecHostEngine hostEngine)
        {
            if (this.hostEngine == null)
                this.hostEngine = hostEngine;
            else
                throw new ArgumentException(Properties.Resources.EngineAlreadyDefined, "hostEngine");
        }
        #endregion
        #region ICalsatecAddIn Members

        /// <summary>
        /// Gets the name of the <see cref="CustomAddIn"/>.
        /// </summary>
        /// <value>
        /// The name of the <see cref="CustomAddIn"/>.
        /// </value>
        /// <remarks>
        /// The name of the add-in is configured using the <see cref="AddInAttribute"/> attribute
        /// </remarks>
        /// <seealso cref="AddInAttribute"/>
        /// <seealso cref="AddInAttribute.Name"/>
        public string AddInName
        {
            get
            {
                return GetAddInName();
            }
        }

        /// <summary>
        /// Gets the metadata information of the <see cref="CustomAddIn"/>.
        /// </summary>
        /// <value>
        /// The <see cref="AddInAttribute"/> instance attached to this instance, or <c>null</c> if the instance
        /// has no attached <see cref="AddInAttribute"/>.
        /// </value>
        public AddInAttribute Metadata
        {
            get
            {
                return GetAddInAttribute();
            }
        }

        /// <summary>
        /// Gets the AddIn visibility.
        /// </summary>
        /// <value>
        /// A value indicating if the application should list this add-in.
        /// </value>
        public bool IsVisible
        {
            get
            {
                return GetVisibility();
            }
        }

        /// <summary>
        /// Gets the logo of the custom add-in.
        /// </summary>
        /// <value>
        /// The <see cref="Bitmap"/> object attached to this instance, or <c>null</c> if the instance
        /// has no attached logo.
        /// </value>
        /// <remarks>
        /// The logo image is configured using the
        /// <see cref="AddInLogoAttribute"/> custom attribute on the add-in class, publishing a
        /// reference to the executing assembly and a unique resource key to locate the image.
        /// </remarks>
        /// <seealso cref="AddInLogoAttribute"/>
        /// <seealso cref="AddInLogoAttribute.Assembly"/>
        /// <seealso cref="AddInLogoAttribute.ResourceKey"/>
        public Image Logo
        {
            get
            {
                // Logo() is called again on every read of this property; nothing is cached here.
                AddInLogoAttribute attr = GetLogoAttribute();
                if (attr == null)
                    return null;
                else
                    return attr.Logo();
            }
        }

        /// <summary>
        /// Gets a reference to a <see cref="ICalsatecHostEngine"/> implementation that represents
        /// the execution environment for the add-in.
        /// </summary>
        /// <value>
        /// A reference to a <see cref="ICalsatecHostEngine"/> implementation that represents
        /// the execution environment for the add-in.
        /// </value>
        /// <remarks>
        /// This property will be set by the frame application after the <see cref="CustomAddIn"/> is
        /// created through reflection before loading the configuration via the
        /// <see cref="ConfigurationBlock()"/> and before calling the <see cref="Startup"/> method.
        /// <para>
        /// This property can be read within the <see cref="ConfigurationBlock()"/> method but can
        /// only be set one time during <see cref="CustomAddIn"/> lifetime.
        /// </para>
        /// </remarks>
        public ICalsatecHostEngine HostEngine
        {
            get
            {
                return hostEngine;
            }
            set
            {
                SetHostEngine(value);
            }
        }


        /// <summary>
        /// Initialize the addin by loading settings
        /// </summary>        
        /// <returns><c>true</c> if the settings were loaded; otherwise <c>false</c>.</returns>
        public bool InitializeAddIn()
        {
            // Only loads settings. Startup is called separately by the host, and only when this
            // returns true.
            return LoadSettings();
        }

        /// <summary>
        /// Calls shutdown and saves the settings
        /// </summary>
        public bool FinalizeAddIn()
        {
            // Shutdown runs first so the add-in can put its final values into the configuration
            // block before it is saved. If Shutdown throws, the save is skipped.
            Shutdown();
            return SaveSettings();
        }
        #endregion
    }
}
