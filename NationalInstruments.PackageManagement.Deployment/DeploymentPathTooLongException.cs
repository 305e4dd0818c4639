using System;
using System.Globalization;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When a deployment product exceeds the maximum length permitted by the file system.
    /// </summary>
    public class DeploymentPathTooLongException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentPathTooLongException"/> class.
        /// </summary>
        /// <param name="maxTotalPathLength">Maximum length of the total path.</param>
        /// <param name="path">The excessively long path.</param>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public DeploymentPathTooLongException(int maxTotalPathLength,
            string path,
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.DeploymentPathTooLong, packageManager,
                new[] { maxTotalPathLength.ToString(CultureInfo.InvariantCulture), path }, innerExceptions)
        {
        }
    }
}
