/*
 * Builds a snapshot with a high-severity security finding and an ignored low-severity performance
 * finding, and writes it to a .docx through AdvisorWordDocumentGenerator. It then reopens the file
 * with the Open XML SDK and reads each body paragraph as plain text. The assertions pin the
 * layout: the title, the server line, one heading per category with performance before security,
 * the check name right after each heading, and a status line for the ignored finding.
 */
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using Advisor.Core.DocumentGenerator;
using Advisor.Core.Reporting;
using Advisor.Core.Snapshots;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace Advisor.Core.Tests;

public class WordReportTests
{
    [Fact]
    public void The_word_report_holds_the_findings_under_their_categories()
    {
        var estate = new Estate();
        // Only checks with exactly one category are picked, so each finding falls under a single
        // heading. First throws if the catalogue has no such check.
        AdvisorCheck security = AdvisorCheck.GetAllChecks().First(c => c.Categories.Count == 1 && c.Categories.Contains(AdviseCategory.SECURITY));
        AdvisorCheck performance = AdvisorCheck.GetAllChecks().First(c => c.Categories.Count == 1 && c.Categories.Contains(AdviseCategory.PERFORMANCE));
        AdviseReportItem securityItem = new AdviseReportItemBuilder(security, estate.Database).IsHighSeverity().WithFinding("owner is wrong").Build();
        AdviseReportItem performanceItem = new AdviseReportItemBuilder(performance, estate.Table).IsLowSeverity().WithFinding("slow").Build();
        performanceItem.Status = AdviseReportItem.DoneStatus.Ignored;
        var snapshot = new AdviseSnapshot { SQLServerName = "prod", Results = [securityItem, performanceItem] };
        // CreateTempSubdirectory gives each run its own folder, so runs never write over each
        // other's report.
        string path = Path.Combine(Directory.CreateTempSubdirectory("advise-word").FullName, "report.docx");

        AdvisorWordDocumentGenerator.CreateWordDocument(path, snapshot);

        using WordprocessingDocument document = WordprocessingDocument.Open(path, false);
        List<string> lines = document.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToList();
        Assert.Equal("Database Analysis Results", lines[0]);
        Assert.StartsWith("Server: prod", lines[1]);
        int performanceHeading = lines.IndexOf(nameof(AdviseCategory.PERFORMANCE));
        int securityHeading = lines.IndexOf(nameof(AdviseCategory.SECURITY));
        Assert.True(performanceHeading > 1 && securityHeading > performanceHeading);
        Assert.Equal(performance.Name, lines[performanceHeading + 1]);
        Assert.Contains("Status: Ignored", lines.Skip(performanceHeading).Take(securityHeading - performanceHeading));
        Assert.Equal(security.Name, lines[securityHeading + 1]);
        Assert.Contains("Severity: High", lines.Skip(securityHeading));
        // The security finding's status is never set. No line after its heading starts with
        // "Status:".
        Assert.DoesNotContain(lines.Skip(securityHeading), l => l.StartsWith("Status:"));
    }
}
