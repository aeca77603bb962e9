/*
 * Builds a Word report from an advice snapshot with the Open XML SDK, then opens the file in the
 * default viewer. CreateWordDocument creates the package and its Body, writes a title and a server
 * subheading, then walks the snapshot results grouped by category. Each private Add helper appends
 * paragraphs to that shared Body, so the order of calls is the order of the document. The document
 * is saved before the package is disposed, and only then opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Advisor.Core.Snapshots;
using Advisor.Core.AdvisorProperties;
using Alvavan.Shared.Utility;

namespace Advisor.Core.DocumentGenerator
{
	public class AdvisorWordDocumentGenerator
	{
		/// <summary>
		/// Overwrites or creates the file at filePath. An invalid hyperlink URL on any item throws,
		/// and the viewer is then never started.
		/// </summary>
		public static void CreateWordDocument (string filePath, AdviseSnapshot snapshot)
		{
			using (WordprocessingDocument wordDocument = WordprocessingDocument.Create (filePath, WordprocessingDocumentType.Document)) {
				MainDocumentPart mainPart = wordDocument.AddMainDocumentPart ();
				mainPart.Document = new Document ();
				Body body = mainPart.Document.AppendChild (new Body ());

				AddTitle (body, "Database Analysis Results");
				AddSubheading (body, $"Server: {snapshot.SQLServerName} - Generated on: {DateTime.Now:dd/MM/yyyy}");

				// Each result is paired with each of its categories, so an item in two categories
				// is written twice. For example, item A with categories X and Y yields (A,X) and
				// (A,Y), and A appears under both X and Y. Groups are sorted by category key, and
				// a null Results list produces no sections.
				foreach (var group in (snapshot.Results ?? new List<Reporting.AdviseReportItem> ()).SelectMany (item => item.Check.Categories.Select (category => new { Item = item, Category = category })).GroupBy (x => x.Category).OrderBy (g => g.Key)) {
					AddCategoryHeading (body, group.Key.ToString ());
					foreach (var checkResult in group) {
						var item = checkResult.Item;
						AddItemHeading (body, item.Check.Name ?? "");
						AddParagraphWithText (body, "Details: ", item.Check.Description);

						// The severity colour reaches the run as an RGB hex string through
						// ConvertToHex.
						var color = Advisor.Core.AdvisorProperties.AdviseSeverityUtils.GetColorForSeverity (item.Severity);
						AddParagraphWithTextAndColor (body, "Severity: ", item.GetSeverityDesc (), color);
						// NotDone is the expected state, so the status line appears only when it
						// differs.
						if (item.Status != Reporting.AdviseReportItem.DoneStatus.NotDone) {
							AddParagraphWithText (body, "Status: ", item.Status.ToString ());
						}
						AddParagraphWithText (body, "Suggestions: ", item.SuggestionSummary);

						if (item.DtIgnoredSince.HasValue) {
							AddParagraphWithText (body, "Ignored Since: ", item.DtIgnoredSince.Value.ToString ("dd/MM/yyyy"));
						}

						if (!string.IsNullOrEmpty (item.NonEmbeddedUrl)) {
							AddHyperlink (body, mainPart, "Alvavan Docs", item.NonEmbeddedUrl);
						}

						// Add an empty paragraph for spacing between items
						body.AppendChild (new Paragraph (new Run (new Text (""))));
					}
				}

				// Writes the document XML into the main part so the disposing using block can
				// flush it to the file.
				mainPart.Document.Save ();
			}
			// Runs only once the package is disposed and the file written and released; the shell picks
			// the default viewer for the file's extension rather than trying to execute the path.
			ProcessUtil.StartUsingShell (filePath);
		}

		private static void AddTitle (Body body, string titleText)
		{
			Paragraph paragraph = new Paragraph ();

			ParagraphProperties paragraphProperties = new ParagraphProperties (
				new SpacingBetweenLines () { After = "0" } // Remove space after title
								);
			paragraphProperties.ContextualSpacing = new ContextualSpacing () { Val = true };
			paragraph.Append (paragraphProperties);

			Run run = new Run ();
			run.Append (new Text (titleText));
			// FontSize is in half-points, so "56" gives 28 pt. PrependChild keeps RunProperties
			// ahead of the Text, as the run schema requires.
			run.PrependChild (new RunProperties (new FontSize () { Val = "56" }));
			paragraph.Append (run);

			body.AppendChild (paragraph);

		}

		private static void AddSubheading (Body body, string subheadingText)
		{
			body.AppendChild (new Paragraph (
				new ParagraphProperties (
					new ParagraphStyleId { Val = "Subtitle" }),
				new Run (new Text (subheadingText))));
		}

		private static void AddCategoryHeading (Body body, string categoryText)
		{
			body.AppendChild (new Paragraph (new ParagraphProperties (new ParagraphStyleId { Val = "Heading 1" }), new Run (new Text (categoryText))));
		}

		private static void AddItemHeading (Body body, string headingText)
		{
			// AppendChild returns the appended element, so the chain sets Bold on the new run
			// rather than on the paragraph.
			body.AppendChild (new Paragraph ()).AppendChild (new Run (new Text (headingText))).RunProperties = new RunProperties (new Bold ());
		}

		private static void AddParagraphWithText (Body body, string label, string text)
		{
			Paragraph paragraph = body.AppendChild (new Paragraph ());
			paragraph.AppendChild (new Run (new Text (label))).RunProperties = new RunProperties (new Bold ());
			paragraph.AppendChild (new Run (new Text (text)));
		}

		private static void AddParagraphWithTextAndColor (Body body, string label, string text, System.Drawing.Color color)
		{
			Paragraph paragraph = body.AppendChild (new Paragraph ());
			paragraph.AppendChild (new Run (new Text (label))).RunProperties = new RunProperties (new Bold ());

			Run run = paragraph.AppendChild (new Run (new Text (text)));
			run.RunProperties = new RunProperties (new Color { Val = ConvertToHex (color) });
		}

		private static void AddHyperlink (Body body, MainDocumentPart mainPart, string linkText, string url)
		{
			// An absolute URI is required, so a relative URL throws UriFormatException. The true
			// flag marks the target as external, and the relationship Id ties the Hyperlink
			// element to it.
			HyperlinkRelationship relationship = mainPart.AddHyperlinkRelationship (new Uri (url, UriKind.Absolute), true);

			Hyperlink hyperlink = new Hyperlink (
				new Run (
					new RunProperties (
						new Underline (),
						new Color () { Val = "0000FF" } // Set hyperlink color
					),
					new Text (linkText)
				)
			)
			{ Id = relationship.Id };

			body.AppendChild (new Paragraph (hyperlink));
		}

		private static string ConvertToHex (System.Drawing.Color color)
		{
			// Alpha is dropped and each channel becomes two hex digits. For example, R=255, G=0,
			// B=16 gives "FF0010".
			return $"{color.R:X2}{color.G:X2}{color.B:X2}";
		}

	}

}
