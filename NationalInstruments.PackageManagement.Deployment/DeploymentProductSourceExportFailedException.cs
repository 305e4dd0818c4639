using System;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product's source export fails.
    /// </summary>
    public class DeploymentProductSourceExportFailedException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentProductSourceExportFailedException"/> class.
        /// </summary>
        /// <param name="productDefinition">The deployment product that is responsibile for the exception.</param>
        /// <param name="deploymentSource">The deployment source related to the exception.</param>
        /// <param name="packageManager">The packageManager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentProductSourceExportFailedException(
            MediaProductDefinition productDefinition,
            DeploymentSource deploymentSource,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentProductSourceExportFailed, packageManager, new[] { productDefinition.Name },
                innerExceptions)
        {
            // Only productDefinition.Name goes into the message, so a null productDefinition fails
            // while the base arguments are evaluated. Both objects are kept whole so handlers can
            // inspect them.
            ProductDefinition = productDefinition;
            // The deployment source appears only on this property, never in the message text.
            DeploymentSource = deploymentSource;
        }

        /// <summary>
        /// Gets the deployment product that is responsibile for the exception.
        /// </summary>
        public MediaProductDefinition ProductDefinition { get; }

        /// <summary>
        /// Gets the deployment source that is responsibile for the exception.
        /// </summary>
        public DeploymentSource DeploymentSource { get; }
    }
}
