using System;
using System.Linq;
using NationalInstruments.PackageManagement.Core;
namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// When the deployment process encounters and invalid `Install.exe`.
    /// </summary>
    public class InvalidInstallerException : NIPkgException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidInstallerException"/> class.
        /// </summary>
        /// <param name="packageManager">The package manager.</param>
        /// <param name="innerExceptions">The inner exceptions.</param>
        public InvalidInstallerException(
            PackageManager packageManager,
            params Exception[] innerExceptions) :
            base(NIPkgResult.BadInstallerExecutable, packageManager, Enumerable.Empty<string>(),
                innerExceptions)
        {
        }
    }
}
