/*
 * Window tests that create and show MainForm, then call ConvertFile, SaveHtml and CopyMainContent
 * directly with paths the tests make, so no file dialog opens. They read the form's buttons,
 * htmlBox and messageList to check which actions are enabled, what page text is shown and which
 * warnings are listed. Each temporary .docx is deleted in finally after the conversion, and forms
 * are disposed through using. A non-zip file checks that ConvertFile lets the exception through
 * and that the same form can still convert afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static WordTilRenHtmlWinForms.Tests.Docx;

namespace WordTilRenHtmlWinForms.Tests
{
    /// <summary>
    /// Drives the main window under a display (Xvfb), through the methods that its buttons call
    /// once a dialog has given a path.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// A drawing with a blip but no docPr, so the image has no alt text.
        /// </summary>
        private const string ImageWithoutAlt = "<w:p><w:r><w:drawing><a:blip r:embed=\"rId1\"/></w:drawing></w:r></w:p>";

        /// <summary>
        /// Returns a shown form with one file already converted; the caller must dispose it.
        /// </summary>
        private static MainForm OpenWith(string body, params string[] parts)
        {
            MainForm form = new MainForm();
            form.Show();
            ConvertInto(form, body, parts);
            return form;
        }

        /// <summary>
        /// Converts a further file into the same form; the temporary file is deleted even if
        /// ConvertFile throws.
        /// </summary>
        private static void ConvertInto(MainForm form, string body, params string[] parts)
        {
            string path = Build(body, parts);
            try
            {
                form.ConvertFile(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WindowOpensWithSaveAndCopyOff()
        {
            // Before any conversion only the open action is enabled.
            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.True(form.Visible);
                Assert.True(form.openButton.Enabled);
                Assert.False(form.saveButton.Enabled);
                Assert.False(form.copyButton.Enabled);
            }
        }

        [Fact]
        public void PickedFileShowsTheWholePage()
        {
            using (MainForm form = OpenWith(Paragraph("Hei")))
            {
                // htmlBox shows the whole document, not only the main element.
                Assert.StartsWith("<!DOCTYPE html>", form.htmlBox.Text);
                Assert.Contains(Lines("<body>", "<main id=\"main-content\">", "<p>Hei</p>", "</main>", "</body>", "</html>"), form.htmlBox.Text);
                Assert.True(form.saveButton.Enabled);
                Assert.True(form.copyButton.Enabled);
            }
        }

        [Fact]
        public void SaveWritesThePageAsUtf8()
        {
            string target = Path.Combine(Path.GetTempPath(), "wtrh-" + Guid.NewGuid().ToString("N") + ".html");
            using (MainForm form = OpenWith(Paragraph("Blåbær")))
            {
                try
                {
                    form.SaveHtml(target);
                    // The saved bytes must match UTF-8 of the shown text with no byte order mark;
                    // å and æ make a wrong encoding visible.
                    Assert.Equal(new UTF8Encoding(false).GetBytes(form.htmlBox.Text), File.ReadAllBytes(target));
                    Assert.Contains("<p>Blåbær</p>", File.ReadAllText(target, Encoding.UTF8));
                }
                finally
                {
                    File.Delete(target);
                }
            }
        }

        [Fact]
        public void CopyPutsOnlyTheMainElementOnTheClipboard()
        {
            using (MainForm form = OpenWith(Paragraph("Kopiert")))
            {
                // The clipboard is expected to hold only the main element's lines, without head or
                // body.
                form.CopyMainContent();
                Assert.Equal(Lines("<main id=\"main-content\">", "<p>Kopiert</p>", "</main>"), Clipboard.GetText());
            }
        }

        [Fact]
        public void WarningsAreListedAndClearedByTheNextFile()
        {
            // The rels entry has no Type and the image entry holds one byte. The single expected
            // message shows the image still resolves, leaving only the missing-alt warning.
            using (MainForm form = OpenWith(ImageWithoutAlt, "word/_rels/document.xml.rels", Rels("<Relationship Id=\"rId1\" Target=\"media/a.png\"/>"), "word/media/a.png", "x"))
            {
                Assert.Equal(new object[] { "Et bilde mangler alternativ tekst i Word-filen." }, form.messageList.Items.Cast<object>());
                // A clean second file must clear the earlier warnings from the list.
                ConvertInto(form, Paragraph("Ren"));
                Assert.Empty(form.messageList.Items);
            }
        }

        [Fact]
        public void FileThatIsNoDocxGivesItsErrorAndTheWindowStaysUsable()
        {
            string bad = Path.Combine(Path.GetTempPath(), "wtrh-" + Guid.NewGuid().ToString("N") + ".docx");
            // Plain text under a .docx name, so the file is not a zip archive.
            File.WriteAllText(bad, "Dette er ingen Word-fil.");
            using (MainForm form = new MainForm())
            {
                form.Show();
                try
                {
                    // After the failure, save stays disabled and htmlBox stays empty.
                    Assert.ThrowsAny<Exception>(() => form.ConvertFile(bad));
                    Assert.False(form.saveButton.Enabled);
                    Assert.Equal("", form.htmlBox.Text);
                }
                finally
                {
                    File.Delete(bad);
                }
                // The same form then converts a valid file as usual.
                ConvertInto(form, Paragraph("Etterpå"));
                Assert.Contains("<p>Etterpå</p>", form.htmlBox.Text);
            }
        }
    }
}
