// A replacement for OpenXmlPowerTools, which is not to be had here: joins whole documents, the first
// as it is and the body content of each later one after it, with the pictures that content shows.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;

namespace OpenXmlPowerTools
{
    public class Source
    {
        public string FileName;
        public bool KeepSections;

        public Source(string fileName, bool keepSections)
        {
            FileName = fileName;
            KeepSections = keepSections;
        }
    }

    public static class DocumentBuilder
    {
        public static void BuildDocument(List<Source> sources, string fileName)
        {
            File.Copy(sources[0].FileName, fileName, true);
            using (WordprocessingDocument target = WordprocessingDocument.Open(fileName, true))
            {
                MainDocumentPart targetPart = target.MainDocumentPart;
                Body body = targetPart.Document.Body;
                OpenXmlElement end = body.Elements<SectionProperties>().LastOrDefault();
                foreach (Source source in sources.Skip(1))
                {
                    using (WordprocessingDocument document = WordprocessingDocument.Open(source.FileName, false))
                    {
                        MainDocumentPart part = document.MainDocumentPart;
                        foreach (OpenXmlElement element in part.Document.Body.Elements())
                        {
                            OpenXmlElement copy = element.CloneNode(true);
                            if (copy is SectionProperties)
                            {
                                if (!source.KeepSections)
                                    continue;
                                copy = new Paragraph(new ParagraphProperties(copy));
                            }
                            // Each picture gets a copy of its image in the new document and is
                            // pointed at it.
                            foreach (Blip blip in copy.Descendants<Blip>().Where(b => b.Embed != null))
                            {
                                OpenXmlPart image = part.GetPartById(blip.Embed);
                                ImagePart newImage = targetPart.AddImagePart(image.ContentType);
                                using (Stream stream = image.GetStream())
                                    newImage.FeedData(stream);
                                blip.Embed = targetPart.GetIdOfPart(newImage);
                            }
                            body.InsertBefore(copy, end);
                        }
                    }
                }
            }
        }
    }
}
