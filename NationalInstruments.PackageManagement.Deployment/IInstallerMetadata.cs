using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;
using NationalInstruments.PackageManagement.Store;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// What an installer tells of the products it installs.
    /// </summary>
    internal interface IInstallerMetadata
    {
        /// <summary>
        /// Lists the products an existing installer holds. An implementation may ignore the store
        /// API, as the offline one does.
        /// </summary>
        Task<IEnumerable<DeployableProduct>> GetProductsListAsync(PackageManager packageManager, StoreApi storeApi, CancellationToken cancellationToken);
    }
}
