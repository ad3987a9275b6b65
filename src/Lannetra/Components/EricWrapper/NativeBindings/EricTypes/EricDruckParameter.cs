using System;

namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Print parameters of EricBearbeiteVorgang: the PDF file to write and how.
    /// </summary>
    public class EricDruckParameter
    {
        public int Version;
        public uint Vorschau;
        public uint DuplexDruck;
        public string PdfName;
        public string FussText;
        public EricPdfCallback pdfCallback;
    }

    /// <summary>
    /// Receives the PDF in memory instead of a file.
    /// </summary>
    public delegate int EricPdfCallback(string pdfBezeichner, IntPtr pdfDaten, uint pdfGroesse, IntPtr benutzerdaten);
}
