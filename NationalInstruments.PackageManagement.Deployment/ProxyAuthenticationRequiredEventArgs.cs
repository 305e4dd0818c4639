using System;

namespace NationalInstruments.PackageManagement.Deployment
{
	/// <summary>
	/// Bundles the relevant information up needed to be passed to subscribers of that event.
	/// </summary>
	public class ProxyAuthenticationRequiredEventArgs : EventArgs
	{
		/// <summary>
		/// The proxy url used for connectivity
		/// </summary>
		public Uri ProxyUrl { get; set; }

		/// <summary>
		/// Whether or not the event has been handled
		/// </summary>
		public bool Handled { get; set; }
	}
}
