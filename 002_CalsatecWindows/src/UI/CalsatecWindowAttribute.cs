/*
 * Two attributes, each allowed once per class, that keep one string given to the constructor and
 * return it unchanged through a get-only property: one describes a window class, the other names
 * what a class is for.
 */
using System;

namespace Calsatec.Windows
{
    /// <summary>
    /// Describes a Calsatec window class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class CalsatecWindowAttribute : Attribute
    {
        private readonly string description;

        /// <summary>
        /// The string is stored as given, and a null stays null.
        /// </summary>
        public CalsatecWindowAttribute(string description)
        {
            this.description = description;
        }

        public string Description
        {
            get { return description; }
        }
    }

    /// <summary>
    /// Names what a Calsatec class is for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class CalsatecPurposeAttribute : Attribute
    {
        private readonly string purpose;

        public CalsatecPurposeAttribute(string purpose)
        {
            this.purpose = purpose;
        }

        public string Purpose
        {
            get { return purpose; }
        }
    }
}
