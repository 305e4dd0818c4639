using System;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    /// <summary>
    /// A package that an export wrote.
    /// </summary>
    public class ExportedPackageEventArgs : EventArgs
    {
        public PackageMetadata ExportedPackage { get; set; }

        /// <summary>
        /// Path of the written package file.
        /// </summary>
        public string ExportedPackagePath { get; set; }

        /// <summary>
        /// Set by whoever raises the event; not read here.
        /// </summary>
        public object Context { get; set; }
    }
}
