// Stand-in for iTextSharp (no registry serves it), drawn with PdfSharpCore: only the members RechnungsManager_V2
// calls. Writer, page events, direct content and templates, fonts, and ColumnText.ShowTextAligned.
using iTextSharp.text;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;

namespace iTextSharp.text.pdf
{
    public class BaseFont
    {
        public const string CP1252 = "Cp1252", IDENTITY_H = "Identity-H";
        public const bool EMBEDDED = true, NOT_EMBEDDED = false;

        private static readonly Dictionary<string, string> installed = new Dictionary<string, string>();
        private static FontResolver probe;

        internal BaseFont(string family, string encoding)
        {
            Family = Installed(family);
            Encoding = encoding;
        }

        internal string Family { get; }
        internal string Encoding { get; }

        /// <summary>iText reads the font file; here the file name (without extension) names the family, which
        /// PdfSharpCore's font resolver looks up among the installed fonts (falling back to one that exists).
        /// PdfSharpCore embeds the glyphs it uses either way.</summary>
        public static BaseFont CreateFont(string name, string encoding, bool embedded)
        {
            string file = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')).ToLowerInvariant();
            string family = file switch
            {
                "times" => "Times New Roman",
                "cour" => "Courier New",
                "" => "Arial",
                _ => char.ToUpperInvariant(file[0]) + file.Substring(1),
            };
            return new BaseFont(family, encoding);
        }

        /// <summary>The family if PdfSharpCore's font resolver has it, else a look-alike that is installed
        /// (Liberation is metric-compatible with Arial, Times New Roman and Courier New; DejaVu is the last resort).
        /// Without this, PdfSharpCore's resolver would fall back to one and the same face for every missing family.</summary>
        private static string Installed(string family)
        {
            if (GlobalFontSettings.FontResolver is not FontResolver) return family;
            lock (installed)
            {
                if (installed.TryGetValue(family, out string found)) return found;
                probe ??= new FontResolver { NullIfFontNotFound = true };
                string kind = family.Contains("Times") || family.Contains("Serif") && !family.Contains("Sans") ? "Serif"
                    : family.Contains("Courier") || family.Contains("Mono") ? "Mono" : "Sans";
                string[] candidates = { family, "Liberation " + kind, kind == "Mono" ? "DejaVu Sans Mono" : "DejaVu " + kind };
                return installed[family] = candidates.FirstOrDefault(c => probe.ResolveTypeface(c, false, false) != null) ?? family;
            }
        }
    }

    public interface IPdfPageEvent
    {
        void OnStartPage(PdfWriter writer, Document document);
        void OnEndPage(PdfWriter writer, Document document);
        void OnCloseDocument(PdfWriter writer, Document document);
    }

    public class PdfPageEventHelper : IPdfPageEvent
    {
        public virtual void OnStartPage(PdfWriter writer, Document document) { }
        public virtual void OnEndPage(PdfWriter writer, Document document) { }
        public virtual void OnCloseDocument(PdfWriter writer, Document document) { }
    }

    public class PdfWriter
    {
        private readonly Document document;
        private PdfContentByte directContent;

        private PdfWriter(Document document) { this.document = document; }

        /// <summary>Ties the writer to the document; Document.Close writes the PDF to os and closes it.</summary>
        public static PdfWriter GetInstance(Document document, Stream os)
        {
            var writer = new PdfWriter(document);
            document.Writer = writer;
            document.Output = os;
            return writer;
        }

        public IPdfPageEvent PageEvent { get; set; }
        public PdfContentByte DirectContent => directContent ??= new PdfContentByte(document);
        public int PageNumber => document.PageNumber;

        public void Close() => document.Close();
    }

    /// <summary>Drawing on the current page (a template records instead, see PdfTemplate).</summary>
    public class PdfContentByte
    {
        internal readonly Document Document;

        internal PdfContentByte(Document document) { Document = document; }

        /// <summary>Runs a drawing operation; it gets the graphics and a map from this canvas's iText coordinates
        /// to PdfSharpCore's.</summary>
        internal virtual void Draw(Action<XGraphics, Func<double, double, XPoint>> op)
        {
            if (Document.Closed) return;
            Document.EnsurePage();
            op(Document.Gfx, Document.ToXPoint);
        }

        public PdfTemplate CreateTemplate(float width, float height) => new PdfTemplate(Document, width, height);

        /// <summary>Places the template with its origin at (x, y). It is drawn when the document closes, so what is
        /// drawn into it until then (e.g. the page total) shows everywhere it was placed.</summary>
        public void AddTemplate(PdfTemplate template, float x, float y)
        {
            if (this is PdfTemplate)
                Draw((g, map) => template.Replay(g, (a, b) => map(x + a, y + b)));
            else if (!Document.Closed)
            {
                Document.EnsurePage();
                Document.Placements.Add((Document.Page, template, x, y));
            }
        }
    }

    public class PdfTemplate : PdfContentByte
    {
        private readonly List<Action<XGraphics, Func<double, double, XPoint>>> ops =
            new List<Action<XGraphics, Func<double, double, XPoint>>>();

        internal PdfTemplate(Document document, float width, float height) : base(document)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; set; }
        public float Height { get; set; }

        internal override void Draw(Action<XGraphics, Func<double, double, XPoint>> op) => ops.Add(op);

        internal void Replay(XGraphics g, Func<double, double, XPoint> map)
        {
            foreach (var op in ops) op(g, map);
        }
    }

    public static class ColumnText
    {
        /// <summary>Writes one line of text with its baseline at (x, y), aligned left, centered or right of x,
        /// turned counter-clockwise by rotation degrees.</summary>
        public static void ShowTextAligned(PdfContentByte canvas, int alignment, Phrase phrase, float x, float y, float rotation)
        {
            TextLine line = TextLayout.Wrap(phrase.Chunks.Select(c => new Chunk(c.Content.Replace('\n', ' '), c.Font)), double.MaxValue)[0];
            canvas.Draw((g, map) =>
            {
                XPoint at = map(x, y);
                double width = line.Width;
                double left = alignment == Element.ALIGN_CENTER ? at.X - width / 2 : alignment == Element.ALIGN_RIGHT ? at.X - width : at.X;
                XGraphicsState state = g.Save();
                if (rotation != 0) g.RotateAtTransform(-rotation, at);
                line.Draw(g, new XPoint(left, at.Y), width, Element.ALIGN_LEFT);
                g.Restore(state);
            });
        }
    }
}
