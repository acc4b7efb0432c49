using System;

namespace Calsatec.Windows.Settings
{
    /// <summary>
    /// Marks a class whose public read/write properties form a settings block.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class SettingsClassAttribute : Attribute
    {
    }
}
