using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Calsatec.Windows.Settings
{
    /// <summary>
    /// Reads and writes settings blocks as sections of an INI file made of "[section]" headers
    /// and "key=value" lines.
    /// </summary>
    public sealed class IniFileSettingsManager : IDisposable
    {
        private string fileName;
        private List<string> lines = new List<string>();
        private bool modified;

        /// <summary>
        /// Loads the file, if it exists. Changes are written back on Dispose.
        /// </summary>
        public IniFileSettingsManager(string fileName)
        {
            this.fileName = fileName;
            if (File.Exists(fileName))
                lines.AddRange(File.ReadAllLines(fileName));
        }

        /// <summary>
        /// Sets each public read/write property of the block whose name is a key of the section.
        /// A property without a key keeps its value.
        /// </summary>
        public void ReadConfiguration(string section, object block)
        {
            int start = FindSection(section);
            if (start < 0)
                return;
            foreach (PropertyInfo property in GetProperties(block))
            {
                int index = FindKey(start, property.Name);
                if (index < 0)
                    continue;
                string text = lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
                TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
                property.SetValue(block, converter.ConvertFromString(null, CultureInfo.InvariantCulture, text), null);
            }
        }

        /// <summary>
        /// Writes every public read/write property of the block into the section, keeping the
        /// other sections and keys.
        /// </summary>
        public void WriteConfiguration(string section, object block)
        {
            int start = FindSection(section);
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                start = lines.Count - 1;
            }
            foreach (PropertyInfo property in GetProperties(block))
            {
                TypeConverter converter = TypeDescriptor.GetConverter(property.PropertyType);
                string line = property.Name + "=" + converter.ConvertToString(null, CultureInfo.InvariantCulture, property.GetValue(block, null));
                int index = FindKey(start, property.Name);
                if (index < 0)
                    lines.Insert(SectionEnd(start), line);
                else
                    lines[index] = line;
            }
            modified = true;
        }

        private static IEnumerable<PropertyInfo> GetProperties(object block)
        {
            foreach (PropertyInfo property in block.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    yield return property;
            }
        }

        private static bool IsSection(string line)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]");
        }

        /// <summary>
        /// Returns the index of the section header, or -1. Names are compared ignoring case.
        /// </summary>
        private int FindSection(string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsSection(lines[i]) && string.Equals(lines[i].Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the index after the last non-blank line of the section that starts at start.
        /// </summary>
        private int SectionEnd(int start)
        {
            int end = start + 1;
            for (int i = start + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                if (lines[i].Trim().Length > 0)
                    end = i + 1;
            }
            return end;
        }

        private int FindKey(int start, string key)
        {
            for (int i = start + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                int equals = lines[i].IndexOf('=');
                if (equals > 0 && string.Equals(lines[i].Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Writes the changes back, creating the file when it is missing.
        /// </summary>
        public void Dispose()
        {
            if (modified)
            {
                File.WriteAllLines(fileName, lines.ToArray());
                modified = false;
            }
        }
    }
}
