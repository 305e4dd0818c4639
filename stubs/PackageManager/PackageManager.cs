// Stand-in for NI Package Manager's client session (NI's product). A feed is a folder holding an index file "Packages"
// of control stanzas (blank lines between them); a package file (.nipkg) of the stand-in holds its own stanza.
// The stand-in's state lives in the folder that the environment variable NIPKG_STATE_DIR names (else
// %LocalAppData%/National Instruments/NI Package Manager):
//   feeds.conf   registered feeds, one "name<TAB>enabled<TAB>uri" a line
//   config.conf  configuration keys, one "key=value" a line (nipkg.proxy names a proxy: downloads then raise
//                ProxyAuthenticationRequired and go on only when a handler sets Handled)
//   installed/   a feed of the installed packages (with their SourceFeed) whose package files are the installed cache
// Requests run when they are waited for, and raise their events with the request's context object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Loggers;
using NationalInstruments.PackageManagement.UI.Shared;

namespace NationalInstruments.PackageManagement.Core
{
    public sealed class ClientLibraryRequest : IDisposable
    {
        private readonly Action<List<string>> _work;
        private readonly List<string> _downloadedFilenames = new List<string>();
        private bool _completed;

        internal ClientLibraryRequest(Action<List<string>> work)
        {
            _work = work;
        }

        public void WaitUntilRequestCompletes()
        {
            if (!_completed)
            {
                _completed = true;
                _work(_downloadedFilenames);
            }
        }

        public Task WaitUntilRequestCompletesAsync() => Task.Run(() => WaitUntilRequestCompletes());

        public IReadOnlyList<string> GetDownloadedFilenames() => _downloadedFilenames;

        public void Dispose()
        {
        }
    }

    public class PackageManager : IDisposable
    {
        private readonly ILogger _logger;

        public PackageManager(ILogger logger)
        {
            _logger = logger;
        }

        public event EventHandler<NIPkgProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired;

        public event EventHandler<ConfigurationKeyAvailableEventArgs> ConfigurationKeyAvailable;

        public event EventHandler<FeedConfigurationAvailableEventArgs> FeedConfigurationAvailable;

        public event EventHandler<PackageMetadataEventArgs> PackageMetadataAvailable;

        internal static string StateDirectory => Environment.GetEnvironmentVariable("NIPKG_STATE_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "National Instruments", "NI Package Manager");

        private static string FeedsFile => Path.Combine(StateDirectory, "feeds.conf");

        private static string InstalledFeed => Path.Combine(StateDirectory, "installed");

        public void InitializeSession(string clientName, string clientVersion, object context)
        {
            Directory.CreateDirectory(StateDirectory);
            _logger?.Log("Session of " + clientName + " " + clientVersion);
        }

        public void Dispose()
        {
        }

        public string GetErrorDescription(int errorCode, CultureInfo culture) => NIPkgException.Describe(errorCode, null);

        #region State

        // The configuration keys; a key given twice has its last value.
        internal static Dictionary<string, string> ReadConfiguration()
        {
            string file = Path.Combine(StateDirectory, "config.conf");
            var configuration = new Dictionary<string, string>();
            foreach (string line in (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Where(line => line.Contains("=")))
                configuration[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            return configuration;
        }

        internal static List<FeedConfiguration> ReadFeedConfigurations()
        {
            return (File.Exists(FeedsFile) ? File.ReadAllLines(FeedsFile) : new string[0]).Select(line => line.Split('\t')).Where(fields => fields.Length == 3)
                .Select(fields => new FeedConfiguration(fields[0], fields[2], bool.Parse(fields[1]))).ToList();
        }

        internal static void WriteFeedConfigurations(IEnumerable<FeedConfiguration> feeds)
        {
            Directory.CreateDirectory(StateDirectory);
            File.WriteAllLines(FeedsFile, feeds.Select(feed => feed.Name + "\t" + feed.Enabled + "\t" + feed.Uri));
        }

        private static string IndexOf(string feed) => File.Exists(feed) ? feed : Path.Combine(feed, "Packages");

        // The packages of a feed; a feed path may name the feed's folder or its index file.
        internal List<PackageMetadata> ReadFeed(string feed)
        {
            string index = IndexOf(feed);
            if (!File.Exists(index))
                throw new NIPkgException(NIPkgResult.ErrorFeedInvalid, this, new[] { feed });
            return ReadStanzas(File.ReadAllText(index), Path.GetDirectoryName(index));
        }

        internal static List<PackageMetadata> ReadStanzas(string text, string feedDirectory)
        {
            var packages = new List<PackageMetadata>();
            foreach (string stanza in text.Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in stanza.Split('\n').Where(line => line.Contains(":")))
                    attributes[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                if (attributes.ContainsKey("Package"))
                    packages.Add(new PackageMetadata(attributes, feedDirectory));
            }
            return packages;
        }

        internal PackageMetadata ReadPackageFile(string packagePath)
        {
            var package = File.Exists(packagePath) ? ReadStanzas(File.ReadAllText(packagePath), Path.GetDirectoryName(Path.GetFullPath(packagePath))).FirstOrDefault() : null;
            if (package == null)
                throw new NIPkgException(NIPkgResult.InvalidPackageFile, this, new[] { packagePath });
            package.Attributes["Filename"] = Path.GetFileName(packagePath);
            return package;
        }

        private static void AppendToFeed(string feedPath, PackageMetadata package, string filename)
        {
            var attributes = package.Attributes.Where(attribute => !attribute.Key.Equals("Filename", StringComparison.OrdinalIgnoreCase))
                .Select(attribute => attribute.Key + ": " + attribute.Value).Concat(new[] { "Filename: " + filename });
            File.AppendAllText(IndexOf(feedPath), string.Join("\n", attributes) + "\n\n");
        }

        internal List<PackageMetadata> InstalledPackages() => Directory.Exists(InstalledFeed) ? ReadFeed(InstalledFeed) : new List<PackageMetadata>();

        internal List<PackageMetadata> AvailablePackages() =>
            ReadFeedConfigurations().Where(feed => feed.Enabled).SelectMany(feed => ReadFeed(feed.Uri)).ToList();

        private static int CompareVersions(string first, string second)
        {
            Version a, b;
            return Version.TryParse(first, out a) && Version.TryParse(second, out b) ? a.CompareTo(b) : string.CompareOrdinal(first, second);
        }

        // The newest of the candidates that the package string names.
        internal PackageMetadata Find(string packageString, IEnumerable<PackageMetadata> candidates)
        {
            PackageId id = PackageId.Parse(packageString);
            PackageMetadata found = candidates.Where(id.Matches).OrderByDescending(package => package.Version, Comparer<string>.Create(CompareVersions)).FirstOrDefault();
            if (found == null)
                throw new NIPkgException(NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound, this, new[] { id.PackageName, id.Version ?? "" });
            return found;
        }

        // The packages and, through their Depends attributes, everything they need, found among the candidates.
        internal List<PackageMetadata> Resolve(IEnumerable<string> packages, List<PackageMetadata> candidates, bool includeEulas)
        {
            var resolved = new List<PackageMetadata>();
            var pending = new Queue<string>(packages);
            while (pending.Count > 0)
            {
                string packageString = pending.Dequeue();
                if (resolved.Any(package => package.PackageName == PackageId.Parse(packageString).PackageName))
                    continue;
                PackageMetadata found = Find(packageString, candidates);
                if (found.Plugin == NIPkgPlugin.Eula && !includeEulas)
                    continue;
                resolved.Add(found);
                foreach (string dependency in found.Dependencies)
                    pending.Enqueue(dependency);
            }
            return resolved;
        }

        private void CheckProxy()
        {
            string proxy;
            if (!ReadConfiguration().TryGetValue("nipkg.proxy", out proxy) || proxy.Length == 0)
                return;
            var args = new NIPkgProxyAuthenticationRequiredEventArgs { ProxyUrl = proxy };
            ProxyAuthenticationRequired?.Invoke(this, args);
            if (!args.Handled)
                throw new NIPkgException(NIPkgResult.ProxyAuthenticationRequired, this, new[] { proxy });
        }

        private static string CopyTo(PackageMetadata package, string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            string destination = Path.Combine(outputDirectory, Path.GetFileName(package.Filename));
            File.Copy(package.FilePath, destination, true);
            return destination;
        }

        #endregion

        #region Requests

        public ClientLibraryRequest GetConfigurations()
        {
            return new ClientLibraryRequest(files =>
            {
                foreach (var configuration in ReadConfiguration())
                    ConfigurationKeyAvailable?.Invoke(this, new ConfigurationKeyAvailableEventArgs { Configuration = configuration });
            });
        }

        public ClientLibraryRequest GetFeedConfigurations(NIPkgTransactionFlag transactions = NIPkgTransactionFlag.NIPkg_DefaultTransaction, object context = null)
        {
            return new ClientLibraryRequest(files =>
            {
                foreach (var feed in ReadFeedConfigurations())
                    FeedConfigurationAvailable?.Invoke(this, new FeedConfigurationAvailableEventArgs { FeedConfiguration = feed, Context = context });
            });
        }

        // The installed packages of that name.
        public ClientLibraryRequest GetProviders(string packageName, NIPkgTransactionFlag transactions = NIPkgTransactionFlag.NIPkg_DefaultTransaction, object context = null)
        {
            return new ClientLibraryRequest(files =>
            {
                foreach (var package in InstalledPackages().Where(package => package.PackageName == packageName))
                    PackageMetadataAvailable?.Invoke(this, new PackageMetadataEventArgs { PackageMetadata = package, Context = context });
            });
        }

        public ClientLibraryRequest GetPackagesFromFeed(string[] feeds, NIPkgTransactionFlag transactions = NIPkgTransactionFlag.NIPkg_DefaultTransaction, object context = null)
        {
            return new ClientLibraryRequest(files =>
            {
                foreach (var package in feeds.SelectMany(ReadFeed))
                    PackageMetadataAvailable?.Invoke(this, new PackageMetadataEventArgs { PackageMetadata = package, Context = context });
            });
        }

        // The enabled registered feeds that hold each package.
        public ClientLibraryRequest ListSourceFeedsForAvailablePackages(string[] packages, NIPkgTransactionFlag transactions = NIPkgTransactionFlag.NIPkg_DefaultTransaction, object context = null)
        {
            return new ClientLibraryRequest(files =>
            {
                foreach (var feed in ReadFeedConfigurations().Where(feed => feed.Enabled))
                {
                    List<PackageMetadata> contents = ReadFeed(feed.Uri);
                    if (packages.Any(packageString => contents.Any(PackageId.Parse(packageString).Matches)))
                        FeedConfigurationAvailable?.Invoke(this, new FeedConfigurationAvailableEventArgs { FeedConfiguration = feed, Context = context });
                }
            });
        }

        // Downloads from the enabled registered feeds.
        public ClientLibraryRequest DownloadPackage(string[] packages, string outputDirectory)
        {
            return new ClientLibraryRequest(files =>
            {
                CheckProxy();
                List<PackageMetadata> available = AvailablePackages();
                files.AddRange(packages.Select(packageString => CopyTo(Find(packageString, available), outputDirectory)));
            });
        }

        // Downloads from the given feeds, with what the packages depend on when includeDependencies is true.
        public ClientLibraryRequest DownloadPackage(string[] packages, IEnumerable<string> feeds, string outputDirectory, bool includeDependencies = false, NIPkgTransactionFlag transactions = NIPkgTransactionFlag.NIPkg_DefaultTransaction)
        {
            return new ClientLibraryRequest(files =>
            {
                CheckProxy();
                List<PackageMetadata> contents = feeds.SelectMany(ReadFeed).ToList();
                var found = includeDependencies ? Resolve(packages, contents, true) : packages.Select(packageString => Find(packageString, contents));
                files.AddRange(found.Select(package => CopyTo(package, outputDirectory)));
            });
        }

        // Copies the package files of installed packages out of the installed cache.
        public ClientLibraryRequest GetFromCache(string[] packages, string outputDirectory)
        {
            return new ClientLibraryRequest(files =>
            {
                List<PackageMetadata> installed = InstalledPackages();
                files.AddRange(packages.Select(packageString => CopyTo(Find(packageString, installed), outputDirectory)));
            });
        }

        public ClientLibraryRequest CreateFeed(string feedPath, NIPkgTransactionFlag transactions, object context)
        {
            return new ClientLibraryRequest(files =>
            {
                Directory.CreateDirectory(feedPath);
                File.WriteAllText(Path.Combine(feedPath, "Packages"), "");
            });
        }

        // Adds index entries whose Filename is the absolute path of each package in its own feed.
        public ClientLibraryRequest AddPackagesAbsoluteReferenceToFeed(string feedPath, IEnumerable<PackageFeedReference> references, NIPkgTransactionFlag transactions, object context)
        {
            return new ClientLibraryRequest(files =>
            {
                foreach (var reference in references)
                {
                    PackageMetadata package = Find(reference.Package.PackageString, ReadFeed(reference.FeedUri).Where(p => reference.Package.Matches(p)));
                    AppendToFeed(feedPath, package, Path.GetFullPath(package.FilePath));
                }
            });
        }

        // Adds index entries for package files, with their paths relative to the feed's folder.
        public ClientLibraryRequest AddPackagesToFeed(string feedPath, IEnumerable<string> packagePaths, NIPkgTransactionFlag transactions, object context)
        {
            return new ClientLibraryRequest(files =>
            {
                var feedUri = new Uri(Path.GetFullPath(feedPath).TrimEnd('/', '\\') + "/");
                foreach (string packagePath in packagePaths)
                    AppendToFeed(feedPath, ReadPackageFile(packagePath), Uri.UnescapeDataString(feedUri.MakeRelativeUri(new Uri(Path.GetFullPath(packagePath))).ToString()));
            });
        }

        #endregion
    }
}
