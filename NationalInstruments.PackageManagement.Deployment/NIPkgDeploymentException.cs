using System;
namespace NationalInstruments.PackageManagement.Deployment {
	/// <summary>
	/// This exception is thrown when the NIPackage exception returns an error.
	/// </summary>
	public class NIPkgDeploymentException : Exception {
		/// <summary>
		/// Initializes an instance of <see cref="NationalInstruments.PackageManagement.Deployment.NIPkgDeploymentException"/>.
		/// </summary>
		/// <param name="message">Message that explains more about the exception.</param>
		/// <param name="errorCode">Exception Error codes as given by  <see cref="NIPkgDeploymentException.DeploymentExceptions"/>.</param>
		public NIPkgDeploymentException(string message, DeploymentExceptions errorCode) : base(message) {
			// ErrorCode is a plain Int32, so the enum is cast to its numeric value; StoreApiFailed
			// gives -126212. The cast does not check the value, so an undefined enum value is
			// stored as is.
			ErrorCode = (int)errorCode;
		}

		/// <summary>
		/// Initializes an instance of <see cref="NationalInstruments.PackageManagement.Deployment.NIPkgDeploymentException"/> with inner exception.
		/// </summary>
		/// <param name="message">Message that explains more about the exception.</param>
		/// <param name="errorCode">Exception Error codes as given by  <see cref="NIPkgDeploymentException.DeploymentExceptions"/>.</param>
		/// <param name="inner">Inner exception.</param>
		public NIPkgDeploymentException(string message, DeploymentExceptions errorCode, Exception inner) : base(message, inner) {
			// Same conversion as the two-argument constructor. The inner exception goes to the
			// base class and is read back through InnerException. ErrorCode has a private setter
			// and is fixed once constructed.
			ErrorCode = (int)errorCode;
		}

		///<summary>
		/// Error Code <see cref="NationalInstruments.PackageManagement.Deployment.NIPkgDeploymentException.ErrorCode"/> indicates the reason the exception was thrown.
		///</summary>
		public Int32 ErrorCode { get; private set; }

		/// <summary>
		/// Indicates the reasons for having thrown the exception <see cref="NationalInstruments.PackageManagement.Deployment.NIPkgDeploymentException"/>.
		/// </summary>
		public enum DeploymentExceptions {
			///<summary>
			///  Indicates that the exception was thrown because a Store API failed. The underlying store API is expected to provide additional information about the error through its own exception mechanisms.
			///</summary>
			StoreApiFailed = -126212,
		}
	}
}
