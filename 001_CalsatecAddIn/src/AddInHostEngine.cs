using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Calsatec.Windows.Settings;
using System.Security;
using System.Security.Permissions;

namespace Calsatec.AddIn
{
    /// <summary>
    /// Defines an object that can be used to create single addin instances using reflection
    /// </summary>
    /// <remarks>
    /// The created instance uses the same application domain that the caller to avoid extra performance caused
    /// by creating an application domain per addin.
    /// Assemblies implementing the addin root class must derive from <see cref="CustomAddIn"/>
    /// </remarks>
    [Serializable()]
    public sealed class AddInHostEngine : MarshalByRefObject, IDisposable, ICalsatecHostEngine
    {
        /// <summary>
        /// Kept so Dispose removes exactly the handler that Activate added.
        /// </summary>
        private ResolveEventHandler assemblyResolver;
        /// <summary>
        /// Initializes a new instance of the <see cref="AddInHostEngine"/> class.
        /// </summary>
        public AddInHostEngine()
        {
        }

        /// <summary>
        /// Releases resources used by this instance.
        /// </summary>
        ~AddInHostEngine()
        {
            // The finalizer path skips FinalizeAddIn but still unhooks the resolver and revokes
            // any token held.
            Dispose(false);
        }

        /// <summary>
        /// Zero means no token is held. AcquireLifetimeToken keeps returning the same value until
        /// it is revoked.
        /// </summary>
        private int token;
        private string assemblyName;
        private string className;
        private ICalsatecAddIn addInInstance;
        private string configurationFileName;
        private Random random = new Random();
        private string rootFolder;

        public string RootFolder
        {
            get { return rootFolder; }
            set { rootFolder = value; }
        }

        /// <summary>
        /// The assembly name is combined with RootFolder only in Activate, so RootFolder must be
        /// set before then.
        /// </summary>
        public AddInHostEngine(string assemblyName, string className)
        {
            this.assemblyName = assemblyName;
            this.className = className;
        }
        
        /// <summary>
        /// Gets the addin assigned to this host instance.
        /// </summary>
        /// <value>
        /// The addin or <c>null</c> if the addin was not created.
        /// </value>
        /// <remarks>
        /// <para>
        /// The assigned <see cref="ICalsatecAddIn"/> instance is the real addin that is specified at
        /// construction time. To bind the addin to a specific appdomain, <see cref="Activate"/>
        /// method must be called.
        /// </para>
        /// <para>
        /// When specifying a reference to another appdomain, callers must use .NET Remoting
        /// infrastructure in order to publish a reference to <see cref="ICalsatecAddIn"/>to the
        /// clients.
        /// </para>
        /// </remarks>
        /// <seealso cref="ICalsatecAddIn"/>
        public ICalsatecAddIn AddIn
        {
            get { return addInInstance; }
        }

        /// <summary>
        /// Gets the Addin name or <c>null</c> if <see cref="AddIn"/> is not available.
        /// </summary>
        /// <value>The friendly name of the addin.</value>
        public string AddInName
        {
            get
            {
                if (addInInstance != null)
                    return addInInstance.AddInName;
                return null;
            }
        }

        /// <summary>
        /// Creates the addin class using reflection.
        /// </summary>
        /// <permission cref="FileIOPermission">
        /// Caller needs FileIOPermissionAccess.Read to read the assembly file when creating an
        /// instance from assembly.
        /// </permission>
        /// <remarks> 
        /// <para>
        /// Mainly, this method creates an instance of the specified 
        /// <see cref="ICalsatecAddIn"/> object wrapped in this instance. The returned
        /// reference is bound to the current application domain and accessible through the 
        /// <see cref="AddIn"/> property.
        /// </para>
        /// <para>
        /// When this method succeeds, this instance stores a reference to the created addin object,
        /// sets its <see cref="ICalsatecAddIn.HostEngine"/> property with this host engine
        /// instance and acquires a lifetime token. The addin settings are then loaded and, when
        /// this succeeds, the addin is started.
        /// </para>
        /// </remarks>
        /// <exception cref="AddInActivationException">
        /// An exception occurred when activating the
        /// addin.
        /// </exception>
        /// <returns>
        /// <c>true</c> if the specified class was instantiated successfully; <c>false</c> otherwise.
        /// </returns>
        [SecurityCritical()]
        [SecurityTreatAsSafe()]
        public bool Activate()
        {
            //Create assembly
            string assemblyPath = Path.Combine(RootFolder, assemblyName);
            // Path.Combine above throws when RootFolder or assemblyName is null. A missing file
            // returns false instead of throwing.
            if (!File.Exists(assemblyPath))
                return false;

            AppDomain current = AppDomain.CurrentDomain;
            // Hooked before the instance is created so dependencies requested while loading are
            // matched against assemblies already loaded in this domain. It stays hooked until
            // Dispose.
            assemblyResolver = new ResolveEventHandler(ResolveAssembly);
            current.AssemblyResolve += assemblyResolver;
            try
            {
                // The cast is inside the try, so a class that does not implement ICalsatecAddIn
                // also surfaces as AddInActivationException.
                addInInstance = (ICalsatecAddIn)current.CreateInstanceFromAndUnwrap(assemblyPath, className);
            }
            catch (Exception ex)
            {
                throw new AddInActivationException(ex.Message, ex);
            }

            if (addInInstance != null)
            {
                // Must come before InitializeAddIn, because CustomAddIn.LoadSettings returns false
                // while no host engine is set.
                addInInstance.HostEngine = this;
                // Acquired before initialization so Dispose revokes the token even when loading or
                // Startup fails.
                token = AcquireLifetimeToken();
                // When settings fail to load, Startup is skipped, yet Activate still returns true.
                // The result only reflects whether the instance was created.
                if (addInInstance.InitializeAddIn())
                {
                    try
                    {
                        addInInstance.Startup();
                    }
                    catch (Exception ex)
                    {
                        throw new AddInActivationException(ex.Message, ex);
                    }
                }
            }
            return (addInInstance != null);
        }

        /// <summary>
        /// Acquires a lifetime token to control addin lifetime uing sponsership.
        /// </summary>
        /// <returns>
        /// An integer that identifies the token to indicate this client to sponsor.
        /// </returns>
        /// <remarks>
        /// When the frame application activates the addin and wants to control the addin lifetime,
        /// the client must call this method. The number returned is used as argument in revokation
        /// operation in order to revoke lifetime control from this client
        /// </remarks>
        public int AcquireLifetimeToken()
        {
            if (token == 0)
                token = random.Next();
            return token;
        }

        [SecurityCritical()]
        [SecurityPermission(SecurityAction.Assert, ControlAppDomain=true)]
        private void AppDomainUnload()
        {
            //Assert permission to unload appdomain if this instance gets unloaded
            SecurityPermission permission = new SecurityPermission(SecurityPermissionFlag.ControlAppDomain);
            permission.Assert();
            AppDomain.Unload(AppDomain.CurrentDomain);
        }

        /// <summary>
        /// Revokes a sponsored query and unloads the addin appdomain if not used anymore.
        /// </summary>
        /// <param name="token">
        /// The token returned by <see cref="AcquireLifetimeToken"/> to check.</param>
        /// <remarks>
        /// The client must use this method to release the addin host engine when the addin is not
        /// used anymore in order to allow unload the application domain. The host engine object
        /// must not be used more after that method is completed.
        /// </remarks>
        /// <permission cref="SecurityPermission">This call requires full trust.
        /// </permission>
        [SecurityCritical()]
        [SecurityTreatAsSafe()]
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        public void RevokeLifetimeToken(int token)
        {
            // A token that does not match is ignored without error. Clearing the field first means
            // a repeated revoke with the same value starts no second unload.
            if (this.token == token)
            {
                this.token = 0;
                SecurityPermission permission = new SecurityPermission(SecurityPermissionFlag.ControlThread);
                permission.Assert();
                new Thread(AppDomainUnload).Start();
            }
        }

        /// <summary>
        /// Called by the addin implementation in order to load configuration settings.
        /// </summary>
        /// <param name="addInName">The addin name.</param>
        /// <param name="configurationBlock">A class containing configuration sections.</param>
        /// <returns>
        /// <c>true</c> if configuration loaded successfully; otherwise <c>false</c>.
        /// </returns>
        /// <permission cref="FileIOPermission">
        /// Caller needs FileIOPermissionAccess.Read to read the assembly file when creating an
        /// instance from assembly.
        /// </permission>
        [SecurityTreatAsSafe()]
        [SecurityCritical()]
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        public bool LoadSettings(string addInName, object configurationBlock)
        {
            try
            {
                // A missing block, an unset file name, or a file that does not exist is not an
                // error. The result is true, and the block keeps whatever values it already held.
                if (configurationBlock == null)
                    return true;
                string name = configurationFileName;
                if (string.IsNullOrEmpty(name))
                    return true;

                // Read access is asserted only for this one file, for the read below.
                FileIOPermission perm = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery, name);
                perm.Assert();

                if (!File.Exists(name))
                    return true;
                
                using (IniFileSettingsManager mgr = new IniFileSettingsManager(configurationFileName))
                {
                    mgr.ReadConfiguration(addInName, configurationBlock);
                    
                }
                return true;
                
            }
            catch
            {
            }
            // Any exception while reading the file is swallowed and reported as false.
            return false;
        }

        /// <summary>
        /// Called by the addin implementation in order to save configuration settings.
        /// </summary>
        /// <param name="addInName">The addin name.</param>
        /// <param name="configurationBlock">A class containing configuration sections.</param>
        /// <returns>
        ///   <c>true</c> if the configuration saved successfully; otherwise <c>false</c>.
        ///   </returns>
        public bool SaveSettings(string addInName, object configurationBlock)
        {
            try
            {
                // Unlike loading, a null block is reported as false here. An unset file name is
                // passed on as is. Any exception from the settings manager ends as false.
                if (configurationBlock == null)
                    return false;
                using (IniFileSettingsManager mgr = new IniFileSettingsManager(configurationFileName))
                    mgr.WriteConfiguration(addInName, configurationBlock);
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Obtains a lifetime service object; returns <c>null</c> so that this instance
        /// never expires.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            //Do not require sponsorship for this instance
            return null; 
        }


        /// <summary>
        /// Gets or sets the configuration filename, if any. 
        /// </summary>
        /// <remarks>
        /// The frame application uses this property to set the configuration filename in an
        /// <see cref="AddInHostEngine"/> object instance created using
        /// <see cref="System.Runtime.Remoting.ObjectHandle"/> in a new <see cref="AddInHostEngine"/>
        /// instance located in another application domain using .NET Remoting infrastructure.
        /// </remarks>
        public string ConfigurationFileName
        {
            get { return configurationFileName; }
            set 
            {
                // Must be set before Activate, because Activate loads the add-in settings from
                // this file.
                configurationFileName = value; 
            }
        }

        [SecurityTreatAsSafe()]
        [SecurityCritical()]
        internal Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Only assemblies already loaded are returned; nothing is loaded from disk here. A
            // null result leaves the load to fail as it otherwise would.
            return InternalHelper.FindLoadedAssembly(args.Name);
        }

        /// <summary>
        /// Revokes lifetime and free owned resources.
        /// </summary>
        [SecurityTreatAsSafe()]
        [SecurityCritical()]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources used by this instance.
        /// </summary>
        /// <param name="disposing"></param>
        [SecurityCritical()]
        [SecurityTreatAsSafe()]
        internal void Dispose(bool disposing)
        {
            // Runs on both the Dispose and finalizer paths, so the domain event stops referencing
            // this instance.
            if (assemblyResolver != null)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= assemblyResolver;
                assemblyResolver = null;
            }
            //Release managed resources
            if (disposing && addInInstance != null)
            {
                // The add-in is shut down and its settings saved only on an explicit Dispose,
                // never from the finalizer.
                addInInstance.FinalizeAddIn();
            }
            
            
            //Release unmanaged resources
            if (token != 0)
            {
                // These exceptions arise when the domain is already being unloaded or the remoting
                // proxy is gone. Swallowing them lets Dispose finish, and the finally block clears
                // the instance and token either way.
                try
                {
                    RevokeLifetimeToken(token);
                }
                catch (AppDomainUnloadedException)
                {
                    //Do not dispose this object when the appdomain is going to be
                    //unloaded.
                }
                catch (System.Runtime.Serialization.SerializationException)
                {
                    //Do not dispose this object if the appdomain is closed due
                    //to exceptions across .NET Remoting channels
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    //Do not dispose this object if the appdomain is closed due
                    //to remote proxy exceptions
                }
                finally
                {
                    addInInstance = null;
                    token = 0;
                }
            }
        }
    }
}
