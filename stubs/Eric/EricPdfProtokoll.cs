// Part of the ERiC stand-in (EricNativeBindings): writes the PDF protocol of a transmission or a
// preview, a one-page PDF with the header data, the transfer ticket and the values of the
// Nutzdaten, written by hand with the standard font Helvetica.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Lannetra.Components.EricWrapper.NativeBindings
{
    internal static class EricPdfProtokoll
    {
        private const int MaxLines = 52;

        internal static void Write(string path, XDocument data, string datenartVersion, XDocument answer, bool preview, string footer)
        {
            var ns = data.Root.Name.Namespace;
            var header = data.Root.Element(ns + "TransferHeader");
            var lines = new List<string>
            {
                preview || answer == null ? "ELSTER - Vorschau (nicht übermittelt)" : "ELSTER - Übermittlungsprotokoll",
                string.Empty,
                "Verfahren: " + (string)header.Element(ns + "Verfahren") + "   Datenart: " + (string)header.Element(ns + "DatenArt") + "   Version: " + datenartVersion,
                "Hersteller-ID: " + (string)header.Element(ns + "HerstellerID") + ((string)header.Element(ns + "Testmerker") == null ? string.Empty : "   Testfall"),
            };
            if (answer != null)
            {
                var received = answer.Root.Descendants().First(e => e.Name.LocalName == "EingangsDatum").Value;
                lines.Add("Transferticket: " + answer.Root.Descendants().First(e => e.Name.LocalName == "TransferTicket").Value);
                lines.Add("Eingang: " + DateTime.ParseExact(received, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            }

            var values = data.Root.Element(ns + "DatenTeil").Descendants(ns + "Nutzdaten").SelectMany(n => n.Descendants())
                .Where(e => !e.HasElements && e.Value.Trim().Length > 0).Select(e => e.Name.LocalName + ": " + e.Value.Trim()).ToList();
            lines.Add(string.Empty);
            var room = MaxLines - lines.Count - 3;
            lines.AddRange(values.Take(room));
            if (values.Count > room)
            {
                lines.Add("... (" + (values.Count - room) + " weitere Werte)");
            }

            if (!string.IsNullOrEmpty(footer))
            {
                lines.Add(string.Empty);
                lines.Add(footer);
            }

            File.WriteAllBytes(path, Pdf(lines));
        }

        private static byte[] Pdf(IEnumerable<string> lines)
        {
            var latin1 = Encoding.GetEncoding(28591);
            var content = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL\n");
            foreach (var line in lines)
            {
                content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }

            content.Append("ET");
            var stream = latin1.GetBytes(content.ToString());
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + stream.Length + " >>\nstream\n",
            };
            using (var pdf = new MemoryStream())
            {
                var offsets = new List<long>();
                Action<string> write = text => { var bytes = latin1.GetBytes(text); pdf.Write(bytes, 0, bytes.Length); };
                write("%PDF-1.4\n");
                for (var i = 0; i < objects.Length; i++)
                {
                    offsets.Add(pdf.Position);
                    write((i + 1) + " 0 obj\n" + objects[i]);
                    if (i == objects.Length - 1)
                    {
                        pdf.Write(stream, 0, stream.Length);
                        write("\nendstream");
                    }

                    write("\nendobj\n");
                }

                var xref = pdf.Position;
                write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
                foreach (var offset in offsets)
                {
                    write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
                }

                write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return pdf.ToArray();
            }
        }
    }
}
