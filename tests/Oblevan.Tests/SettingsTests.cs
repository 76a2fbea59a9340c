/*
 * Tests the settings loader against the real settings.ini in the user's documents folder, which
 * both tests share. Constructing Settings reads that file into static properties, or writes
 * defaults when it is missing. ChangeSetting writes to the file, and a fresh Settings reloads it,
 * so reading the statics afterwards shows what was persisted.
 */
using System;
using System.IO;
using Xunit;

namespace Oblevan.Tests
{
    public class SettingsTests
    {
        static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OblevanAnalytics", "Bonelogic", "settings.ini");

        [Fact]
        public void FirstRunLoadsDefaultsAndChangesAreReadBack()
        {
            // Deleting the file first forces the defaults path.
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);

            var settings = new Settings();
            Assert.Equal(11112, Settings.InboundPort);
            Assert.False(Settings.AllOutboundSettingsSet);
            settings.ChangeSetting("OutIP", "Networking", "127.0.0.1");
            settings.ChangeSetting("OutPort", "Networking", "4242");

            new Settings();
            Assert.Equal("127.0.0.1", Settings.OutboundIP);
            Assert.Equal(4242, Settings.OutboundPort);
        }

        [Fact]
        public void OlderSettingsFileIsMergedWithTheDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // An older file with version 0.1.1 and two keys is upgraded on load. Its values are
            // kept, the version becomes 0.1.2 and missing keys such as OutRemoteAE are added.
            File.WriteAllLines(SettingsFile, new[] { "version=0.1.1", "[Networking]", "RunDSOnStart=true", "InPort=2000", "" });

            new Settings();
            Assert.True(Settings.RunDicomServerOnStartup);
            Assert.Equal(2000, Settings.InboundPort);
            string merged = File.ReadAllText(SettingsFile);
            Assert.Contains("version=0.1.2", merged);
            Assert.Contains("InPort=2000", merged);
            Assert.Contains("OutRemoteAE=", merged);
        }
    }
}
