// Stand-in for QuestPDF (not served): the public members NorviLin calls, shaped from its call sites.
// Each call builds a node of the element tree in Layout.cs; GeneratePdf/GenerateImages draw it with SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// The license is stored but never read in this stub, whereas QuestPDF itself refuses to
        /// generate a document until a license type is set.
        /// </summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community exists here; QuestPDF also offers Professional and Enterprise.
    /// </summary>
    public enum LicenseType { Community }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
        public static PageSize Letter => new(612f, 792f);
    }
}

namespace QuestPDF.Fluent
{
    public interface IContainer { }
    public interface ITableCellContainer : IContainer { }
    public interface IDocument { }

    /// <summary>
    /// Only the resolution can be set here, and GenerateImages always encodes PNG; QuestPDF's
    /// settings also choose the image format and quality.
    /// </summary>
    public sealed class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 144;
    }

    public sealed record TextStyle
    {
        internal string? Family;
        internal float? Size, Lh;
        internal string? Color;
        internal int? Weight;
        internal bool? Slant;
        internal static readonly TextStyle Default = new() { Family = "Arial", Size = 12, Color = "#000000", Weight = 400, Slant = false, Lh = 1 };

        public TextStyle FontFamily(string value) => this with { Family = value };
        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontColor(string value) => this with { Color = value };
        public TextStyle Bold() => this with { Weight = 700 };
        public TextStyle Italic() => this with { Slant = true };
        public TextStyle LineHeight(float value) => this with { Lh = value };

        internal TextStyle Over(TextStyle b) => new()
        {
            Family = Family ?? b.Family, Size = Size ?? b.Size, Lh = Lh ?? b.Lh,
            Color = Color ?? b.Color, Weight = Weight ?? b.Weight, Slant = Slant ?? b.Slant
        };
    }

    public sealed class Document : IDocument
    {
        internal readonly List<PageDescriptor> Pages = new();
        private Document() { }

        public static Document Create(Action<DocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document));
            return document;
        }
    }

    public sealed class DocumentContainer
    {
        private readonly Document _document;
        internal DocumentContainer(Document document) => _document = document;

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _document.Pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float Left, Right, Top, Bottom;
        internal readonly Slot Root = new(null), Body, Foot;

        internal PageDescriptor()
        {
            Body = new Slot(Root);
            Foot = new Slot(Root);
        }

        public void Size(PageSize size) => PageSize = size;
        public void MarginLeft(float value) => Left = value;
        public void MarginRight(float value) => Right = value;
        public void MarginTop(float value) => Top = value;
        public void MarginBottom(float value) => Bottom = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Root.StyleFn = handler;
        public IContainer Content() => Body;
        public IContainer Footer() => Foot;
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly List<(float Const, float Rel)> _columns;
        internal TableColumnsDefinitionDescriptor(List<(float, float)> columns) => _columns = columns;
        public void ConstantColumn(float width) => _columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => _columns.Add((0, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly Slot _home;
        private readonly List<Cell> _cells;
        internal TableCellDescriptor(Slot home, List<Cell> cells) => (_home, _cells) = (home, cells);

        public ITableCellContainer Cell()
        {
            var cell = new Cell(_home);
            _cells.Add(cell);
            return cell;
        }
    }

    public class TextSpanDescriptor
    {
        internal readonly string? Text;
        internal TextStyle Style = new();
        internal TextSpanDescriptor(string? text) => Text = text;
        internal virtual string Value => Text ?? string.Empty;
    }

    public sealed class TextPageNumberDescriptor : TextSpanDescriptor
    {
        private readonly bool _total;
        internal TextPageNumberDescriptor(bool total) : base(null) => _total = total;
        internal override string Value => (_total ? Ctx.Total : Ctx.Page).ToString();
    }

    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        private readonly TextDescriptor _text;
        internal TextBlockDescriptor(TextDescriptor text, string? value) : base(value) => _text = text;
        public void AlignLeft() => _text.Align = 0;
        public void AlignCenter() => _text.Align = 1;
        public void AlignRight() => _text.Align = 2;
        public void Justify() => _text.Align = 3;
    }

    public static class TextSpanExtensions
    {
        public static T FontSize<T>(this T span, float value) where T : TextSpanDescriptor => Set(span, span.Style.FontSize(value));
        public static T FontColor<T>(this T span, string value) where T : TextSpanDescriptor => Set(span, span.Style.FontColor(value));
        public static T LineHeight<T>(this T span, float value) where T : TextSpanDescriptor => Set(span, span.Style.LineHeight(value));
        public static T SemiBold<T>(this T span) where T : TextSpanDescriptor => Set(span, span.Style with { Weight = 600 });

        private static T Set<T>(T span, TextStyle style) where T : TextSpanDescriptor
        {
            span.Style = style;
            return span;
        }
    }

    public static class ContainerExtensions
    {
        private static Slot S(IContainer container) => (Slot)container;

        private static T Put<T>(IContainer container, T element) where T : Element
        {
            S(container).Child = element;
            return element;
        }

        private static IContainer Wrap(IContainer container, Deco element) => Put(container, element).Inner;

        private static IContainer Boxed(IContainer container, Action<Box> set)
        {
            if (S(container).Owner is Box box)
            {
                set(box);
                return container;
            }
            var added = new Box(S(container));
            set(added);
            return Wrap(container, added);
        }

        private static IContainer Sized(IContainer container, float? width, float? height)
        {
            var fix = S(container).Owner as Fix ?? Put(container, new Fix(S(container)));
            fix.FW = width ?? fix.FW;
            fix.FH = height ?? fix.FH;
            return fix.Inner;
        }

        public static IContainer Padding(this IContainer c, float v) => Wrap(c, new Pad(S(c), v, v, v, v));
        public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new Pad(S(c), 0, v, 0, 0));
        public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, new Pad(S(c), 0, 0, 0, v));
        public static IContainer PaddingLeft(this IContainer c, float v) => Wrap(c, new Pad(S(c), v, 0, 0, 0));
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, new Pad(S(c), v, 0, v, 0));
        public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, new Pad(S(c), 0, v, 0, v));
        public static IContainer Background(this IContainer c, string color) => Boxed(c, b => b.Bg = color);
        public static IContainer Border(this IContainer c, float v) => Boxed(c, b => b.L = b.T = b.R = b.B = v);
        public static IContainer BorderTop(this IContainer c, float v) => Boxed(c, b => b.T = v);
        public static IContainer BorderBottom(this IContainer c, float v) => Boxed(c, b => b.B = v);
        public static IContainer BorderColor(this IContainer c, string color) => Boxed(c, b => b.Color = color);
        public static IContainer AlignLeft(this IContainer c) => Wrap(c, new Align(S(c), 0));
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Align(S(c), 0.5f));
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new Align(S(c), 1));
        public static IContainer Width(this IContainer c, float v) => Sized(c, v, null);
        public static IContainer Height(this IContainer c, float v) => Sized(c, null, v);
        public static IContainer ShowEntire(this IContainer c) => Wrap(c, new Entire(S(c)));

        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler)
            => Put(c, new Slot(S(c)) { StyleFn = handler });

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static void PageBreak(this IContainer c) => Put(c, new Break());
        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(Put(c, new ColumnDescriptor(S(c))));
        public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(Put(c, new RowDescriptor(S(c))));
        public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(Put(c, new TableDescriptor(S(c))));
        public static void Text(this IContainer c, Action<TextDescriptor> handler) => handler(Put(c, new TextDescriptor(S(c))));
        public static ImageDescriptor Image(this IContainer c, byte[] data) => Put(c, new ImageDescriptor(data));
        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => Put(c, new LineDescriptor(thickness));

        public static TextBlockDescriptor Text(this IContainer c, string? text)
        {
            var element = Put(c, new TextDescriptor(S(c)));
            var block = new TextBlockDescriptor(element, text);
            element.Spans.Add(block);
            return block;
        }

        public static ITableCellContainer Row(this ITableCellContainer c, uint value) => Cell(c, x => x.Row = value);
        public static ITableCellContainer Column(this ITableCellContainer c, uint value) => Cell(c, x => x.Col = value);
        public static ITableCellContainer RowSpan(this ITableCellContainer c, uint value) => Cell(c, x => x.RowSpan = value);
        public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint value) => Cell(c, x => x.ColSpan = value);

        private static ITableCellContainer Cell(ITableCellContainer c, Action<Cell> set)
        {
            set((Cell)c);
            return c;
        }
    }

    public static class DocumentExtensions
    {
        public static void GeneratePdf(this IDocument document, string filePath)
        {
            var source = (Document)document;
            var total = Pager.Run(source, 0, null, null);
            using var stream = File.Create(filePath);
            using var pdf = SKDocument.CreatePdf(stream);
            Pager.Run(source, total, (w, h) => pdf.BeginPage(w, h), pdf.EndPage);
            pdf.Close();
        }

        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        {
            var source = (Document)document;
            var scale = Math.Max(1, settings.RasterDpi) / 72f;
            var images = new List<byte[]>();
            SKSurface? surface = null;
            var total = Pager.Run(source, 0, null, null);
            Pager.Run(source, total, (w, h) =>
            {
                surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)));
                surface.Canvas.Clear(SKColors.White);
                surface.Canvas.Scale(scale);
                return surface.Canvas;
            }, () =>
            {
                using var image = surface!.Snapshot();
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                images.Add(png.ToArray());
                surface.Dispose();
            });
            return images;
        }
    }
}
