/*
 * Builds a MigraDoc document model from case metadata, analysis measurements and image file lists,
 * then renders it page by page into a PdfSharpCore PdfDocument. PdfData carries the inputs plus a
 * captions dictionary. PdfStyle supplies units, colors, named styles and per-section page setups.
 * The static creator assembles a cover, an analyses and an images section, each with a shaded
 * header table and a gray footer table. The analyses section fills captions keyed by measurement
 * label, and the images section looks up each image's file name there. Fonts come from a resolver
 * that maps family names to two bundled Roboto files; it is installed once per process, before
 * rendering.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Color = MigraDocCore.DocumentObjectModel.Color;
using PdfUnit = MigraDocCore.DocumentObjectModel.Unit;

namespace Oblevan {    
    /// <summary>
    /// A class that acts as a data container for PDF generation.
    /// </summary>
    public class PdfData {
        /// <summary>
        /// CreatePDF writes documentTitle and subject into the document info as Title and Subject.
        /// </summary>
        public string documentTitle = "Report";
        public string subject = "Case info, measurements and related images";
        /// <summary>
        /// Built from Application.dataPath when the object is created; every header table loads the
        /// logo from this path through ImageSource.FromFile.
        /// </summary>
        public string logoPath = Application.dataPath + "/Resources/Logos/Oblevan Logo White 256.png";
        /// <summary>
        /// Printed in the footer of all three sections.
        /// </summary>
        public string companyInfo = "Example Company Ltd, Example Street 1, 00000 Example City – Tel +000 00 000 0000 – www.company.example";
        /// <summary>
        /// Set to the capture time by the constructor and shown only in the cover header,
        /// upper-cased and formatted with the en-US culture.
        /// </summary>
        public DateTime date;
        /// <summary>
        /// cmyk becomes Document.UseCmykColor; unicode chooses the font encoding used on every
        /// rendered page.
        /// </summary>
        public bool cmyk = true;
        public bool unicode = true;
        public MedicalImage<short>.Metadata caseInfo;
        public List<Analysis> measurements;
        /// <summary>
        /// The images section walks these lists in order as one flat sequence, so the two-per-page
        /// pairing runs across list boundaries.
        /// </summary>
        public List<List<string>> imagePathLists;
        /// <summary>
        /// Keyed by measurement label and filled by CreateAnalysesSection with Dictionary.Add,
        /// which throws on a label already present, so two shown measurements with the same label,
        /// even in different analyses, abort CreatePDF.
        /// </summary>
        public Dictionary<string, string> captions;

        /// <summary>
        /// captions starts empty here and is filled only while the analyses section is built.
        /// </summary>
        public PdfData(MedicalImage<short>.Metadata newInfo, List<Analysis> newMeasurements, List<List<string>> pathLists) {
            caseInfo = newInfo;
            measurements = newMeasurements;
            imagePathLists = pathLists;
            captions = new Dictionary<string, string>();
            date = DateTime.Now;
        }
    }

    /// <summary>
    /// A class that acts as a container for PDF styles.
    /// </summary>
    public class PdfStyle {
        /// <summary>
        /// A4 portrait, 21.0 × 29.7 cm.
        /// </summary>
        public PdfUnit pageWidth = (PdfUnit) "21.0cm";
        public PdfUnit pageHeight = (PdfUnit) "29.7cm";
        public PdfUnit veryThinMargin = (PdfUnit) "0.15cm";
        public PdfUnit thinMargin = (PdfUnit) "0.30cm";
        public PdfUnit normalMargin = (PdfUnit) "0.6cm";
        public PdfUnit wideMargin = (PdfUnit) "1.2cm";
        /// <summary>
        /// Used both as the cover section's top margin and as the total height of the cover header
        /// table, split 50/25/25 across its rows: 6.8 cm gives 3.4, 1.7 and 1.7 cm, so the header
        /// fills the margin exactly.
        /// </summary>
        public PdfUnit coverHeaderHeight = (PdfUnit) "6.8cm";
        /// <summary>
        /// Likewise the content sections' top margin and the row height of their header table.
        /// </summary>
        public PdfUnit contentHeaderHeight = (PdfUnit) "2.66cm";
        /// <summary>
        /// Serves as the bottom margin and as the footer row height; with FooterDistance at 0 the
        /// footer fills that band.
        /// </summary>
        public PdfUnit bottomMargin = (PdfUnit) "1.18cm";
        /// <summary>
        /// Tables of this width are centered on a page with zero side margins, leaving (21.0 −
        /// 18.6) / 2 = 1.2 cm on each side.
        /// </summary>
        public PdfUnit pageContentWidth = (PdfUnit) "18.6cm";
        /// <summary>
        /// The measurement column takes the rest of the content width: 18.6 − 4 = 14.6 cm.
        /// </summary>
        public PdfUnit analysisTableResultsWidth = (PdfUnit) "4cm";
        public PdfUnit analysisTableRowHeight = (PdfUnit) "1.2cm";
        /// <summary>
        /// Images are scaled to this height with their aspect ratio locked; the images section
        /// places two per page.
        /// </summary>
        public PdfUnit analysisImageHeight = (PdfUnit) "11.0cm";
        public Color lightGray = Color.FromCmyk(5, 5, 5, 0);
        public Color oblevanBlue = Color.FromCmyk(93, 85, 49, 61);

        /// <summary>
        /// Sets up the named styles that every builder refers to by string. Derived styles come
        /// from AddStyle(name, base), so Caption is regular-weight Roboto through Bold, and Header
        /// inherits Heading1's size, font and centering.
        /// </summary>
        public void DefineStyles(Document document) {
            Style style = document.Styles["Normal"];
            style.Font.Color = oblevanBlue;
            // Font names must match a name RobotoFontResolver accepts ("Roboto-Thin" or
            // "Roboto-Regular"); it returns null for any other family.
            style.Font.Name = "Roboto-Thin";
            style.Font.Size = 15;
            style.ParagraphFormat.Alignment = ParagraphAlignment.Left;
            style.ParagraphFormat.SpaceBefore = veryThinMargin;
            style.ParagraphFormat.SpaceAfter = veryThinMargin;

            Style h1 = document.Styles["Heading1"];
            h1.Font.Size = 20;
            h1.Font.Name = "Roboto-Regular";
            h1.ParagraphFormat.Alignment = ParagraphAlignment.Center;
            h1.ParagraphFormat.SpaceBefore = wideMargin;
            h1.ParagraphFormat.SpaceAfter = normalMargin;

            // Header and Footer are built in: AddStyle stores a copy in their place and returns the detached original.
            document.Styles.AddStyle("Header", "Heading1");
            Style header = document.Styles["Header"];
            header.Font.Color = MigraDocCore.DocumentObjectModel.Colors.White;            
            header.ParagraphFormat.SpaceBefore = thinMargin;
            header.ParagraphFormat.SpaceAfter = thinMargin;

            document.Styles.AddStyle("Footer", "Normal");
            Style footer = document.Styles["Footer"];
            footer.Font.Size = 9;
            footer.ParagraphFormat.Alignment = ParagraphAlignment.Center;

            // Unlike Header and Footer, these new style names are edited through AddStyle's return
            // value.
            Style date = document.Styles.AddStyle("Date", "Normal");
            // White text is meant for the blue header shading; the content header also uses this
            // style for its page counter.
            date.Font.Color = MigraDocCore.DocumentObjectModel.Colors.White;
            date.ParagraphFormat.Alignment = ParagraphAlignment.Center;

            Style bold = document.Styles.AddStyle("Bold", "Normal");
            bold.Font.Name = "Roboto-Regular";

            Style caption = document.Styles.AddStyle("Caption", "Bold");
            caption.ParagraphFormat.Alignment = ParagraphAlignment.Center;
            caption.ParagraphFormat.SpaceBefore = normalMargin;
            caption.ParagraphFormat.SpaceAfter = normalMargin;
        }

        /// <summary>
        /// coverPage picks the top margin. pageNumberStart sets StartingNumber to 2, so with the
        /// cover as page 1 the analyses start at 2. CreatePDF passes (true, false) for the cover,
        /// (false, true) for analyses and (false, false) for images, so the images section
        /// continues the count.
        /// </summary>
        public PageSetup SetupSectionPages(bool coverPage, bool pageNumberStart) {
            PageSetup pageSetup = new PageSetup();
            pageSetup.PageWidth = pageWidth;
            pageSetup.PageHeight = pageHeight;

            if (coverPage) {
                pageSetup.TopMargin = coverHeaderHeight;
            } else {
                pageSetup.TopMargin = contentHeaderHeight;
            }

            pageSetup.BottomMargin = bottomMargin;
            // Zero side margins and zero header and footer distances let the header and footer
            // tables span the full 21 cm page and touch its edges; body tables are centered
            // instead.
            pageSetup.LeftMargin = (PdfUnit) "0cm";
            pageSetup.RightMargin = (PdfUnit) "0cm";
            pageSetup.HeaderDistance = (PdfUnit) "0cm";
            pageSetup.FooterDistance = (PdfUnit) "0cm";
            pageSetup.PageWidth = pageWidth;
            pageSetup.PageHeight = pageHeight;
            pageSetup.Orientation = Orientation.Portrait;
            // Each section starts on a new page.
            pageSetup.SectionStart = BreakType.BreakNextPage;

            if (pageNumberStart) {
                pageSetup.StartingNumber = 2;
            }

            return pageSetup;
        }
    }

    /// <summary>
    /// A static class that handles the actual creation of a PDF document consisting of case info, measurements and related images. 
    /// The PDF document is implemented using the PDFSharp and MigraDoc frameworks:
    /// http://www.pdfsharp.net/wiki/MigraDoc-sample.ashx?AspxAutoDetectCookieSupport=1
    /// </summary>
    public static class PdfCreator {
        /// <summary>
        /// Static, so GlobalFontSettings.FontResolver is assigned only on the first CreatePDF call
        /// in the process.
        /// </summary>
        private static bool fontResolved;
        /// <summary>
        /// Convert plot data, case info and relevant images into a PDF document for export.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static PdfDocument CreatePDF(PdfData data) {
            // Builds the MigraDoc model first and renders it at the end. The analyses section must
            // be added before the images section because it fills data.captions, which image
            // captions then read.
            // The sections below load their images through the served package's image source.
            ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            Document document = new Document();
            document.Info.Title = data.documentTitle;
            document.Info.Subject = data.subject;
            document.UseCmykColor = data.cmyk;

            // Setup styles
            PdfStyle style = new PdfStyle();
            style.DefineStyles(document);

            // Add sections
            document.Add(CreateCoverSection(data, style));
            document.Add(CreateAnalysesSection(data, style));
            document.Add(CreateImagesSection(data, style));

            // The resolver is set after the model is built and before
            // CreatePdfDocumentFromMigraDoc renders text in these fonts.
            if (!fontResolved) {
                GlobalFontSettings.FontResolver = new RobotoFontResolver();
                fontResolved = true;
            }

            // CreatePDFSharpDocument
            return CreatePdfDocumentFromMigraDoc(document, data.unicode);
        }

        /// <summary>
        /// Cover page: header with logo, title and date, then a heading and a two-column table of
        /// case metadata.
        /// </summary>
        private static Section CreateCoverSection(PdfData data, PdfStyle style) {
            Section coverSection = new Section();
            coverSection.PageSetup = style.SetupSectionPages(true, false);
            coverSection.Headers.Primary.Add(CoverHeaderTable("CASE REPORT", data.logoPath, data.date, style));
            coverSection.Footers.Primary.Add(FooterTable(data.companyInfo, style));

            coverSection.AddParagraph("CASE INFORMATION", "Heading1");

            Table coverInfoTable = new Table();
            coverInfoTable.Rows.Alignment = RowAlignment.Center;
            // Two equal columns of 18.6 / 2 = 9.3 cm, passed in points.
            coverInfoTable.AddColumn(style.pageContentWidth.Point / 2);
            coverInfoTable.AddColumn(style.pageContentWidth.Point / 2);

            Row row = coverInfoTable.AddRow();
            Paragraph p = row.Cells[0].AddParagraph();
            p.AddFormattedText("Patient Name: ", "Bold");
            p.AddText(data.caseInfo.patientName);
            p = row.Cells[1].AddParagraph();
            p.AddFormattedText("Body Part: ", "Bold");
            p.AddText(data.caseInfo.bodyPart);

            row = coverInfoTable.AddRow();
            p = row.Cells[0].AddParagraph();
            p.AddFormattedText("Patient ID: ", "Bold");
            p.AddText(data.caseInfo.patientID);
            p = row.Cells[1].AddParagraph();
            p.AddFormattedText("Laterality: ", "Bold");
            p.AddText(data.caseInfo.laterality);

            // The third row fills only its left cell; the right cell stays empty.
            p = coverInfoTable.AddRow().Cells[0].AddParagraph();
            p.AddFormattedText("Accession Number: ", "Bold");
            p.AddText(data.caseInfo.accessionNumber);

            coverSection.Add(coverInfoTable);
            return coverSection;
        }

        /// <summary>
        /// Adds one heading and one two-column table per analysis that has entries, and records
        /// each shown label/value pair in data.captions for the images section.
        /// </summary>
        private static Section CreateAnalysesSection(PdfData data, PdfStyle style) {
            Section analysesSection = new Section();
            analysesSection.PageSetup = style.SetupSectionPages(false, true);
            analysesSection.Headers.Primary.Add(ContentHeaderTable("ANALYSES", data.logoPath, style));
            analysesSection.Footers.Primary.Add(FooterTable(data.companyInfo, style));

            foreach (Analysis analysis in data.measurements) {
                // Analyses with no entries get neither a heading nor a table.
                if (analysis.numOfEntries <= 0)
                    continue;

                analysesSection.AddParagraph(analysis.name.ToUpper() + " ANALYSIS", "Heading1");

                Table table = new Table();
                // Keeps each analysis table on one page rather than splitting it.
                table.KeepTogether = true;
                table.Rows.Alignment = RowAlignment.Center;
                table.Rows.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
                table.Rows.Height = style.analysisTableRowHeight;
                table.AddColumn(style.pageContentWidth - style.analysisTableResultsWidth);
                table.AddColumn(style.analysisTableResultsWidth);

                // Title row
                Row header = table.AddRow();                
                header.Cells[0].AddParagraph().AddFormattedText("Measurement", "Bold");
                Paragraph resultsHeader = header.Cells[1].AddParagraph();
                resultsHeader.AddFormattedText("Result", "Bold");
                resultsHeader.Format.Alignment = ParagraphAlignment.Right;

                foreach (KeyValuePair<string, Dictionary<string, Analysis.Measurement>> section in analysis.sections) {
                    foreach (KeyValuePair<string, Analysis.Measurement> measurement in section.Value) {
                        // NaN values get neither a table row nor a caption entry.
                        if (float.IsNaN(measurement.Value.value))
                            continue;

                        string label = measurement.Key;
                        // "n2" in en-US gives two decimals with comma grouping, e.g. 1234.5
                        // becomes "1,234.50", and the unit shorthand is appended with no space.
                        string value = measurement.Value.value.ToString("n2", new CultureInfo("en-US")) + UnitHelper.GetShorthand(measurement.Value.unit);

                        Row row = table.AddRow();
                        row.Cells[0].AddParagraph(label);
                        row.Cells[1].AddParagraph(value);
                        row.Cells[1].Format.Alignment = ParagraphAlignment.Right;
                        // The label becomes the key that image file names are matched against
                        // later.
                        data.captions.Add(label, value);
                    }
                }

                // Empty row to get outer bottom borders.
                table.AddRow().Height = 0;

                // Set horizontal borders between the rows.
#pragma warning disable CS0618 // Type or member is obsolete
                table.SetEdge(0, 0, table.Columns.Count, table.Rows.Count, Edge.Horizontal, BorderStyle.Single, (PdfUnit) 1.0 ,style.lightGray);
#pragma warning restore CS0618 // Type or member is obsolete
                analysesSection.Add(table);
            }

            return analysesSection;
        }

        /// <summary>
        /// Places each image under a caption, two per page, using the captions filled by the
        /// analyses section.
        /// </summary>
        private static Section CreateImagesSection(PdfData data, PdfStyle style) {
            Section imagesSection = new Section();
            // No restart of page numbers, so numbering continues from the analyses section.
            imagesSection.PageSetup = style.SetupSectionPages(false, false);
            imagesSection.Headers.Primary.Add(ContentHeaderTable("VISUALS", data.logoPath, style));
            imagesSection.Footers.Primary.Add(FooterTable(data.companyInfo, style));

            // Conditionals
            int counter = 0;

            // counter runs across all lists, not per list.
            foreach (List<string> paths in data.imagePathLists) {
                foreach (string path in paths) {
                    counter++;

                    // A break comes before images 3, 5, 7 and so on: counter 1 and 2 share the
                    // first page, 3 starts a new one, 4 joins it.
                    if (counter > 1 && counter % 2 == 1) {
                        imagesSection.AddPageBreak();
                    }

                    // File name without folder or extension, e.g. ".../Angle.png" gives "Angle".
                    // It must equal a measurement label exactly, since the dictionary's default
                    // string comparison is case-sensitive.
                    string capStr = Path.GetFileNameWithoutExtension(path);
                    Paragraph caption = new Paragraph();
                    caption.AddText(capStr);
                    
                    if (data.captions.TryGetValue(capStr, out string value)) {
                        // Three no-break spaces separate the name from the value and do not allow
                        // a line break at that point.
                        caption.AddText("\u00A0\u00A0\u00A0" + value);
                    }

                    caption.Style = "Caption";
                    imagesSection.Add(caption); 

                    Image image = imagesSection.AddImage(ImageSource.FromFile(path));
                    // Only the height is set; with the aspect ratio locked, the width follows from
                    // the image's proportions.
                    image.Height = style.analysisImageHeight;
                    image.LockAspectRatio = true;
                    image.Left = ShapePosition.Center;
                }
            }

            return imagesSection;
        }

        /// <summary>
        /// One full-page-width column in three rows: the logo sits at the bottom of the upper half,
        /// the title at the bottom of the next quarter and the date at the top of the last quarter,
        /// so title and date meet near the three-quarter line.
        /// </summary>
        public static Table CoverHeaderTable(string coverText, string imagePath, DateTime creationDate, PdfStyle style) { 
            Table table = new Table();
            table.Borders.Visible = false;
            table.Shading.Color = style.oblevanBlue;
            table.AddColumn(style.pageWidth);
            table.AddRow();
            table.AddRow();
            table.AddRow();
            table.Rows.Alignment = RowAlignment.Center;
            // Row heights are given in points: 0.5 × 6.8 cm = 3.4 cm here, and 1.7 cm for each of
            // the next two rows.
            table.Rows[0].Height = style.coverHeaderHeight.Point * 0.5;
            table.Rows[0].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
            table.Rows[0].Cells[0].Format.Alignment = ParagraphAlignment.Center;
            table.Rows[0].Cells[0].Format.SpaceAfter = style.normalMargin;
            // Like the other public builders, this relies on ImageSource.ImageSourceImpl, which
            // CreatePDF sets before building any section.
            Image image = table.Rows[0].Cells[0].AddParagraph().AddImage(ImageSource.FromFile(imagePath));
            // With no Width or Height given, the logo's size follows from its pixel size at this
            // resolution; the content header uses 167, which draws the same logo smaller.
            image.Resolution = 140d;
            image.Left = ShapePosition.Center;
            image.LockAspectRatio = true;
            table.Rows[1].Height = style.coverHeaderHeight.Point * 0.25;
            table.Rows[1].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
            Paragraph paragraph = table.Rows[1].Cells[0].AddParagraph();
            paragraph.Style = "Header";
            paragraph.AddText(coverText);
            table.Rows[2].Height = style.coverHeaderHeight.Point * 0.25;
            table.Rows[2].VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Top;
            paragraph = table.Rows[2].Cells[0].AddParagraph();
            paragraph.Style = "Date";
            paragraph.AddText(creationDate.ToString("dd MMMM yyyy", new CultureInfo("en-US")).ToUpper());
            return table;
        }

        /// <summary>
        /// One row in three equal columns: logo on the left, section title in the middle (Header
        /// style) and a "page/total" counter on the right.
        /// </summary>
        public static Table ContentHeaderTable(string headerText, string imagePath, PdfStyle style) { 
            Table table = new Table();
            table.Borders.Visible = false;
            // The 0.6 cm padding keeps the logo and the counter off the page edges.
            table.LeftPadding = table.RightPadding = style.normalMargin;
            table.Shading.Color = style.oblevanBlue;
            // 21.0 cm / 3 = 7 cm per column, passed in points.
            table.AddColumn(style.pageWidth.Point / 3);
            table.AddColumn(style.pageWidth.Point / 3);
            table.AddColumn(style.pageWidth.Point / 3);

            Row row = table.AddRow();
            table.Rows.Alignment = RowAlignment.Center;
            table.Rows.Height = style.contentHeaderHeight;
            table.Rows.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
            Paragraph paragraph = row.Cells[0].AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Left;
            Image image = paragraph.AddImage(ImageSource.FromFile(imagePath));
            image.LockAspectRatio = true;
            image.Resolution = 167d;
            paragraph = row.Cells[1].AddParagraph();
            paragraph.Style = "Header";
            paragraph.AddText(headerText);
            paragraph = row.Cells[2].AddParagraph();
            paragraph.Style = "Date";
            paragraph.Format.Alignment = ParagraphAlignment.Right;
            // The page field follows the sections' StartingNumber settings, and the total counts
            // every page, including the cover.
            paragraph.AddPageField();
            paragraph.AddText("/");
            paragraph.AddNumPagesField();
            return table;
        }

        /// <summary>
        /// One light-gray, full-width row as tall as the bottom margin, holding the text centered
        /// in the Footer style.
        /// </summary>
        public static Table FooterTable(string footerText, PdfStyle style) {
            Table table = new Table();
            table.Rows.Alignment = RowAlignment.Center;
            table.Rows.Height = style.bottomMargin;
            table.Rows.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
            table.Shading.Color = style.lightGray;
            table.AddColumn(style.pageWidth);
            table.AddRow();
            Paragraph paragraph = new Paragraph();
            paragraph.AddText(footerText);
            paragraph.Style = "Footer";
            table.Rows[0].Cells[0].Add(paragraph);
            return table;
        }

        /// <summary>
        /// PrepareDocument formats the whole model first, which yields the page count and per-page
        /// sizes. Then, for each 1-based page index, it adds a PdfPage with matching size and
        /// orientation and renders into it through an XGraphics that is disposed after that page.
        /// </summary>
        private static PdfDocument CreatePdfDocumentFromMigraDoc(Document migraDoc, bool unicode) { 
            PdfDocument document = new PdfDocument();
            DocumentRenderer migraDocRenderer = new DocumentRenderer(migraDoc);
            migraDocRenderer.PrepareDocument();

            for (int pageIndex = 1; pageIndex <= migraDocRenderer.FormattedDocument.PageCount; pageIndex++) {
                PdfPage pdfPage = document.AddPage();
                MigraDocCore.Rendering.PageInfo pageInfo = migraDocRenderer.FormattedDocument.GetPageInfo(pageIndex);

                pdfPage.Width = pageInfo.Width;
                pdfPage.Height = pageInfo.Height;
                pdfPage.Orientation = pageInfo.Orientation;
          
                using (XGraphics gfx = XGraphics.FromPdfPage(pdfPage)) {                                       
                    // MUH is set from the unicode flag to PdfFontEncoding.Unicode or WinAnsi
                    // before RenderPage draws the page.
                    if (unicode) {
                        gfx.MUH = PdfFontEncoding.Unicode;
                    } else {
                        gfx.MUH = PdfFontEncoding.WinAnsi;
                    }                    

                    migraDocRenderer.RenderPage(gfx, pageIndex);
                }
            }

            return document;
        }
    }

    /// <summary>
    /// Serves the two Roboto faces from TTF files under Application.dataPath. ResolveTypeface maps
    /// a requested family to a face name, and GetFont returns that face's bytes.
    /// </summary>
    public class RobotoFontResolver : IFontResolver {
        public string DefaultFontName => "Roboto-Regular";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold = false, bool isItalic = false) {
            // PdfSharpCore asks again by the family names inside the font files ("Roboto", "Roboto Thin").
            familyName = familyName == "Roboto" ? "Roboto-Regular" : familyName.Replace(' ', '-');
            // Matching ignores case, and the bold and italic flags never change the result:
            // "Roboto Thin" becomes "Roboto-Thin", "Roboto" becomes "Roboto-Regular", and any
            // other family gets null.
            if (familyName.Equals("Roboto-Regular", StringComparison.CurrentCultureIgnoreCase)) {
                return new FontResolverInfo("Roboto-Regular");
            }

            if (familyName.Equals("Roboto-Thin", StringComparison.CurrentCultureIgnoreCase)) {
                return new FontResolverInfo("Roboto-Thin");
            }

            return null;
        }

        public byte[] GetFont(string faceName) {
            if (faceName.Equals("Roboto-Regular", StringComparison.CurrentCultureIgnoreCase)) {
                // The whole file is read from disk on every call; File.ReadAllBytes throws if it
                // is absent.
                return File.ReadAllBytes(Application.dataPath + "/UI/Fonts/Roboto-Regular.ttf");
            }

            if (faceName.Equals("Roboto-Thin", StringComparison.CurrentCultureIgnoreCase)) {
                return File.ReadAllBytes(Application.dataPath + "/UI/Fonts/Roboto-Thin.ttf");
            }

            return null;
        }
    }
}
