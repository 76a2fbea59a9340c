/*
 * Loads an INI-style settings file from a documents folder, creating it from a bundled default
 * copy on first run. When the default file's version is newer, it merges the user's values into
 * the new default layout. The constructor then fills the static networking properties, so each new
 * instance refreshes them for the whole program. Reading works on an in-memory array of lines,
 * where a section runs from its "[name]" header to the next blank line. ChangeSetting edits that
 * array and writes the whole file back.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Oblevan
{
    public class Settings
    {
        /// <summary>
        /// Indices into the dot-stripped version string from ReadVersionNumber, one character per
        /// component.
        /// </summary>
        private const int MAJOR = 0;
        private const int MINOR = 1;
        private const int PATCH = 2;
        public static bool RunDicomServerOnStartup { get; private set; }
        public static int InboundPort { get; private set; }
        public static string InboundLocalAE { get; private set; }
        public static string OutboundIP { get; private set; }
        public static int OutboundPort { get; private set; }
        public static string OutboundLocalAE { get; private set; }
        public static string OutboundRemoteAE { get; private set; }
       
        /// <summary>
        /// True only when every outbound value was found. Empty strings mark missing text, and -1
        /// from ReadIntSetting marks a missing port.
        /// </summary>
        public static bool AllOutboundSettingsSet
        {
            get
            {
                return !string.IsNullOrEmpty(OutboundIP) &&
                       OutboundPort != -1 &&
                       !string.IsNullOrEmpty(OutboundLocalAE) &&
                       !string.IsNullOrEmpty(OutboundRemoteAE);
            }
        }

        private string settingsPath;
        private string defaultSettingsPath;

        private string[] settings;
        
        public Settings()
        {
            // Mono has no shared documents folder (CommonDocuments is empty): the user's documents stand in.
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments);
            string settingsFolderPath = Path.Combine(documentsPath.Length > 0 ? documentsPath : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "OblevanAnalytics", "Bonelogic");
            this.settingsPath = Path.Combine(settingsFolderPath, "settings.ini");
            this.defaultSettingsPath = Path.Combine(Application.dataPath, "Utilities/defaultsettings.ini");
            if (!File.Exists(this.settingsPath))
            {
                if (!Directory.Exists(settingsFolderPath)) 
                {
                    Directory.CreateDirectory(settingsFolderPath);
                }
                Debug.Log("Settings.ini not found, creating a new settings file");
                File.Copy(this.defaultSettingsPath, this.settingsPath);

                /// Give C# file read/write access since third party DLLS cant seem to do this (Windows ACLs only)
                if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                {
                    // Grants the built-in everyone group full control with inheritance flags set.
                    // This runs only on Windows and only when the file has just been created.
                    DirectoryInfo di = new DirectoryInfo(this.settingsPath);
                    DirectorySecurity ds = di.GetAccessControl();
                    ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                    di.SetAccessControl(ds);
                }
                this.settings = File.ReadAllLines(this.settingsPath);
            }
            else
            {
                this.settings = File.ReadAllLines(this.settingsPath);
                string userSettingsVersion = ReadVersionNumber(this.settingsPath);
                string defaultSettingsVersion = ReadVersionNumber(this.defaultSettingsPath);

                // Each component is compared on its own as a character, and any lower one triggers
                // the merge. User 0.1.2 gives "012" and default 0.1.3 gives "013"; since '2' is
                // less than '3' on PATCH, an update starts.
                if (userSettingsVersion[MAJOR] < defaultSettingsVersion[MAJOR]
                    || userSettingsVersion[MINOR] < defaultSettingsVersion[MINOR]
                    || userSettingsVersion[PATCH] < defaultSettingsVersion[PATCH])
                {
                    Debug.Log($"Updating settings file from version {userSettingsVersion[MAJOR]}.{userSettingsVersion[MINOR]}.{userSettingsVersion[PATCH]} to version {defaultSettingsVersion[MAJOR]}.{defaultSettingsVersion[MINOR]}.{defaultSettingsVersion[PATCH]}");

                    UpdateSettingsFile();
                }
            }

            // RunDSOnStart must be present with a bool value, because a missing key yields an
            // empty string and bool.Parse throws on it.
            RunDicomServerOnStartup = bool.Parse(ReadSetting("RunDSOnStart", "Networking"));
            InboundPort = this.ReadIntSetting("InPort", "Networking");
            InboundLocalAE = this.ReadSetting("InLocalAE", "Networking");
            OutboundIP = this.ReadSetting("OutIP", "Networking");
            OutboundPort = this.ReadIntSetting("OutPort", "Networking");
            OutboundLocalAE = this.ReadSetting("OutLocalAE", "Networking");
            OutboundRemoteAE = this.ReadSetting("OutRemoteAE", "Networking");
        }

        /// <summary>
        /// Takes the first line of the file, keeps what follows its first '=' and drops the dots,
        /// so "version = 0.1.2" becomes "012".
        /// </summary>
        private string ReadVersionNumber(string path)
        {
            string versionString = File.ReadLines(path).First();

            string versionValue = versionString.Substring(versionString.IndexOf('=') + 1).Trim();

            return versionValue.Replace(".", "");
        }

        private string ReadSetting(string name, string section)
        {
            // The header must match the whole line exactly, brackets and case included.
            int i = System.Array.FindIndex(settings, x => x.Equals(string.Format("[{0}]", section)));
            if (i == -1)
            {
                Debug.LogWarning("\"" + section + "\" section not found in settings.ini");
                return string.Empty;
            }

            string line = settings[++i];
            // Scans from the line after the header until a blank or whitespace-only line or the
            // end of the array. The name is matched as a prefix, so a shorter key can match a
            // longer key's line if that line comes first.
            while (!string.IsNullOrWhiteSpace(line) && i < settings.Length)
            {
                line = settings[i];
                if (line.StartsWith(name))
                {
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }

                i++;
            }

            Debug.LogWarning("\"" + name + "\" not found in the \"" + section + "\" section of settings.ini");
            return string.Empty;
        }

        /// <summary>
        /// Returns -1 when the key or section is missing; a value that is present but not numeric
        /// makes int.Parse throw.
        /// </summary>
        private int ReadIntSetting(string name, string section)
        {
            string value = this.ReadSetting(name, section);
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            return int.Parse(value);
        }

        private bool ReadBoolSetting(string name, string section)
        {
            string value = this.ReadSetting(name, section);
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            return bool.Parse(value);
        }

        /// <summary>
        /// Updates the in-memory line and rewrites the file at once, while the static properties
        /// keep the values read by the constructor. A key that is not in the section changes
        /// nothing and logs nothing.
        /// </summary>
        public void ChangeSetting(string name, string section, string newValue)
        {
            int i = System.Array.FindIndex(settings, x => x.Equals(string.Format("[{0}]", section)));
            if (i == -1)
            {
                Debug.LogError("\"" + section + "\" section not found in settings.ini");
                return;
            }

            string line = settings[++i];
            // Unlike ReadSetting, only a truly empty line ends the section here.
            while (!string.IsNullOrEmpty(line))
            {
                if (line.StartsWith(name))
                {
                    settings[i] = string.Format("{0}={1}", name, newValue);
                    System.IO.File.WriteAllLines(settingsPath, settings);
                    return;
                }
                line = settings[++i];
            }
        }

        /// <summary>
        /// Rebuilds the user file from the default file, so new keys and the new version appear.
        /// Each user value that is non-empty for the same section and key is carried over; keys
        /// found only in the user file are dropped. Example: default "Port=1000" and user
        /// "Port=2000" write "Port=2000".
        /// </summary>
        private void UpdateSettingsFile()
        {
            string[] defaultSettings = File.ReadAllLines(this.defaultSettingsPath);

            string section = string.Empty;

            for (int i = 0; i < defaultSettings.Length; i++)
            {
                string line = defaultSettings[i];

                if(string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if(line.StartsWith("["))
                {
                    // Strips the first and last characters, so "[Networking]" yields "Networking".
                    section = line.Substring(1, line.Length-2);
                    continue;
                }

                
                int equalIndex = line.IndexOf('=');
                if (equalIndex == -1)
                {
                    continue;
                }

                string key = line.Substring(0, equalIndex);
                // Lines before any header look up section "", which matches no header, so they
                // keep the default text (with a logged warning). This is how the version line
                // takes the new number.
                string currentValue = ReadSetting(key, section);
                if(!string.IsNullOrEmpty(currentValue))
                {
                    defaultSettings[i] = $"{key}={currentValue}";
                }
            }

            // The in-memory settings array is not reloaded here, so the values read next in the
            // constructor come from the lines loaded before the merge.
            File.WriteAllLines(this.settingsPath, defaultSettings);
        }
    }
}
