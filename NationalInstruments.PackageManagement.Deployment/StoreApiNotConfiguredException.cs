using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's store API source export fails because no store API is configured.
    /// </summary>
    public class StoreApiNotConfiguredException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StoreApiNotConfiguredException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public StoreApiNotConfiguredException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.StoreApiNotConfigured, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
