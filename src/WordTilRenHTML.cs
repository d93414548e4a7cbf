/*
 * A WinForms window lets the user pick a .docx file, converts it through DocxHtmlConverter into a
 * ConversionResult, shows the whole HTML document in a read-only text box and lists the
 * converter's messages below it. ConvertFile fills the shared fields result and docxPath and only
 * then enables the Save and Copy buttons, so SaveHtml and CopyMainContent, which read result, must
 * run after a successful ConvertFile. The small sealed classes above the form only carry values
 * between parts of the program.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Collections.Generic;

namespace WordTilRenHtmlWinForms {
    internal sealed class ListItem {
        public readonly string NumId; public readonly int Level; public readonly string Tag;
        public ListItem(string numId, int level, string tag) { NumId = numId; Level = level; Tag = tag; }
        /// <summary>
        /// Two items are equal when all three fields match, so ListItem works as a value key in
        /// dictionaries and hash sets.
        /// </summary>
        public override bool Equals(object obj) { var p = obj as ListItem; return p != null && NumId == p.NumId && Level == p.Level && Tag == p.Tag; }
        /// <summary>
        /// Hashes the joined fields so equal items hash alike, for example NumId "3", Level 1, Tag
        /// "ul" gives "3|1|ul"; a null NumId or Tag joins as an empty string and does not throw.
        /// </summary>
        public override int GetHashCode() { return (NumId + "|" + Level + "|" + Tag).GetHashCode(); }
    }
    internal sealed class NoteSection {
        public readonly string Kind;
        public readonly string Title;
        public readonly Dictionary<string, XElement> Notes;
        public NoteSection(string kind, string title, Dictionary<string, XElement> notes) { Kind = kind; Title = title; Notes = notes; }
    }
    internal sealed class Relationship {
        public string Type; public string Target; public string TargetMode;
    }
    internal sealed class StyleInfo {
        public string StyleId; public string Type; public string Name; public string BasedOn; public string NumId; public string Ilvl;
        public int? OutlineLevel;
    }
    /// <summary>
    /// Filled from the option comments in head.html; null means the option was not given.
    /// </summary>
    internal sealed class ConversionOptions {
        public string MainId; public string FirstH1Attributes; public string AfterFirstParagraphHtml; public string BeforeBodyCloseHtml;
    }
    internal sealed class ConversionResult {
        public readonly string Document; public readonly string MainContent; public readonly List<string> Messages;
        public ConversionResult(string document, string mainContent, List<string> messages) { Document = document; MainContent = mainContent; Messages = messages; }
    }
    internal static class Program {
        /// <summary>
        /// The clipboard and the common file dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            // Blocks until the main window closes.
            Application.Run(new MainForm());
        }
    }
    /// <summary>
    /// The main window. The dialogs stay in the click handlers; ConvertFile, SaveHtml and
    /// CopyMainContent do the work, so they can be driven without a dialog.
    /// </summary>
    internal sealed class MainForm : Form {
        internal readonly Button openButton = new Button { Text = "Velg Word-fil...", AutoSize = true };
        internal readonly Button saveButton = new Button { Text = "Lagre HTML...", AutoSize = true, Enabled = false };
        internal readonly Button copyButton = new Button { Text = "Kopier innhold (main)", AutoSize = true, Enabled = false };
        internal readonly TextBox htmlBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
        internal readonly ListBox messageList = new ListBox { Dock = DockStyle.Bottom, Height = 100 };
        /// <summary>
        /// Null until the first conversion succeeds; SaveHtml and CopyMainContent rely on it being
        /// set.
        /// </summary>
        private ConversionResult result;
        private string docxPath;

        public MainForm() {
            Text = "WordTilRenHTML";
            Size = new Size(900, 650);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { openButton, saveButton, copyButton });
            Label messageLabel = new Label { Text = "Meldinger:", Dock = DockStyle.Bottom, AutoSize = true };
            // Docking is laid out from the last control to the first, so the buttons take the top,
            // messageList and then its label take the bottom, and htmlBox, added first, fills what
            // is left.
            Controls.AddRange(new Control[] { htmlBox, messageLabel, messageList, buttons });
            openButton.Click += OpenButton_Click;
            saveButton.Click += SaveButton_Click;
            copyButton.Click += (sender, e) => CopyMainContent();
        }

        internal void ConvertFile(string path) {
            // Convert runs before any field changes, so if it throws, the previous result, path,
            // title and text stay as they were.
            result = new DocxHtmlConverter(path).Convert();
            docxPath = path;
            Text = "WordTilRenHTML - " + Path.GetFileName(path);
            htmlBox.Text = result.Document;
            messageList.Items.Clear();
            foreach (string message in result.Messages) { messageList.Items.Add(message); }
            saveButton.Enabled = true;
            copyButton.Enabled = true;
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark.
        /// </summary>
        internal void SaveHtml(string path) { File.WriteAllText(path, result.Document, new UTF8Encoding(false)); }

        internal void CopyMainContent() { Clipboard.SetText(result.MainContent); }

        private void OpenButton_Click(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Word-dokument (*.docx)|*.docx", Title = "Velg Word-fil" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                // A failed conversion is shown in a message box instead of ending the program.
                try { ConvertFile(dialog.FileName); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Kunne ikke konvertere filen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void SaveButton_Click(object sender, EventArgs e) {
            // docxPath is always set here, because the Save button is enabled only by ConvertFile;
            // the suggested name keeps the Word file's base name, for example "rapport.docx"
            // becomes "rapport.html".
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "HTML-fil (*.html)|*.html", FileName = Path.GetFileNameWithoutExtension(docxPath) + ".html", InitialDirectory = Path.GetDirectoryName(docxPath) }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                try { SaveHtml(dialog.FileName); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Kunne ikke lagre filen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
