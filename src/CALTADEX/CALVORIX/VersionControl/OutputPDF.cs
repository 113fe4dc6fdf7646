/*
 * Renders project operation logs as a PDF table, one row per operation, on A4 landscape pages,
 * with all work done inside Task.Run. The local functions share the document, the page counter,
 * the current page and the vertical cursor y. nextPage adds a page, draws its footer and sets the
 * client area above it. printHeaders resets y to the top and draws the title, a rule and the
 * column headers. After each row, once y reaches the bottom of the client area, a new page starts
 * with its headers.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CALTADEX.CALVORIX.VersionControl
{
    public static class OutputPDF
	{
		class page_t
		{
			public PdfPage page { get; set; }
			public PdfRectangle clientArea { get; set; }
			public int index { get; set; }
			public XGraphics ctx { get; set; }
		}

		public static Task<PdfDocument> projectHistory(string generatorUser, CALVORIXProjectLog log)
		{
			// A single log is printed as a one-project history, with the project name in the
			// title.
			return projectsHistory(generatorUser, new[] { log }, "IQTL GxP Project Log: " + log.project.name);
		}

		public static Task<PdfDocument> projectsHistory(string generatorUser, CALVORIXProjectLog[] projects, string title)
		{
			return Task.Run(() => {
				var doc = new PdfDocument();
				var pageIndex = 0;
				var marginSize = 30;
				var projectNames = new Dictionary<string, string>();
				foreach (var lg in projects) {
					// Dictionary.Add throws on a repeated project id, so passing the same project
					// twice fails the task.
					projectNames.Add(lg.project.id, lg.project.name);
				}

				// Installed before any XFont is made so the font can be resolved.
				DejaVuFontResolver.install();
				var normalFontName = "Arial Unicode MS";
				var footerFont = new XFont(normalFontName, 6, XFontStyleEx.Regular);
				var headerFont = new XFont(normalFontName, 14, XFontStyleEx.Regular);
				var normalFont = new XFont(normalFontName, 7, XFontStyleEx.Regular);
				var columnHeaderFont = new XFont(normalFontName, 9, XFontStyleEx.Bold);
				var columnHeaders = new[] { "project", "rev", "user", "operation", "timestamp", "notes" };
				// Fractions of the client width that add up to 1.0; on A4 landscape, about 782
				// points wide inside the margins, "rev" gets about 27 points.
				var columnWidths = new[] { 0.2, 0.035, 0.15, 0.115, 0.1, 0.4 };
				// The first page must exist before printHeaders, which reads page and sets y.
				var page = nextPage();
				var y = 0.0;

				printHeaders();

				page_t nextPage()
				{
					var pag = new page_t() {
						page = doc.AddPage(),
					};
					pag.page.Size = PdfSharp.PageSize.A4;
					pag.page.Orientation = PdfSharp.PageOrientation.Landscape;
					// pageIndex starts at 0, so the footer shows index + 1.
					pag.index = pageIndex++;
					pag.ctx = XGraphics.FromPdfPage(pag.page);
					var footerLeft = $"page {pag.index + 1}";
					var footerRight = $"{DateTime.Now:g}";

					var footerLeftSize = pag.ctx.MeasureString(footerLeft, footerFont);
					var footerRightSize = pag.ctx.MeasureString(footerRight, footerFont);
					var footerHeight = new[] {
						footerLeftSize.Height,
						footerRightSize.Height,
						pag.ctx.MeasureString(generatorUser, footerFont).Height,
					}.Max();

					// The client area ends a footer line's height above the footer text, which is
					// drawn at the page height minus the margin.
					pag.clientArea = new PdfRectangle(new XPoint(marginSize, marginSize), new XPoint(pag.page.Width - marginSize, pag.page.Height - (marginSize + footerHeight)));
					pag.ctx.DrawString(generatorUser, footerFont, XBrushes.Black, new XPoint(marginSize, pag.page.Height - marginSize));
					pag.ctx.DrawString(footerLeft, footerFont, XBrushes.Black, new XPoint((pag.clientArea.X1 + pag.clientArea.X2) / 2 - footerLeftSize.Width / 2, pag.page.Height - marginSize));
					pag.ctx.DrawString(footerRight, footerFont, XBrushes.Black, new XPoint(pag.clientArea.X2 - footerRightSize.Width, pag.page.Height - marginSize));
					return pag;
				}

				void printHeaders()
				{
					y = page.clientArea.Y1;
					y += printText(page, headerFont, title, page.clientArea.X1, y).Height;
					page.ctx.DrawLine(XPens.Black, page.clientArea.X1, y + 3, page.clientArea.X2, y + 3);
					y += printRow(page, columnHeaderFont, columnHeaders, columnWidths, y).Height + 5;
				}

				/* iterate every operation of every project */
				foreach (var proj in projects) {
					foreach (var op in proj.log) {
						var cols = new[] {
							projectNames[op.projectID],
							RevisionNumberCalculator.revisionNo(proj.log, op).ToString(),
							ellipsisAt(32, op.user),
							op.operation.ToString(),
							op.timestamp.ToString("g"),
							ellipsisAt(100, op.notes),
						};
						page.ctx.DrawLine(XPens.LightGray, page.clientArea.X1, y + 2, page.clientArea.X2, y + 2);
						y += printRow(page, normalFont, cols, columnWidths, y).Height + 4;

						// The check runs after drawing, so the last row on a page may reach past
						// Y2; if the final row triggers it, the document ends with a page holding
						// only headers.
						if (y >= page.clientArea.Y2) {
							page = nextPage();
							printHeaders();
						}
					}
				}

				return doc;
			});
		}

		static string ellipsisAt(int maxLength, string s)
		{
			// Results are maxLength characters plus "...": e.g. maxLength=32 on a 40-character user
			// gives 35 characters. Throws if s is null.
			if (s.Length <= maxLength) return s;
			return s.Substring(0, maxLength) + "...";
		}

		static XSize printText(page_t p, XFont font, string s, double xpos, double ypos)
		{
			var measured = p.ctx.MeasureString(s, font);
			p.ctx.DrawString(s, font, XBrushes.Black, xpos, ypos);
			return measured;
		}

		/// <summary>
		/// Returns the full client width and the tallest cell's height so the caller can move y
		/// down. Text is neither wrapped nor clipped, so a cell wider than its column runs into the
		/// next one.
		/// </summary>
		static XSize printRow(page_t p, XFont font, string[] cols, double[] colwidths, double ypos)
		{
			if (cols.Length > colwidths.Length) throw new ApplicationException("too few column widths supplied");
			var heights = cols.Select(c => p.ctx.MeasureString(c, font).Height).ToArray();
			var widths = colwidths.Select(w => w * p.clientArea.Width).ToArray();
			var maxHeight = heights.Max();
			var cursor = p.clientArea.X1;
			for (int i = 0; i < cols.Length; ++i) {
				var nextCursor = cursor + widths[i];
				var x = cols[i];
				p.ctx.DrawString(x, font, XBrushes.Black, cursor, ypos);
				cursor = nextCursor;
			}
			return new XSize(p.clientArea.Width, maxHeight);
		}
	}
}
