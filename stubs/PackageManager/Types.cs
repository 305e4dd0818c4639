// Stand-in for NI Package Manager's .NET client library (NI's product): the package, feed and error types its callers
// use. Result codes and their texts are the stand-in's own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NationalInstruments.PackageManagement.Core
{
    public enum NIPkgPlugin
    {
        File,
        Eula,
        MediaBuilder,
    }

    public enum NIPkgTransactionFlag
    {
        None = 0,
        NIPkg_DefaultTransaction = 0,
        NI_PACKAGE_TRANSACTION_NORMAL = 0,
    }

    public static class NIPkgVersion
    {
        public const string kNIPkgVersionStringCompiled = "20.7.0";
    }

    public static class NIPkgConstants
    {
        public const int kNIPkg_ErrPackageManagerPackageNotFound = -125001;
        public const int kNIPkg_WarningAutoRegisterFailed = 125002;
        public const int kNIPkg_WarningErrorGeneratingOutput = 125003;
        public const int kNIPkg_WarningProductDidNotExport = 125004;
    }

    public static class NIPkgResult
    {
        public const int ErrorFeedInvalid = -125101;
        public const int NIPKG_DIRECTORY_NOT_FOUND = -125102;
        public const int NI_PACKAGE_EC_PACKAGE_LOCATOR_NOT_SPECIFIED = -125103;
        public const int NI_PACKAGE_EC_NO_FETCH_STRATEGY_FOUND = -125104;
        public const int NI_PACKAGE_EC_ERROR_CREATING_FEED = -125105;
        public const int NIPkg_E_NoRegisteredFeedErrorCode = -125106;
        public const int NIPkg_E_OnlyPackagesExportErrorCode = -125107;
        public const int NIPkg_E_PackageLocatorPackageNotFoundInDownloadCacheErrorCode = -125108;
        public const int NIPkg_E_PackageNotFoundInFeedErrorCode = -125109;
        public const int BadInstallerExecutable = -125110;
        public const int DeploymentCouldNotLocatePackage = -125111;
        public const int DeploymentFilenameNotFoundForPackage = -125112;
        public const int DeploymentPackageFromAvailableFeeds = -125113;
        public const int DeploymentPackageFromDownloadCache = -125114;
        public const int DeploymentPackageFromFeed = -125115;
        public const int DeploymentPackageFromInline = -125116;
        public const int DeploymentPackageFromInstalledCache = -125117;
        public const int DeploymentPackageFromOriginalSource = -125118;
        public const int DeploymentPackageFromStoreApi = -125119;
        public const int DeploymentPathTooLong = -125120;
        public const int DeploymentProductSourceExportFailed = -125121;
        public const int DeprecatedInstallerEncountered = -125122;
        public const int IncompatibleInstallerVersion = -125123;
        public const int PackageManagerNotInstalled = -125124;
        public const int StoreApiNotConfigured = -125125;
        public const int ProxyAuthenticationRequired = -125126;
        public const int InvalidPackageFile = -125127;

        internal static readonly Dictionary<int, string> Descriptions = new Dictionary<int, string>
        {
            [NIPkgConstants.kNIPkg_ErrPackageManagerPackageNotFound] = "The package '{0}' ({1}) was not found.",
            [NIPkgConstants.kNIPkg_WarningAutoRegisterFailed] = "The feeds could not be registered.",
            [NIPkgConstants.kNIPkg_WarningErrorGeneratingOutput] = "An error occurred while generating the output.",
            [NIPkgConstants.kNIPkg_WarningProductDidNotExport] = "The product '{0}' did not export.",
            [ErrorFeedInvalid] = "The feed '{0}' is not a valid feed or holds no packages.",
            [NIPKG_DIRECTORY_NOT_FOUND] = "The NI Package Manager deployment support directory was not found.",
            [NI_PACKAGE_EC_PACKAGE_LOCATOR_NOT_SPECIFIED] = "No package locator strategy was specified.",
            [NI_PACKAGE_EC_NO_FETCH_STRATEGY_FOUND] = "No strategy could fetch the package: {0}",
            [NI_PACKAGE_EC_ERROR_CREATING_FEED] = "The feed '{0}' could not be created at '{1}'.",
            [NIPkg_E_NoRegisteredFeedErrorCode] = "No enabled registered feed holds the package '{0}' ({1}).",
            [NIPkg_E_OnlyPackagesExportErrorCode] = "The package '{0}' ({1}) can only be exported as a package, not through a feed.",
            [NIPkg_E_PackageLocatorPackageNotFoundInDownloadCacheErrorCode] = "The package was not found in the download cache.",
            [NIPkg_E_PackageNotFoundInFeedErrorCode] = "The package '{0}' ({1}) was not found in the feed '{2}'.",
            [BadInstallerExecutable] = "The installer is not valid.",
            [DeploymentCouldNotLocatePackage] = "The package '{0}' ({1}, {2}) could not be located.",
            [DeploymentFilenameNotFoundForPackage] = "No file was found for the package '{0}' ({1}, {2}).",
            [DeploymentPackageFromAvailableFeeds] = "The package could not be taken from the available feeds.",
            [DeploymentPackageFromDownloadCache] = "The package could not be taken from the download cache.",
            [DeploymentPackageFromFeed] = "The package could not be taken from the feed '{0}'.",
            [DeploymentPackageFromInline] = "The package could not be taken from the file '{0}'.",
            [DeploymentPackageFromInstalledCache] = "The package could not be taken from the installed cache.",
            [DeploymentPackageFromOriginalSource] = "The package could not be taken from its original source feed.",
            [DeploymentPackageFromStoreApi] = "The package could not be taken from the NI Store.",
            [DeploymentPathTooLong] = "A path of the export exceeds {0} characters: '{1}'.",
            [DeploymentProductSourceExportFailed] = "A source of the product '{0}' failed to export.",
            [DeprecatedInstallerEncountered] = "The installer '{0}' is of a deprecated kind.",
            [IncompatibleInstallerVersion] = "The installer's version {0} is newer than this library supports.",
            [PackageManagerNotInstalled] = "NI Package Manager is not installed.",
            [StoreApiNotConfigured] = "The NI Store is not configured or NI connectivity is disabled.",
            [ProxyAuthenticationRequired] = "The proxy '{0}' requires authentication.",
            [InvalidPackageFile] = "The file '{0}' is not a package.",
        };
    }

    public class NIPkgException : Exception
    {
        public NIPkgException(int errorCode, PackageManager packageManager, IEnumerable<string> arguments = null, IEnumerable<Exception> innerExceptions = null)
            : base(Describe(errorCode, arguments), InnerExceptionOf(innerExceptions?.ToList()))
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }

        // One inner exception as it is; more than one together in an AggregateException.
        private static Exception InnerExceptionOf(List<Exception> innerExceptions) =>
            innerExceptions?.Count > 1 ? new AggregateException(innerExceptions) : innerExceptions?.FirstOrDefault();

        internal static string Describe(int errorCode, IEnumerable<string> arguments)
        {
            string text;
            if (!NIPkgResult.Descriptions.TryGetValue(errorCode, out text))
                text = "NI Package Manager error " + errorCode + ".";
            object[] values = (arguments ?? Enumerable.Empty<string>()).Cast<object>().ToArray();
            return string.Format(CultureInfo.CurrentCulture, text, values.Concat(Enumerable.Repeat((object)"", 3)).ToArray());
        }
    }

    public class PackageId : IEquatable<PackageId>
    {
        public PackageId(string packageName) : this(packageName, null, null)
        {
        }

        public PackageId(string packageName, string version, string architecture)
        {
            PackageName = packageName;
            Version = version;
            Architecture = architecture;
        }

        public string PackageName { get; }

        public string Version { get; }

        public string Architecture { get; }

        // "name" or "name=version", the name followed by ":architecture" when the id has one ("name:windows_x64=1.0").
        public string PackageString => (string.IsNullOrEmpty(Architecture) ? PackageName : PackageName + ":" + Architecture)
            + (string.IsNullOrEmpty(Version) ? "" : "=" + Version);

        internal static PackageId Parse(string packageString)
        {
            string[] parts = packageString.Split('='), name = parts[0].Split(':');
            return new PackageId(name[0].Trim(), parts.Length > 1 ? parts[1].Trim() : null, name.Length > 1 ? name[1].Trim() : null);
        }

        internal bool Matches(PackageMetadata package)
        {
            return package.PackageName == PackageName && (string.IsNullOrEmpty(Version) || package.Version == Version)
                && (string.IsNullOrEmpty(Architecture) || package.Architecture == Architecture);
        }

        public bool Equals(PackageId other) => other != null && PackageName == other.PackageName && Version == other.Version && Architecture == other.Architecture;

        public override bool Equals(object obj) => Equals(obj as PackageId);

        public override int GetHashCode() => (PackageName + "\n" + Version + "\n" + Architecture).GetHashCode();
    }

    // A package's control stanza: "Key: Value" lines, as a feed's Packages index and a stand-in package file hold it.
    public class PackageMetadata : IEquatable<PackageMetadata>
    {
        private readonly Dictionary<string, string> _attributes;

        internal PackageMetadata(Dictionary<string, string> attributes, string feedDirectory)
        {
            _attributes = attributes;
            FeedDirectory = feedDirectory;
        }

        public string PackageName => GetAttribute("Package", CultureInfo.InvariantCulture);

        public string Version => GetAttribute("Version", CultureInfo.InvariantCulture);

        public string Architecture => GetAttribute("Architecture", CultureInfo.InvariantCulture) ?? "all";

        public string Filename => GetAttribute("Filename", CultureInfo.InvariantCulture);

        public NIPkgPlugin Plugin
        {
            get
            {
                NIPkgPlugin plugin;
                return Enum.TryParse((GetAttribute("Plugin", CultureInfo.InvariantCulture) ?? "").Replace("-", ""), true, out plugin) ? plugin : NIPkgPlugin.File;
            }
        }

        internal string FeedDirectory { get; }

        internal string FilePath => Path.Combine(FeedDirectory, Filename);

        internal Dictionary<string, string> Attributes => _attributes;

        internal IEnumerable<string> Dependencies =>
            (GetAttribute("Depends", CultureInfo.InvariantCulture) ?? "").Split(',')
                .Select(dependency => dependency.Split('|')[0].Split('(')[0].Trim()).Where(name => name.Length > 0);

        public string GetAttribute(string name, CultureInfo culture)
        {
            string value;
            return _attributes.TryGetValue(name, out value) ? value : null;
        }

        public bool Equals(PackageMetadata other) => other != null && PackageName == other.PackageName && Version == other.Version && Architecture == other.Architecture;

        public override bool Equals(object obj) => Equals(obj as PackageMetadata);

        public override int GetHashCode() => (PackageName + "\n" + Version + "\n" + Architecture).GetHashCode();
    }

    public class FeedConfiguration
    {
        // The stand-in checks no signatures, so it does not keep trusted.
        public FeedConfiguration(string name, string uri, bool enabled = true, bool trusted = false)
        {
            Name = name;
            Uri = uri;
            Enabled = enabled;
        }

        public string Name { get; }

        public string Uri { get; }

        public bool Enabled { get; }
    }

    public class PackageFeedReference
    {
        public PackageFeedReference(PackageId package, string feedUri)
        {
            Package = package;
            FeedUri = feedUri;
        }

        public PackageId Package { get; }

        public string FeedUri { get; }
    }

    public class ConfigurationKeyAvailableEventArgs : EventArgs
    {
        public KeyValuePair<string, string> Configuration { get; set; }

        public object Context { get; set; }
    }

    public class FeedConfigurationAvailableEventArgs : EventArgs
    {
        public FeedConfiguration FeedConfiguration { get; set; }

        public object Context { get; set; }
    }

    public class PackageMetadataEventArgs : EventArgs
    {
        public PackageMetadata PackageMetadata { get; set; }

        public object Context { get; set; }
    }
}

namespace NationalInstruments.PackageManagement.UI.Shared
{
    public class NIPkgProxyAuthenticationRequiredEventArgs : EventArgs
    {
        public string ProxyUrl { get; set; }

        public bool Handled { get; set; }
    }
}

namespace NationalInstruments.PackageManagement.Loggers
{
    public interface ILogger
    {
        void Log(string message);
    }
}
