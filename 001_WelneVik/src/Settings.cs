/*
 * Holds the add-in's options, the account credentials, passwords kept per recipient list and an
 * InboxIndex, and reads and writes them as one XML file under the roaming application data folder.
 * Load gives a fresh default object when the file is missing. Save creates the folder if needed
 * and overwrites the file. AdjustProxy turns the proxy options into the process-wide default web
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Solterex.Net.Shared.Data;
using Solterex.Net.Shared.Logic;

namespace WelneVik
{
    public enum ProxyType
    {
        IE,
        Custom
    }

    /// <summary>
    /// The password kept for one recipient list (the list's addresses joined by commas).
    /// </summary>
    public class PasswordEntry
    {
        /// <summary>
        /// Holds a whole recipient list as one string; FindEntryForEmail matches it only as that
        /// exact string.
        /// </summary>
        public string EmailAddress { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// The add-in's settings, kept as XML in the user's application data folder.
    /// </summary>
    public class Settings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solterex", "WelneVik.settings.xml");

        public string SolterexUsername { get; set; } = string.Empty;
        public string SolterexPassword { get; set; } = string.Empty;
        public string Role { get; set; }
        public bool ConfigureLater { get; set; } = true;
        public bool CheckForNewMsgsOnStart { get; set; } = true;
        public bool CheckForNewMsgsEvery { get; set; }
        public int CheckForNewMsgsEveryMinutes { get; set; } = 5;
        public bool UseAlwaysAsk { get; set; }
        public bool DisplayInMainInspector { get; set; } = true;
        public bool AutoUpdate { get; set; } = true;
        public bool UseProxy { get; set; }
        public ProxyType ProxyType { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public bool ProxyRequiresAuthentication { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public List<PasswordEntry> Entries { get; set; } = new List<PasswordEntry>();
        public InboxIndex InboxIndex { get; set; }

        public static Settings Load()
        {
            // When there is no file yet, as on a first run, the result carries the defaults set by
            // the property initializers.
            if (!File.Exists(FilePath))
                return new Settings();
            using (Stream stream = File.OpenRead(FilePath))
            {
                return SerializationHelper.XmlStreamToObject<Settings>(stream);
            }
        }

        public void Save()
        {
            // File.Create throws when the folder is missing, so the folder is created first;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // File.Create truncates an existing file, so each save replaces the whole file.
            using (Stream xml = SerializationHelper.ObjectToXmlToStream(this))
            using (Stream file = File.Create(FilePath))
            {
                xml.CopyTo(file);
            }
        }

        /// <summary>
        /// The stored entry for exactly this recipient list, else null.
        /// </summary>
        public PasswordEntry FindEntryForEmail(string emailAddresses)
        {
            // Ordinal, case-sensitive equality, so the list "a,b" does not match "b,a". When keys
            // are duplicated the first entry wins, and no match gives null.
            return Entries.Find(e => e.EmailAddress == emailAddresses);
        }

        /// <summary>
        /// Points every later web request at no proxy, the system proxy, or the configured one.
        /// </summary>
        public void AdjustProxy()
        {
            if (!UseProxy)
            {
                // Null makes requests that use the default proxy connect directly.
                WebRequest.DefaultWebProxy = null;
            }
            else if (ProxyType == ProxyType.IE)
            {
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
            }
            else
            {
                // Host and port come straight from the settings. Credentials are attached only
                // when the proxy requires authentication.
                var proxy = new WebProxy(ProxyHost, ProxyPort);
                if (ProxyRequiresAuthentication)
                    proxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
