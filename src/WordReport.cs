/*
 * Fills a word-processing template opened by Open: FeedText, FeedImage and the PrepareFeedRow,
 * FeedRow, EndFeedRow sequence write into content controls found by their tag, and Save then
 * unwraps every content control, drops rows, tables and paragraphs still marked with _NoneTag, and
 * closes the package. All of these share the one open document held in _templateDocument, and the
 * row calls also share the table and template row chosen by PrepareFeedRow. Copy, Merge and
 * ConvertToHtml work on files by path and do not touch that shared state.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.IO;
using System.Xml.Linq;
using System.Drawing.Imaging;
using System.Drawing;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using OpenXmlPowerTools;

namespace ReportEngineLibrary
{
    /// <summary>
    /// COM clients bind to this interface, and the DispId on each member fixes the dispatch id used
    /// by late-bound callers.
    /// </summary>
    [GuidAttribute("35A6A36A-AA85-4DD5-85D3-2822D45685E0")]
    public interface IWordReport
    {
        [DispId(1)]
        void Open(string filePath);

        [DispId(2)]
        void Save();

        [DispId(3)]
        void Copy(string srcFilePath, string dstFilePath);

        [DispId(4)]
        void Merge(string mergedFilePath, string[] filePathArray);

        [DispId(5)]
        void FeedText(string textTag, string text);

        [DispId(6)]
        void FeedImage(string imageTag, byte[] byteArray);

        [DispId(7)]
        void PrepareFeedRow(string tableTag);

        [DispId(8)]
        void FeedRow(string tableTag, string rowText, char delim);

        [DispId(9)]
        void EndFeedRow(string tableTag);

        [DispId(10)]
        void ConvertToHtml(string file, string outputDirectory);
    }

    [GuidAttribute("13552678-FEE0-4142-B539-728B982F59F0")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WordReport : IWordReport
    {
        /// <summary>
        /// Placeholder text: a table row or paragraph whose first text element equals this value is
        /// deleted by RemoveUnfilled during Save.
        /// </summary>
        private const string _NoneTag = "N/A";

        /// <summary>
        /// The template being filled; null until Open and again after Save, so every Feed call
        /// needs an Open before it.
        /// </summary>
        WordprocessingDocument _templateDocument = null;
        /// <summary>
        /// Table and last row chosen by PrepareFeedRow; FeedRow clones _templateRow into
        /// _templateTable and EndFeedRow removes it.
        /// </summary>
        Table _templateTable = null;
        TableRow _templateRow = null;

        public void Open(string templatePath)
        {
            // A second Open while a document is already held is ignored, so the earlier document
            // stays the one being filled.
            if (_templateDocument == null)
            {
                _templateDocument = WordprocessingDocument.Open(templatePath, true);
            }
            
        }

        public void Save()
        {
            if (_templateDocument != null)
            {
                // Content controls are unwrapped before the cleanup pass, so RemoveUnfilled sees
                // plain rows and paragraphs; disposing the editable package then writes the
                // changes and frees the field for a later Open.
                try
                {
                    RemoveTaggedSdtElement();
                    RemoveUnfilled();
                }
                finally
                {
                    _templateDocument.Dispose();
                    _templateDocument = null;
                }
            }
        }

        public void Copy(string srcTemplatePath, string dstTemplatePath)
        {
            using (WordprocessingDocument myDoc = WordprocessingDocument.Open(srcTemplatePath, false))
            {
                using (WordprocessingDocument myNewDoc = WordprocessingDocument.Create(dstTemplatePath, WordprocessingDocumentType.Document))
                {

                    // Each top-level part of the source is added to the new package under its
                    // original relationship id, so references by id inside the copied parts still
                    // resolve.
                    foreach (var part in myDoc.Parts)
                    {
                        myNewDoc.AddPart(part.OpenXmlPart, part.RelationshipId);
                    }
                }
            }
        }

        public void Merge(string mergedFilePath, string[] filePathArray)
        {
            List<Source> sourceList = new List<Source>();
            // Documents are joined in the order of the array into one new file at mergedFilePath.
            for (int index = 0; index < filePathArray.Length; index++)
            {
                sourceList.Add(new Source(filePathArray[index], false));
            }

            DocumentBuilder.BuildDocument(sourceList, mergedFilePath);
        }

        public void FeedText(string textTag, string text)
        {
            SdtElement elem = GetSdtElement(textTag);
            // Single requires the tagged control to hold exactly one Text element; a control whose
            // text is split over several runs makes this throw.
            Text textElem = elem.Descendants<Text>().Single();
            textElem.Text = text;      
        }

        public void FeedImage(string imageTag, byte[] byteArray)
        {
            MainDocumentPart mainDocPart = _templateDocument.MainDocumentPart;
            SdtElement sdtElement = GetSdtElement(imageTag);

            Blip blp = sdtElement.Descendants<Blip>().FirstOrDefault();

            // The new part is declared JPEG, so the incoming bytes are decoded by Bitmap and
            // re-encoded as JPEG below, whatever format they arrived in.
            ImagePart imagePart = mainDocPart.AddImagePart(ImagePartType.Jpeg);

            using (MemoryStream memStream = new MemoryStream(byteArray))
            {
                // Restore the image to .jpeg format
                using (MemoryStream memStreamRestored = new MemoryStream())
                {
                    using (Bitmap image = new Bitmap(memStream))
                    {
                        image.Save(memStreamRestored, ImageFormat.Jpeg);
                    }

                    // Saving leaves the stream positioned at its end; rewinding is needed or
                    // FeedData would read nothing.
                    memStreamRestored.Position = 0;
                    imagePart.FeedData(memStreamRestored);
                }
            }

            // Pointing the placeholder picture's embed id at the new part swaps the shown image
            // while keeping the placeholder's size and layout.
            blp.Embed = mainDocPart.GetIdOfPart(imagePart);
        }

        public void PrepareFeedRow(string tableTag)
        {
            SdtElement sdtElem = GetSdtElement(tableTag);
            // The last row of the tagged table is taken as the pattern for every row fed until
            // EndFeedRow.
            _templateTable = sdtElem.Descendants<Table>().Single();

            _templateRow = _templateTable.Elements<TableRow>().Last();
        }

        public void FeedRow(string tableTag, string rowText, char delim)
        {
            // A deep clone keeps the template row's cell formatting; only the text is replaced.
            TableRow newTableRow = (TableRow)_templateRow.CloneNode(true);
            string[] colTextAry = rowText.Split(delim);

            int colCount = colTextAry.Count();
            // Columns are filled by position, e.g. rowText "A;B;C" with ';' sets the first three
            // cells to A, B and C; cells past the last value keep the template text, and more
            // values than cells make ElementAt throw.
            for (int index = 0; index < colCount; index++)
            {
                // get each column in the table
                TableCell column = newTableRow.Descendants<TableCell>().ElementAt(index);
                // Only the first text of the first run of the first paragraph in each cell is
                // replaced.
                Paragraph paragraph = column.Elements<Paragraph>().First();
                Run run = paragraph.Elements<Run>().First();
                Text text = run.Elements<Text>().First();

                // change the column text to param value
                text.Text = colTextAry[index];
            }

            // Appending places new rows after the template row, in feed order.
            _templateTable.AppendChild(newTableRow);
        }

        public void EndFeedRow(string tableTag)
        {
            // Removing the pattern row leaves only the header and the fed rows; this uses the
            // table from the last PrepareFeedRow.
            _templateTable.RemoveChild(_templateRow);
        }

        /// <summary>
        /// Convert a Word file to HTML
        /// </summary>
        /// <param name="file">Word file path</param>
        /// <param name="outputDirectory">Output HTML path directory</param>
        public void ConvertToHtml(string file, string outputDirectory)
        {
            var wmlDocument = new FileInfo(file);

            using (var document = WordprocessingDocument.Open(file, true))
            {
                var imageCounter = 0;

                // Example: file C:\in\report.docx with outputDirectory C:\out gives
                // C:\out\report.html, images in C:\out\report_files and links as
                // ./report_files/imageN.ext; with no directory the html name resolves against the
                // current working directory.
                var htmlFile = new FileInfo(wmlDocument.Name.Replace(".docx", ".html"));
                if (outputDirectory != null && outputDirectory != string.Empty)
                {
                    var outputDirectoryDir = new DirectoryInfo(outputDirectory);
                    if (!outputDirectoryDir.Exists)
                        throw new OpenXmlPowerToolsException("Output directory does not exist");

                    htmlFile = new FileInfo(Path.Combine(outputDirectoryDir.FullName, htmlFile.Name));
                }
                // Dropping the last five characters strips ".html" to build the image folder name.
                var imageDirectoryName = htmlFile.FullName.Substring(0,
                    htmlFile.FullName.Length - 5) + "_files";
                var imageRelativeDirectoryName = "./" + htmlFile.Name.Substring(0,
                    htmlFile.Name.Length - 5) + "_files";

                // The page title is dc:title from the core properties, falling back to the full
                // path of the input when the part or the title is absent.
                string title = document.CoreFilePropertiesPart == null ? wmlDocument.FullName :
                    (string)document.CoreFilePropertiesPart
                        .GetXDocument()
                        .Descendants(DC.title)
                        .FirstOrDefault() ?? wmlDocument.FullName;

                HtmlConverterSettings hcSettings = new HtmlConverterSettings()
                {
                    AdditionalCss = "body { margin: 1cm auto; max-width: 20cm; padding: 0; }",
                    PageTitle = title,
                    FabricateCssClasses = true,
                    CssClassPrefix = "pt-",
                    RestrictToSupportedLanguages = false,
                    RestrictToSupportedNumberingFormats = false,
                    ImageHandler = imageInfo =>
                    {
                        // The image folder is created only when the first image is met, so
                        // documents without images produce no folder.
                        DirectoryInfo localDirInfo = new DirectoryInfo(imageDirectoryName);
                        if (!localDirInfo.Exists)
                            localDirInfo.Create();
                        // The counter is captured from the outer scope and shared by all images,
                        // so names run image1, image2 and so on in conversion order.
                        ++imageCounter;
                        // The subtype of the content type picks the save format, e.g. "image/png"
                        // gives "png".
                        var extension = imageInfo.ContentType.Split('/')[1].ToLower();
                        ImageFormat imageFormat = null;
                        if (extension == "png")
                            imageFormat = ImageFormat.Png;
                        else if (extension == "gif")
                            imageFormat = ImageFormat.Gif;
                        else if (extension == "bmp")
                            imageFormat = ImageFormat.Bmp;
                        else if (extension == "jpeg")
                            imageFormat = ImageFormat.Jpeg;
                        else if (extension == "tiff")
                        {
                            // Convert tiff to gif.
                            extension = "gif";
                            imageFormat = ImageFormat.Gif;
                        }
                        else if (extension == "x-wmf")
                        {
                            // Windows metafiles have content type x-wmf but are saved with a .wmf
                            // extension.
                            extension = "wmf";
                            imageFormat = ImageFormat.Wmf;
                        }

                        // If the image format isn't one that we expect, ignore it,
                        // and don't return markup for the link.
                        if (imageFormat == null)
                            return null;

                        // Save the image to file with a filename from the imageCounter...
                        var imageFileName = imageDirectoryName + "/image" + imageCounter.ToString() + "." + extension;
                        var relativeImageFileName = imageRelativeDirectoryName + "/image" + imageCounter.ToString() + "." + extension;
                        try
                        {
                            // GDI+ reports save failures as ExternalException; such images are
                            // skipped and get no img element, as unknown formats do.
                            imageInfo.Bitmap.Save(imageFileName, imageFormat);
                        }
                        catch (System.Runtime.InteropServices.ExternalException)
                        {
                            return null;
                        }

                        // The img element links the relative path so the page works when moved
                        // with its _files folder, and alt is added only when the image has alt
                        // text.
                        XElement img = new XElement(Xhtml.img,
                            new XAttribute(NoNamespace.src, relativeImageFileName),
                            imageInfo.ImgStyleAttribute,
                            imageInfo.AltText != null ?
                                new XAttribute(NoNamespace.alt, imageInfo.AltText) : null);
                        return img;
                    }
                };

                XElement htmlElement = HtmlConverter.ConvertToHtml(document, hcSettings);

                var htmlDocument = new XDocument(new XDocumentType("html", null, null, null), htmlElement);
                // DisableFormatting writes the markup without added whitespace, so no spaces
                // appear between inline elements.
                var html = htmlDocument.ToString(SaveOptions.DisableFormatting);

                File.WriteAllText(htmlFile.FullName, html, Encoding.UTF8);
            }
        }

        private SdtElement GetSdtElement(string tag)
        {
            MainDocumentPart mainDocPart = _templateDocument.MainDocumentPart;

            // sdt = structured document tag
            return mainDocPart.Document.Body.Descendants<SdtElement>().
                Where(r => r.SdtProperties.GetFirstChild<Tag>()?.Val == tag).SingleOrDefault();
        }


        private void RemoveTaggedSdtElement()
        {
            MainDocumentPart mainDocPart = _templateDocument.MainDocumentPart;

            // Lists are taken up front because the loops insert and remove elements, which would
            // disturb a live Descendants enumeration; they are reversed so a control nested in
            // another is unwrapped before the outer one's content is copied.
            List<SdtCell> sdtCellAry = mainDocPart.Document.Descendants<SdtCell>().Reverse().ToList();
            foreach (SdtCell sdtCell in sdtCellAry)
            {
                OpenXmlElement cell = sdtCell.GetFirstChild<SdtContentCell>();
                OpenXmlElement parent = sdtCell.Parent;
                foreach (OpenXmlElement element in cell.ChildElements)
                {
                    // Cloning each child and inserting it before the control, then removing the
                    // control, keeps the content in place with the wrapper gone; cell, block and
                    // run controls are handled the same way, in that order.
                    parent.InsertBefore(element.CloneNode(true), sdtCell);
                }
                sdtCell.Remove();
            }

            List< SdtBlock > sdtBlockAry = mainDocPart.Document.Descendants<SdtBlock>().Reverse().ToList();
            foreach (SdtBlock sdtBlock in sdtBlockAry)
            {
                OpenXmlElement block = sdtBlock.GetFirstChild<SdtContentBlock>();
                OpenXmlElement parent = sdtBlock.Parent;
                foreach (OpenXmlElement element in block.ChildElements)
                {
                    parent.InsertBefore(element.CloneNode(true), sdtBlock);
                }
                sdtBlock.Remove();
            }

            List<SdtRun> sdtRunAry = mainDocPart.Document.Descendants<SdtRun>().Reverse().ToList();
            foreach (SdtRun sdtRun in sdtRunAry)
            {
                OpenXmlElement run = sdtRun.GetFirstChild<SdtContentRun>();
                OpenXmlElement parent = sdtRun.Parent;
                foreach (OpenXmlElement element in run.ChildElements)
                {
                    parent.InsertBefore(element.CloneNode(true), sdtRun);
                }
                sdtRun.Remove();
            }
        }

        private void RemoveUnfilled()
        {
            MainDocumentPart mainDocPart = _templateDocument.MainDocumentPart;

            // Tables are cleaned before paragraphs, so the paragraph pass below no longer visits
            // paragraphs that sat inside removed tables.
            List<Table> tableAry = mainDocPart.Document.Descendants<Table>().ToList();
            foreach (Table table in tableAry)
            {
                // Remove unfilled row
                List<TableRow> rowAry = table.Descendants<TableRow>().ToList();
                foreach (TableRow row in rowAry)
                {
                    List<TableCell> cellAry = row.Elements<TableCell>().ToList();
                    foreach (TableCell cell in cellAry)
                    {
                        List<Text> textAry = cell.Descendants<Text>().ToList();
                        if (textAry.Count > 0)
                        {
                            Text t = textAry[0];
                            // Only the first text element of each of the row's own cells is checked
                            // (rows of nested tables are checked on their own); one marked cell
                            // removes the whole row, and the break stops the same row from being
                            // removed twice.
                            if (t.Text == _NoneTag)
                            {
                                row.Remove();  // remove whole row
                                break;
                            }
                        }
                    }
                }

                // Remove table only have table header
                if (table.Descendants<TableRow>().Count() <= 1)
                {
                    // A table left with one row or none is taken to hold only its header and is
                    // deleted along with its contents.
                    table.RemoveAllChildren();
                    table.Remove();  // remove whole table
                }
            }

            // Remove unfilled element
            List<Paragraph> ParagraphAry = mainDocPart.Document.Descendants<Paragraph>().ToList();
            foreach (Paragraph paragraph in ParagraphAry)
            {
                List<Text> textAry = paragraph.Descendants<Text>().ToList();
                if (textAry.Count > 0)
                {
                    Text t = textAry[0];
                    // A paragraph is dropped when its first text element equals _NoneTag, even if
                    // later text in it was filled.
                    if (t.Text == _NoneTag)
                    {
                        paragraph.RemoveAllChildren();
                        paragraph.Remove();  // remove whole paragraph
                    }
                }
            }
        }
    }
}
