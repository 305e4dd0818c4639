/*
 * Sets up a temporary package manager environment under a unique temp root. This covers a state
 * folder, feeds whose package files hold only their stanza text, and a support folder holding
 * installer files plus a feed with the package manager and its deployment support. The
 * NIPKG_STATE_DIR environment variable and two registry values are pointed at these folders.
 * Dispose clears those settings and deletes the root. The settings are process-wide and
 * machine-wide, so the assembly attribute turns off parallel test runs. The helpers write feeds,
 * record installs, register feeds and add configuration lines, all as plain text files under the
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deployment.Tests
{
    // A temporary NI Package Manager stand-in: its state folder, feeds of stand-in packages, the deployment-support
    // folder and the registry values that the deployment library reads.
    public sealed class PackageManagerFixture : IDisposable
    {
        /// <summary>
        /// Both keys get their values in the constructor and are reset to empty strings in Dispose.
        /// </summary>
        public const string NipkgKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\NI Package Manager\CurrentVersion";
        public const string InstallerKey = @"HKEY_LOCAL_MACHINE\Software\National Instruments\Common\Installer";

        public PackageManagerFixture()
        {
            // The "N" format gives a Guid with no hyphens, so each fixture gets its own root and
            // never shares one with another instance.
            Root = Path.Combine(Path.GetTempPath(), "nipkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(State);
            Environment.SetEnvironmentVariable("NIPKG_STATE_DIR", State);
            Directory.CreateDirectory(Path.Combine(Support, "installer", "bin"));
            File.WriteAllText(Path.Combine(Support, "installer", "Install.exe"), "installer");
            File.WriteAllText(Path.Combine(Support, "installer", "bin", "Installer.dll"), "installer library");
            // The support feed's package manager 20.7.0 depends on deployment support 20.7.0,
            // written in the same way as any test feed.
            Feed(Path.Combine(Support, "ni-package-manager-packages"), Package("ni-package-manager", "20.7.0", "ni-package-manager-deployment-support"), Package("ni-package-manager-deployment-support", "20.7.0"));
            Registry.SetValue(NipkgKey, "DeploymentSupport", Support);
            // DownloadCache is derived from this app-data folder, so tests can find files the
            // library downloads.
            Registry.SetValue(InstallerKey, "NIPUBAPPDATADIR", Path.Combine(Root, "appdata"));
        }

        public string Root { get; }

        public string State => Path.Combine(Root, "state");

        public string Support => Path.Combine(Root, "support");

        public string Output => Path.Combine(Root, "output");

        public string DownloadCache => Path.Combine(Root, "appdata", "NI Package Manager", "Downloads");

        public static string Package(string name, string version, string depends = null, string plugin = null, string architecture = "windows_x64")
        {
            // Example: Package("app", "1.2.0", "lib") gives "Package: app\nVersion:
            // 1.2.0\nArchitecture: windows_x64\nDepends: lib", with optional lines only when their
            // argument is non-null.
            return "Package: " + name + "\nVersion: " + version + "\nArchitecture: " + architecture + (depends == null ? "" : "\nDepends: " + depends) + (plugin == null ? "" : "\nPlugin: " + plugin);
        }

        /// <summary>
        /// Relies on Package's line order: 9 characters strip "Package: " and "Version: ", and 14
        /// strip "Architecture: ". For example, the app 1.2.0 stanza gives
        /// app_1.2.0_windows_x64.nipkg; a stanza in another order would produce a wrong name.
        /// </summary>
        public static string FileName(string stanza) => stanza.Split('\n')[0].Substring(9) + "_" + stanza.Split('\n')[1].Substring(9) + "_" + stanza.Split('\n')[2].Substring(14) + ".nipkg";

        // A feed folder with a package file for each stanza and its Packages index.
        public string Feed(string path, params string[] stanzas)
        {
            // A relative name becomes a folder under Root/feeds, while a rooted path is used as
            // given.
            path = Path.IsPathRooted(path) ? path : Path.Combine(Root, "feeds", path);
            Directory.CreateDirectory(path);
            foreach (string stanza in stanzas)
                File.WriteAllText(Path.Combine(path, FileName(stanza)), stanza + "\n");
            // The index holds each stanza followed by its Filename line and a blank separator
            // line; with no stanzas it is an empty file.
            File.WriteAllText(Path.Combine(path, "Packages"), string.Concat(stanzas.Select(stanza => stanza + "\nFilename: " + FileName(stanza) + "\n\n")));
            return path;
        }

        // Installs packages of a feed: their stanzas with SourceFeed and their files go to the installed cache.
        public void Install(string feed, params string[] stanzas)
        {
            string installed = Path.Combine(State, "installed");
            Directory.CreateDirectory(installed);
            foreach (string stanza in stanzas)
            {
                // The package file must still exist in the feed, and any earlier copy is
                // overwritten.
                File.Copy(Path.Combine(feed, FileName(stanza)), Path.Combine(installed, FileName(stanza)), true);
                // The index is appended, so repeated installs add entries, and SourceFeed records
                // where each package came from.
                File.AppendAllText(Path.Combine(installed, "Packages"), stanza + "\nSourceFeed: " + feed + "\nFilename: " + FileName(stanza) + "\n\n");
            }
        }

        public void Register(string name, string feed, bool enabled = true)
        {
            // Each line is name, the bool as "True" or "False", and the feed path, separated by
            // tabs.
            File.AppendAllText(Path.Combine(State, "feeds.conf"), name + "\t" + enabled + "\t" + feed + "\n");
        }

        public void Configure(string key, string value)
        {
            // Lines are appended, so setting a key twice leaves both lines in the file.
            File.AppendAllText(Path.Combine(State, "config.conf"), key + "=" + value + "\n");
        }

        public IEnumerable<string> RegisteredFeedNames()
        {
            string file = Path.Combine(State, "feeds.conf");
            // With no feeds.conf this returns an empty sequence; otherwise it returns the first
            // tab-separated field of each line.
            return File.Exists(file) ? File.ReadAllLines(file).Select(line => line.Split('\t')[0]) : Enumerable.Empty<string>();
        }

        public void Dispose()
        {
            // The registry values are set to empty strings rather than deleted, and the
            // environment variable is removed.
            Environment.SetEnvironmentVariable("NIPKG_STATE_DIR", null);
            Registry.SetValue(NipkgKey, "DeploymentSupport", "");
            Registry.SetValue(InstallerKey, "NIPUBAPPDATADIR", "");
            Directory.Delete(Root, true);
        }
    }
}
