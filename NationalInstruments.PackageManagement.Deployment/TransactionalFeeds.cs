using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Registers with NI Package Manager the feeds that an export needs only for a while, and removes them again.
    /// </summary>
    public class TransactionalFeeds
    {
        private readonly PackageManager _packageManager;
        private readonly List<FeedConfiguration> _registeredFeeds = new List<FeedConfiguration>();
        private readonly List<string> _addedFeedNames = new List<string>();

        public TransactionalFeeds(PackageManager packageManager)
        {
            _packageManager = packageManager;
        }

        /// <summary>
        /// Reads the feeds that are registered already.
        /// </summary>
        public async Task Initialize()
        {
            EventHandler<FeedConfigurationAvailableEventArgs> handler = (sender, e) =>
            {
                // The event is raised for every feed request the package manager serves; checking
                // the context keeps configurations requested by other callers out of this list.
                if (ReferenceEquals(e.Context, this))
                {
                    _registeredFeeds.Add(e.FeedConfiguration);
                }
            };
            // Clearing first lets Initialize be called again without duplicating entries.
            _registeredFeeds.Clear();
            // The handler is attached before the request starts so no configuration is missed, and
            // the finally block detaches it even when the request fails.
            _packageManager.FeedConfigurationAvailable += handler;
            try
            {
                using (var request = _packageManager.GetFeedConfigurations(context: this))
                {
                    await request.WaitUntilRequestCompletesAsync();
                }
            }
            finally
            {
                _packageManager.FeedConfigurationAvailable -= handler;
            }
        }

        /// <summary>
        /// Returns the URI of the registered feed at feedPath, registering it under feedName if it is not yet.
        /// </summary>
        public async Task<string> RegisterFeedIfNeeded(string feedPath, string feedName)
        {
            // Only local paths are compared, since feeds with a "://" scheme are not file paths.
            // Full paths are compared case-insensitively, so "C:\feeds\a" matches
            // "c:\FEEDS\b\..\a".
            var registered = _registeredFeeds.FirstOrDefault(feed => !feed.Uri.Contains("://") && string.Equals(Path.GetFullPath(feed.Uri), Path.GetFullPath(feedPath), StringComparison.OrdinalIgnoreCase));
            if (registered != null)
            {
                return registered.Uri;
            }

            var added = new FeedConfiguration(feedName, feedPath);
            await PackageManagerHelper.AddFeedConfigurationsAsync(new[] { added }, _packageManager);
            _registeredFeeds.Add(added);
            _addedFeedNames.Add(feedName);
            return added.Uri;
        }

        /// <summary>
        /// Removes the feeds that this instance registered.
        /// </summary>
        public async Task Terminate()
        {
            if (_addedFeedNames.Any())
            {
                await PackageManagerHelper.RemoveFeedConfigurationsAsync(_addedFeedNames.ToList(), _packageManager);
                // Feeds that were registered before this instance ran are never removed; only
                // names recorded in _addedFeedNames are.
                _registeredFeeds.RemoveAll(feed => _addedFeedNames.Contains(feed.Name));
                _addedFeedNames.Clear();
            }
        }
    }
}
