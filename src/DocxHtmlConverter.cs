/*
 * Converts a .docx package into one standalone HTML page. Convert opens the zip once and loads
 * relationships, styles, footnotes, endnotes and numbering into dictionaries. It then collects
 * bookmark ids and walks the body's top-level paragraphs and tables in document order. During that
 * walk, listStack tracks the open list elements and pendingBookmarks carries bookmark ids from
 * runs to the next block that is written. After the body, open lists are closed, note sections are
 * appended, and an optional head.html beside the executable supplies the head and the output
 * options that ApplyOutputOptions applies. Problems that do not stop conversion are collected as
 * messages and returned with the HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WordTilRenHtmlWinForms
{
    /// <summary>
    /// Convert fills the collections below and nothing here clears them, so a second Convert on one
    /// instance starts with the first call's messages still in the list.
    /// </summary>
    internal sealed class DocxHtmlConverter
    {
        /// <summary>
        /// Main WordprocessingML namespace. Val reads attributes only in this namespace, so w:val
        /// and similar attributes are found but unprefixed ones are not.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Namespace of the r:id, r:embed and r:link attributes, whose values are keys into
        /// relationships.
        /// </summary>
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the Relationship elements inside a .rels part, distinct from R above.
        /// </summary>
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// DrawingML namespace whose blip element holds an image's relationship id.
        /// </summary>
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        /// <summary>
        /// Namespace of docPr, the first source of an image's alt text.
        /// </summary>
        private static readonly XNamespace Wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        /// <summary>
        /// Picture namespace whose cNvPr is the fallback source of alt text.
        /// </summary>
        private static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        /// <summary>
        /// VML namespace for pict images, whose imagedata carries the relationship id when no blip
        /// exists.
        /// </summary>
        private static readonly XNamespace V = "urn:schemas-microsoft-com:vml";

        private readonly string docxPath;
        /// <summary>
        /// User-facing warnings in Norwegian, added during image, head and option handling and
        /// passed out with the result.
        /// </summary>
        private readonly List<string> messages = new List<string>();
        /// <summary>
        /// Relationship id, such as rId5, mapped to its type, target and target mode, as read from
        /// the document part's .rels file.
        /// </summary>
        private readonly Dictionary<string, Relationship> relationships = new Dictionary<string, Relationship>();
        /// <summary>
        /// Note id mapped to the note element. ReadNotes leaves out separator notes, so each entry
        /// here becomes one list item in the notes section.
        /// </summary>
        private readonly Dictionary<string, XElement> footnotes = new Dictionary<string, XElement>();
        private readonly Dictionary<string, XElement> endnotes = new Dictionary<string, XElement>();
        /// <summary>
        /// List id mapped to a map from level number as text ("0", "1", …) to "ul" or "ol". Keys
        /// are both num ids and "abstractNum-" ids.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> numbering = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Paragraph style id mapped to the list and level that a numbering level links to it
        /// through pStyle.
        /// </summary>
        private readonly Dictionary<string, ListItem> numberingStyles = new Dictionary<string, ListItem>();
        /// <summary>
        /// Every style from styles.xml by style id, used to follow basedOn chains.
        /// </summary>
        private readonly Dictionary<string, StyleInfo> styles = new Dictionary<string, StyleInfo>();
        /// <summary>
        /// Word bookmark id mapped to its unique HTML id. bookmarkNames maps the bookmark's name to
        /// the same value, so bookmarkStart elements (found by id) and links (found by name) agree.
        /// </summary>
        private readonly Dictionary<string, string> bookmarkIds = new Dictionary<string, string>();
        private readonly Dictionary<string, string> bookmarkNames = new Dictionary<string, string>();
        /// <summary>
        /// Open list elements, with index 0 outermost: entry i is the list element at nesting level
        /// i, and CloseLists pops from the end so closing tags mirror opening ones.
        /// </summary>
        private readonly List<ListItem> listStack = new List<ListItem>();
        /// <summary>
        /// HTML ids of bookmarks seen in runs, waiting for the next paragraph, heading or quote to
        /// carry them; each such block takes at most one.
        /// </summary>
        private readonly Queue<string> pendingBookmarks = new Queue<string>();
        /// <summary>
        /// Output settings, empty until ParseHeadOptions fills them from option comments in
        /// head.html.
        /// </summary>
        private readonly ConversionOptions options = new ConversionOptions();
        /// <summary>
        /// The open package, set only for the span of Convert; ReadXml and ConvertImage read parts
        /// through it.
        /// </summary>
        private ZipArchive archive;

        public DocxHtmlConverter(string docxPath)
        {
            this.docxPath = docxPath;
        }

        /// <summary>
        /// Style, numbering and relationship data must be loaded before any paragraph is converted.
        /// CollectBookmarks runs over the whole document first so a link can point to a bookmark
        /// that appears later. A missing document part stops conversion with an exception, and
        /// malformed XML in any part that is read throws from XDocument.Load.
        /// </summary>
        public ConversionResult Convert()
        {
            // A missing file, or one that is not a zip archive, throws here and ends Convert.
            using (FileStream fileStream = File.OpenRead(docxPath))
            using (ZipArchive zip = new ZipArchive(fileStream, ZipArchiveMode.Read))
            {
                // Stored in the field so helper methods can open parts; the using block disposes
                // the archive when Convert returns or throws.
                archive = zip;
                ReadRelationships();
                ReadStyles();
                ReadNotes("word/footnotes.xml", footnotes);
                ReadNotes("word/endnotes.xml", endnotes);
                ReadNumbering();

                XDocument documentXml = ReadXml("word/document.xml");
                if (documentXml == null || documentXml.Root == null)
                {
                    throw new InvalidOperationException("Fant ikke word/document.xml. Er dette en gyldig .docx-fil?");
                }

                CollectBookmarks(documentXml.Root);

                List<string> output = new List<string>();
                XElement body = documentXml.Root.Element(W + "body");
                if (body != null)
                {
                    // Only paragraphs and tables are converted; other body children, such as
                    // section properties, add nothing.
                    foreach (XElement element in body.Elements())
                    {
                        if (element.Name == W + "p")
                        {
                            ConvertParagraph(element, output);
                        }
                        else if (element.Name == W + "tbl")
                        {
                            // A table ends any open list, because lists continue only across
                            // consecutive paragraphs.
                            CloseLists(0, output);
                            output.Add(ConvertTable(element));
                        }
                    }
                }

                // Closes lists still open after the last paragraph so every opening tag is
                // matched.
                CloseLists(0, output);
                // ConvertNotesSection is lazy and is enumerated here, so note runs are converted
                // only after the body.
                output.AddRange(ConvertNotesSection());
                // GetHeadHtml must run before ApplyOutputOptions and before mainId is read,
                // because reading head.html is what fills options.
                string head = GetHeadHtml();
                ApplyOutputOptions(output);

                // Example: with no main-id option the wrapper becomes <main id="main-content">.
                string mainId = string.IsNullOrEmpty(options.MainId) ? "main-content" : options.MainId;
                string mainContent = "<main id=\"" + EscapeAttr(mainId) + "\">" + Environment.NewLine +
                                     string.Join(Environment.NewLine, output.ToArray()) + Environment.NewLine + "</main>";

                // BeforeBodyCloseHtml is inserted as-is. ReadOptionalSnippet already ends it with
                // a newline, and when it is empty, </body> follows </main> directly.
                string document = head + Environment.NewLine +
                                 "<body>" + Environment.NewLine +
                                 mainContent + Environment.NewLine +
                                 options.BeforeBodyCloseHtml +
                                 "</body>" + Environment.NewLine + "</html>" + Environment.NewLine;

                // mainContent holds only the main element, for callers that need the body content
                // without the head and body tags.
                return new ConversionResult(document, mainContent, messages);
            }
        }

        /// <summary>
        /// Edits the block list in place after conversion. FirstH1Attributes goes into the first
        /// entry that starts with "&lt;h1", and any id already on that heading stays after the new
        /// attributes. Example: the value class="tittel" turns &lt;h1 id="a"&gt;Tekst&lt;/h1&gt;
        /// into &lt;h1 class="tittel" id="a"&gt;Tekst&lt;/h1&gt;. AfterFirstParagraphHtml is
        /// inserted as its own entry right after the first entry starting with "&lt;p"; blockquotes
        /// and list items do not count as that entry.
        /// </summary>
        private void ApplyOutputOptions(List<string> output)
        {
            if (!string.IsNullOrEmpty(options.FirstH1Attributes))
            {
                for (int i = 0; i < output.Count; i++)
                {
                    if (output[i].StartsWith("<h1", StringComparison.OrdinalIgnoreCase))
                    {
                        output[i] = Regex.Replace(
                            output[i],
                            "^<h1(?=[>\\s])",
                            "<h1 " + options.FirstH1Attributes.Trim(),
                            RegexOptions.IgnoreCase);
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(options.AfterFirstParagraphHtml))
            {
                for (int i = 0; i < output.Count; i++)
                {
                    if (output[i].StartsWith("<p", StringComparison.OrdinalIgnoreCase))
                    {
                        output.Insert(i + 1, options.AfterFirstParagraphHtml);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads head.html from the folder of the running assembly, or from the base directory when
        /// no folder can be derived from the assembly's location. If reading or option parsing
        /// throws, a message is added and the built-in head is used. If the file is absent, the
        /// built-in head is used without a message, and since it has no option comments, options
        /// keep their defaults.
        /// </summary>
        private string GetHeadHtml()
        {
            string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            string headPath = Path.Combine(appFolder, "head.html");
            if (File.Exists(headPath))
            {
                try
                {
                    string fileContent = File.ReadAllText(headPath, Encoding.UTF8);
                    return ParseHeadOptions(fileContent, appFolder).TrimEnd();
                }
                catch (Exception ex)
                {
                    messages.Add("Kunne ikke lese head.html. Bruker standard head. Feil: " + ex.Message);
                }
            }

            return "<!DOCTYPE html>" + Environment.NewLine +
                   "<html lang=\"no\">" + Environment.NewLine +
                   Environment.NewLine +
                   "<head>" + Environment.NewLine +
                   "        <meta charset=\"UTF-8\">" + Environment.NewLine +
                   "        <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" + Environment.NewLine +
                   "        <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">" + Environment.NewLine +
                   "        <title></title>" + Environment.NewLine +
                   "        <meta property=\"og:title\" content=\"\">" + Environment.NewLine +
                   "        <meta property=\"og:description\" content=\"\">" + Environment.NewLine +
                   "        <meta property=\"og:url\" content=\"\">" + Environment.NewLine +
                   "        <meta property=\"og:image\" content=\"https://www.sample-site.example/images/logo.png\">" + Environment.NewLine +
                   "        <meta property=\"og:type\" content=\"website\">" + Environment.NewLine +
                   "</head>";
        }

        /// <summary>
        /// Returns the head text with every option comment removed. A later comment overwrites an
        /// earlier one, so when a name appears twice the last value wins.
        /// </summary>
        private string ParseHeadOptions(string headHtml, string baseFolder)
        {
            // Option comments must start a line, because of Multiline and ^. Each matched comment
            // is removed from the head with its line ending, but not the next line's indent, so an
            // indented option right below still starts a line. Its value is stored. For example,
            // <!-- WordTilRenHTML: main-id = "innhold" --> sets MainId to innhold. Names are matched
            // case-insensitively. Unknown names are reported but still removed.
            return Regex.Replace(
                headHtml,
                @"^\s*<!--\s*WordTilRenHTML\s*:\s*([a-zA-Z0-9_-]+)\s*=\s*(.*?)\s*-->(?:[ \t]*\r?\n)*",
                match =>
                {
                    // Group 2 is lazy, so spaces before --> are excluded from the value; quotes
                    // around the value are then stripped by UnquoteOptionValue.
                    string name = match.Groups[1].Value.Trim().ToLowerInvariant();
                    string value = UnquoteOptionValue(match.Groups[2].Value.Trim());
                    if (name == "main-id")
                    {
                        options.MainId = value;
                    }
                    else if (name == "first-h1-attributes")
                    {
                        options.FirstH1Attributes = value;
                    }
                    else if (name == "after-first-paragraph-file")
                    {
                        // Snippet options name a file relative to the head.html folder, and the
                        // file's content is stored rather than its name.
                        options.AfterFirstParagraphHtml = ReadOptionalSnippet(baseFolder, value, name);
                    }
                    else if (name == "before-body-close-file")
                    {
                        options.BeforeBodyCloseHtml = ReadOptionalSnippet(baseFolder, value, name);
                    }
                    else
                    {
                        messages.Add("Ukjent WordTilRenHTML-valg i head.html: " + name);
                    }

                    return "";
                },
                RegexOptions.Multiline);
        }

        /// <summary>
        /// Returns "" for an empty name, for a missing file (without a message) or on a read error
        /// (with a message). Otherwise it returns the content with trailing whitespace trimmed and
        /// one newline appended, so the snippet ends its own line in the joined output.
        /// Path.Combine returns fileName alone when it is rooted, so an absolute path is read as
        /// given.
        /// </summary>
        private string ReadOptionalSnippet(string baseFolder, string fileName, string optionName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }

            string path = Path.Combine(baseFolder, fileName);
            try
            {
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).TrimEnd() + Environment.NewLine : "";
            }
            catch (Exception ex)
            {
                messages.Add("Kunne ikke lese filen for " + optionName + ": " + fileName + ". Feil: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Strips one pair of matching outer quotes, single or double. Example: "innhold" in double
        /// quotes becomes innhold. A value with mismatched quotes, or a single quote character
        /// shorter than two, is kept whole.
        /// </summary>
        private static string UnquoteOptionValue(string value)
        {
            if (value.Length >= 2 && ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\'')))
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }

        /// <summary>
        /// Returns null when the package has no such part, so callers treat a missing optional part
        /// as empty.
        /// </summary>
        private XDocument ReadXml(string name)
        {
            ZipArchiveEntry entry = archive.GetEntry(name);
            if (entry == null)
            {
                return null;
            }

            using (Stream stream = entry.Open())
            {
                return XDocument.Load(stream);
            }
        }

        /// <summary>
        /// Fills relationships from the document part's .rels file. When that file is missing,
        /// hyperlinks fall back to anchors or plain text and images only add a message. Entries
        /// without an Id are skipped, and a repeated Id overwrites the earlier entry.
        /// </summary>
        private void ReadRelationships()
        {
            XDocument doc = ReadXml("word/_rels/document.xml.rels");
            if (doc == null || doc.Root == null)
            {
                return;
            }

            foreach (XElement rel in doc.Root.Elements(Rel + "Relationship"))
            {
                string id = (string)rel.Attribute("Id");
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                relationships[id] = new Relationship
                {
                    Type = (string)rel.Attribute("Type") ?? "",
                    Target = (string)rel.Attribute("Target") ?? "",
                    TargetMode = (string)rel.Attribute("TargetMode") ?? ""
                };
            }
        }

        /// <summary>
        /// Records each style's type, name, basedOn parent, any numbering in its paragraph
        /// properties, and its outline level, kept zero-based (callers add one). Styles without a
        /// styleId are skipped.
        /// </summary>
        private void ReadStyles()
        {
            XDocument doc = ReadXml("word/styles.xml");
            if (doc == null || doc.Root == null)
            {
                return;
            }

            foreach (XElement style in doc.Root.Elements(W + "style"))
            {
                string id = Val(style, "styleId");
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                StyleInfo info = new StyleInfo();
                info.StyleId = id;
                info.Type = Val(style, "type");
                info.Name = Val(style.Element(W + "name"), "val");
                info.BasedOn = Val(style.Element(W + "basedOn"), "val");
                // numPr and outlineLvl are both optional children of pPr, which may itself be
                // missing.
                XElement numPr = style.Element(W + "pPr") == null ? null : style.Element(W + "pPr").Element(W + "numPr");
                if (numPr != null)
                {
                    info.NumId = Val(numPr.Element(W + "numId"), "val");
                    info.Ilvl = Val(numPr.Element(W + "ilvl"), "val");
                }

                XElement outline = style.Element(W + "pPr") == null ? null : style.Element(W + "pPr").Element(W + "outlineLvl");
                info.OutlineLevel = ParseOutlineLevel(outline);

                styles[id] = info;
            }
        }

        private void ReadNotes(string path, Dictionary<string, XElement> target)
        {
            XDocument doc = ReadXml(path);
            if (doc == null || doc.Root == null)
            {
                return;
            }

            // Iterates all direct children of the root, whatever their element name.
            foreach (XElement note in doc.Root.Elements())
            {
                string id = Val(note, "id");
                string type = Val(note, "type");
                // Word's separator notes (ids beginning with "-", or a separator type such as the
                // continuation separator with id 0) get no entry in the notes list.
                if (!string.IsNullOrEmpty(id) && !id.StartsWith("-") && type != "separator" && type != "continuationSeparator" && type != "continuationNotice")
                {
                    target[id] = note;
                }
            }
        }

        /// <summary>
        /// Works in two passes. First, each abstractNum becomes a level map stored under
        /// "abstractNum-" plus its id. Then each num maps its numId to the level map of the
        /// abstractNum it references. A num pointing to an unknown abstractNum is left out, so
        /// paragraphs using it fall back to "ol".
        /// </summary>
        private void ReadNumbering()
        {
            XDocument doc = ReadXml("word/numbering.xml");
            if (doc == null || doc.Root == null)
            {
                return;
            }

            Dictionary<string, Dictionary<string, string>> abstractNums = new Dictionary<string, Dictionary<string, string>>();
            foreach (XElement an in doc.Root.Elements(W + "abstractNum"))
            {
                string abstractId = Val(an, "abstractNumId");
                if (string.IsNullOrEmpty(abstractId))
                {
                    continue;
                }

                Dictionary<string, string> levels = new Dictionary<string, string>();
                // The list id of styles linked to this abstractNum. The prefix keeps it apart from
                // the num ids of other lists in numbering.
                string listId = "abstractNum-" + abstractId;
                foreach (XElement lvl in an.Elements(W + "lvl"))
                {
                    string ilvl = Val(lvl, "ilvl");
                    string format = Val(lvl.Element(W + "numFmt"), "val");
                    // A level without ilvl counts as level 0.
                    string normalizedIlvl = string.IsNullOrEmpty(ilvl) ? "0" : ilvl;
                    // Only the "bullet" format gives an unordered list; every other format,
                    // including a missing numFmt, gives "ol". Example: decimal and lowerLetter
                    // both yield ol.
                    string tag = format == "bullet" ? "ul" : "ol";
                    levels[normalizedIlvl] = tag;

                    string pStyle = Val(lvl.Element(W + "pStyle"), "val");
                    int levelNumber;
                    // A pStyle link is kept only when the level text parses, since ListItem takes
                    // an integer level.
                    if (!string.IsNullOrEmpty(pStyle) && int.TryParse(normalizedIlvl, out levelNumber))
                    {
                        // Maps a paragraph style linked to a list level.
                        numberingStyles[pStyle] = new ListItem(listId, levelNumber, tag);
                    }
                }
                abstractNums[abstractId] = levels;
                // Level maps are shared between the abstractNum key and each num key that
                // references it; the loop below stores the same dictionary object.
                numbering[listId] = levels;
            }

            foreach (XElement num in doc.Root.Elements(W + "num"))
            {
                string numId = Val(num, "numId");
                string abstractRef = Val(num.Element(W + "abstractNumId"), "val");
                if (!string.IsNullOrEmpty(numId) && abstractNums.ContainsKey(abstractRef))
                {
                    numbering[numId] = abstractNums[abstractRef];
                }
            }
        }

        /// <summary>
        /// Gives each named bookmark a unique HTML id before any conversion. Names beginning with
        /// "_" and bookmarks without a name or id are skipped. Example: bookmarks named
        /// "Innledning" and "innledning" both slugify to "innledning", and because the set ignores
        /// case, the second becomes "innledning-2". A name that slugifies to nothing takes
        /// "bookmark-" plus its id.
        /// </summary>
        private void CollectBookmarks(XElement root)
        {
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement bookmark in root.Descendants(W + "bookmarkStart"))
            {
                string name = Val(bookmark, "name");
                string id = Val(bookmark, "id");
                if (string.IsNullOrEmpty(name) || name.StartsWith("_") || string.IsNullOrEmpty(id))
                {
                    continue;
                }

                string slug = Slugify(name, "bookmark-" + id);
                string unique = slug;
                int n = 2;
                while (used.Contains(unique))
                {
                    unique = slug + "-" + n;
                    n++;
                }
                used.Add(unique);
                // Both maps point at the same unique value: bookmarkStart elements look it up by
                // id, links by name.
                bookmarkIds[id] = unique;
                bookmarkNames[name] = unique;
            }
        }

        /// <summary>
        /// List paragraphs become &lt;li&gt; entries, opening or closing list elements as needed.
        /// Every other paragraph first closes all open lists, so an empty non-list paragraph
        /// between two list items still ends the list, even though it produces no output itself.
        /// </summary>
        private void ConvertParagraph(XElement paragraph, List<string> output)
        {
            ListItem list = ParagraphListInfo(paragraph);
            if (list != null)
            {
                OpenListTo(list, output);
                // ConvertRuns also queues bookmarks, but list items never take an id, so a queued
                // bookmark waits for the next block paragraph.
                string itemText = ConvertRuns(paragraph).Trim();
                // An empty item keeps its place with a non-breaking space.
                output.Add("<li>" + (itemText.Length == 0 ? "&nbsp;" : itemText) + "</li>");
                return;
            }

            CloseLists(0, output);

            string text = ConvertRuns(paragraph).Trim();
            // Empty paragraphs are dropped, and any bookmarks they queued stay in the queue for
            // the next paragraph.
            if (text.Length == 0)
            {
                return;
            }

            // Checks run in order: heading first, then a raw style id containing "Quote" or
            // "Sitat" (ignoring case), then a plain paragraph. The quote test looks only at the
            // paragraph's own pStyle, not at names or parent styles.
            string style = ParagraphStyle(paragraph);
            string bookmarkAttrs = ConsumeBookmarkAttrs();
            int? headingLevel = HeadingLevel(paragraph);
            if (headingLevel.HasValue)
            {
                // Bold wrappers from run formatting are removed from headings.
                text = RemoveRedundantHeadingFormatting(text);
                output.Add("<h" + headingLevel.Value + bookmarkAttrs + ">" + text + "</h" + headingLevel.Value + ">");
            }
            else if (style.IndexOf("Quote", StringComparison.OrdinalIgnoreCase) >= 0 || style.IndexOf("Sitat", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                output.Add("<blockquote" + bookmarkAttrs + "><p>" + text + "</p></blockquote>");
            }
            else
            {
                output.Add("<p" + bookmarkAttrs + ">" + text + "</p>");
            }
        }

        /// <summary>
        /// Example: "&lt;strong&gt;Del 1&lt;/strong&gt;" gives "Del 1". Any strong or b tags left
        /// inside, such as around partly bold text, are removed at the end, while em, u and other
        /// tags stay.
        /// </summary>
        private static string RemoveRedundantHeadingFormatting(string html)
        {
            string trimmed = html.Trim();
            Match strongWrapped = Regex.Match(trimmed, @"^<strong>(.*)</strong>$", RegexOptions.Singleline);
            if (strongWrapped.Success)
            {
                trimmed = strongWrapped.Groups[1].Value;
            }

            Match bWrapped = Regex.Match(trimmed, @"^<b>(.*)</b>$", RegexOptions.Singleline);
            if (bWrapped.Success)
            {
                trimmed = bWrapped.Groups[1].Value;
            }

            return trimmed.Replace("<strong>", "").Replace("</strong>", "").Replace("<b>", "").Replace("</b>", "");
        }

        /// <summary>
        /// Looks for list membership in this order: direct numPr on the paragraph, a style linked
        /// from a numbering level, numPr inherited through the style's basedOn chain, and finally
        /// list words in the style's ids and names. Returns null when none applies. The tag comes
        /// from numbering and defaults to "ol" when the list or level is unknown.
        /// </summary>
        private ListItem ParagraphListInfo(XElement paragraph)
        {
            XElement pPr = paragraph.Element(W + "pPr");
            XElement numPr = pPr == null ? null : pPr.Element(W + "numPr");
            if (numPr != null)
            {
                string numId = Val(numPr.Element(W + "numId"), "val");
                string ilvlText = Val(numPr.Element(W + "ilvl"), "val");
                // A numPr without a numId is ignored here, and the style-based checks follow.
                if (!string.IsNullOrEmpty(numId))
                {
                    int level;
                    // A missing or non-numeric ilvl counts as level 0.
                    if (!int.TryParse(ilvlText, out level))
                    {
                        level = 0;
                    }
                    string tag = "ol";
                    if (numbering.ContainsKey(numId) && numbering[numId].ContainsKey(level.ToString()))
                    {
                        tag = numbering[numId][level.ToString()];
                    }
                    return new ListItem(numId, level, tag);
                }
            }

            string styleId = ParagraphStyle(paragraph);
            ListItem numberingStyleInfo = ListInfoFromStyle(styleId);
            if (numberingStyleInfo != null)
            {
                return numberingStyleInfo;
            }

            StyleInfo resolved = ResolveStyle(styleId);
            if (resolved != null && !string.IsNullOrEmpty(resolved.NumId))
            {
                int level;
                if (!int.TryParse(resolved.Ilvl, out level))
                {
                    level = 0;
                }
                string tag = "ol";
                if (numbering.ContainsKey(resolved.NumId) && numbering[resolved.NumId].ContainsKey(level.ToString()))
                {
                    tag = numbering[resolved.NumId][level.ToString()];
                }
                return new ListItem(resolved.NumId, level, tag);
            }

            // The words are matched in lower case against the ids and display names of the whole
            // chain. Example: style id Punktliste2 gives a ul at level 1.
            string semanticStyle = SemanticStyleName(styleId).ToLowerInvariant();
            if (semanticStyle.Contains("listbullet") || semanticStyle.Contains("list bullet") || semanticStyle.Contains("punktliste"))
            {
                // For name-matched styles the style id stands in as the list id. The level comes
                // from a trailing number in the style id, so "ListBullet2" gives level 1.
                return new ListItem(styleId, StyleListLevel(styleId), "ul");
            }
            if (semanticStyle.Contains("listnumber") || semanticStyle.Contains("list number") || semanticStyle.Contains("nummer"))
            {
                return new ListItem(styleId, StyleListLevel(styleId), "ol");
            }
            return null;
        }

        /// <summary>
        /// Walks at most 12 steps up the basedOn chain, so a cyclic chain still ends. The first
        /// style that a numbering level names wins, and an unknown style id ends the walk.
        /// </summary>
        private ListItem ListInfoFromStyle(string styleId)
        {
            string current = styleId;
            for (int depth = 0; !string.IsNullOrEmpty(current) && depth < 12; depth++)
            {
                if (numberingStyles.ContainsKey(current))
                {
                    return numberingStyles[current];
                }

                StyleInfo info;
                if (!styles.TryGetValue(current, out info))
                {
                    break;
                }
                current = info.BasedOn;
            }
            return null;
        }

        /// <summary>
        /// Builds the list path from level 0 to the item's level, taking each level's tag from the
        /// item's list where known and otherwise using the item's own tag. The shared prefix with
        /// listStack, compared with ListItem.Equals, stays open; deeper open entries are closed and
        /// the rest of the path is opened. Example: if the first two stack entries equal the first
        /// two path entries and the path has three, one list element is opened; if the path has
        /// one, the second open entry is closed.
        /// </summary>
        private void OpenListTo(ListItem info, List<string> output)
        {
            List<ListItem> desired = new List<ListItem>();
            for (int level = 0; level <= info.Level; level++)
            {
                string tag = info.Tag;
                if (numbering.ContainsKey(info.NumId) && numbering[info.NumId].ContainsKey(level.ToString()))
                {
                    tag = numbering[info.NumId][level.ToString()];
                }
                desired.Add(new ListItem(info.NumId, level, tag));
            }

            int common = 0;
            while (common < listStack.Count && common < desired.Count && listStack[common].Equals(desired[common]))
            {
                common++;
            }

            CloseLists(common, output);
            for (int i = common; i < desired.Count; i++)
            {
                output.Add("<" + desired[i].Tag + ">");
                listStack.Add(desired[i]);
            }
        }

        /// <summary>
        /// Pops and closes entries until keep remain: keep 0 closes every open list, and a keep at
        /// or above the count does nothing.
        /// </summary>
        private void CloseLists(int keep, List<string> output)
        {
            while (listStack.Count > keep)
            {
                ListItem item = listStack[listStack.Count - 1];
                listStack.RemoveAt(listStack.Count - 1);
                output.Add("</" + item.Tag + ">");
            }
        }

        /// <summary>
        /// Walks only direct children. Inserted revisions, smart tags and content controls are
        /// entered recursively so their runs are converted like the paragraph's own; any other
        /// child, such as deleted text, adds nothing. Bookmark starts produce no markup but queue
        /// their HTML id for the block being built.
        /// </summary>
        private string ConvertRuns(XElement element)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XElement child in element.Elements())
            {
                if (child.Name == W + "bookmarkStart")
                {
                    string id = Val(child, "id");
                    if (!string.IsNullOrEmpty(id) && bookmarkIds.ContainsKey(id))
                    {
                        pendingBookmarks.Enqueue(bookmarkIds[id]);
                    }
                }
                else if (child.Name == W + "hyperlink")
                {
                    sb.Append(ConvertHyperlink(child));
                }
                else if (child.Name == W + "fldSimple")
                {
                    sb.Append(ConvertSimpleField(child));
                }
                else if (child.Name == W + "r")
                {
                    sb.Append(ConvertRun(child));
                }
                else if (child.Name.LocalName == "ins" || child.Name.LocalName == "smartTag" || child.Name.LocalName == "sdt" || child.Name.LocalName == "sdtContent")
                {
                    sb.Append(ConvertRuns(child));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the relationship target over the anchor. External targets are used as given, and
        /// other targets are turned into a package path. Anchors become "#" plus the bookmark's
        /// HTML id. With no usable target, the link text is returned without an a element.
        /// </summary>
        private string ConvertHyperlink(XElement hyperlink)
        {
            string rid = (string)hyperlink.Attribute(R + "id");
            string anchor = Val(hyperlink, "anchor");
            string content = ConvertRuns(hyperlink);
            string href = "";

            if (!string.IsNullOrEmpty(rid) && relationships.ContainsKey(rid))
            {
                href = RelationshipTarget(relationships[rid]);
            }
            else if (!string.IsNullOrEmpty(anchor))
            {
                href = "#" + BookmarkTarget(anchor);
            }

            // A script URL such as javascript: would run in the published page, so it counts as no
            // target. Browsers skip leading spaces and control characters and drop tabs and line
            // breaks, so those are removed before the scheme is checked.
            if (Regex.IsMatch(Regex.Replace(href, @"^[\x00-\x20]+|[\t\r\n]", ""), "^(?:javascript|vbscript|data):", RegexOptions.IgnoreCase))
            {
                href = "";
            }

            // content is already HTML from ConvertRuns, so only the href is escaped here.
            return href.Length == 0 ? content : "<a href=\"" + EscapeAttr(href) + "\">" + content + "</a>";
        }

        /// <summary>
        /// A simple field that points at a bookmark becomes an internal link around its result
        /// text; any other field keeps only its result text.
        /// </summary>
        private string ConvertSimpleField(XElement field)
        {
            string inst = Val(field, "instr");
            string content = ConvertRuns(field);
            string bookmark = FieldBookmarkTarget(inst);
            if (!string.IsNullOrEmpty(bookmark))
            {
                return "<a href=\"#" + EscapeAttr(BookmarkTarget(bookmark)) + "\">" + content + "</a>";
            }
            return content;
        }

        /// <summary>
        /// Example: HYPERLINK \l "Kapittel2" gives Kapittel2, and REF Kapittel2 \h gives Kapittel2
        /// through the second pattern. The \l pattern is tried first so the switch is not taken as
        /// the name. Returns "" when neither pattern matches.
        /// </summary>
        private static string FieldBookmarkTarget(string instruction)
        {
            if (string.IsNullOrEmpty(instruction))
            {
                return "";
            }

            Match hyperlink = Regex.Match(instruction, "(?:HYPERLINK|REF)\\s+\\\\l\\s+\"?([^\"\\s]+)", RegexOptions.IgnoreCase);
            if (hyperlink.Success)
            {
                return hyperlink.Groups[1].Value;
            }

            Match reference = Regex.Match(instruction, "REF\\s+\"?([^\"\\s]+)", RegexOptions.IgnoreCase);
            return reference.Success ? reference.Groups[1].Value : "";
        }

        /// <summary>
        /// Known names reuse the id from CollectBookmarks. An unknown name is slugified, or kept
        /// raw if nothing survives, so the link still has a target even if no element carries that
        /// id.
        /// </summary>
        private string BookmarkTarget(string wordBookmarkName)
        {
            return bookmarkNames.ContainsKey(wordBookmarkName) ? bookmarkNames[wordBookmarkName] : Slugify(wordBookmarkName, wordBookmarkName);
        }

        /// <summary>
        /// Text is escaped here, a tab becomes one space and a break becomes &lt;br&gt;. Note
        /// references and images are inserted inline, and any other run child adds nothing.
        /// Formatting is then applied once to the whole run's content.
        /// </summary>
        private string ConvertRun(XElement run)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XElement child in run.Elements())
            {
                if (child.Name == W + "t")
                {
                    sb.Append(EscapeText(child.Value));
                }
                else if (child.Name == W + "tab")
                {
                    sb.Append(" ");
                }
                else if (child.Name == W + "br")
                {
                    sb.Append("<br>");
                }
                else if (child.Name == W + "footnoteReference")
                {
                    sb.Append(NoteReference("footnote", Val(child, "id")));
                }
                else if (child.Name == W + "endnoteReference")
                {
                    sb.Append(NoteReference("endnote", Val(child, "id")));
                }
                else if (child.Name.LocalName == "drawing" || child.Name.LocalName == "pict")
                {
                    sb.Append(ConvertImage(child));
                }
            }

            return ApplyRunSemantics(run, sb.ToString());
        }

        private string ApplyRunSemantics(XElement run, string content)
        {
            // Returning "" here keeps formatted empty runs from leaving empty tags.
            if (content.Length == 0)
            {
                return "";
            }

            XElement rPr = run.Element(W + "rPr");
            if (rPr == null)
            {
                return content;
            }

            // Each element triggers its wrapper unless its val turns it off (see IsOn). Nesting runs
            // from <strong> innermost to <u> outermost.
            if (IsOn(rPr.Element(W + "b")))
            {
                content = "<strong>" + content + "</strong>";
            }
            if (IsOn(rPr.Element(W + "i")))
            {
                content = "<em>" + content + "</em>";
            }
            // vertAlign values other than superscript and subscript, such as baseline, add
            // nothing.
            string vert = Val(rPr.Element(W + "vertAlign"), "val");
            if (vert == "superscript")
            {
                content = "<sup>" + content + "</sup>";
            }
            if (vert == "subscript")
            {
                content = "<sub>" + content + "</sub>";
            }
            // Single and double strikethrough both give <s>.
            if (IsOn(rPr.Element(W + "strike")) || IsOn(rPr.Element(W + "dstrike")))
            {
                content = "<s>" + content + "</s>";
            }
            if (IsOn(rPr.Element(W + "u")))
            {
                content = "<u>" + content + "</u>";
            }
            return content;
        }

        private static bool IsOn(XElement property)
        {
            // A run property is on when present, unless its val switches it off, such as
            // <w:b w:val="0"/> or <w:u w:val="none"/>.
            string val = Val(property, "val");
            // Val returns "" for a missing element, so the null test is what keeps an absent
            // property off; a present property with no val counts as on.
            return property != null && val != "0" && val != "false" && val != "off" && val != "none";
        }

        /// <summary>
        /// Takes the relationship id from the first DrawingML blip (embed before link), or else
        /// from VML imagedata. Without a known id, a message is added and nothing is written.
        /// Missing alt text only adds a message, and the img still gets alt="". External images
        /// keep their target as src. Embedded ones are read from the package and written as a
        /// base64 data URI, so the HTML needs no separate image files. Example: target
        /// media/image1.png resolves to word/media/image1.png with type image/png.
        /// </summary>
        private string ConvertImage(XElement element)
        {
            XElement blip = element.Descendants(A + "blip").FirstOrDefault();
            XElement imageData = element.Descendants(V + "imagedata").FirstOrDefault();
            string id = blip != null ? ((string)blip.Attribute(R + "embed") ?? (string)blip.Attribute(R + "link")) : null;
            if (string.IsNullOrEmpty(id) && imageData != null)
            {
                id = (string)imageData.Attribute(R + "id");
            }
            if (string.IsNullOrEmpty(id) || !relationships.ContainsKey(id))
            {
                messages.Add("Fant et bilde, men kunne ikke koble det til en bildefil.");
                return "";
            }

            Relationship rel = relationships[id];
            string altText = ImageAltText(element);
            if (string.IsNullOrEmpty(altText))
            {
                messages.Add("Et bilde mangler alternativ tekst i Word-filen.");
            }

            if (rel.TargetMode == "External")
            {
                return "<img src=\"" + EscapeAttr(rel.Target) + "\" alt=\"" + EscapeAttr(altText) + "\">";
            }

            string part = NormalizeTarget("word/document.xml", rel.Target);
            ZipArchiveEntry entry = archive.GetEntry(part);
            if (entry == null)
            {
                messages.Add("Fant bildereferanse, men ikke filen " + part + ".");
                return "";
            }

            using (Stream stream = entry.Open())
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                string mime = ContentTypeFor(part);
                string base64 = System.Convert.ToBase64String(ms.ToArray());
                return "<img src=\"data:" + mime + ";base64," + base64 + "\" alt=\"" + EscapeAttr(altText) + "\">";
            }
        }

        /// <summary>
        /// Converts rows to tr elements inside one tbody. A row is a header row when it has
        /// tblHeader, or when it is the first row and the table's look asks for a first-row header;
        /// every cell in a header row becomes th with scope col. Cell paragraphs become p elements,
        /// empty ones are dropped, and nested tables are converted recursively. Cell paragraphs
        /// skip list and heading handling and never take a queued bookmark id.
        /// </summary>
        private string ConvertTable(XElement table)
        {
            List<string> rows = new List<string>();
            int rowIndex = 0;
            bool useFirstRowHeader = TableUsesFirstRowHeader(table);
            foreach (XElement tr in table.Elements(W + "tr"))
            {
                List<string> cells = new List<string>();
                bool isHeader = (tr.Element(W + "trPr") != null && tr.Element(W + "trPr").Element(W + "tblHeader") != null) || (rowIndex == 0 && useFirstRowHeader);
                foreach (XElement tc in tr.Elements(W + "tc"))
                {
                    List<string> parts = new List<string>();
                    foreach (XElement child in tc.Elements())
                    {
                        if (child.Name == W + "p")
                        {
                            string text = ConvertRuns(child).Trim();
                            if (text.Length > 0)
                            {
                                parts.Add("<p>" + text + "</p>");
                            }
                        }
                        else if (child.Name == W + "tbl")
                        {
                            parts.Add(ConvertTable(child));
                        }
                    }
                    string span = TableCellSpanAttribute(tc);
                    if (isHeader)
                    {
                        cells.Add("<th scope=\"col\"" + span + ">" + string.Join("", parts.ToArray()) + "</th>");
                    }
                    else
                    {
                        cells.Add("<td" + span + ">" + string.Join("", parts.ToArray()) + "</td>");
                    }
                }
                // A row without cells is skipped but still counted in rowIndex, so the first-row
                // header applies only to the row at index 0.
                if (cells.Count > 0)
                {
                    rows.Add("<tr>" + string.Join("", cells.ToArray()) + "</tr>");
                }
                rowIndex++;
            }

            return "<table>" + Environment.NewLine +
                   "<tbody>" + Environment.NewLine +
                   string.Join(Environment.NewLine, rows.ToArray()) + Environment.NewLine +
                   "</tbody>" + Environment.NewLine + "</table>";
        }

        /// <summary>
        /// True only when tblLook's w:firstRow is "1" or "true" (in any case); a missing tblPr or
        /// tblLook means no header.
        /// </summary>
        private static bool TableUsesFirstRowHeader(XElement table)
        {
            XElement tableProperties = table.Element(W + "tblPr");
            if (tableProperties == null)
            {
                return false;
            }

            XElement lookElement = tableProperties.Element(W + "tblLook");
            if (lookElement == null)
            {
                return false;
            }

            string firstRow = Val(lookElement, "firstRow");
            return firstRow == "1" || firstRow.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: gridSpan val 3 gives colspan="3", while 1, a missing value or a non-numeric
        /// value gives "".
        /// </summary>
        private static string TableCellSpanAttribute(XElement cell)
        {
            XElement gridSpan = cell.Element(W + "tcPr") == null ? null : cell.Element(W + "tcPr").Element(W + "gridSpan");
            int span;
            return gridSpan != null && int.TryParse(Val(gridSpan, "val"), out span) && span > 1 ? " colspan=\"" + span + "\"" : "";
        }

        /// <summary>
        /// Runs lazily, so nothing is built until the caller enumerates it. Footnotes come first,
        /// then endnotes, each as a section with an h2 and an ordered list; a kind with no notes is
        /// skipped. Notes are ordered by numeric id, and non-numeric ids follow in enumeration
        /// order, since OrderBy is stable. Each li's id matches the href written by NoteReference,
        /// and its Tilbake link points back to the reference's id.
        /// </summary>
        private IEnumerable<string> ConvertNotesSection()
        {
            NoteSection[] sections = new NoteSection[]
            {
                new NoteSection("footnote", "Fotnoter", footnotes),
                new NoteSection("endnote", "Sluttnoter", endnotes)
            };

            foreach (NoteSection section in sections)
            {
                if (section.Notes.Count == 0)
                {
                    continue;
                }

                List<string> items = new List<string>();
                foreach (KeyValuePair<string, XElement> pair in section.Notes.OrderBy(n => SortNoteId(n.Key)))
                {
                    // The non-empty paragraphs of one note are joined with spaces into a single
                    // list item.
                    string[] parts = pair.Value.Elements(W + "p").Select(p => ConvertRuns(p).Trim()).Where(t => t.Length > 0).ToArray();
                    items.Add("<li id=\"" + section.Kind + "-" + EscapeAttr(pair.Key) + "\">" + string.Join(" ", parts) +
                              " <a href=\"#" + section.Kind + "-ref-" + EscapeAttr(pair.Key) + "\">Tilbake</a></li>");
                }

                yield return "<section aria-labelledby=\"" + section.Kind + "s-heading\">" + Environment.NewLine +
                             "<h2 id=\"" + section.Kind + "s-heading\">" + section.Title + "</h2>" + Environment.NewLine +
                             "<ol>" + Environment.NewLine + string.Join(Environment.NewLine, items.ToArray()) + Environment.NewLine +
                             "</ol>" + Environment.NewLine + "</section>";
            }
        }

        /// <summary>
        /// Example: footnote id 3 gives a superscript link with id footnote-ref-3 pointing to
        /// #footnote-3 and showing "3", which is the note id from the file. An empty id gives no
        /// markup.
        /// </summary>
        private string NoteReference(string kind, string id)
        {
            if (id.Length == 0)
            {
                return "";
            }
            return "<sup><a id=\"" + kind + "-ref-" + EscapeAttr(id) + "\" href=\"#" + kind + "-" + EscapeAttr(id) + "\">" + EscapeText(id) + "</a></sup>";
        }

        /// <summary>
        /// Takes the oldest queued id, so when one paragraph holds two bookmarks, the second goes
        /// to the next block.
        /// </summary>
        private string ConsumeBookmarkAttrs()
        {
            return pendingBookmarks.Count == 0 ? "" : " id=\"" + EscapeAttr(pendingBookmarks.Dequeue()) + "\"";
        }

        /// <summary>
        /// Returns "" when the paragraph has no pStyle.
        /// </summary>
        private static string ParagraphStyle(XElement paragraph)
        {
            XElement pPr = paragraph.Element(W + "pPr");
            return Val(pPr == null ? null : pPr.Element(W + "pStyle"), "val");
        }

        /// <summary>
        /// The heading level comes from, in order: an outline level on the paragraph, one inherited
        /// through the style chain, a heading word with a digit in the style ids or names, and
        /// finally a standalone "h1" to "h6" word. Outline levels are zero-based, so outlineLvl 0
        /// gives h1.
        /// </summary>
        private int? HeadingLevel(XElement paragraph)
        {
            int? directOutline = ParseOutlineLevel(paragraph.Element(W + "pPr") == null ? null : paragraph.Element(W + "pPr").Element(W + "outlineLvl"));
            if (directOutline.HasValue)
            {
                return directOutline.Value + 1;
            }

            string styleId = ParagraphStyle(paragraph);
            int? styleOutline = HeadingLevelFromStyle(styleId);
            if (styleOutline.HasValue)
            {
                return styleOutline.Value;
            }

            string semanticStyle = SemanticStyleName(styleId);
            // Example: "Heading2 heading 2 Normal Normal" matches "Heading2" with group 2 holding
            // 2, giving level 2, while "Tittel 1" fills group 1. A bare "Heading" with no digit
            // matches but fills no group, so the loop returns nothing and the h-word test runs.
            Match match = Regex.Match(semanticStyle, @"(?:Heading|Overskrift|Tittel\s*([1-6]))\s*([1-6])?", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                for (int group = 1; group < match.Groups.Count; group++)
                {
                    if (match.Groups[group].Success)
                    {
                        int parsed = int.Parse(match.Groups[group].Value);
                        if (parsed >= 1 && parsed <= 6)
                        {
                            return parsed;
                        }
                    }
                }
            }

            // Example: a style named "h3" gives 3. The word must stand alone between spaces or
            // string ends, which SemanticStyleName's space-joined names allow, so "h3x" does not
            // match.
            match = Regex.Match(semanticStyle, @"(?:^|\s)h([1-6])(?:\s|$)", RegexOptions.IgnoreCase);
            return match.Success ? (int?)int.Parse(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// Returns the first outline level found walking up basedOn, plus one. It stops at an
        /// unknown style or after 12 steps and then returns null.
        /// </summary>
        private int? HeadingLevelFromStyle(string styleId)
        {
            string current = styleId;
            for (int depth = 0; !string.IsNullOrEmpty(current) && depth < 12; depth++)
            {
                StyleInfo info;
                if (!styles.TryGetValue(current, out info))
                {
                    break;
                }
                if (info.OutlineLevel.HasValue)
                {
                    return info.OutlineLevel.Value + 1;
                }
                current = info.BasedOn;
            }
            return null;
        }

        /// <summary>
        /// Values outside 0 to 5 and non-numbers count as no outline, so, for example, outlineLvl 9
        /// does not make a heading.
        /// </summary>
        private static int? ParseOutlineLevel(XElement outline)
        {
            if (outline == null)
            {
                return null;
            }

            int raw;
            if (!int.TryParse(Val(outline, "val"), out raw))
            {
                return null;
            }

            // Word's outlineLvl is zero-based, while HTML heading levels are one-based.
            return raw >= 0 && raw <= 5 ? (int?)raw : null;
        }

        /// <summary>
        /// Example: id Heading2, named "heading 2" and based on Normal, gives "Heading2 heading 2
        /// Normal Normal". An id missing from styles is included once, and then the walk stops.
        /// </summary>
        private string SemanticStyleName(string styleId)
        {
            List<string> names = new List<string>();
            string current = styleId;
            for (int depth = 0; !string.IsNullOrEmpty(current) && depth < 12; depth++)
            {
                names.Add(current);
                StyleInfo info;
                if (!styles.TryGetValue(current, out info))
                {
                    break;
                }
                if (!string.IsNullOrEmpty(info.Name))
                {
                    names.Add(info.Name);
                }
                current = info.BasedOn;
            }
            return string.Join(" ", names.ToArray());
        }

        /// <summary>
        /// Returns the nearest style in the chain with its own numId, or null when the chain has
        /// none or breaks at an unknown style.
        /// </summary>
        private StyleInfo ResolveStyle(string styleId)
        {
            string current = styleId;
            for (int depth = 0; !string.IsNullOrEmpty(current) && depth < 12; depth++)
            {
                StyleInfo info;
                if (!styles.TryGetValue(current, out info))
                {
                    return null;
                }
                if (!string.IsNullOrEmpty(info.NumId))
                {
                    return info;
                }
                current = info.BasedOn;
            }
            return null;
        }

        /// <summary>
        /// Alt text is taken from docPr's descr, then docPr's title, then the picture's cNvPr
        /// descr, then cNvPr's name, and is "" when none exist. An empty descr on docPr falls
        /// through to cNvPr rather than to title, because ?? skips only null.
        /// </summary>
        private static string ImageAltText(XElement element)
        {
            XElement docPr = element.Descendants(Wp + "docPr").FirstOrDefault();
            string descr = docPr != null ? ((string)docPr.Attribute("descr") ?? (string)docPr.Attribute("title")) : null;
            if (!string.IsNullOrEmpty(descr))
            {
                return descr;
            }

            XElement cNvPr = element.Descendants(Pic + "cNvPr").FirstOrDefault();
            return cNvPr == null ? "" : ((string)cNvPr.Attribute("descr") ?? (string)cNvPr.Attribute("name") ?? "");
        }

        /// <summary>
        /// Targets that are not External are resolved against the document part's folder.
        /// </summary>
        private string RelationshipTarget(Relationship rel)
        {
            return rel.TargetMode == "External" ? rel.Target : NormalizeTarget("word/document.xml", rel.Target);
        }

        /// <summary>
        /// Resolves a target against the folder of source into a package path with no leading
        /// slash. Example: from word/document.xml, media/a.png gives word/media/a.png,
        /// ../media/a.png gives media/a.png, and /word/media/a.png gives word/media/a.png. A ".."
        /// above the root is dropped.
        /// </summary>
        private static string NormalizeTarget(string source, string target)
        {
            if (target.StartsWith("/"))
            {
                return target.TrimStart('/');
            }

            List<string> parts = new List<string>((Path.GetDirectoryName(source) ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string part in target.Replace('\\', '/').Split('/'))
            {
                if (part == "." || part.Length == 0)
                {
                    continue;
                }
                if (part == ".." && parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }
                else if (part != "..")
                {
                    parts.Add(part);
                }
            }
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Chooses the data URI's media type from the file extension, ignoring case; unknown
        /// extensions give application/octet-stream.
        /// </summary>
        private static string ContentTypeFor(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".svg": return "image/svg+xml";
                case ".webp": return "image/webp";
                case ".tif":
                case ".tiff": return "image/tiff";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Reads trailing digits of the style id as a one-based level. Example: "ListNumber3" gives
        /// 2, "ListBullet" gives 0, and "List0" is held at 0 by Math.Max.
        /// </summary>
        private static int StyleListLevel(string style)
        {
            Match match = Regex.Match(style, @"(\d+)$");
            return match.Success ? Math.Max(0, int.Parse(match.Groups[1].Value) - 1) : 0;
        }

        /// <summary>
        /// Sort key for notes, so "12" sorts as 12 rather than after "1" as text would; non-numeric
        /// ids sort last.
        /// </summary>
        private static int SortNoteId(string id)
        {
            int parsed;
            return int.TryParse(id, out parsed) ? parsed : int.MaxValue;
        }

        /// <summary>
        /// Reads only w:-namespaced attributes and returns "" for a missing element or attribute,
        /// so callers test for empty rather than null.
        /// </summary>
        private static string Val(XElement element, string name)
        {
            return element == null ? "" : ((string)element.Attribute(W + name) ?? "");
        }

        /// <summary>
        /// For element text only: quotes are left as-is, while EscapeAttr also escapes them for
        /// double-quoted attribute values. "&amp;" is replaced first so the entities added
        /// afterwards are not escaped again.
        /// </summary>
        private static string EscapeText(string value)
        {
            return value == null ? "" : value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        private static string EscapeAttr(string value)
        {
            return value == null ? "" : value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Lower-cases the value, turns whitespace runs into hyphens and drops everything outside a
        /// to z, 0 to 9, "_" and "-". Example: "Min Tittel 2" gives "min-tittel-2", and letters
        /// such as æ, ø and å are dropped, so "Søk" gives "sk". Returns fallback when nothing is
        /// left.
        /// </summary>
        private static string Slugify(string value, string fallback)
        {
            string result = Regex.Replace((value ?? "").Trim().ToLowerInvariant(), @"\s+", "-");
            result = Regex.Replace(result, "[^a-z0-9_-]+", "");
            return result.Length == 0 ? fallback : result;
        }
    }
}
