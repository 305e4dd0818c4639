using System;
using NationalInstruments.PackageManagement.Store;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Contains configurations to use the Store Api.
    /// </summary>
    public class StoreApiConfiguration
    {
        /// <summary>
        /// Constructor. Sets the user agent to be used in all instances, the way to get the service definition and if use preview.
        /// </summary>
        public StoreApiConfiguration(Uri serviceLocatorUri, string serviceLocatorKey, bool usePreview, string userAgent, string proxyServer = null)
        {
            // Builds a CachedServiceDefinitionFactory from the locator URI and key and passes it
            // the same user agent, so the service lookup sends the agent used for Store calls.
            ServiceDefinitionFactory = new CachedServiceDefinitionFactory(serviceLocatorUri, serviceLocatorKey, userAgent);
            UsePreview = usePreview;
            UserAgent = userAgent;
            // The proxy server is optional and stays null when not passed.
            ProxyServer = proxyServer;
        }

        /// <summary>
        /// Constructor. Sets the user agent to be used in all instances, the way to get the service definition and if use preview.
        /// </summary>
        public StoreApiConfiguration(IServiceDefinitionFactory serviceDefinitionFactory, bool usePreview, string userAgent, string proxyServer = null)
        {
            // Uses the caller's factory as given, so any IServiceDefinitionFactory can replace the
            // cached one. These settings have private setters and stay fixed after construction;
            // only StoreRequestExecutor can change later.
            ServiceDefinitionFactory = serviceDefinitionFactory;
            UsePreview = usePreview;
            UserAgent = userAgent;
            ProxyServer = proxyServer;
        }

        /// <summary>
        /// Service definition factory to query Store API URI. Possible
        /// implementations for any .net version include
        /// <see cref="NationalInstruments.PackageManagement.Store.CachedServiceDefinitionFactory"/>
        /// </summary>
        public IServiceDefinitionFactory ServiceDefinitionFactory { get; private set; }

        /// <summary>
        /// Indicates wether the preview version of the Store API should
        /// be used instead of the released version.
        /// </summary>
        public bool UsePreview { get; private set; }

        /// <summary>
        /// The HTTP user agent that should be used when calling Store Api from this
        /// Mechanism. This should be unique and cannot be "Fiddler".
        /// </summary>
        public string UserAgent { get; private set; }

        /// <summary>
        /// The ProxyServer that should be used when calling Store Api from this
        /// Mechanism. This should in the form "serveraddress:port".
        /// </summary>
        public string ProxyServer { get; private set; }

        /// <summary>
        /// When this property is set, this <see cref="IStoreRequestExecutor"/> instance will
        /// override any default configuration for <c>HttpClientHandler</c> / <c>HttpClient</c>.
        /// </summary>
        public IStoreRequestExecutor StoreRequestExecutor { get; set; }
    }
}
