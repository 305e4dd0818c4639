// Stand-in for the client of NI's Store service (NI's online catalog; NI's product). Instead of the service it reads a
// local catalog: a JSON file {"Items": [StoreItem, ...]} at the location that the service definition names (a file
// URI), and answers the queries from it. Given a proxy server, each query raises ProxyAuthenticationRequired and goes
// on only when a handler sets Handled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Store.Models;

namespace NationalInstruments.PackageManagement.Store
{
    public interface IServiceDefinitionFactory
    {
        // Where the service, here its catalog file, is.
        Uri ServiceLocatorUri { get; }
    }

    public class CachedServiceDefinitionFactory : IServiceDefinitionFactory
    {
        public CachedServiceDefinitionFactory(Uri serviceLocatorUri, string serviceLocatorKey, string userAgent)
        {
            ServiceLocatorUri = serviceLocatorUri;
        }

        public Uri ServiceLocatorUri { get; }
    }

    public interface IStoreRequestExecutor
    {
        Task<string> GetStringAsync(Uri uri);
    }

    public class ProxyAuthenticationRequiredEventArgs : EventArgs
    {
        public Uri ProxyUrl { get; set; }

        public bool Handled { get; set; }
    }

    public class StoreParameters
    {
        public string Query { get; set; }

        public string ItemId { get; set; }

        public string PackageName { get; set; }

        public StoreSearchParameters SearchParameters { get; set; }

        public class StoreSearchParameters
        {
        }
    }

    public class StoreApi : IDisposable
    {
        private readonly string _proxyServer;
        private List<StoreItem> _items;

        public StoreApi(string userAgent, string proxyServer)
        {
            _proxyServer = proxyServer;
        }

        public event EventHandler<ProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired;

        public bool UsePreview { get; set; }

        public IStoreRequestExecutor RequestExecutor { get; set; }

        public async Task InitAsync(IServiceDefinitionFactory serviceDefinitionFactory, CultureInfo culture)
        {
            Uri catalog = serviceDefinitionFactory.ServiceLocatorUri;
            string json = RequestExecutor != null ? await RequestExecutor.GetStringAsync(catalog) : File.ReadAllText(catalog.LocalPath);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                _items = ((StoreCatalog)new DataContractJsonSerializer(typeof(StoreCatalog)).ReadObject(stream)).Items ?? new List<StoreItem>();
        }

        private void Request()
        {
            if (_items == null)
                throw new InvalidOperationException("The Store API is not initialized.");
            if (string.IsNullOrEmpty(_proxyServer))
                return;
            var args = new ProxyAuthenticationRequiredEventArgs { ProxyUrl = new Uri(_proxyServer) };
            ProxyAuthenticationRequired?.Invoke(this, args);
            if (!args.Handled)
                throw new UnauthorizedAccessException("The proxy " + _proxyServer + " requires authentication.");
        }

        private static IEnumerable<StoreInstaller> Installers(StoreItem item) => (item.DownloadItems ?? new List<StoreDownloadItem>()).SelectMany(download => download.Installers ?? new List<StoreInstaller>());

        // The items whose installers' updates carry the package, with those versions and the installers' repositories.
        public Task<StoreSearchResponse<StorePackageSearchResult>> SearchPackageAsync(StoreParameters parameters)
        {
            Request();
            var results = _items.Select(item => new StorePackageSearchResult
            {
                MatchedPackages = Installers(item).SelectMany(installer => installer.Updates ?? new List<StoreItemUpdate>())
                    .Where(update => update.PackageName == parameters.PackageName).Select(update => new StorePackage { Version = update.PackageVersion }).ToList(),
                Feeds = Installers(item).Where(installer => (installer.Updates ?? new List<StoreItemUpdate>()).Any(update => update.PackageName == parameters.PackageName))
                    .SelectMany(installer => installer.Repositories ?? new List<StoreFeed>()).ToList(),
            }).Where(result => result.MatchedPackages.Any()).ToList();
            return Task.FromResult(new StoreSearchResponse<StorePackageSearchResult> { TotalItems = results.Count, Results = results });
        }

        // The items whose id, name or installer ids match the query ("*" stands for any text).
        public Task<StoreSearchResponse<StoreItem>> GetItemsAsync(StoreParameters parameters)
        {
            Request();
            var pattern = new Regex("^" + Regex.Escape(parameters.Query ?? "*").Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            var results = _items.Where(item => new[] { item.Id, item.Name }.Concat(Installers(item).Select(installer => installer.Guid)).Any(text => text != null && pattern.IsMatch(text))).ToList();
            return Task.FromResult(new StoreSearchResponse<StoreItem> { TotalItems = results.Count, Results = results });
        }

        public Task<StoreItem> GetItemAsync(StoreParameters parameters)
        {
            Request();
            return Task.FromResult(_items.FirstOrDefault(item => item.Id == parameters.ItemId));
        }

        public void Dispose()
        {
        }
    }
}

namespace NationalInstruments.PackageManagement.Store.Models
{
    [DataContract]
    public class StoreCatalog
    {
        [DataMember] public List<StoreItem> Items { get; set; }
    }

    [DataContract]
    public class StoreItem
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string ShortDescription { get; set; }
        [DataMember] public bool IsSuite { get; set; }
        [DataMember] public List<StoreDownloadItem> DownloadItems { get; set; }
    }

    [DataContract]
    public class StoreDownloadItem
    {
        [DataMember] public List<StoreInstaller> Installers { get; set; }
    }

    [DataContract]
    public class StoreInstaller
    {
        [DataMember] public string Guid { get; set; }
        [DataMember] public List<StoreItemSuiteContent> SuiteContents { get; set; }
        [DataMember] public List<StoreItemUpdate> Updates { get; set; }
        [DataMember] public List<StoreFeed> Repositories { get; set; }
    }

    [DataContract]
    public class StoreItemSuiteContent
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string ShortDescription { get; set; }
        [DataMember] public string PackageName { get; set; }
        [DataMember] public string PackageVersion { get; set; }
        [DataMember] public string Architecture { get; set; }
        [DataMember] public string DownloadItemVersion { get; set; }
        [DataMember] public bool Preselected { get; set; }
        [DataMember] public List<StoreFeed> Feeds { get; set; }
    }

    [DataContract]
    public class StoreItemUpdate
    {
        [DataMember] public string UpdateVersion { get; set; }
        [DataMember] public string PackageName { get; set; }
        [DataMember] public string PackageVersion { get; set; }
        [DataMember] public string Architecture { get; set; }
    }

    [DataContract]
    public class StoreFeed
    {
        [DataMember] public string Path { get; set; }
        [DataMember] public string PackageName { get; set; }
        [DataMember] public string FeedType { get; set; }
    }

    public class StorePackage
    {
        public string Version { get; set; }
    }

    public class StorePackageSearchResult
    {
        public List<StorePackage> MatchedPackages { get; set; }
        public List<StoreFeed> Feeds { get; set; }
    }

    public class StoreSearchResponse<T>
    {
        public int TotalItems { get; set; }
        public List<T> Results { get; set; }
    }
}
