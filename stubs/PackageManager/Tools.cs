// Stand-in for NI Package Manager's client helpers (NI's product): feed registration, feed contents, dependency lists
// and package files over the PackageManager stand-in, and the small tools the deployment library calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Core
{
    public static class PackageManagerHelper
    {
        public static Task AddFeedConfigurationsAsync(IEnumerable<FeedConfiguration> feeds, PackageManager packageManager)
        {
            return Task.Run(() =>
            {
                var added = feeds.ToList();
                PackageManager.WriteFeedConfigurations(PackageManager.ReadFeedConfigurations().Where(feed => added.All(a => a.Name != feed.Name)).Concat(added));
            });
        }

        public static Task RemoveFeedConfigurationsAsync(IEnumerable<string> feedNames, PackageManager packageManager)
        {
            return Task.Run(() => PackageManager.WriteFeedConfigurations(PackageManager.ReadFeedConfigurations().Where(feed => !feedNames.Contains(feed.Name)).ToList()));
        }

        // Reads the index of each named registered feed (of every one when no name is given): a feed that cannot be read fails.
        public static Task UpdateFeedAsync(PackageManager packageManager, IEnumerable<string> feedNames = null)
        {
            return Task.Run(() =>
            {
                foreach (var feed in PackageManager.ReadFeedConfigurations().Where(feed => feedNames == null || feedNames.Contains(feed.Name)))
                    packageManager.ReadFeed(feed.Uri);
            });
        }

        public static Task<List<PackageMetadata>> GetFeedContentsAsync(string feedPath, PackageManager packageManager)
        {
            return Task.Run(() => packageManager.ReadFeed(feedPath));
        }

        // The packages and all they depend on: among the installed packages (installedOnly), the available ones, or
        // those of the given feeds; the package files of sourceDependencies count as available too.
        public static Task<List<PackageMetadata>> ListDependenciesAsync(IEnumerable<string> packages, IEnumerable<string> sourceDependencies, bool installedOnly, bool includeEulas, PackageManager packageManager, IEnumerable<string> feeds = null)
        {
            return Task.Run(() =>
            {
                var candidates = feeds != null ? feeds.SelectMany(packageManager.ReadFeed).ToList()
                    : installedOnly ? packageManager.InstalledPackages() : packageManager.AvailablePackages();
                candidates.AddRange(sourceDependencies.Select(packageManager.ReadPackageFile));
                return packageManager.Resolve(packages, candidates, includeEulas);
            });
        }

        public static Task<PackageMetadata> GetPackageMetadataFromFileAsync(string packagePath, PackageManager packageManager)
        {
            return Task.Run(() => (packageManager ?? new PackageManager(null)).ReadPackageFile(packagePath));
        }
    }

    // Reads a resource of a Windows executable by type and name. Filled in by the issue [online]; until then no file has one.
    public static class ExeResourceHelper
    {
        public static bool TryGetResourceFromExe(string exePath, string type, string name, out byte[] data)
        {
            data = null;
            return false;
        }
    }
}

namespace NationalInstruments.PackageManagement.Tools
{
    public static class Helpers
    {
        // A feed path as the suite file (bin/suite.dat) names it: relative to the bin folder when it lies in the output.
        public static string ToSuiteFileFeedRelativeFormat(string feedPath, string outputDirectory)
        {
            string output = Path.GetFullPath(outputDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string feed = Path.GetFullPath(feedPath);
            return feed.StartsWith(output, StringComparison.OrdinalIgnoreCase) ? Path.Combine("..", feed.Substring(output.Length)) : feedPath;
        }
    }

    public static class JsonReader<T>
    {
        public static T ReadDefinition(string file, PackageManager packageManager, IEnumerable<Type> knownTypes)
        {
            using (var stream = File.OpenRead(file))
                return (T)new DataContractJsonSerializer(typeof(T), knownTypes).ReadObject(stream);
        }
    }

    public static class FeedNameHelper
    {
        // Lower case letters, digits and dashes, then the counter.
        public static string CreateValidFeedNameFromStringAndCounter(string name, int counter)
        {
            return Regex.Replace((name ?? "feed").ToLowerInvariant(), "[^a-z0-9-]+", "-").Trim('-') + "-" + counter;
        }
    }

    // Moves the folder's contents aside while in use; on dispose puts them back, merged with what was written meanwhile
    // when MergeOnDispose is true, else in place of it.
    public sealed class TemporaryCleanDirectory : IDisposable
    {
        private readonly string _directory;
        private readonly string _aside;

        public TemporaryCleanDirectory(string directory)
        {
            _directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            _aside = _directory + "-aside-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(_directory);
            Directory.Move(_directory, _aside);
            Directory.CreateDirectory(_directory);
        }

        public bool MergeOnDispose { get; set; } = true;

        public void Dispose()
        {
            if (!MergeOnDispose)
            {
                Directory.Delete(_directory, true);
                Directory.CreateDirectory(_directory);
            }
            foreach (string file in Directory.GetFiles(_aside, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(_directory, file.Substring(_aside.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Directory.Delete(_aside, true);
        }
    }

    public static class CustomDebug
    {
        public static void WriteLine(string message)
        {
            Debug.WriteLine(message);
        }
    }
}

namespace NationalInstruments.PackageManagement.ExtensionMethods
{
    public static class StringExtensions
    {
        // true/false, yes/no, on/off or 1/0, in any case.
        public static bool TryParseBool(this string value, out bool result)
        {
            string text = (value ?? "").Trim().ToLowerInvariant();
            result = text == "true" || text == "yes" || text == "on" || text == "1";
            return result || text == "false" || text == "no" || text == "off" || text == "0";
        }
    }
}
