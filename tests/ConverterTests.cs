/*
 * Converter tests that build a small .docx from WordprocessingML fragments with the Docx helpers,
 * run DocxHtmlConverter on it and check pieces of the HTML it produces. Extra parts are passed to
 * Convert as alternating zip entry names and contents. Most checks use Contains on newline-joined
 * Lines, so they fix the order of block elements and the line breaks between them, but not the
 * whole page. Warnings are read from result.Messages, and a missing main part is checked through
 * the exception it throws.
 */
using System;
using Xunit;
using static WordTilRenHtmlWinForms.Tests.Docx;

namespace WordTilRenHtmlWinForms.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Puts already-built run markup into a paragraph whose pPr names the style id. The runs
        /// text is inserted as is, so it can hold several w:r elements or an empty run.
        /// </summary>
        private static string StyledParagraph(string style, string runs)
        {
            return "<w:p><w:pPr><w:pStyle w:val=\"" + style + "\"/></w:pPr>" + runs + "</w:p>";
        }

        /// <summary>
        /// Builds a list paragraph. numId picks a w:num in the numbering part and ilvl picks the
        /// level inside its abstractNum. Both values are written into attributes without escaping.
        /// </summary>
        private static string NumberedParagraph(string numId, string ilvl, string text)
        {
            return "<w:p><w:pPr><w:numPr><w:ilvl w:val=\"" + ilvl + "\"/><w:numId w:val=\"" + numId + "\"/></w:numPr></w:pPr><w:r><w:t>" + text + "</w:t></w:r></w:p>";
        }

        /// <summary>
        /// Cell content can be cell properties, paragraphs or a whole nested w:tbl.
        /// </summary>
        private static string Cell(string content)
        {
            return "<w:tc>" + content + "</w:tc>";
        }

        [Fact]
        public void TextBlocksBecomeHeadingsParagraphsAndQuotes()
        {
            // Kapittel sets outlineLvl 1 directly, and Underkapittel inherits it through basedOn.
            // O3 and Min have no level, only the names 'Overskrift 3' and 'h4'. The expected h2,
            // h3 and h4 show that the level is found through inheritance and through style names.
            string styles = Part("styles",
                "<w:style w:styleId=\"Kapittel\"><w:pPr><w:outlineLvl w:val=\"1\"/></w:pPr></w:style>" +
                "<w:style w:styleId=\"Underkapittel\"><w:basedOn w:val=\"Kapittel\"/></w:style>" +
                "<w:style w:styleId=\"O3\"><w:name w:val=\"Overskrift 3\"/></w:style>" +
                "<w:style w:styleId=\"Min\"><w:name w:val=\"h4\"/></w:style>");
            // Tittel5 and Sitat are not declared in styles, so h5 and blockquote must come from
            // the style id alone. outlineLvl 0 is zero-based and gives h1. Bold runs inside
            // headings are expected to lose their strong, and the empty <w:p/> should produce no
            // line.
            string body =
                "<w:p><w:pPr><w:outlineLvl w:val=\"0\"/></w:pPr><w:r><w:rPr><w:b/></w:rPr><w:t>Tittel</w:t></w:r></w:p>" +
                StyledParagraph("Underkapittel", "<w:r><w:t>Del</w:t></w:r>") +
                StyledParagraph("O3", "<w:r><w:t>Ledd </w:t></w:r><w:r><w:rPr><w:b/></w:rPr><w:t>fet</w:t></w:r>") +
                StyledParagraph("Min", "<w:r><w:t>Fire</w:t></w:r>") +
                StyledParagraph("Tittel5", "<w:r><w:t>Fem</w:t></w:r>") +
                Paragraph("Tekst") + "<w:p/>" +
                StyledParagraph("Sitat", "<w:r><w:t>Sitert</w:t></w:r>");

            ConversionResult result = Convert(body, "word/styles.xml", styles);

            // Document is the full page; main is expected with id main-content and one block per
            // line, in source order.
            Assert.Contains(Lines("<main id=\"main-content\">", "<h1>Tittel</h1>", "<h2>Del</h2>", "<h3>Ledd fet</h3>", "<h4>Fire</h4>",
                "<h5>Fem</h5>", "<p>Tekst</p>", "<blockquote><p>Sitert</p></blockquote>", "</main>"), result.Document);
        }

        [Fact]
        public void InlineFormattingIsMarkedUpAndTextEscaped()
        {
            // One run per property, then a run with both b and i, a run whose b, i and u are
            // switched off with 0, false and none, and a run mixing text with br and tab.
            string body = "<w:p>" +
                "<w:r><w:rPr><w:b/></w:rPr><w:t>fet</w:t></w:r>" +
                "<w:r><w:rPr><w:i/></w:rPr><w:t>kursiv</w:t></w:r>" +
                "<w:r><w:rPr><w:u w:val=\"single\"/></w:rPr><w:t>under</w:t></w:r>" +
                "<w:r><w:rPr><w:strike/></w:rPr><w:t>streket</w:t></w:r>" +
                "<w:r><w:rPr><w:vertAlign w:val=\"superscript\"/></w:rPr><w:t>2</w:t></w:r>" +
                "<w:r><w:rPr><w:vertAlign w:val=\"subscript\"/></w:rPr><w:t>x</w:t></w:r>" +
                "<w:r><w:rPr><w:b/><w:i/></w:rPr><w:t>begge</w:t></w:r>" +
                "<w:r><w:rPr><w:b w:val=\"0\"/><w:i w:val=\"false\"/><w:u w:val=\"none\"/></w:rPr><w:t>av</w:t></w:r>" +
                "<w:r><w:t>a</w:t><w:br/><w:t>b</w:t><w:tab/><w:t>c &lt;d&gt; &amp; \"e\"</w:t></w:r></w:p>";

            ConversionResult result = Convert(body);

            // Bold plus italic puts strong inside em, and the switched-off run 'av' stays plain.
            // br becomes <br> and the tab becomes one space. < > & are escaped, but the double
            // quote is not. No space is added between adjacent runs.
            Assert.Contains("<p><strong>fet</strong><em>kursiv</em><u>under</u><s>streket</s><sup>2</sup><sub>x</sub>" +
                "<em><strong>begge</strong></em>ava<br>b c &lt;d&gt; &amp; \"e\"</p>", result.MainContent);
        }

        [Fact]
        public void InlineContentControlKeepsItsText()
        {
            // xml:space keeps the trailing space of 'Navn: '. The run inside sdtContent is
            // expected to continue the same paragraph instead of starting a new block.
            string body = "<w:p><w:r><w:t xml:space=\"preserve\">Navn: </w:t></w:r>" +
                "<w:sdt><w:sdtPr><w:alias w:val=\"Navn\"/></w:sdtPr><w:sdtContent><w:r><w:t>Kari</w:t></w:r></w:sdtContent></w:sdt></w:p>";

            Assert.Contains("<p>Navn: Kari</p>", Convert(body).MainContent);
        }

        [Fact]
        public void NumberedParagraphsNestAndCloseBeforeTables()
        {
            // Level 0 is a bullet and level 1 is decimal, so numId 1 gives ul at the top and ol
            // when nested.
            string numbering = Part("numbering",
                "<w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"bullet\"/></w:lvl>" +
                "<w:lvl w:ilvl=\"1\"><w:numFmt w:val=\"decimal\"/></w:lvl></w:abstractNum>" +
                "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num>");
            // Order in the body: a at level 0, b at level 1, c back at level 0, a table, d, then a
            // plain paragraph.
            string body = NumberedParagraph("1", "0", "a") + NumberedParagraph("1", "1", "b") + NumberedParagraph("1", "0", "c") +
                "<w:tbl><w:tr>" + Cell(Paragraph("celle")) + "</w:tr></w:tbl>" + NumberedParagraph("1", "0", "d") + Paragraph("slutt");

            ConversionResult result = Convert(body, "word/numbering.xml", numbering);

            // The nested ol sits between the closed li elements instead of inside a's li. Both
            // lists close before the table opens.
            Assert.Contains(Lines("<ul>", "<li>a</li>", "<ol>", "<li>b</li>", "</ol>", "<li>c</li>", "</ul>", "<table>"), result.MainContent);
            // After the table the same numId starts a fresh ul, and the plain paragraph closes it.
            Assert.Contains(Lines("</table>", "<ul>", "<li>d</li>", "</ul>", "<p>slutt</p>"), result.MainContent);
        }

        [Fact]
        public void ListsComeFromLinkedStylesStyleNumberingAndStyleNames()
        {
            // Each level carries a pStyle, linking Trinn and Prikk to numbering even though
            // neither style is declared in the styles part.
            string numbering = Part("numbering",
                "<w:abstractNum w:abstractNumId=\"0\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"decimal\"/><w:pStyle w:val=\"Trinn\"/></w:lvl></w:abstractNum>" +
                "<w:abstractNum w:abstractNumId=\"1\"><w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"bullet\"/><w:pStyle w:val=\"Prikk\"/></w:lvl></w:abstractNum>" +
                "<w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num><w:num w:numId=\"2\"><w:abstractNumId w:val=\"1\"/></w:num>");
            // Punkter carries numId 2 in its own pPr, and MerPunkter gets it only through basedOn.
            string styles = Part("styles",
                "<w:style w:styleId=\"Punkter\"><w:pPr><w:numPr><w:numId w:val=\"2\"/></w:numPr></w:pPr></w:style>" +
                "<w:style w:styleId=\"MerPunkter\"><w:basedOn w:val=\"Punkter\"/></w:style>");
            // Five list sources in a row: linked style Trinn, inherited style numbering, style id
            // ListBullet2, style id ListNumber with an empty run, and linked style Prikk.
            string body = StyledParagraph("Trinn", "<w:r><w:t>t</w:t></w:r>") + "<w:p/>" +
                StyledParagraph("MerPunkter", "<w:r><w:t>p</w:t></w:r>") +
                StyledParagraph("ListBullet2", "<w:r><w:t>n</w:t></w:r>") +
                StyledParagraph("ListNumber", "<w:r/>") +
                StyledParagraph("Prikk", "<w:r><w:t>k</w:t></w:r>");

            ConversionResult result = Convert(body, "word/numbering.xml", numbering, "word/styles.xml", styles);

            // Each item is expected in its own list. ListBullet2 gives two nested ul elements, so
            // its trailing 2 sets the depth. The textless ListNumber item is filled with &nbsp;.
            Assert.Contains(Lines("<ol>", "<li>t</li>", "</ol>", "<ul>", "<li>p</li>", "</ul>", "<ul>", "<ul>", "<li>n</li>", "</ul>", "</ul>",
                "<ol>", "<li>&nbsp;</li>", "</ol>", "<ul>", "<li>k</li>", "</ul>", "</main>"), result.MainContent);
        }

        [Fact]
        public void TablesHaveHeaderRowsSpansAndNestedTables()
        {
            // The first table marks its first row as a header through tblLook firstRow; the second
            // marks a row with tblHeader in trPr.
            string body =
                "<w:tbl><w:tblPr><w:tblLook w:firstRow=\"1\"/></w:tblPr>" +
                "<w:tr>" + Cell("<w:tcPr><w:gridSpan w:val=\"2\"/></w:tcPr>" + Paragraph("A")) + "</w:tr>" +
                "<w:tr>" + Cell(Paragraph("x") + "<w:p/>") + Cell("<w:tbl><w:tr>" + Cell(Paragraph("inne")) + "</w:tr></w:tbl>") + "</w:tr></w:tbl>" +
                "<w:tbl><w:tr><w:trPr><w:tblHeader/></w:trPr>" + Cell(Paragraph("H")) + "</w:tr><w:tr>" + Cell(Paragraph("y")) + "</w:tr></w:tbl>";

            ConversionResult result = Convert(body);

            // Header cells become th with scope col, and gridSpan becomes colspan. The empty
            // paragraph after x adds nothing, and the inner table is written inside its td. The
            // second table follows as a separate table.
            Assert.Contains(Lines("<table>", "<tbody>", "<tr><th scope=\"col\" colspan=\"2\"><p>A</p></th></tr>",
                "<tr><td><p>x</p></td><td><table>", "<tbody>", "<tr><td><p>inne</p></td></tr>", "</tbody>", "</table></td></tr>",
                "</tbody>", "</table>", "<table>", "<tbody>", "<tr><th scope=\"col\"><p>H</p></th></tr>", "<tr><td><p>y</p></td></tr>"), result.MainContent);
        }

        [Fact]
        public void LinksPointAtRelationshipsAndUniqueBookmarkSlugs()
        {
            // rId1's Target is XML-escaped, so its parsed value holds a raw & and quotes; rId2 has
            // a javascript: target.
            string rels = Rels("<Relationship Id=\"rId1\" Type=\"hyperlink\" Target=\"https://eksempel.example/?a=1&amp;b=&quot;2&quot;\" TargetMode=\"External\"/>" +
                "<Relationship Id=\"rId2\" Type=\"hyperlink\" Target=\"javascript:visMeny()\" TargetMode=\"External\"/>");
            // Intro and intro differ only in case. _Toc1 starts with an underscore and comes
            // before 'Mål og plan' on the same paragraph. The links cover r:id, an anchor to a
            // known name, an anchor to an unknown name, HYPERLINK and REF fields, a hyperlink with
            // no target, and the javascript relationship.
            string body =
                "<w:p><w:bookmarkStart w:id=\"1\" w:name=\"Intro\"/><w:r><w:t>En</w:t></w:r></w:p>" +
                "<w:p><w:bookmarkStart w:id=\"2\" w:name=\"intro\"/><w:r><w:t>To</w:t></w:r></w:p>" +
                "<w:p><w:bookmarkStart w:id=\"3\" w:name=\"_Toc1\"/><w:bookmarkStart w:id=\"4\" w:name=\"Mål og plan\"/><w:r><w:t>Tre</w:t></w:r></w:p>" +
                "<w:p><w:hyperlink r:id=\"rId1\"><w:r><w:t>ekstern</w:t></w:r></w:hyperlink>" +
                "<w:hyperlink w:anchor=\"intro\"><w:r><w:t>intern</w:t></w:r></w:hyperlink>" +
                "<w:hyperlink w:anchor=\"Ukjent merke\"><w:r><w:t>ukjent</w:t></w:r></w:hyperlink>" +
                "<w:fldSimple w:instr=\" HYPERLINK \\l &quot;Intro&quot; \"><w:r><w:t>felt</w:t></w:r></w:fldSimple>" +
                "<w:fldSimple w:instr=\" REF intro \\h \"><w:r><w:t>ref</w:t></w:r></w:fldSimple>" +
                "<w:hyperlink><w:r><w:t>uten</w:t></w:r></w:hyperlink><w:hyperlink r:id=\"rId2\"><w:r><w:t>skript</w:t></w:r></w:hyperlink></w:p>";

            ConversionResult result = Convert(body, "word/_rels/document.xml.rels", rels);

            // intro collides with Intro's slug and becomes intro-2. The underscore bookmark is
            // passed over, so 'Mål og plan' gives ml-og-plan with å dropped. Anchor intro matches
            // by exact case to intro-2, while the field's Intro gives intro. An unknown anchor
            // still gets a slug href. The targetless and javascript links keep only their text,
            // and the external href is re-escaped.
            Assert.Contains(Lines("<p id=\"intro\">En</p>", "<p id=\"intro-2\">To</p>", "<p id=\"ml-og-plan\">Tre</p>",
                "<p><a href=\"https://eksempel.example/?a=1&amp;b=&quot;2&quot;\">ekstern</a><a href=\"#intro-2\">intern</a>" +
                "<a href=\"#ukjent-merke\">ukjent</a><a href=\"#intro\">felt</a><a href=\"#intro-2\">ref</a>utenskript</p>"), result.MainContent);
        }

        [Fact]
        public void ImagesAreEmbeddedOrLinkedWithAltText()
        {
            // rId5 is relative to word/ and resolves to the word/media/image1.png entry, which
            // holds abc; rId6 is external.
            string rels = Rels("<Relationship Id=\"rId5\" Type=\"image\" Target=\"media/image1.png\"/>" +
                "<Relationship Id=\"rId6\" Type=\"image\" Target=\"https://bilder.example/logo.png\" TargetMode=\"External\"/>");
            string body = "<w:p><w:r><w:drawing><wp:docPr id=\"1\" name=\"Bilde 1\" descr=\"Logo &amp; navn\"/><a:blip r:embed=\"rId5\"/></w:drawing></w:r>" +
                "<w:r><w:drawing><wp:docPr id=\"2\" title=\"Ekstern\"/><a:blip r:link=\"rId6\"/></w:drawing></w:r></w:p>";

            ConversionResult result = Convert(body, "word/_rels/document.xml.rels", rels, "word/media/image1.png", "abc");

            // The embedded file becomes a data URI typed from its .png name, with abc encoded as
            // YWJj. alt is taken from descr, or from title when descr is missing, and its & is
            // re-escaped.
            Assert.Contains("<p><img src=\"data:image/png;base64,YWJj\" alt=\"Logo &amp; navn\"><img src=\"https://bilder.example/logo.png\" alt=\"Ekstern\"></p>", result.MainContent);
            // Both images have alt text and a usable target, so no warnings are expected.
            Assert.Empty(result.Messages);
        }

        [Fact]
        public void ImageProblemsAreReportedAsWarnings()
        {
            // The ../ leads back to word/media/mangler.png, an entry the zip does not contain.
            string rels = Rels("<Relationship Id=\"rId7\" Type=\"image\" Target=\"../word/media/mangler.png\"/>");
            // A VML imagedata with no alt and no file, then a drawing with a descr but a
            // relationship id that no rels entry defines.
            string body = "<w:p><w:r><w:pict><v:shape><v:imagedata r:id=\"rId7\"/></v:shape></w:pict></w:r>" +
                "<w:r><w:drawing><wp:docPr id=\"1\" descr=\"Tapt\"/><a:blip r:embed=\"rId99\"/></w:drawing></w:r></w:p>" + Paragraph("Tekst");

            ConversionResult result = Convert(body, "word/_rels/document.xml.rels", rels);

            // Equal fixes the order: the VML image's missing-alt warning, then its missing-file
            // warning with the normalised path, then the unresolved relationship.
            Assert.Equal(new[] { "Et bilde mangler alternativ tekst i Word-filen.", "Fant bildereferanse, men ikke filen word/media/mangler.png.",
                "Fant et bilde, men kunne ikke koble det til en bildefil." }, result.Messages);
            // The paragraph holding only failed images is expected to leave no line, so Tekst
            // follows main directly.
            Assert.Contains(Lines("<main id=\"main-content\">", "<p>Tekst</p>"), result.MainContent);
        }

        [Fact]
        public void NotesGetMarkersAndSectionsWithBackLinks()
        {
            string footnotes = Part("footnotes", "<w:footnote w:id=\"1\">" + Paragraph("Fotnotetekst") + "</w:footnote>");
            // Two paragraphs in one endnote are expected to be joined with a space inside a single
            // li.
            string endnotes = Part("endnotes", "<w:endnote w:id=\"2\">" + Paragraph("Sluttnotetekst") + Paragraph("mer") + "</w:endnote>");
            string body = "<w:p><w:r><w:t>Tekst</w:t></w:r><w:r><w:footnoteReference w:id=\"1\"/></w:r><w:r><w:endnoteReference w:id=\"2\"/></w:r></w:p>";

            ConversionResult result = Convert(body, "word/footnotes.xml", footnotes, "word/endnotes.xml", endnotes);

            // Each reference becomes a superscript link with its own id. Footnotes, then endnotes,
            // follow in labelled sections inside main, and each li links back to its reference id.
            Assert.Contains(Lines(
                "<p>Tekst<sup><a id=\"footnote-ref-1\" href=\"#footnote-1\">1</a></sup><sup><a id=\"endnote-ref-2\" href=\"#endnote-2\">2</a></sup></p>",
                "<section aria-labelledby=\"footnotes-heading\">", "<h2 id=\"footnotes-heading\">Fotnoter</h2>", "<ol>",
                "<li id=\"footnote-1\">Fotnotetekst <a href=\"#footnote-ref-1\">Tilbake</a></li>", "</ol>", "</section>",
                "<section aria-labelledby=\"endnotes-heading\">", "<h2 id=\"endnotes-heading\">Sluttnoter</h2>", "<ol>",
                "<li id=\"endnote-2\">Sluttnotetekst mer <a href=\"#endnote-ref-2\">Tilbake</a></li>", "</ol>", "</section>", "</main>"), result.MainContent);
        }

        [Fact]
        public void SeparatorNotesAreLeftOutAndNotesSortByNumber()
        {
            // The separator (id -1) and continuationSeparator (id 0) carry a w:type and should be
            // left out; ids 10 and 2 are given out of order.
            string footnotes = Part("footnotes",
                "<w:footnote w:type=\"separator\" w:id=\"-1\"><w:p><w:r><w:separator/></w:r></w:p></w:footnote>" +
                "<w:footnote w:type=\"continuationSeparator\" w:id=\"0\"><w:p><w:r><w:continuationSeparator/></w:r></w:p></w:footnote>" +
                "<w:footnote w:id=\"10\">" + Paragraph("Ti") + "</w:footnote><w:footnote w:id=\"2\">" + Paragraph("To") + "</w:footnote>");

            // The body references none of these notes, yet they are still expected in the output.
            ConversionResult result = Convert(Paragraph("Tekst"), "word/footnotes.xml", footnotes);

            // Ordering is numeric, putting 2 before 10, which a plain string sort would reverse.
            Assert.Contains(Lines("<ol>", "<li id=\"footnote-2\">To <a href=\"#footnote-ref-2\">Tilbake</a></li>",
                "<li id=\"footnote-10\">Ti <a href=\"#footnote-ref-10\">Tilbake</a></li>", "</ol>"), result.MainContent);
            Assert.DoesNotContain("footnote-0", result.MainContent);
        }

        [Fact]
        public void MissingDocumentPartIsReported()
        {
            // A null body makes Build skip word/document.xml while still writing a styles part, so
            // the zip is readable but lacks its main part.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Convert(null, "word/styles.xml", Part("styles", "")));
            Assert.Equal("Fant ikke word/document.xml. Er dette en gyldig .docx-fil?", error.Message);
        }
    }
}
