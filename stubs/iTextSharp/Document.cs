// Stand-in for iTextSharp (no registry serves it), drawn with PdfSharpCore: only the members RechnungsManager_V2
// calls. The Document lays its elements out from the top margin down and starts new pages as needed.
// Coordinates follow iText: points, origin bottom-left; PdfSharpCore's XGraphics counts from the top.
using iTextSharp.text.pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace iTextSharp.text
{
    public class Document
    {
        private PdfDocument pdf;
        private bool pageEmpty = true, inEvent;
        private float pageStartY; // Y after the page was started (and its OnStartPage ran)

        internal PdfWriter Writer;
        internal Stream Output;
        internal PdfPage Page;     // null between pages: the next element starts one
        internal XGraphics Gfx;    // graphics of Page
        internal float Y;          // iText y of the layout cursor
        internal int PageNumber;
        internal bool Closed;
        internal readonly List<(PdfPage Page, PdfTemplate Template, float X, float Y)> Placements =
            new List<(PdfPage, PdfTemplate, float, float)>();

        public Document(Rectangle pageSize) : this(pageSize, 36, 36, 36, 36) { }

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            PageSize = pageSize;
            LeftMargin = marginLeft;
            RightMargin = marginRight;
            TopMargin = marginTop;
            BottomMargin = marginBottom;
        }

        public Rectangle PageSize { get; }
        public float LeftMargin { get; }
        public float RightMargin { get; }
        public float TopMargin { get; }
        public float BottomMargin { get; }
        public float Top => PageSize.Height - TopMargin;

        public void Open() => pdf ??= new PdfDocument();

        /// <summary>Ends the current page; the next element goes to a new one. Does nothing on an empty page.</summary>
        public bool NewPage()
        {
            if (Page == null || pageEmpty) return false;
            EndPage();
            return true;
        }

        public bool Add(IElement element)
        {
            if (pdf == null || Closed) throw new InvalidOperationException("The document is not open.");
            switch (element)
            {
                case PdfPTable table: table.Render(this); break;
                case Image image: AddImage(image); break;
                case Phrase phrase: AddText(phrase); break;
                default: return false;
            }
            pageEmpty = false;
            return true;
        }

        /// <summary>Ends the last page, runs OnCloseDocument, draws the templates and writes the PDF to the stream.</summary>
        public void Close()
        {
            if (pdf == null || Closed) return;
            if (pdf.PageCount == 0) EnsurePage();
            EndPage();
            Closed = true; // from here on only templates take drawing
            RaiseEvent(e => e.OnCloseDocument(Writer, this));
            foreach (var onPage in Placements.GroupBy(p => p.Page))
            {
                using XGraphics g = XGraphics.FromPdfPage(onPage.Key, XGraphicsPdfPageOptions.Append);
                foreach (var p in onPage)
                    p.Template.Replay(g, (x, y) => new XPoint(p.X + x, PageSize.Height - (p.Y + y)));
            }
            if (Output != null)
            {
                pdf.Save(Output, false);
                Output.Dispose();
            }
        }

        internal void EnsurePage()
        {
            if (Page != null) return;
            Page = pdf.AddPage();
            Page.Width = XUnit.FromPoint(PageSize.Width);
            Page.Height = XUnit.FromPoint(PageSize.Height);
            Gfx = XGraphics.FromPdfPage(Page);
            PageNumber++;
            Y = Top;
            pageEmpty = true;
            RaiseEvent(e => e.OnStartPage(Writer, this));
            pageStartY = Y;
        }

        private void EndPage()
        {
            if (Page == null) return;
            RaiseEvent(e => e.OnEndPage(Writer, this));
            Gfx.Dispose();
            Gfx = null;
            Page = null;
        }

        // Page events do not nest: what an event adds never starts or ends a page itself.
        private void RaiseEvent(Action<IPdfPageEvent> call)
        {
            if (Writer?.PageEvent == null || inEvent) return;
            inEvent = true;
            try { call(Writer.PageEvent); }
            finally { inEvent = false; }
        }

        /// <summary>Moves to a new page if height does not fit above the bottom margin, unless the page holds
        /// nothing yet but what its OnStartPage added (then it would not fit on any page) or an event is running.</summary>
        internal void MakeRoom(float height)
        {
            if (Y - height >= BottomMargin || inEvent || Y >= pageStartY) return;
            EndPage();
            EnsurePage();
        }

        internal XPoint ToXPoint(double x, double y) => new XPoint(x, PageSize.Height - y);

        private void AddText(Phrase phrase)
        {
            EnsurePage();
            var paragraph = phrase as Paragraph;
            if (!pageEmpty) Y -= paragraph?.SpacingBefore ?? 0; // iText skips the spacing at the top of a page
            float leading = phrase.Leading, width = PageSize.Width - LeftMargin - RightMargin;
            foreach (TextLine line in TextLayout.Wrap(phrase.Chunks, width))
            {
                MakeRoom(leading);
                Y -= leading;
                line.Draw(Gfx, ToXPoint(LeftMargin, Y), width, paragraph?.Alignment ?? Element.ALIGN_LEFT);
            }
            Y -= paragraph?.SpacingAfter ?? 0;
        }

        private void AddImage(Image image)
        {
            EnsurePage();
            XPoint topLeft;
            if (image.AbsoluteX is float x)
                topLeft = ToXPoint(x, image.AbsoluteY + image.ScaledHeight);
            else
            {
                MakeRoom(image.ScaledHeight);
                topLeft = ToXPoint(LeftMargin, Y);
                Y -= image.ScaledHeight;
            }
            Gfx.DrawImage(image.XImage, topLeft.X, topLeft.Y, image.ScaledWidth, image.ScaledHeight);
        }
    }
}
