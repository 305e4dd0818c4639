using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.ExtensionMethods;
using NationalInstruments.PackageManagement.Store;
using NationalInstruments.PackageManagement.Tools;
using NationalInstruments.PackageManagement.UI.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Class containing information about the deployment
    /// </summary>
    public class DeploymentExportInformation : IFeedLocatorInformation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentExportInformation"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="outputDir">The output dir.</param>
        /// <param name="progressReporter">The progress reporter.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public DeploymentExportInformation(PackageManager packageManager, string outputDir, IProgress<ExportProgress> progressReporter, CancellationToken cancellationToken,
            EventHandler<ExportedPackageEventArgs> onPackageExported, EventHandler<ExportedPackageEventArgs> onEulaExported, EventHandler<ProxyAuthenticationRequiredEventArgs> onProxyAuthenticationRequired)
        {
            // Starts empty. Keys stay ordered by the default string comparer, so enumeration order
            // does not follow insertion order.
            PackageFilenames = new SortedDictionary<string, string>();

            PackageManager = packageManager;
            // The transactional feeds share this instance's package manager, so feed changes go
            // through the same session.
            TransactionFeeds = new TransactionalFeeds(packageManager);
            OverallProgressReporter = progressReporter;
            OutputDir = outputDir;
            CancellationToken = cancellationToken;

            PackageExported = onPackageExported;
            EulaExported = onEulaExported;
            ProxyAuthenticationRequired = onProxyAuthenticationRequired;
        }

        #endregion

        #region Public Events

        /// <summary>
        /// The event that contains notifications about a proxy authentication required event.
        /// </summary>
        public event EventHandler<ProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired;

        /// <summary>
        /// Event that weill be triggered when a package has been exported
        /// </summary>
        public event EventHandler<ExportedPackageEventArgs> PackageExported;

        /// <summary>
        /// Event that weill be triggered when a package eula has been exported
        /// </summary>
        public event EventHandler<ExportedPackageEventArgs> EulaExported;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the output directory.
        /// </summary>
        /// <value>
        /// The output directory.
        /// </value>
        public string OutputDir { get; }

        /// <summary>
        /// Gets the output bin directory.
        /// </summary>
        /// <value>
        /// The bin directory.
        /// </value>
        public string BinDir => Path.Combine(OutputDir, BinDirectoryName);

        /// <summary>
        /// Gets the output feeds directory.
        /// </summary>
        /// <value>
        /// The output feeds directory.
        /// </value>
        public string FeedsDir => Path.Combine(OutputDir, FeedsDirectoryName);

        /// <summary>
        /// Gets the output pool directory.
        /// </summary>
        /// <value>
        /// The output pool directory.
        /// </value>
        public string PoolDir => Path.Combine(OutputDir, PoolDirectoryName);

        /// <summary>
        /// Gets the package manager.
        /// </summary>
        /// <value>
        /// The package manager.
        /// </value>
        public PackageManager PackageManager { get; }

        /// <summary>
        /// Gets or sets the store API
        /// </summary>
        /// <value>
        /// The store API
        /// </value>
        public StoreApi StoreApi { get; set; }

        /// <summary>
        /// Gets or sets the package cache directory
        /// </summary>
        /// <value>
        /// The package cache directory
        /// </value>
        public string DownloadCacheDirectory { get; set; }

        /// <summary>
        /// Whether to skip querying the store for latest information about our dependencies
        /// </summary>
        public bool SkipStoreSearch { get; set; }

        /// <summary>
        /// Null means the configuration has not been queried yet. After the first read, this holds
        /// the cached result.
        /// </summary>
        private bool? _isNIConnectivityEnabled = null;

        /// <summary>
        /// Gets whether NI connectivity is enabled on the current system
        /// </summary>
        public bool IsNIConnectivityEnabled
        {
            get
            {
                // The configuration query blocks and runs at most once per instance. Later reads
                // return the cached value even if the configuration changes in the meantime.
                if (_isNIConnectivityEnabled == null)
                {
                    _isNIConnectivityEnabled = GetNIConnectivityConfiguration(PackageManager);
                }

                // The branch above has always assigned a value by this point, so the default is
                // never used here.
                return _isNIConnectivityEnabled.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Gets or sets the package deployment options
        /// </summary>
        public PackageDeploymentOptions Options { get; set; }

        /// <summary>
        /// Gets the total progress reporter
        /// </summary>
        public IProgress<ExportProgress> OverallProgressReporter { get; }

        /// <summary>
        /// Gets the total progress
        /// </summary>
        public double OverallProgress { get; private set; }

        /// <summary>
        /// Gets the cancellation token.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Gets and sets the exported package filenames
        /// </summary>
        public SortedDictionary<string, string> PackageFilenames { get; set; }

        /// <summary>
        /// Gets the transactional portion of the feed cache
        /// </summary>
        public TransactionalFeeds TransactionFeeds { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Process that one package has been exported
        /// </summary>
        /// <param name="exportedPackage">exported package</param>
        /// <param name="packagePath">exported package path</param>
        /// <param name="context">object to pass between the SUT and the calling code.</param>
        public void OnPackageExported(PackageMetadata exportedPackage, string packagePath, object context = null)
        {
            // With no subscribers this is a no-op. Each call builds fresh event args, so handlers
            // never share an instance.
            PackageExported?.Invoke(this, new ExportedPackageEventArgs()
            {
                ExportedPackage = exportedPackage,
                ExportedPackagePath = packagePath,
                Context = context
            });

        }

        /// <summary>
        /// Process that one package's eula has been exported
        /// </summary>
        /// <param name="exportedPackage">exported package</param>
        /// <param name="packagePath">exported package path</param>
        /// <param name="context">object to pass between the SUT and the calling code.</param>
        public void OnEulaExported(PackageMetadata exportedPackage, string packagePath, object context = null)
        {
            EulaExported?.Invoke(this, new ExportedPackageEventArgs()
            {
                ExportedPackage = exportedPackage,
                ExportedPackagePath = packagePath,
                Context = context
            });
        }

        /// <summary>
        /// Process that a proxy authentication request.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event infromation.</param>
        public void OnProxyAuthenticationRequired(object sender, ProxyAuthenticationRequiredEventArgs e)
        {
            ProxyAuthenticationRequired?.Invoke(sender, e);
        }

        /// <summary>
        /// Reports the overall progress
        /// </summary>
        /// <param name="text">The progress text</param>
        public void ReportOverallProgress(string text)
        {
            // Re-sends the current total with new text without changing it.
            OnProgressReported(OverallProgress, text);
        }

        /// <summary>
        /// Accumulates the overall percentage
        /// </summary>
        /// <param name="cumulativePercentage">The cumulative percentage</param>
        /// <param name="text">The progress text</param>
        public void ReportOverallCumulativeProgress(double cumulativePercentage, string text)
        {
            double accumulatedProgress;
            // The add and the read happen under one lock, so each caller gets its own running
            // total. For example, starting at 10, two concurrent calls adding 5 report 15 and 20,
            // never 20 twice.
            lock (_overallProgressLock)
            {
                // The total is not capped. Callers must size their increments so the sum lands at
                // the intended maximum, such as 100.
                OverallProgress += cumulativePercentage;
                accumulatedProgress = OverallProgress;
            }

            // The report is sent outside the lock, so concurrent reports can reach the reporter in
            // a different order than their totals.
            OnProgressReported(accumulatedProgress, text);
        }

        /// <summary>
        /// Sets the overall progress
        /// </summary>
        /// <param name="percentage">The percentage value</param>
        /// <param name="text">The progress text</param>
        public void ReportProgress(double percentage, string text)
        {
            // Ensure that multiple threads do not update the progress at the same time.
            lock (_overallProgressLock)
            {
                // This replaces the accumulated total outright. Later cumulative calls add on top
                // of this value.
                OverallProgress = percentage;
            }

            OnProgressReported(percentage, text);
        }

        /// <summary>
        /// Called to report download progress
        /// </summary>
        /// <param name="percentage">download percentage</param>
        /// <param name="text">The message to report.</param>
        protected void OnProgressReported(double percentage, string text)
        {
            // Invariant culture keeps the number format in the debug line the same on every
            // locale.
            CustomDebug.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} : {1}", text, percentage));
            // When no reporter was supplied, progress only reaches the debug output.
            OverallProgressReporter?.Report(new ExportProgress()
            {
                Percentage = percentage,
                Text = text
            });
        }

        /// <summary>
        /// Provides a unique feed name for each subsequent call in order to prevent name collisions between feeds.
        /// </summary>
        /// <param name="baseFeedName">The base name for the feed. The actual generated name will match this string closely.</param>
        /// <returns>A unique rule name.</returns>
        public string GenerateUniqueFeedName(string baseFeedName)
        {
            // This lock is here just in case anyone decides to make package deployment multi-threaded.
            int feedCounter = Interlocked.Increment(ref _uniqueFeedNameCounter);

            // Interlocked gives each call a distinct counter value, starting at 1, even across
            // threads. Repeated base names therefore reach the helper with different counters.
            return FeedNameHelper.CreateValidFeedNameFromStringAndCounter(baseFeedName, feedCounter);
        }

        /// <summary>
        /// Responds to the NIPkg ProxyAuthentication required event and bubbles up through our
        /// OnProxyAUthenticationRequired event.
        /// </summary>
        public void PackageManager_ProxyAuthenticationRequired(object sender, NIPkgProxyAuthenticationRequiredEventArgs e)
        {
            // new Uri throws if the NIPkg proxy URL is null or not a valid absolute URI. Handled
            // starts false, so it stays unhandled when no one subscribes.
            ProxyAuthenticationRequiredEventArgs packageDeploymentArgs = new ProxyAuthenticationRequiredEventArgs()
            {
                ProxyUrl = new Uri(e.ProxyUrl),
                Handled = false
            };

            OnProxyAuthenticationRequired(sender, packageDeploymentArgs);

            // Must run after the event is raised, so the subscriber's decision flows back to the
            // NIPkg request.
            e.Handled = packageDeploymentArgs.Handled;
        }

        /// <summary>
        /// Responds to the StoreApi ProxyAuthenticationRequired event and bubbles up through our
        /// OnProxyAUthenticationRequired event.
        /// </summary>
        public void StoreApi_ProxyAuthenticationRequired(object sender, Store.ProxyAuthenticationRequiredEventArgs e)
        {
            // Builds a separate Uri from the store's URL text, so the store's args object is not
            // shared with our subscribers.
            ProxyAuthenticationRequiredEventArgs packageDeploymentArgs = new ProxyAuthenticationRequiredEventArgs()
            {
                ProxyUrl = new Uri(e.ProxyUrl.ToString()),
                Handled = false
            };

            OnProxyAuthenticationRequired(sender, packageDeploymentArgs);

            // Copies the subscriber's decision back to the store after the event has been raised.
            e.Handled = packageDeploymentArgs.Handled;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the NIConnectivity configuration setting.
        /// </summary>
        static internal bool GetNIConnectivityConfiguration(PackageManager packageManager)
        {
            // Both default to true. With no package manager, or with keys that are absent or
            // unparsable, connectivity counts as enabled.
            bool enableNIConnectivity = true;
            bool allowNIConnectivity = true;

            // To find out if NI connectivity is enabled, let's query Package Manager.
            if (packageManager != null)
            {
                EventHandler<NationalInstruments.PackageManagement.Core.ConfigurationKeyAvailableEventArgs> queryConfigurationKeyEventHandler =
                    delegate (object sender, NationalInstruments.PackageManagement.Core.ConfigurationKeyAvailableEventArgs e)
                    {
                        bool decodedValue;

                        // Key names are compared exactly, so they are case-sensitive. A value that
                        // fails to parse leaves the current setting unchanged. If a key arrives
                        // more than once, the last parsable value wins.
                        if (e.Configuration.Key == "nipkg.enable-NI-connectivity" && e.Configuration.Value.TryParseBool(out decodedValue))
                        {
                            enableNIConnectivity = decodedValue;
                        }
                        else if (e.Configuration.Key == "allow-NI-connectivity" && e.Configuration.Value.TryParseBool(out decodedValue))
                        {
                            allowNIConnectivity = decodedValue;
                        }
                    };

                // The handler is subscribed before the request starts so that no configuration
                // events are missed.
                packageManager.ConfigurationKeyAvailable += queryConfigurationKeyEventHandler;

                try
                {
                    using (var request = packageManager.GetConfigurations())
                    {
                        // Blocks until the request finishes delivering configuration events. Only
                        // after this are the two flags final.
                        request.WaitUntilRequestCompletes();
                    }
                }
                finally
                {
                    // The finally block detaches the handler even if the request throws. Without
                    // it, the handler would keep receiving later configuration events and keep
                    // this closure alive.
                    packageManager.ConfigurationKeyAvailable -= queryConfigurationKeyEventHandler;
                }
            }

            // Connectivity is enabled only when both settings allow it. Either one being false
            // disables it.
            return enableNIConnectivity && allowNIConnectivity;
        }
        #endregion

        #region Private Fields

        /// <summary>
        /// Changed only through Interlocked.Increment. The first generated name uses 1.
        /// </summary>
        private int _uniqueFeedNameCounter = 0;

        /// <summary>
        /// Guards every write to OverallProgress, and the read paired with it.
        /// </summary>
        private readonly object _overallProgressLock = new object();

        #endregion

        #region Static Fields

        /// <summary>
        /// Name of the bin directory to contain the export folder's assets.
        /// </summary>
        public static string BinDirectoryName = "bin";

        /// <summary>
        /// Name of the feeds directory to contain the export folder's feeds.
        /// </summary>
        public static string FeedsDirectoryName = "feeds";

        /// <summary>
        /// Name of the pool directory to contain the export folder's packages.
        /// </summary>
        public static string PoolDirectoryName = "pool";

        /// <summary>
        /// Name of the definition file to contain the export folder's deployment information.
        /// </summary>
        public static string SuiteDefinitionFileName = "suite.dat";

        /// <summary>
        /// Name of the pkg ini file to advise PM to install nidotnet based products using dotnet feeds.
        /// </summary>
        public static string NipkgIniFileName = "nipkg.ini";

        #endregion
    }
}
