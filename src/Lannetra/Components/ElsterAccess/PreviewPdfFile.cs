using System.IO;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// The file ERiC prints a preview into; the file stays when this object is disposed.
    /// </summary>
    internal sealed class PreviewPdfFile : IPdfFile
    {
        public PreviewPdfFile(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public bool IsPreview => true;

        public bool Exists => File.Exists(FilePath);

        public void Dispose()
        {
        }
    }
}
