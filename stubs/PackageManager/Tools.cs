// Stand-in for NI Package Manager's client helpers (NI's product): feed registration, feed contents, dependency lists
// and package files over the PackageManager stand-in, and the small tools the deployment library calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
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

    // Reads a Win32 resource of a Windows executable (a PE image) by its name and type: "#10" is the numeric id 10, as
    // Win32 writes it, any other text a name (compared without case). The first language of the resource is taken.
    public static class ExeResourceHelper
    {
        public static bool TryGetResourceFromExe(string exePath, string resourceName, string resourceType, out byte[] data)
        {
            data = null;
            try
            {
                byte[] file = File.ReadAllBytes(exePath);
                if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
                    return false;
                int header = BitConverter.ToInt32(file, 0x3C);
                if (BitConverter.ToUInt32(file, header) != 0x4550)
                    return false;
                int sectionCount = BitConverter.ToUInt16(file, header + 6), optionalHeader = header + 24;
                int sectionTable = optionalHeader + BitConverter.ToUInt16(file, header + 20);
                // The resource table is the third data directory of the optional header (PE32 or PE32+).
                uint resourceRva = BitConverter.ToUInt32(file, optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == 0x20B ? 112 : 96) + 16);
                Func<uint, int> offsetOf = rva =>
                {
                    for (int section = sectionTable; section < sectionTable + 40 * sectionCount; section += 40)
                    {
                        uint start = BitConverter.ToUInt32(file, section + 12);
                        if (rva >= start && rva < start + Math.Max(BitConverter.ToUInt32(file, section + 8), BitConverter.ToUInt32(file, section + 16)))
                            return (int)(rva - start + BitConverter.ToUInt32(file, section + 20));
                    }
                    return -1;
                };
                int root = resourceRva == 0 ? -1 : offsetOf(resourceRva);
                int typeDirectory = root < 0 ? -1 : Child(file, root, root, resourceType);
                int nameDirectory = typeDirectory < 0 ? -1 : Child(file, root, typeDirectory, resourceName);
                int dataEntry = nameDirectory < 0 ? -1 : Child(file, root, nameDirectory, null);
                int offset = dataEntry < 0 ? -1 : offsetOf(BitConverter.ToUInt32(file, dataEntry));
                if (offset < 0)
                    return false;
                data = new byte[BitConverter.ToUInt32(file, dataEntry + 4)];
                Array.Copy(file, offset, data, 0, data.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Where the entry of a resource directory that key names (any entry when key is null) points, or -1.
        private static int Child(byte[] file, int root, int directory, string key)
        {
            int entries = BitConverter.ToUInt16(file, directory + 12) + BitConverter.ToUInt16(file, directory + 14);
            for (int entry = directory + 16; entry < directory + 16 + 8 * entries; entry += 8)
            {
                uint id = BitConverter.ToUInt32(file, entry);
                int name = root + (int)(id & 0x7FFFFFFF);
                bool matches = key == null || ((id & 0x80000000) == 0 ? key == "#" + id
                    : string.Equals(Encoding.Unicode.GetString(file, name + 2, 2 * BitConverter.ToUInt16(file, name)), key, StringComparison.OrdinalIgnoreCase));
                if (matches)
                    return root + (int)(BitConverter.ToUInt32(file, entry + 4) & 0x7FFFFFFF);
            }
            return -1;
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
