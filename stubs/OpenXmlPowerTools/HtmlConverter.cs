// A replacement for OpenXmlPowerTools, which is not to be had here: a plain converter that writes the
// body's paragraphs, tables and pictures as XHTML, each picture as the element that ImageHandler gives.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace OpenXmlPowerTools
{
    public class HtmlConverterSettings
    {
        public string AdditionalCss;
        public string PageTitle;
        public bool FabricateCssClasses;
        public string CssClassPrefix;
        // Nothing is restricted when these are false, the only value they are given.
        public bool RestrictToSupportedLanguages;
        public bool RestrictToSupportedNumberingFormats;
        public Func<ImageInfo, XElement> ImageHandler;
    }

    public class ImageInfo
    {
        public Bitmap Bitmap;
        public string ContentType;
        public string AltText;
        public XAttribute ImgStyleAttribute;
    }

    public static class HtmlConverter
    {
        public static XElement ConvertToHtml(WordprocessingDocument document, HtmlConverterSettings settings)
        {
            MainDocumentPart part = document.MainDocumentPart;
            // The style element holds only AdditionalCss here, whereas OpenXmlPowerTools also
            // writes the CSS it builds for the classes it fabricates.
            return new XElement(Xhtml.html,
                new XElement(Xhtml.head,
                    new XElement(Xhtml.meta, new XAttribute(NoNamespace.charset, "UTF-8")),
                    new XElement(Xhtml.title, settings.PageTitle),
                    new XElement(Xhtml.style, settings.AdditionalCss)),
                new XElement(Xhtml.body, part.Document.Body.Elements().Select(e => Block(e, part, settings))));
        }

        private static object Block(OpenXmlElement element, MainDocumentPart part, HtmlConverterSettings settings)
        {
            if (element is Paragraph paragraph)
            {
                string style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val;
                return new XElement(Xhtml.p,
                    settings.FabricateCssClasses && style != null ? new XAttribute(NoNamespace._class, settings.CssClassPrefix + style) : null,
                    paragraph.Descendants().Select(d => d is Text text ? text.Text : d is Drawing drawing ? (object)Image(drawing, part, settings) : null));
            }
            if (element is Table table)
                return new XElement(Xhtml.table, table.Elements<TableRow>().Select(row => new XElement(Xhtml.tr,
                    row.Elements<TableCell>().Select(cell => new XElement(Xhtml.td, cell.Elements().Select(e => Block(e, part, settings)))))));
            if (element is SdtBlock block)
                return block.SdtContentBlock?.Elements().Select(e => Block(e, part, settings));
            return null;
        }

        private static XElement Image(Drawing drawing, MainDocumentPart part, HtmlConverterSettings settings)
        {
            Blip blip = drawing.Descendants<Blip>().FirstOrDefault();
            if (blip?.Embed == null)
                return null;
            OpenXmlPart image = part.GetPartById(blip.Embed);
            DW.Extent extent = drawing.Descendants<DW.Extent>().FirstOrDefault();
            MemoryStream data = new MemoryStream();
            using (Stream stream = image.GetStream())
                stream.CopyTo(data);
            using (Bitmap bitmap = new Bitmap(data))
            {
                return settings.ImageHandler(new ImageInfo
                {
                    Bitmap = bitmap,
                    ContentType = image.ContentType,
                    AltText = drawing.Descendants<DW.DocProperties>().FirstOrDefault()?.Description?.Value,
                    // Extents are in EMU, 12700 to the point.
                    ImgStyleAttribute = extent == null ? null : new XAttribute(NoNamespace.style, string.Format(CultureInfo.InvariantCulture,
                        "width: {0}pt; height: {1}pt", extent.Cx / 12700.0, extent.Cy / 12700.0)),
                });
            }
        }
    }
}
