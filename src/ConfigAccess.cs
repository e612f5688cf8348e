using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ThinDbLibrary
{
    /// <summary>
    /// One key=value line of an INI file, named "Section.key".
    /// </summary>
    public class ConfigItem
    {
        public String Name;
        public String Value;
    }

    /// <summary>
    /// Reads and writes the settings of an INI file made of [Section] headers and key=value lines.
    /// A missing file holds no settings.
    /// </summary>
    public class ConfigAccess
    {
        String path;
        List<ConfigItem> items = new List<ConfigItem>();

        public ConfigAccess(String path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;

            String section = "";
            foreach (String line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0)
                    items.Add(new ConfigItem { Name = section + "." + line.Substring(0, equals).Trim(), Value = line.Substring(equals + 1).Trim() });
            }
        }

        /// <summary>
        /// Returns the item named "Section.key", or null when the file has no such key.
        /// </summary>
        public ConfigItem GetItem(String name)
        {
            return items.FirstOrDefault(i => i.Name == name);
        }

        public String GetString(String section, String key, String defaultValue)
        {
            ConfigItem item = GetItem(section + "." + key);
            return item != null ? item.Value : defaultValue;
        }

        /// <summary>
        /// Returns the time stored under "Section.key", or the current time when there is none.
        /// </summary>
        public DateTime GetDateTime(String name)
        {
            ConfigItem item = GetItem(name);
            return item != null ? DateTime.Parse(item.Value, CultureInfo.InvariantCulture) : DateTime.Now;
        }

        /// <summary>
        /// Sets the time under "Section.key", adding the key when it is absent; Save writes it.
        /// </summary>
        public void SetValue(String name, DateTime value)
        {
            ConfigItem item = GetItem(name);
            if (item == null)
            {
                item = new ConfigItem { Name = name };
                items.Add(item);
            }
            item.Value = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every section and key back to the file.
        /// </summary>
        public void Save()
        {
            List<String> lines = new List<String>();
            foreach (IGrouping<String, ConfigItem> section in items.GroupBy(i => i.Name.Substring(0, i.Name.IndexOf('.'))))
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Select(i => i.Name.Substring(section.Key.Length + 1) + "=" + i.Value));
            }
            File.WriteAllLines(path, lines);
        }
    }
}
