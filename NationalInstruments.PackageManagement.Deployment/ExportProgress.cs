using System;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// Progress information reported while exporting a deployment.
    /// </summary>
    public class ExportProgress : EventArgs
    {
        /// <summary>
        /// Gets or sets the progress percentage
        /// </summary>
        public double Percentage { get; set; }

        /// <summary>
        /// Gets or sets the progress text
        /// </summary>
        public string Text { get; set; }
    }
}
