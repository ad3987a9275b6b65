#region

using System;
using System.IO;
using Lannetra.Components.Elster.TransmissionInterfaces;
using VALVAVEL.Core.Diagnostics.LoggingV4;

#endregion

namespace Lannetra.Components.Elster.Transmission.SendCase {
    /// <summary>
    /// Structure of the pdf file
    /// </summary>
    internal class PdfFile : IPdfFile, IDisposable {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private bool _disposed;

        /// <summary>Creates the specified file path.</summary>
        public static PdfFile Create(string filePath, bool isPreview) {
            Log.Info("Create file at  {0}", filePath);
            return new PdfFile { FilePath = filePath, IsPreview = isPreview };
        }

        /// <summary>Gets the file path.</summary>
        public string FilePath { get; private set; }

        /// <summary>Gets a value indicating whether this <see cref="IPdfFile" /> is a preview.</summary>
        public bool IsPreview { get; private set; }

        /// <summary>Checks if file exists on path</summary>
        public bool Exists => File.Exists(FilePath);

        /// <inheritdoc />
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        protected virtual void Dispose(bool disposing) {
            // A finalizer-path call does nothing, so the file is only deleted on an explicit
            // Dispose.
            if (!disposing) {
                return;
            }

            if (_disposed) {
                return;
            }

            // _disposed is set only after Cleanup succeeds, so a failed delete can be retried by
            // calling Dispose again.
            Cleanup();
            _disposed = true;
        }

        private void Cleanup() {
            if (!Exists) {
                return;
            }

            // A failed delete is logged and rethrown, and FilePath stays set so the file can still
            // be found.
            try {
                File.Delete(FilePath);
            } catch (Exception e) {
                Log.Error(e.ToString());
                throw;
            }

            // Cleared only after a successful delete, so later Exists checks return false.
            FilePath = null;
        }
    }
}
