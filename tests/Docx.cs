using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using WordTilRenHtmlWinForms;
using Xunit;

// The head.html test writes into the program's folder, and the window tests share one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WordTilRenHtmlWinForms.Tests
{
    /// <summary>
    /// Builds the small .docx files that the tests convert: a zip with word/document.xml and the
    /// parts that a case names.
    /// </summary>
    internal static class Docx
    {
        private const string Namespaces =
            "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
            "xmlns:v=\"urn:schemas-microsoft-com:vml\"";

        /// <summary>A Word part such as styles or numbering, with the given root element.</summary>
        public static string Part(string root, string inner)
        {
            return "<w:" + root + " " + Namespaces + ">" + inner + "</w:" + root + ">";
        }

        public static string Rels(string inner)
        {
            return "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + inner + "</Relationships>";
        }

        /// <summary>Writes a .docx with the body and the name/content pairs in parts; null body leaves document.xml out.</summary>
        public static string Build(string body, params string[] parts)
        {
            string path = Path.Combine(Path.GetTempPath(), "wtrh-" + Guid.NewGuid().ToString("N") + ".docx");
            using (FileStream file = File.Create(path))
            using (ZipArchive zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                if (body != null)
                {
                    Write(zip, "word/document.xml", Part("document", "<w:body>" + body + "</w:body>"));
                }
                for (int i = 0; i + 1 < parts.Length; i += 2)
                {
                    Write(zip, parts[i], parts[i + 1]);
                }
            }
            return path;
        }

        public static ConversionResult Convert(string body, params string[] parts)
        {
            string path = Build(body, parts);
            try
            {
                return new DocxHtmlConverter(path).Convert();
            }
            finally
            {
                File.Delete(path);
            }
        }

        public static string Lines(params string[] lines)
        {
            return string.Join(Environment.NewLine, lines);
        }

        public static string Paragraph(string text)
        {
            return "<w:p><w:r><w:t>" + text + "</w:t></w:r></w:p>";
        }

        private static void Write(ZipArchive zip, string name, string content)
        {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }
    }
}
