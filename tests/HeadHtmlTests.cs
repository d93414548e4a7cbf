/*
 * Checks that a head.html beside the converter assembly replaces the built-in page head.
 * WordTilRenHTML option comments inside it set the main id, extra attributes for the first h1, and
 * files inserted after the first paragraph and before </body>. The three files are written, one
 * conversion runs, and they are deleted in finally. A second conversion then checks that the
 * built-in head is used again. Writing into the program folder is why parallel test runs are
 * switched off.
 */
using System.IO;
using Xunit;
using static WordTilRenHtmlWinForms.Tests.Docx;

namespace WordTilRenHtmlWinForms.Tests
{
    public class HeadHtmlTests
    {
        [Fact]
        public void HeadHtmlBesideTheProgramReplacesTheHeadAndSetsOptions()
        {
            // The converter reads head.html from its own assembly's folder.
            string folder = Path.GetDirectoryName(typeof(DocxHtmlConverter).Assembly.Location);
            // Index 0 is head.html; 1 and 2 are the files its options name.
            string[] written = { Path.Combine(folder, "head.html"), Path.Combine(folder, "etter.html"), Path.Combine(folder, "slutt.html") };
            // A heading and then two paragraphs. The expected output puts the insert after Første,
            // so the heading does not count as the first paragraph.
            string body = "<w:p><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr><w:r><w:t>Tittel</w:t></w:r></w:p>" + Paragraph("Første") + Paragraph("Andre");
            try
            {
                // Option names vary in case, leading spaces and quoting (single quotes or none),
                // and ukjent is not a known option.
                File.WriteAllText(written[0], Lines("<!DOCTYPE html>", "<html lang=\"nb\">", "<head>",
                    "<!-- WordTilRenHTML: main-id = \"innhold\" -->",
                    "<!-- WordTilRenHTML: First-H1-Attributes = class=\"tittel\" -->",
                    "  <!-- WordTilRenHTML: after-first-paragraph-file = 'etter.html' -->",
                    "  <!-- WordTilRenHTML: before-body-close-file = slutt.html -->",
                    "<!-- WordTilRenHTML: ukjent = 1 -->",
                    "<title>Side</title>", "</head>", ""));
                // The expected page keeps an empty line after this text before the next paragraph.
                File.WriteAllText(written[1], "<aside>Reklame</aside>\n\n");
                File.WriteAllText(written[2], "<script src=\"side.js\"></script>");

                ConversionResult result = Convert(body);

                // Option comments are dropped from the head while title stays. main takes id
                // innhold, and the h1 gets the given attribute. The page ends with a line break.
                Assert.Equal(Lines("<!DOCTYPE html>", "<html lang=\"nb\">", "<head>", "<title>Side</title>", "</head>", "<body>",
                    "<main id=\"innhold\">", "<h1 class=\"tittel\">Tittel</h1>", "<p>Første</p>", "<aside>Reklame</aside>", "", "<p>Andre</p>", "</main>",
                    "<script src=\"side.js\"></script>", "</body>", "</html>", ""), result.Document);
                // The unknown option is reported by name as a message, not as an error.
                Assert.Equal(new[] { "Ukjent WordTilRenHTML-valg i head.html: ukjent" }, result.Messages);
            }
            finally
            {
                foreach (string path in written)
                {
                    File.Delete(path);
                }
            }

            // With the files gone, the built-in head is expected: lang no, an empty line before
            // head, the default main id, and no messages.
            ConversionResult builtIn = Convert(body);
            Assert.StartsWith(Lines("<!DOCTYPE html>", "<html lang=\"no\">", "", "<head>"), builtIn.Document);
            Assert.Contains(Lines("</head>", "<body>", "<main id=\"main-content\">", "<h1>Tittel</h1>"), builtIn.Document);
            Assert.Empty(builtIn.Messages);
        }
    }
}
