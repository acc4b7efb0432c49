using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Calsatec.AddIn
{	
    /// <summary>
    /// Defines an metadata object for an addin.
    /// </summary>
    [XmlType("AddIn")]
    [Serializable]
    public class AddInMetadata : IDisposable
    {
        /// <summary>
        /// XmlSerializer uses the parameterless constructor and the public properties. The logo is
        /// written through LogoByteArray, because Logo is marked XmlIgnore.
        /// </summary>
        private string addInName;
        private string description;
        private string version; 
        private string publisher; 
        private string assemblyName; 
        private string className;
        [NonSerialized]
        private Image logo;
        // Carries the logo between application domains, where an Image would only travel as a
        // proxy to the domain that made it.
        private byte[] logoBytes;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddInMetadata"/> class using the specified parameter.
        /// </summary>
        /// <param name="addInName">The unique add-in fully qualified name.</param>
        public AddInMetadata(string addInName)
        {
            this.addInName = addInName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AddInMetadata"/> class.
        /// </summary>
        public AddInMetadata()
        {
            
        }

        /// <summary>
        /// Gets or sets the add-in main class name.
        /// </summary>
        /// <value>The name of add-in main class.</value>
        [Description("AddIn main class name")]
        [XmlElement("InternalName")]
        public string ClassName
        {
            get { return className; }
            set { className = value; }
        }

        /// <summary>
        /// Gets or sets the add-in executable file name.
        /// </summary>
        /// <value>The name of add-in executable file.</value>
        [Description("AddIn assembly name")]
        [XmlElement("FileName")]
        public string AssemblyName
        {
            get { return assemblyName; }
            set { assemblyName = value; }
        }

        /// <summary>
        /// Gets or sets the unique add-in name.
        /// </summary>
        /// <value>The unique name.</value>
        [Description("Unique AddIn name")]
        [XmlAttribute()]
        public string AddInName
        {
            get { return addInName; }
            set { addInName = value; }
        }

        /// <summary>
        /// Gets or sets the descriptive text.
        /// </summary>
        /// <value>The add-in description text</value>
        [Description("Description of the AddIn")]
        [XmlElement("Description")]
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Gets or sets the add-in version.
        /// </summary>
        /// <value>The version string.</value>
        [Description("AddIn version")]
        [XmlAttribute()]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Gets or sets the add-in publishe.
        /// </summary>
        /// <value>The publisher name.</value>
        [Description("AddIn publisher")]
        [XmlAttribute()]
        public string Publisher
        {
            get { return publisher; }
            set { publisher = value; }
        }

        /// <summary>
        /// Gets or sets the logo of add-in.
        /// </summary>
        /// <value>The logo byte array.</value>
        [XmlElement("Logo")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Description("AddIn logo image for serialization")]
        public byte[] LogoByteArray
        {
            get 
            { 
                if (logo != null)
                {
                    // Each read converts the image again and returns a new array, so serializing
                    // or reading this property repeatedly re-encodes the image.
                    TypeConverter t = TypeDescriptor.GetConverter(logo.GetType());
                    return (byte[])t.ConvertTo(logo, typeof(byte[]));    
                }
                return null;
            }
            set 
            {
                if (value != null)
                {
                    // The stream is not disposed because a Bitmap created from a stream needs that
                    // stream for as long as the Bitmap lives. Bytes that are not a valid image
                    // throw from the Bitmap constructor during deserialization.
                    MemoryStream s = new MemoryStream(value);
                    logo = new Bitmap(s);
                }
                else
                    logo = null;
            }
        }

        /// <summary>
        /// Gets or sets the logo image of the add-in.
        /// </summary>
        /// <value>
        /// The <see cref="Bitmap"/> object attached to this instance, or <c>null</c> if the
        /// instance has no attached logo.</value>
        [XmlIgnore()]
        [Description("AddIn logo")]
        public Image Logo
        {
            get 
            { 
                return logo; 
            }
            set 
            { 
                // The image is stored as given, not copied. Dispose and Assign dispose it, so a
                // caller should not keep using an image handed in here after either call.
                logo = value; 
            }
        }

        /// <summary>
        /// Returns a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A copy of the current instance 
        /// </returns>
        /// <remarks>
        /// <para>
        /// The returned object is a different instance with separated values in its logo property.
        /// </para>
        /// </remarks>
        public AddInMetadata Clone()
        {
            // Strings are shared, but the logo is copied with Image.Clone, so disposing either
            // instance leaves the other's logo usable.
            AddInMetadata clone = new AddInMetadata();
            clone.addInName = this.addInName;
            clone.assemblyName = this.assemblyName; 
            clone.className = this.className;
            clone.description = this.description;

            if (this.logo == null)
                clone.logo = null;
            else
                clone.logo = (Image)logo.Clone();
            
            clone.version = this.version;
            clone.publisher = this.publisher;
            return clone;
        }

        /// <summary>
        /// Assigns the contents from the specified instance to the current instance. 
        /// </summary>
        /// <param name="source">The object from which values are coppied.</param>
        public void Assign(AddInMetadata source)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            
            this.addInName = source.addInName;
            this.assemblyName = source.assemblyName; 
            this.className = source.className;
            this.description = source.description;
            this.version = source.version;
            this.publisher = source.publisher;

            // The current logo is disposed before being replaced, and the source keeps its own
            // image. The copy is made with Clone so the two instances never share an image.
            if (source.logo == null)
            {
                if (this.logo != null)
                {
                    this.logo.Dispose();
                    GC.SuppressFinalize(this.logo);
                    this.logo = null;
                }
            }
            else
            {
                if (this.logo != null)
                {
                    this.logo.Dispose();
                    GC.SuppressFinalize(this.logo);
                }
                this.logo = (Image)source.logo.Clone();
            }
        }

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // There is no finalizer, so only an explicit Dispose releases the logo. An undisposed
            // instance leaves the image to its own finalizer.
            if (disposing)
            {
                if (logo != null)
                {
                    logo.Dispose();
                    logo = null;
                }
            }
        }

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Takes the logo's bytes along when the instance is serialized to another domain.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            logoBytes = LogoByteArray;
        }

        /// <summary>
        /// Rebuilds the logo in this domain from the bytes taken along.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            LogoByteArray = logoBytes;
            logoBytes = null;
        }

    }
}
