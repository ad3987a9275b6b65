// Part of the DruckNT print engine stand-in: the PDF export device. Writes text lines as plain
// PDF 1.4 pages (Helvetica 10pt, 60 lines a page, WinAnsi text), with a correct xref table.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TalbeVel
{
    internal static class SimplePdf
    {
        private const int LinesPerPage = 60;

        public static void Write(string path, IList<string> lines)
        {
            var latin1 = Encoding.GetEncoding("iso-8859-1");
            var pages = new List<List<string>>();
            for (var i = 0; i < lines.Count || pages.Count == 0; i += LinesPerPage)
            {
                pages.Add(lines.Skip(i).Take(LinesPerPage).ToList());
            }

            // Objects: 1 catalog, 2 page tree, 3 font, then page and content stream per page.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, n) => (4 + 2 * n) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (var n = 0; n < pages.Count; n++)
            {
                var text = new StringBuilder("BT /F1 10 Tf 12 TL 50 800 Td\n");
                foreach (var line in pages[n])
                {
                    text.Append('(').Append(Escape(line)).Append(") '\n");
                }
                text.Append("ET");
                var length = latin1.GetByteCount(text.ToString());
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * n) + " 0 R >>");
                objects.Add("<< /Length " + length + " >>\nstream\n" + text + "\nendstream");
            }

            using (var stream = new MemoryStream())
            {
                var offsets = new List<long>();
                Append(stream, latin1, "%PDF-1.4\n");
                for (var i = 0; i < objects.Count; i++)
                {
                    offsets.Add(stream.Position);
                    Append(stream, latin1, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                var xref = stream.Position;
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (var offset in offsets)
                {
                    table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                }
                table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Append(stream, latin1, table.ToString());
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        private static string Escape(string line)
        {
            return (line ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");
        }

        private static void Append(Stream stream, Encoding encoding, string text)
        {
            var bytes = encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
