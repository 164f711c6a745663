// Stand-in for iTextSharp (no registry serves it), drawn with PdfSharpCore: only the members RechnungsManager_V2
// calls. Page sizes, fonts and the text elements (Chunk, Phrase, Paragraph, Image).
using iTextSharp.text.pdf;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace iTextSharp.text
{
    /// <summary>Anything that Document.Add accepts.</summary>
    public interface IElement { }

    public static class Element
    {
        public const int ALIGN_LEFT = 0, ALIGN_CENTER = 1, ALIGN_RIGHT = 2;
    }

    /// <summary>A rectangle in points, origin bottom-left.</summary>
    public class Rectangle
    {
        public Rectangle(float urx, float ury) : this(0, 0, urx, ury) { }
        public Rectangle(float llx, float lly, float urx, float ury) { Left = llx; Bottom = lly; Right = urx; Top = ury; }

        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
        public float Width => Right - Left;
        public float Height => Top - Bottom;

        /// <summary>The same rectangle turned by 90 degrees (portrait to landscape).</summary>
        public Rectangle Rotate() => new Rectangle(Bottom, Left, Top, Right);
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842);
    }

    public class Font
    {
        // The style bits match PdfSharpCore's XFontStyle (Regular 0, Bold 1, Italic 2, Underline 4).
        public const int NORMAL = 0, BOLD = 1, ITALIC = 2, BOLDITALIC = 3, UNDERLINE = 4;

        public enum FontFamily { COURIER, HELVETICA, TIMES_ROMAN }

        private XFont xfont;

        public Font() : this(FontFamily.HELVETICA, 12) { }

        public Font(FontFamily family, float size, int style = NORMAL)
            : this(new BaseFont(family switch
            {
                FontFamily.COURIER => "Courier New",
                FontFamily.TIMES_ROMAN => "Times New Roman",
                _ => "Arial",
            }, BaseFont.CP1252), size, style) { }

        public Font(BaseFont bf, float size, int style = NORMAL)
        {
            BaseFont = bf;
            Size = size;
            Style = style;
        }

        public BaseFont BaseFont { get; }
        public float Size { get; }
        public int Style { get; }

        internal XFont XFont => xfont ??= new XFont(BaseFont.Family, Size, (XFontStyle)(Math.Max(Style, 0) & 7),
            new XPdfFontOptions(BaseFont.Encoding == BaseFont.IDENTITY_H ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi));
    }

    public static class FontFactory
    {
        /// <summary>A font by family name; PdfSharpCore's resolver falls back to an installed font if it is missing.</summary>
        public static Font GetFont(string fontname, float size, int style) =>
            new Font(new BaseFont(fontname, BaseFont.CP1252), size, style);
    }

    public class Chunk : IElement
    {
        public static readonly Chunk NEWLINE = new Chunk("\n");

        public Chunk(string content) : this(content, null) { }
        public Chunk(string content, Font font) { Content = content ?? ""; Font = font; }

        public string Content { get; }
        public Font Font { get; }
    }

    /// <summary>A run of chunks. Its leading (line distance) defaults to 1.5 times the font size.</summary>
    public class Phrase : IElement
    {
        internal readonly List<Chunk> Chunks = new List<Chunk>();
        private float leading = float.NaN;

        public Phrase() : this(null, null) { }
        public Phrase(string text) : this(text, null) { }
        public Phrase(string text, Font font)
        {
            Font = font ?? new Font();
            if (text != null) Add(new Chunk(text, Font));
        }

        public Font Font { get; }
        public float Leading { get => float.IsNaN(leading) ? 1.5f * Font.Size : leading; set => leading = value; }
        public string Content => string.Concat(Chunks.Select(c => c.Content));

        /// <summary>Adds a Chunk or the chunks of a Phrase; a chunk without a font takes this phrase's font.</summary>
        public bool Add(IElement element)
        {
            if (element is Chunk c) Chunks.Add(c.Font == null ? new Chunk(c.Content, Font) : c);
            else if (element is Phrase p) Chunks.AddRange(p.Chunks);
            else return false;
            return true;
        }
    }

    public class Paragraph : Phrase
    {
        public Paragraph() { }
        public Paragraph(string text) : base(text) { }
        public Paragraph(string text, Font font) : base(text, font) { }

        public int Alignment { get; set; } = Element.ALIGN_LEFT;
        public float SpacingBefore { get; set; }
        public float SpacingAfter { get; set; }
    }

    public class Image : IElement
    {
        private Image(XImage image)
        {
            XImage = image;
            // iText counts one pixel as one point.
            ScaledWidth = image.PixelWidth;
            ScaledHeight = image.PixelHeight;
        }

        internal XImage XImage { get; }
        internal float? AbsoluteX { get; private set; }
        internal float AbsoluteY { get; private set; }

        public float ScaledWidth { get; private set; }
        public float ScaledHeight { get; private set; }

        public static Image GetInstance(string filename) => new Image(XImage.FromFile(filename));

        /// <summary>Scales the image, keeping its aspect ratio, to the largest size that fits fitWidth x fitHeight.</summary>
        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            float scale = Math.Min(fitWidth / XImage.PixelWidth, fitHeight / XImage.PixelHeight);
            ScaledWidth = XImage.PixelWidth * scale;
            ScaledHeight = XImage.PixelHeight * scale;
        }

        /// <summary>Places the image's lower left corner at (absoluteX, absoluteY), out of the text flow.</summary>
        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            AbsoluteX = absoluteX;
            AbsoluteY = absoluteY;
        }
    }
}
