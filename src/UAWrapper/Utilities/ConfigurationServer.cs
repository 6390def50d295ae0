/*
 * Keeps the INI file beside the assembly in memory as a dictionary of sections, each a dictionary
 * of keys, loaded once when the single static instance is created. Reads go through GetParameter
 * under a lock. Writes need BeginSetParameter, any number of SetParameter calls, then
 * EndSetParameter, which rewrites the whole file from memory and releases the lock that
 * BeginSetParameter took. While that lock is held, other threads cannot read or write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UAWrapper.Utilities
{
    /// <summary>
    /// Reads and writes the global configuration file UAWrapper.ini beside the assembly:
    /// sections in brackets, each with key=value lines.
    /// </summary>
    internal class ConfigurationServer
    {
        /// <summary>
        /// Built in the static initializer, so a failing file read surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static ConfigurationServer s_instance = new ConfigurationServer(
            Path.Combine(Path.GetDirectoryName(typeof(ConfigurationServer).Assembly.Location), "UAWrapper.ini"));

        private string m_path;
        private Dictionary<string, Dictionary<string, string>> m_sections = new Dictionary<string, Dictionary<string, string>>();
        private object m_lock = new object();

        private ConfigurationServer(string path)
        {
            m_path = path;
            Dictionary<string, string> section = null;
            // A missing file yields no lines, so every GetParameter call then returns false with
            // its default.
            foreach (string rawLine in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = rawLine.Trim();
                int separator = line.IndexOf('=');
                // The bracket test runs first, so "[a=b]" is a section named "a=b". Lines before
                // the first section, lines starting with ';', and lines with no '=' or starting
                // with '=' are skipped.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = GetSection(line.Substring(1, line.Length - 2).Trim());
                }
                else if (section != null && separator > 0 && !line.StartsWith(";"))
                {
                    // For "Timeout = 10 " the key is "Timeout" and the value "10". A repeated key
                    // keeps its last value, and a repeated section header merges into the earlier
                    // section.
                    section[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        internal static ConfigurationServer Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Gives the value of a key; false (and the default value) where the key is missing.
        /// </summary>
        internal bool GetParameter(string section, string key, string defaultValue, out string value)
        {
            lock (m_lock)
            {
                Dictionary<string, string> keys;
                if (m_sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
                {
                    return true;
                }
                value = defaultValue;
                return false;
            }
        }

        internal void BeginSetParameter()
        {
            // Monitor locks are reentrant, so the lock statements in SetParameter and GetParameter
            // still succeed on the thread that holds this one.
            System.Threading.Monitor.Enter(m_lock);
        }

        /// <summary>
        /// Adds or replaces a key; call between BeginSetParameter and EndSetParameter.
        /// </summary>
        internal void SetParameter(string section, string key, string value)
        {
            lock (m_lock)
            {
                GetSection(section)[key] = value;
            }
        }

        /// <summary>
        /// Writes the file.
        /// </summary>
        internal void EndSetParameter()
        {
            try
            {
                StringBuilder content = new StringBuilder();
                // Output follows the dictionaries' enumeration order. Comment lines and skipped
                // lines of the read file are not written back.
                foreach (KeyValuePair<string, Dictionary<string, string>> section in m_sections)
                {
                    content.AppendFormat("[{0}]\n", section.Key);
                    foreach (KeyValuePair<string, string> entry in section.Value)
                    {
                        content.AppendFormat("{0}={1}\n", entry.Key, entry.Value);
                    }
                    content.Append("\n");
                }
                File.WriteAllText(m_path, content.ToString());
            }
            finally
            {
                // Exit runs even if the write throws, so the lock is released either way. Calling
                // EndSetParameter without BeginSetParameter on the same thread makes Exit throw
                // SynchronizationLockException.
                System.Threading.Monitor.Exit(m_lock);
            }
        }

        /// <summary>
        /// Callers must hold m_lock, except the constructor, which runs before the instance is
        /// shared. A section is created on first lookup, so even a header with no keys is written
        /// back by EndSetParameter.
        /// </summary>
        private Dictionary<string, string> GetSection(string name)
        {
            Dictionary<string, string> section;
            if (!m_sections.TryGetValue(name, out section))
            {
                section = new Dictionary<string, string>();
                m_sections.Add(name, section);
            }
            return section;
        }
    }
}
