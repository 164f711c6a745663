// Stand-in for iTextSharp (no registry serves it), drawn with PdfSharpCore: only the members RechnungsManager_V2
// calls. Tables (cells with borders, word-wrapped text, column spans, row-wise page breaks) and the line breaker.
using System.Text.RegularExpressions;
using iTextSharp.text;
using PdfSharpCore.Drawing;

namespace iTextSharp.text.pdf
{
    public class PdfPCell
    {
        public PdfPCell(Phrase phrase) { Phrase = phrase; }

        public Phrase Phrase { get; set; }
        public int Colspan { get; set; } = 1;
        public int HorizontalAlignment { get; set; } = Element.ALIGN_LEFT;
        public float Padding { get; set; } = 2;
    }

    public class PdfPRow
    {
        private readonly PdfPCell[] cells;

        internal PdfPRow(PdfPCell[] cells) { this.cells = cells; }

        /// <summary>The row's cells from left to right (a spanning cell counts once).</summary>
        public PdfPCell[] GetCells() => cells;
    }

    public class PdfPTable : IElement
    {
        private static readonly XPen Border = new XPen(XColors.Black, 0.5);
        private readonly List<PdfPCell> openRow = new List<PdfPCell>();
        private int openColumns;
        private float[] relativeWidths;

        public PdfPTable(int numColumns)
        {
            NumberOfColumns = numColumns;
            relativeWidths = Enumerable.Repeat(1f, numColumns).ToArray();
        }

        public int NumberOfColumns { get; }
        /// <summary>Share of the width between the margins, unless LockedWidth asks for TotalWidth.</summary>
        public float WidthPercentage { get; set; } = 80;
        public bool LockedWidth { get; set; }
        public float TotalWidth { get; private set; }
        /// <summary>The completed rows.</summary>
        public List<PdfPRow> Rows { get; } = new List<PdfPRow>();

        public void SetWidths(float[] relativeWidths)
        {
            if (relativeWidths.Length != NumberOfColumns) throw new ArgumentException("Wrong number of columns.");
            this.relativeWidths = (float[])relativeWidths.Clone();
        }

        /// <summary>Absolute column widths; they count as relative widths unless LockedWidth is set.</summary>
        public void SetTotalWidth(float[] columnWidth)
        {
            SetWidths(columnWidth);
            TotalWidth = columnWidth.Sum();
        }

        /// <summary>Cells fill the row left to right; a row is complete when its column spans reach NumberOfColumns.</summary>
        public void AddCell(PdfPCell cell)
        {
            openRow.Add(cell);
            openColumns += Math.Max(1, cell.Colspan);
            if (openColumns < NumberOfColumns) return;
            Rows.Add(new PdfPRow(openRow.ToArray()));
            openRow.Clear();
            openColumns = 0;
        }

        /// <summary>Draws the rows from the document's cursor down; a row that does not fit starts a new page.
        /// An incomplete last row is drawn as far as it goes.</summary>
        internal void Render(Document doc)
        {
            doc.EnsurePage();
            float available = doc.PageSize.Width - doc.LeftMargin - doc.RightMargin;
            float width = LockedWidth ? TotalWidth : available * WidthPercentage / 100f;
            float left = doc.LeftMargin + (available - width) / 2, sum = relativeWidths.Sum();
            var edges = new float[NumberOfColumns + 1];
            for (int i = 0; i < NumberOfColumns; i++) edges[i + 1] = edges[i] + width * relativeWidths[i] / sum;

            var rows = Rows.Select(r => r.GetCells()).ToList();
            if (openRow.Count > 0) rows.Add(openRow.ToArray());
            foreach (PdfPCell[] cells in rows)
            {
                var laid = new List<(PdfPCell Cell, float X, float Width, List<TextLine> Lines)>();
                float height = 0;
                int column = 0;
                foreach (PdfPCell cell in cells)
                {
                    int span = Math.Min(Math.Max(1, cell.Colspan), NumberOfColumns - column);
                    if (span <= 0) break;
                    float x = left + edges[column], w = edges[column + span] - edges[column];
                    column += span;
                    var lines = TextLayout.Wrap(cell.Phrase?.Chunks ?? new List<Chunk>(), w - 2 * cell.Padding);
                    height = Math.Max(height, 2 * cell.Padding + (float)lines.Sum(l => l.Height));
                    laid.Add((cell, x, w, lines));
                }

                doc.MakeRoom(height);
                XPoint top = doc.ToXPoint(0, doc.Y);
                foreach (var (cell, x, w, lines) in laid)
                {
                    doc.Gfx.DrawRectangle(Border, x, top.Y, w, height);
                    double y = top.Y + cell.Padding;
                    foreach (TextLine line in lines)
                    {
                        line.Draw(doc.Gfx, new XPoint(x + cell.Padding, y + line.Ascent), w - 2 * cell.Padding, cell.HorizontalAlignment);
                        y += line.Height;
                    }
                }
                doc.Y -= height;
            }
        }
    }

    /// <summary>One laid-out line: runs of text with their fonts.</summary>
    internal sealed class TextLine
    {
        internal readonly List<(string Text, XFont Font)> Runs = new List<(string, XFont)>();
        internal XFont Fallback; // gives an empty line its height

        private IEnumerable<XFont> Fonts => Runs.Count > 0 ? Runs.Select(r => r.Font) : new[] { Fallback };
        internal double Height => Fonts.Max(f => f.GetHeight());
        internal double Ascent => Fonts.Max(f => f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm);
        /// <summary>Width without trailing blanks.</summary>
        internal double Width => Runs.Count == 0 ? 0
            : Runs.Take(Runs.Count - 1).Sum(r => TextLayout.Measure(r.Text, r.Font)) + TextLayout.Measure(Runs[^1].Text.TrimEnd(), Runs[^1].Font);
        internal double FullWidth => Runs.Sum(r => TextLayout.Measure(r.Text, r.Font));

        internal void Add(string text, XFont font)
        {
            if (Runs.Count > 0 && Runs[^1].Font == font) Runs[^1] = (Runs[^1].Text + text, font);
            else Runs.Add((text, font));
        }

        /// <summary>Draws the line with its baseline at origin.Y, aligned within [origin.X, origin.X + width].</summary>
        internal void Draw(XGraphics g, XPoint origin, double width, int alignment)
        {
            double x = origin.X + (alignment == Element.ALIGN_CENTER ? (width - Width) / 2 : alignment == Element.ALIGN_RIGHT ? width - Width : 0);
            foreach (var (text, font) in Runs)
            {
                if (text.Trim().Length > 0) g.DrawString(text, font, XBrushes.Black, x, origin.Y, XStringFormats.BaseLineLeft);
                x += Measure(text, font);
            }
        }

        private static double Measure(string text, XFont font) => TextLayout.Measure(text, font);
    }

    internal static class TextLayout
    {
        [ThreadStatic] private static XGraphics measureContext;

        internal static double Measure(string text, XFont font) => text.Length == 0 ? 0
            : (measureContext ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards))
                .MeasureString(text, font).Width;

        /// <summary>Breaks the chunks into lines no wider than maxWidth: at line feeds, between words, and inside a
        /// word that is wider than a whole line. A trailing line feed opens no further line.</summary>
        internal static List<TextLine> Wrap(IEnumerable<Chunk> chunks, double maxWidth)
        {
            var lines = new List<TextLine>();
            var line = new TextLine();
            XFont last = new Font().XFont;
            foreach (Chunk chunk in chunks)
            {
                XFont font = (chunk.Font ?? new Font()).XFont;
                if (chunk.Content != "\n") last = font; // a bare line feed does not set the height of the next line
                string[] parts = chunk.Content.Replace("\r", "").Split('\n');
                for (int p = 0; p < parts.Length; p++)
                {
                    if (p > 0) { line.Fallback ??= last; lines.Add(line); line = new TextLine(); }
                    foreach (Match m in Regex.Matches(parts[p], @"\S+\s*|\s+"))
                    {
                        string token = m.Value;
                        if (line.Runs.Count > 0 && line.FullWidth + Measure(token.TrimEnd(), font) > maxWidth)
                        {
                            lines.Add(line);
                            line = new TextLine();
                            if (token.Trim().Length == 0) continue;
                        }
                        while (token.TrimEnd().Length > 1 && Measure(token.TrimEnd(), font) > maxWidth)
                        {
                            int cut = token.TrimEnd().Length - 1;
                            while (cut > 1 && Measure(token.Substring(0, cut), font) > maxWidth) cut--;
                            line.Add(token.Substring(0, cut), font);
                            lines.Add(line);
                            line = new TextLine();
                            token = token.Substring(cut);
                        }
                        line.Add(token, font);
                    }
                }
            }
            if (line.Runs.Count > 0 || lines.Count == 0) lines.Add(line);
            foreach (TextLine l in lines) l.Fallback ??= last;
            return lines;
        }
    }
}
