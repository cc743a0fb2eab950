// Stand-in for QuestPDF (not served): the element tree behind the fluent calls, its measure/draw paging and the page loop.
// Every element measures itself in a box (full, partial = continues on the next page, or wrap = moves to the next page)
// and draws with SkiaSharp onto the current page's canvas (a PDF page or a PNG bitmap).
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using SkiaSharp;

namespace QuestPDF.Elements
{
    internal enum Fit { Wrap, Partial, Full }

    internal readonly record struct Plan(float W, float H, Fit Fit)
    {
        public static readonly Plan Wrap = new(0, 0, Fit.Wrap);
    }

    internal static class Ctx
    {
        public const float Eps = 0.01f;
        [ThreadStatic] public static SKCanvas? Canvas;
        [ThreadStatic] public static int Page, Total;
        [ThreadStatic] public static bool Force; // first element on an empty page: take it even if it does not fit
        [ThreadStatic] private static Dictionary<(string, int, bool, float), SKFont>? _fonts;

        public static bool Fits(float need, float room) => need <= room + Eps || Force;

        public static SKColor Color(string? value) => SKColor.TryParse(value, out var color) ? color : SKColors.Black;

        public static void Rect(float x, float y, float w, float h, string? color)
        {
            if (Canvas is null || w <= 0 || h <= 0) return;
            using var paint = new SKPaint { Color = Color(color), IsAntialias = true };
            Canvas.DrawRect(x, y, w, h, paint);
        }

        public static SKFont Font(TextStyle s)
        {
            var key = (s.Family ?? "", s.Weight ?? 400, s.Slant ?? false, s.Size ?? 12);
            _fonts ??= new();
            if (_fonts.TryGetValue(key, out var font)) return font;
            var style = new SKFontStyle(key.Item2, (int)SKFontStyleWidth.Normal, key.Item3 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var face = SKFontManager.Default.MatchFamily(key.Item1, style) // the family asked for, else DejaVu (Arial is absent on Linux)
                       ?? SKFontManager.Default.MatchFamily("DejaVu Sans", style)
                       ?? SKTypeface.FromFamilyName(null, style);
            return _fonts[key] = new SKFont(face, Math.Max(0.1f, key.Item4)) { Subpixel = true };
        }
    }

    internal static class Pager
    {
        // Lays out every page; draws when a canvas is given. Returns the page count (the first run gives TotalPages).
        public static int Run(Document document, int total, Func<float, float, SKCanvas>? begin, Action? end)
        {
            var page = 0;
            Ctx.Total = total;
            foreach (var p in document.Pages)
            {
                for (var done = false; !done;)
                {
                    // A layout that keeps adding pages stops here with InvalidOperationException;
                    // QuestPDF reports a layout that cannot finish with its own
                    // DocumentLayoutException.
                    if (++page > 5000) throw new InvalidOperationException("The document layout does not converge.");
                    Ctx.Page = page;
                    Ctx.Canvas = begin?.Invoke(p.PageSize.Width, p.PageSize.Height);
                    var width = p.PageSize.Width - p.Left - p.Right;
                    var footer = p.Foot.Measure(width, p.PageSize.Height).H;
                    var height = p.PageSize.Height - p.Top - p.Bottom - footer;
                    var plan = p.Body.Measure(width, height);
                    if (plan.Fit == Fit.Wrap)
                    {
                        // An element too large even for an empty page is laid out and drawn
                        // anyway, spilling past the page area, whereas QuestPDF stops with a
                        // DocumentLayoutException.
                        Ctx.Force = true;
                        plan = p.Body.Measure(width, height);
                    }
                    p.Body.Draw(p.Left, p.Top, width, height);
                    Ctx.Force = false;
                    p.Foot.Draw(p.Left, p.PageSize.Height - p.Bottom - footer, width, footer);
                    done = plan.Fit == Fit.Full;
                    Ctx.Canvas = null;
                    end?.Invoke();
                }
            }
            return page;
        }
    }

    public abstract class Element
    {
        internal abstract Plan Measure(float w, float h);
        internal abstract void Draw(float x, float y, float w, float h);
    }

    // An IContainer: a place that takes one child and passes the inherited text style down.
    internal class Slot : Element, IContainer
    {
        public Element? Child;
        public readonly Slot? Up;
        public readonly Element? Owner;
        public Func<TextStyle, TextStyle>? StyleFn;
        private TextStyle? _style;

        public Slot(Slot? up, Element? owner = null) => (Up, Owner) = (up, owner);
        public TextStyle Style => _style ??= StyleFn is null ? Up?.Style ?? TextStyle.Default : StyleFn(Up?.Style ?? TextStyle.Default);
        internal override Plan Measure(float w, float h) => Child?.Measure(w, h) ?? new Plan(0, 0, Fit.Full);
        internal override void Draw(float x, float y, float w, float h) => Child?.Draw(x, y, w, h);
    }

    internal sealed class Cell : Slot, ITableCellContainer
    {
        public uint? Row, Col;
        public uint RowSpan = 1, ColSpan = 1;
        public int R, C, RS, CS;
        public Cell(Slot up) : base(up) { }
    }

    internal abstract class Deco : Element
    {
        public readonly Slot Inner;
        protected Deco(Slot outer) => Inner = new Slot(outer, this);
        internal override Plan Measure(float w, float h) => Inner.Measure(w, h);
        internal override void Draw(float x, float y, float w, float h) => Inner.Draw(x, y, w, h);
    }

    internal sealed class Pad(Slot outer, float l, float t, float r, float b) : Deco(outer)
    {
        internal override Plan Measure(float w, float h)
        {
            var p = Inner.Measure(Math.Max(0, w - l - r), Math.Max(0, h - t - b));
            return p.Fit == Fit.Wrap || !Ctx.Fits(p.H + t + b, h) ? Plan.Wrap : p with { W = p.W + l + r, H = p.H + t + b };
        }

        internal override void Draw(float x, float y, float w, float h)
            => Inner.Draw(x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
    }

    // Background and borders; borders take no room, they are drawn over the edges as QuestPDF does.
    internal sealed class Box(Slot outer) : Deco(outer)
    {
        public string? Bg;
        public float L, T, R, B;
        public string Color = "#000000";

        internal override void Draw(float x, float y, float w, float h)
        {
            if (Bg is not null) Ctx.Rect(x, y, w, h, Bg);
            Inner.Draw(x, y, w, h);
            Ctx.Rect(x - L / 2, y - T / 2, w + (L + R) / 2, T, Color);
            Ctx.Rect(x - L / 2, y + h - B / 2, w + (L + R) / 2, B, Color);
            Ctx.Rect(x - L / 2, y, L, h, Color);
            Ctx.Rect(x + w - R / 2, y, R, h, Color);
        }
    }

    internal sealed class Align(Slot outer, float k) : Deco(outer)
    {
        internal override void Draw(float x, float y, float w, float h)
        {
            var width = Math.Min(w, Inner.Measure(w, h).W);
            Inner.Draw(x + (w - width) * k, y, width, h);
        }
    }

    internal sealed class Fix(Slot outer) : Deco(outer)
    {
        public float? FW, FH;

        internal override Plan Measure(float w, float h)
        {
            if (FH is { } fh && !Ctx.Fits(fh, h)) return Plan.Wrap;
            var (cw, ch) = (Math.Min(w, FW ?? w), Math.Min(h, FH ?? h));
            var p = Inner.Measure(cw, ch);
            return p.Fit == Fit.Wrap ? p : new Plan(FW is null ? p.W : cw, FH is null ? p.H : ch, p.Fit);
        }

        internal override void Draw(float x, float y, float w, float h) => Inner.Draw(x, y, Math.Min(w, FW ?? w), Math.Min(h, FH ?? h));
    }

    internal sealed class Entire(Slot outer) : Deco(outer)
    {
        internal override Plan Measure(float w, float h)
        {
            var p = Inner.Measure(w, h);
            return p.Fit == Fit.Partial && !Ctx.Force ? Plan.Wrap : p;
        }
    }

    internal sealed class Break : Element
    {
        private bool _broken;
        internal override Plan Measure(float w, float h) => new(0, 0, _broken ? Fit.Full : Fit.Partial);
        internal override void Draw(float x, float y, float w, float h) => _broken = !_broken;
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Elements;

    public sealed class ColumnDescriptor : Element
    {
        private readonly Slot _home;
        private readonly List<Slot> _items = new();
        private float _spacing;
        private int _next;

        internal ColumnDescriptor(Slot home) => _home = home;

        public IContainer Item()
        {
            var item = new Slot(_home);
            _items.Add(item);
            return item;
        }

        public void Spacing(float value) => _spacing = value;
        internal override Plan Measure(float w, float h) => Walk(0, 0, w, h, false);
        internal override void Draw(float x, float y, float w, float h) => Walk(x, y, w, h, true);

        private Plan Walk(float x, float y, float w, float h, bool draw)
        {
            var force = Ctx.Force;
            float used = 0, width = 0;
            var fit = Fit.Full;
            var i = _next;
            for (; i < _items.Count; i++)
            {
                var gap = i > _next ? _spacing : 0;
                Ctx.Force = force && i == _next;
                var p = _items[i].Measure(w, h - used - gap);
                if (p.Fit == Fit.Wrap)
                {
                    fit = i == _next ? Fit.Wrap : Fit.Partial;
                    break;
                }
                if (draw) _items[i].Draw(x, y + used + gap, w, p.H);
                used += gap + p.H;
                width = Math.Max(width, p.W);
                if (p.Fit == Fit.Partial)
                {
                    fit = Fit.Partial;
                    break;
                }
            }
            Ctx.Force = force;
            if (draw) _next = i >= _items.Count ? 0 : i;
            return fit == Fit.Wrap ? Plan.Wrap : new Plan(width, used, fit);
        }
    }

    public sealed class RowDescriptor : Element
    {
        private readonly Slot _home;
        private readonly List<(Slot Slot, float Const, float Rel)> _items = new();
        private float _spacing;
        private bool[] _done = [];

        internal RowDescriptor(Slot home) => _home = home;

        public IContainer RelativeItem(float size = 1) => Add(0, size);
        public IContainer ConstantItem(float size) => Add(size, 0);
        public void Spacing(float value) => _spacing = value;
        internal override Plan Measure(float w, float h) => Walk(0, 0, w, h, false);
        internal override void Draw(float x, float y, float w, float h) => Walk(x, y, w, h, true);

        private IContainer Add(float constant, float relative)
        {
            var item = new Slot(_home);
            _items.Add((item, constant, relative));
            return item;
        }

        private Plan Walk(float x, float y, float w, float h, bool draw)
        {
            if (_done.Length != _items.Count) _done = new bool[_items.Count];
            var free = Math.Max(0, w - _items.Sum(i => i.Const) - _spacing * Math.Max(0, _items.Count - 1));
            var relative = _items.Sum(i => i.Rel);
            var widths = _items.Select(i => i.Rel > 0 ? free * i.Rel / relative : i.Const).ToArray();
            var plans = new Plan[_items.Count];
            float height = 0;
            var fit = Fit.Full;
            for (var i = 0; i < _items.Count; i++)
            {
                if (_done[i]) continue;
                plans[i] = _items[i].Slot.Measure(widths[i], h);
                if (plans[i].Fit == Fit.Wrap) return Plan.Wrap;
                height = Math.Max(height, plans[i].H);
                if (plans[i].Fit == Fit.Partial) fit = Fit.Partial;
            }
            if (draw)
            {
                for (var i = 0; i < _items.Count; x += widths[i] + _spacing, i++)
                {
                    if (_done[i]) continue;
                    _items[i].Slot.Draw(x, y, widths[i], height);
                    _done[i] = plans[i].Fit == Fit.Full;
                }
                if (fit == Fit.Full) Array.Clear(_done);
            }
            return new Plan(w, height, fit);
        }
    }

    public sealed class TableDescriptor : Element
    {
        private sealed record Grid(float[] RowY, List<(int Start, int End)> Bands, List<Cell> Cells)
        {
            public float Height(int from, int to) => RowY[to] - RowY[from];
            public float Total => RowY[^1];
        }

        private readonly Slot _home;
        private readonly List<(float Const, float Rel)> _columns = new();
        private readonly List<Cell> _header = new(), _body = new();
        private float[] _x = [];
        private float _width = -1;
        private Grid? _head, _rows;
        private int _band;

        internal TableDescriptor(Slot home) => _home = home;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(_columns));
        public void Header(Action<TableCellDescriptor> handler) => handler(new(_home, _header));

        public ITableCellContainer Cell()
        {
            var cell = new Cell(_home);
            _body.Add(cell);
            return cell;
        }

        internal override Plan Measure(float w, float h) => Walk(0, 0, w, h, false);
        internal override void Draw(float x, float y, float w, float h) => Walk(x, y, w, h, true);

        private Plan Walk(float x, float y, float w, float h, bool draw)
        {
            Prepare(w);
            var used = _head!.Total;
            var count = 0;
            for (var b = _band; b < _rows!.Bands.Count; b++, count++)
            {
                var band = _rows.Height(_rows.Bands[b].Start, _rows.Bands[b].End);
                if (count == 0 ? !Ctx.Fits(used + band, h) : used + band > h + Ctx.Eps) break;
                used += band;
            }
            if (count == 0 && _rows.Bands.Count > 0 || !Ctx.Fits(used, h)) return Plan.Wrap;
            if (draw)
            {
                Paint(_head, 0, _head.Bands.Count, x, y);
                Paint(_rows, _band, _band + count, x, y + _head.Total);
            }
            var full = _band + count >= _rows.Bands.Count;
            if (draw) _band = full ? 0 : _band + count;
            return new Plan(w, used, full ? Fit.Full : Fit.Partial);
        }

        private void Paint(Grid grid, int from, int to, float x, float y)
        {
            if (from >= to) return;
            var (first, last) = (grid.Bands[from].Start, grid.Bands[to - 1].End);
            foreach (var c in grid.Cells.Where(c => c.R >= first && c.R < last))
                c.Draw(x + _x[c.C], y + grid.RowY[c.R] - grid.RowY[first], _x[c.C + c.CS] - _x[c.C], grid.Height(c.R, c.R + c.RS));
        }

        private void Prepare(float w)
        {
            if (_head is not null && Math.Abs(w - _width) < Ctx.Eps) return;
            if (_head is null)
            {
                Place(_header);
                Place(_body);
            }
            var free = Math.Max(0, w - _columns.Sum(c => c.Const));
            var relative = _columns.Sum(c => c.Rel);
            _x = new float[_columns.Count + 1];
            for (var i = 0; i < _columns.Count; i++)
                _x[i + 1] = _x[i] + (_columns[i].Rel > 0 ? free * _columns[i].Rel / relative : _columns[i].Const);
            (_width, _head, _rows) = (w, Build(_header), Build(_body));
        }

        // Auto-placed cells fill left to right, row by row, around the cells already taken; placed cells keep their 1-based spot.
        private void Place(List<Cell> cells)
        {
            var n = _columns.Count;
            var taken = new HashSet<(int, int)>();
            int row = 0, col = 0;
            foreach (var c in cells)
            {
                c.RS = (int)Math.Max(1, c.RowSpan);
                if (c.Row is null && c.Col is null)
                {
                    c.CS = (int)Math.Clamp(c.ColSpan, 1, n);
                    while (col + c.CS > n || Enumerable.Range(col, c.CS).Any(k => taken.Contains((row, k))))
                        if (++col + c.CS > n) (row, col) = (row + 1, 0);
                    (c.R, c.C) = (row, col);
                    col += c.CS;
                }
                else
                {
                    (c.R, c.C) = ((int)Math.Max(1, c.Row ?? 1) - 1, Math.Clamp((int)(c.Col ?? 1) - 1, 0, n - 1));
                    c.CS = (int)Math.Clamp(c.ColSpan, 1, n - c.C);
                }
                for (var r = c.R; r < c.R + c.RS; r++)
                    for (var k = c.C; k < c.C + c.CS; k++)
                        taken.Add((r, k));
            }
        }

        // Row heights from the cells (a spanning cell stretches its last row); bands are rows that spans tie together.
        private Grid Build(List<Cell> cells)
        {
            var rows = cells.Count == 0 ? 0 : cells.Max(c => c.R + c.RS);
            var heights = new float[rows];
            foreach (var c in cells.OrderBy(c => c.RS).ThenBy(c => c.R + c.RS))
            {
                var need = c.Measure(_x[c.C + c.CS] - _x[c.C], float.PositiveInfinity).H;
                var have = Enumerable.Range(c.R, c.RS).Sum(r => heights[r]);
                if (need > have) heights[c.R + c.RS - 1] += need - have;
            }
            var y = new float[rows + 1];
            for (var r = 0; r < rows; r++) y[r + 1] = y[r] + heights[r];
            var bands = new List<(int, int)>();
            for (var start = 0; start < rows;)
            {
                var end = start + 1;
                for (var r = start; r < end; r++)
                    end = Math.Max(end, cells.Where(c => c.R == r).Select(c => c.R + c.RS).DefaultIfEmpty(0).Max());
                bands.Add((start, end));
                start = end;
            }
            return new Grid(y, bands, cells);
        }
    }

    public sealed class TextDescriptor : Element
    {
        private sealed record Token(string Text, SKFont Font, SKColor Color, float Width);

        private sealed class Line
        {
            public readonly List<Token> Tokens = new();
            public float X, W, H, Ascent;
            public bool End;

            public void Close(SKFont font, float lineHeight)
            {
                var fonts = Tokens.Count == 0 ? [font] : Tokens.Select(t => t.Font).ToList();
                Ascent = fonts.Max(f => -f.Metrics.Ascent);
                var descent = fonts.Max(f => f.Metrics.Descent);
                H = (Ascent + descent) * lineHeight;
                Ascent += (H - Ascent - descent) / 2;
            }
        }

        private readonly Slot _home;
        internal readonly List<TextSpanDescriptor> Spans = new();
        internal int Align;
        private int _next;
        private float _cachedWidth = -1;
        private List<Line>? _cache;

        internal TextDescriptor(Slot home) => _home = home;

        public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(text));
        public TextPageNumberDescriptor CurrentPageNumber() => Add(new TextPageNumberDescriptor(false));
        public TextPageNumberDescriptor TotalPages() => Add(new TextPageNumberDescriptor(true));

        private T Add<T>(T span) where T : TextSpanDescriptor
        {
            Spans.Add(span);
            return span;
        }

        internal override Plan Measure(float w, float h)
        {
            var lines = Lines(w);
            var count = Take(lines, h, out var height);
            if (lines.Count == 0) return new Plan(0, 0, Fit.Full);
            if (count == 0) return Plan.Wrap;
            var width = lines.Skip(_next).Take(count).Max(l => l.W);
            return new Plan(width, height, _next + count == lines.Count ? Fit.Full : Fit.Partial);
        }

        internal override void Draw(float x, float y, float w, float h)
        {
            var lines = Lines(w);
            var count = Take(lines, h, out _);
            foreach (var line in lines.Skip(_next).Take(count))
            {
                var gaps = line.Tokens.Count - 1;
                var extra = Align == 3 && !line.End && gaps > 0 ? (w - line.W) / gaps : 0;
                var left = x + Align switch { 1 => (w - line.W) / 2, 2 => w - line.W, _ => 0 };
                foreach (var token in line.Tokens)
                {
                    if (Ctx.Canvas is not null && !string.IsNullOrWhiteSpace(token.Text))
                    {
                        using var paint = new SKPaint { Color = token.Color, IsAntialias = true };
                        Ctx.Canvas.DrawText(token.Text, left, y + line.Ascent, SKTextAlign.Left, token.Font, paint);
                    }
                    left += token.Width + extra;
                }
                y += line.H;
            }
            _next = _next + count >= lines.Count ? 0 : _next + count;
        }

        private int Take(List<Line> lines, float h, out float used)
        {
            var count = 0;
            used = 0;
            for (var i = _next; i < lines.Count && (count == 0 ? Ctx.Fits(used + lines[i].H, h) : used + lines[i].H <= h + Ctx.Eps); i++, count++)
                used += lines[i].H;
            return count;
        }

        // Greedy word wrap over the spans; '\n' ends a paragraph.
        private List<Line> Lines(float w)
        {
            if (_cache is not null && Math.Abs(w - _cachedWidth) < Ctx.Eps) return _cache;
            var lines = new List<Line>();
            var line = new Line();
            SKFont font = Ctx.Font(_home.Style);
            float lineHeight = 1;
            foreach (var span in Spans)
            {
                var style = span.Style.Over(_home.Style);
                font = Ctx.Font(style);
                lineHeight = style.Lh is > 0 ? style.Lh.Value : 1;
                var color = Ctx.Color(style.Color);
                var paragraphs = span.Value.Replace("\r\n", "\n").Split('\n');
                for (var p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0)
                    {
                        line.End = true;
                        line.Close(font, lineHeight);
                        lines.Add(line);
                        line = new Line();
                    }
                    foreach (Match m in Regex.Matches(paragraphs[p], @"\S+\s*|\s+"))
                    {
                        if (line.Tokens.Count == 0 && string.IsNullOrWhiteSpace(m.Value) && lines.Count > 0 && !lines[^1].End) continue;
                        var width = font.MeasureText(m.Value);
                        var core = font.MeasureText(m.Value.TrimEnd());
                        if (line.Tokens.Count > 0 && line.X + core > w + Ctx.Eps)
                        {
                            line.Close(font, lineHeight);
                            lines.Add(line);
                            line = new Line();
                            if (string.IsNullOrWhiteSpace(m.Value)) continue;
                        }
                        line.Tokens.Add(new Token(m.Value, font, color, width));
                        line.W = line.X + core;
                        line.X += width;
                    }
                }
            }
            if (line.Tokens.Count > 0)
            {
                line.End = true;
                line.Close(font, lineHeight);
                lines.Add(line);
            }
            if (!Spans.OfType<TextPageNumberDescriptor>().Any()) (_cache, _cachedWidth) = (lines, w);
            return lines;
        }
    }

    public sealed class ImageDescriptor : Element
    {
        private readonly byte[] _data;
        private SKImage? _image;
        private bool _area;

        internal ImageDescriptor(byte[] data) => _data = data;

        public void FitArea() => _area = true;

        private float Scale(float w, float h, SKImage image)
            => _area && !float.IsInfinity(h) ? Math.Min(w / image.Width, h / image.Height) : w / image.Width;

        internal override Plan Measure(float w, float h)
        {
            if (Decode() is not { } image) return new Plan(0, 0, Fit.Full);
            var s = Scale(w, h, image);
            return Ctx.Fits(image.Height * s, h) ? new Plan(image.Width * s, image.Height * s, Fit.Full) : Plan.Wrap;
        }

        internal override void Draw(float x, float y, float w, float h)
        {
            if (Decode() is not { } image || Ctx.Canvas is null) return;
            var s = Scale(w, h, image);
            Ctx.Canvas.DrawImage(image, SKRect.Create(x, y, image.Width * s, image.Height * s), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
        }

        private SKImage? Decode() => _image ??= _data is { Length: > 0 } ? SKImage.FromEncodedData(_data) : null;
    }

    public sealed class LineDescriptor : Element
    {
        private readonly float _thickness;
        private string _color = "#000000";

        internal LineDescriptor(float thickness) => _thickness = thickness;

        public void LineColor(string color) => _color = color;
        internal override Plan Measure(float w, float h) => Ctx.Fits(_thickness, h) ? new Plan(w, _thickness, Fit.Full) : Plan.Wrap;
        internal override void Draw(float x, float y, float w, float h) => Ctx.Rect(x, y, w, _thickness, _color);
    }
}
