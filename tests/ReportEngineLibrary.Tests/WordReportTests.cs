/*
 * Tests WordReport through IWordReport by running its calls on copies of template.docx and then
 * reading the saved package back with the Open XML SDK. Each test gets its own temporary folder,
 * made by the constructor and deleted by Dispose, so files never clash between tests. Template
 * copies the shared template, and Filled runs the whole Open, FeedText, FeedImage, rows and Save
 * sequence on such a copy. Read and Edit open a package around a callback. The expected texts are
 * the only description of the template here: a Title control, a Logo picture, an Items table with
 * a header row, and a closing "End of report" paragraph.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlPowerTools;
using Xunit;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using Extent = DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent;

namespace ReportEngineLibrary.Tests
{
    public class WordReportTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance; xUnit creates a new instance for each test, so each test has
        /// its own folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public WordReportTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// template.docx and logo.png are read from the test assembly's folder and are never
        /// written to.
        /// </summary>
        static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        /// <summary>
        /// File.Copy throws if the name already exists in _dir, so each name can be used only once
        /// per test.
        /// </summary>
        string Template(string name)
        {
            string path = Path.Combine(_dir, name);
            File.Copy(Data("template.docx"), path);
            return path;
        }

        /// <summary>
        /// Each document gets its own title, so the merge test can find every source in the merged
        /// text.
        /// </summary>
        string Filled(string name, string title)
        {
            string path = Template(name);
            IWordReport report = new WordReport();
            report.Open(path);
            report.FeedText("Title", title);
            report.FeedImage("Logo", File.ReadAllBytes(Data("logo.png")));
            FeedRows(report, "Pen;2;1.50", "Ink;1;4.00");
            report.Save();
            return path;
        }

        /// <summary>
        /// PrepareFeedRow comes before the rows and EndFeedRow after them, the same order that
        /// Program.cs uses.
        /// </summary>
        static void FeedRows(IWordReport report, params string[] rows)
        {
            report.PrepareFeedRow("Items");
            foreach (string row in rows)
                report.FeedRow("Items", row, ';');
            report.EndFeedRow("Items");
        }

        static T Read<T>(string path, Func<Body, T> read)
        {
            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
                return read(doc.MainDocumentPart.Document.Body);
        }

        /// <summary>
        /// Opened for editing; disposing the package at the end of the using writes the changes
        /// back to the file.
        /// </summary>
        static void Edit(string path, Action<Body> edit)
        {
            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, true))
                edit(doc.MainDocumentPart.Document.Body);
        }

        static TableCell Cell(string text) => new TableCell(new Paragraph(new Run(new Text(text))));

        /// <summary>
        /// Collects every Text element in document order, including the ones inside tables.
        /// </summary>
        static string[] Texts(string path) => Read(path, body => body.Descendants<Text>().Select(t => t.Text).ToArray());

        [Fact]
        public void FeedTextFillsTheTaggedControl()
        {
            string path = Template("report.docx");
            // An untagged control is put first, so the test shows that FeedText finds its control
            // by tag and not by position: "Contents" stays first and "Monthly" follows.
            Edit(path, body => body.PrependChild(new SdtBlock(new SdtProperties(), new SdtContentBlock(new Paragraph(new Run(new Text("Contents")))))));
            IWordReport report = new WordReport();
            report.Open(path);
            report.FeedText("Title", "Monthly");
            report.Save();
            Assert.Equal(new[] { "Contents", "Monthly" }, Texts(path).Take(2));
        }

        [Fact]
        public void FeedImageStoresTheImageAsJpegInThePlaceholder()
        {
            string path = Template("report.docx");
            IWordReport report = new WordReport();
            report.Open(path);
            report.FeedImage("Logo", File.ReadAllBytes(Data("logo.png")));
            report.Save();
            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
            {
                MainDocumentPart main = doc.MainDocumentPart;
                // Single() also checks that the document holds exactly one picture.
                OpenXmlPart part = main.GetPartById(main.Document.Descendants<Blip>().Single().Embed);
                Assert.Equal("image/jpeg", part.ContentType);
                // 457200 EMU is 36 points at 12700 EMU to the point.
                Assert.Equal(457200L, main.Document.Descendants<Extent>().Single().Cx.Value);
                using (Stream stream = part.GetStream())
                using (Bitmap image = new Bitmap(stream))
                using (Bitmap logo = new Bitmap(Data("logo.png")))
                {
                    // The stored image is JPEG even though the source is PNG, and it keeps the
                    // source's pixel size.
                    Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                    Assert.Equal(logo.Size, image.Size);
                }
            }
        }

        [Fact]
        public void FeedRowAddsRowsInOrderAndEndFeedRowDropsTheTemplateRow()
        {
            string path = Template("report.docx");
            IWordReport report = new WordReport();
            report.Open(path);
            FeedRows(report, "Pen;2;1.50", "Ink;1;4.00");
            report.Save();
            // The header row stays first, the fed rows follow in order, and no template row is
            // left.
            Assert.Equal(new[] { "Item|Qty|Price", "Pen|2|1.50", "Ink|1|4.00" },
                Read(path, body => body.Descendants<TableRow>().Select(r => string.Join("|", r.Descendants<Text>().Select(t => t.Text))).ToArray()));
        }

        [Fact]
        public void SaveUnwrapsControlsDropsUnfilledParagraphsAndReleasesTheFile()
        {
            string path = Filled("report.docx", "Monthly");
            // No "N/A" and no Logo paragraph remain, so unfilled paragraphs have been removed.
            Assert.Equal(new[] { "Monthly", "Items", "Item", "Qty", "Price", "Pen", "2", "1.50", "Ink", "1", "4.00", "End of report" }, Texts(path));
            Assert.False(Read(path, body => body.Descendants<SdtElement>().Any()));
            Assert.Equal(4, Read(path, body => body.Elements<Paragraph>().Count()));
            // FileShare.None succeeds only if Save closed every handle to the file.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void SaveDropsRowsWithAnUnfilledCellAndHeaderOnlyTables()
        {
            string partly = Template("partly.docx");
            IWordReport report = new WordReport();
            report.Open(partly);
            // "Ink" has one field for three columns, so its row keeps unfilled cells and is
            // dropped.
            FeedRows(report, "Pen;2;1.50", "Ink");
            report.Save();
            Assert.Equal(new[] { "Items", "Item", "Qty", "Price", "Pen", "2", "1.50", "End of report" }, Texts(partly));

            string unfed = Template("unfed.docx");
            // The same WordReport can open another file after Save. With nothing fed, only the
            // header row is left, so the whole table goes.
            report.Open(unfed);
            report.Save();
            Assert.Equal(new[] { "Items", "End of report" }, Texts(unfed));
            Assert.False(Read(unfed, body => body.Elements<Table>().Any()));

            string nested = Template("nested.docx");
            // An outer table whose second row holds an inner table. The inner table's unfilled
            // "N/A" row is dropped while both outer rows stay. The empty paragraph follows the
            // inner table because a cell must end with a paragraph.
            Edit(nested, body => body.PrependChild(new Table(new TableRow(Cell("Name")), new TableRow(Cell("A"),
                new TableCell(new Table(new TableRow(Cell("X")), new TableRow(Cell("Y")), new TableRow(Cell("N/A"))), new Paragraph())))));
            report.Open(nested);
            report.Save();
            Assert.Equal(new[] { "Name", "A", "X", "Y", "Items", "End of report" }, Texts(nested));
        }

        [Fact]
        public void SecondOpenIsIgnoredAndSaveWithNothingOpenDoesNothing()
        {
            IWordReport report = new WordReport();
            // Save before any Open must not throw.
            report.Save();
            string first = Template("first.docx"), second = Template("second.docx");
            report.Open(first);
            // Ignored because first.docx is still open, so the feed below reaches first.docx and
            // second.docx keeps its "N/A".
            report.Open(second);
            report.FeedText("Title", "First");
            report.Save();
            Assert.Equal("First", Texts(first)[0]);
            Assert.Equal("N/A", Texts(second)[0]);
        }

        [Fact]
        public void CopyWritesEveryPartOfTheSource()
        {
            string copy = Path.Combine(_dir, "copy.docx");
            new WordReport().Copy(Data("template.docx"), copy);
            Assert.Equal(Texts(Data("template.docx")), Texts(copy));
            using (WordprocessingDocument doc = WordprocessingDocument.Open(copy, false))
            {
                Assert.NotNull(doc.MainDocumentPart.StyleDefinitionsPart.Styles.Elements<Style>().SingleOrDefault(s => s.StyleId == "Title"));
                Assert.Single(doc.MainDocumentPart.ImageParts);
                Assert.Equal("Sample Report", doc.PackageProperties.Title);
            }
        }

        [Fact]
        public void MergeJoinsTheBodiesInOrderWithTheirImages()
        {
            string merged = Path.Combine(_dir, "merged.docx");
            string[] titles = { "First", "Second", "Third" };
            new WordReport().Merge(merged, titles.Select(title => Filled(title + ".docx", title)).ToArray());
            string[] texts = Texts(merged);
            Assert.Equal(titles, texts.Where(titles.Contains));
            Assert.Equal(3, texts.Count(t => t == "Pen"));
            // Exactly one section properties element remains, as the body's last element, so
            // sections from the later sources are not carried over.
            Assert.True(Read(merged, body => body.Elements().Last() is SectionProperties && body.Descendants<SectionProperties>().Count() == 1));
            using (WordprocessingDocument doc = WordprocessingDocument.Open(merged, false))
            {
                MainDocumentPart main = doc.MainDocumentPart;
                var images = main.Document.Descendants<Blip>().Select(b => main.GetPartById(b.Embed)).ToList();
                // Three distinct parts: each source's picture gets its own image part in the
                // merged file.
                Assert.Equal(3, images.Distinct().Count());
                Assert.All(images, image => Assert.Equal("image/jpeg", image.ContentType));
            }
        }

        [Fact]
        public void ConvertToHtmlWritesThePageAndItsImages()
        {
            string path = Filled("report.docx", "Monthly");
            string output = Path.Combine(_dir, "out");
            Directory.CreateDirectory(output);
            new WordReport().ConvertToHtml(path, output);
            // The page is named after the .docx, and its images go into a "<name>_files" folder
            // next to it.
            string html = File.ReadAllText(Path.Combine(output, "report.html"));
            // The page title comes from the package's Title property, and paragraph classes take
            // the prefix "pt-" plus the style id.
            Assert.Contains("<title>Sample Report</title>", html);
            Assert.Contains("<p class=\"pt-Title\">Monthly</p>", html);
            Assert.Contains("<tr><td><p>Pen</p></td><td><p>2</p></td><td><p>1.50</p></td></tr>", html);
            Assert.Contains("<img src=\"./report_files/image1.jpeg\"", html);
            Assert.True(File.Exists(Path.Combine(output, "report_files", "image1.jpeg")));
        }

        [Fact]
        public void ConvertToHtmlNeedsAnExistingFolderAndMakesNoImageFolderWithoutImages()
        {
            string plain = Path.Combine(_dir, "plain.docx");
            using (WordprocessingDocument doc = WordprocessingDocument.Create(plain, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Plain")))));
            IWordReport report = new WordReport();
            // A missing output folder makes ConvertToHtml throw OpenXmlPowerToolsException.
            Assert.Throws<OpenXmlPowerToolsException>(() => report.ConvertToHtml(plain, Path.Combine(_dir, "missing")));
            report.ConvertToHtml(plain, _dir);
            // Without a package title, the page title is the document path exactly as it was
            // passed.
            Assert.Contains("<title>" + plain + "</title>", File.ReadAllText(Path.Combine(_dir, "plain.html")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "plain_files")));
        }
    }
}
