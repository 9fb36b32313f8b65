using System;
using System.IO;
using ReportEngineLibrary;

// Fills a copy of the template, merges it with the template and converts the result to HTML.
// Arguments: template path, image path, output folder (which must exist).
class Program
{
    static void Main(string[] args)
    {
        string template = args[0], image = args[1], output = args[2];
        string report = Path.Combine(output, "report.docx"), merged = Path.Combine(output, "merged.docx");
        IWordReport wordReport = new WordReport();
        wordReport.Copy(template, report);
        wordReport.Open(report);
        wordReport.FeedText("Title", "Quarterly report");
        wordReport.FeedImage("Logo", File.ReadAllBytes(image));
        wordReport.PrepareFeedRow("Items");
        wordReport.FeedRow("Items", "Paper;10;4.50", ';');
        wordReport.FeedRow("Items", "Toner;2;39.90", ';');
        wordReport.FeedRow("Items", "Staples;5;1.20", ';');
        wordReport.EndFeedRow("Items");
        wordReport.Save();
        wordReport.Merge(merged, new[] { report, template });
        wordReport.ConvertToHtml(merged, output);
        Console.WriteLine(report);
        Console.WriteLine(merged);
        Console.WriteLine(Path.Combine(output, "merged.html"));
    }
}
