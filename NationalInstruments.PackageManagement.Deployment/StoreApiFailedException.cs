using NationalInstruments.PackageManagement;
using System;
namespace NationalInstruments.PackageManagement.Deployment {
	/// <summary>
	/// This exception is thrown when the Store API returns failure.
	/// </summary>
	public class StoreApiFailedException : NIPkgDeploymentException {
		/// <summary>
		/// Initializes an instance of the <see cref="NationalInstruments.PackageManagement.Deployment.StoreApiFailedException"/> exception.
		/// </summary>
		public StoreApiFailedException() : base(LocalizedStrings.NIpkgDeploymentException_StoreApiFailed, NIPkgDeploymentException.DeploymentExceptions.StoreApiFailed) {
		}

		/// <summary>
		/// Initializes the <see cref="NationalInstruments.PackageManagement.Deployment.StoreApiFailedException"/> exception with inner exception.
		/// </summary>
		/// <param name="inner">Inner exception.</param>
		public StoreApiFailedException(Exception inner) : base(LocalizedStrings.NIpkgDeploymentException_StoreApiFailed, NIPkgDeploymentException.DeploymentExceptions.StoreApiFailed, inner) {
		}
	}
}
