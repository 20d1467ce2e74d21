/*
 * Keeps string variables in a dictionary filled from the settings file once, in the constructor.
 * Every SetVariable or ClearVariable rewrites the whole file from that dictionary. Changes that
 * other code makes to the file later are not reread.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Skeleton.Mobile.Framework.Device
{
    /// <summary>
    /// Variables kept in the settings file, one key=value a line, read when the Device is made
    /// and written on every change.
    /// </summary>
    public class DeviceSettings
    {
        private readonly string settingsFile;
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();

        internal DeviceSettings(string settingsFile)
        {
            this.settingsFile = settingsFile;

            if (File.Exists(settingsFile))
            {
                foreach (string line in File.ReadAllLines(settingsFile))
                {
                    // The line is split at the first '=', so "a=b=c" gives key "a" and value
                    // "b=c". A line with no '=', or with '=' at position 0, is skipped. A key that
                    // repeats keeps its last value.
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        variables[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
        }

        public string GetVariable(string key, string defaultValue)
        {
            return variables.TryGetValue(key, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// The value comes before the key in this signature.
        /// </summary>
        public void SetVariable(string value, string key)
        {
            variables[key] = value;
            Save();
        }

        public void ClearVariable(string key)
        {
            // Removing a key that is absent still rewrites the file.
            variables.Remove(key);
            Save();
        }

        private void Save()
        {
            File.WriteAllLines(settingsFile, variables.Select(variable => variable.Key + "=" + variable.Value));
        }
    }
}
