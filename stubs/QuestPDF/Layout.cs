// Stand-in replacement for QuestPDF: the layout behind the public surface in Api.cs. Every element lays
// itself out at a given width into slices stacked top to bottom. A page breaks only between slices (text
// lines, table rows, column items); a row, a boxed or fixed-height element stays whole. Slices draw
// through PDFsharp 6.2.4; images PDFsharp cannot read are decoded by SkiaSharp.
using PdfSharp.Drawing;
using SkiaSharp;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

sealed record LayoutContext(XGraphics Measure, TextStyle Style);

/// <summary>
/// A strip of laid-out content, drawn from its top-left corner. Width is how far it reaches from its
/// left edge; a slice that draws nothing is blank space. Header is what opens the next page when a page
/// breaks before this slice (a table's header rows, top padding); a table header keeps with the row after it.
/// </summary>
sealed record Slice(float Height, float Width, Action<XGraphics, float, float>? Draw, Slice? Header = null, bool KeepWithNext = false)
{
    public Slice Shift(float dx, float grow)
    {
        var draw = Draw;
        return this with
        {
            Width = Width + grow,
            Draw = draw is null ? null : (g, x, y) => draw(g, x + dx, y),
            Header = Header?.Shift(dx, grow),
        };
    }

    /// <summary>One slice that does not break, at least minHeight tall.</summary>
    public static Slice Stack(IReadOnlyList<Slice> slices, float minHeight = 0) =>
        new(Math.Max(minHeight, slices.Sum(s => s.Height)), slices.Count == 0 ? 0 : slices.Max(s => s.Width), (g, x, y) =>
        {
            foreach (var slice in slices)
            {
                slice.Draw?.Invoke(g, x, y);
                y += slice.Height;
            }
        });

    /// <summary>Fills pages of the given height; blank space does not open a page.</summary>
    public static List<List<Slice>> Paginate(IReadOnlyList<Slice> slices, float room)
    {
        var pages = new List<List<Slice>> { new() };
        float used = 0;
        bool broke = false;
        for (int i = 0; i < slices.Count; i++)
        {
            var slice = slices[i];
            float need = slice.Height + (slice.KeepWithNext && i + 1 < slices.Count ? slices[i + 1].Height : 0);
            if (pages[^1].Count > 0 && used + need > room)
            {
                pages.Add(new());
                used = 0;
                broke = true;
                if (slice.Header is not null)
                {
                    pages[^1].Add(slice.Header);
                    used = slice.Header.Height;
                }
            }
            if (broke && slice.Draw is null)
                continue;
            broke = false;
            pages[^1].Add(slice);
            used += slice.Height;
        }
        return pages;
    }
}

abstract class Element
{
    /// <summary>height is set when the parent fixes the box's height (Height, the cells of a row).</summary>
    public abstract IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height);
}

class Container : Element, IContainer
{
    public Element? Child;
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height) =>
        Child?.Lay(context, width, height) ?? [];
}

sealed class Padding(float left, float top, float right, float bottom) : Container
{
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height)
    {
        // The top padding also opens each later page the content continues on.
        var lead = new Slice(top, 0, null);
        var slices = new List<Slice>();
        if (top > 0) slices.Add(lead);
        slices.AddRange(base.Lay(context, width - left - right, height - top - bottom).Select(s => s.Shift(left, left + right))
            .Select(s => top > 0 ? s with { Header = s.Header is null ? lead : Slice.Stack([lead, s.Header]) } : s));
        if (bottom > 0) slices.Add(new Slice(bottom, 0, null));
        return slices;
    }
}

/// <summary>Places each slice by its own width: 0 left, .5 centre, 1 right.</summary>
sealed class Align(float factor) : Container
{
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height) =>
        base.Lay(context, width, height).Select(s => s.Shift((width - s.Width) * factor, width - s.Width)).ToList();
}

sealed class FixedHeight(float value) : Container
{
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height) =>
        [Slice.Stack(base.Lay(context, width, value)) with { Height = value }];
}

/// <summary>Background and bottom border over the full width; the border is drawn inside the box.</summary>
sealed class Box : Container
{
    public string? Fill, Line;
    public float Bottom;

    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height)
    {
        var inner = Slice.Stack(base.Lay(context, width, height), height ?? 0);
        return [new Slice(inner.Height, width, (g, x, y) =>
        {
            if (Fill is not null)
                g.DrawRectangle(new XSolidBrush(Colors.Parse(Fill)), x, y, width, inner.Height);
            inner.Draw?.Invoke(g, x, y);
            if (Bottom > 0)
                g.DrawLine(new XPen(Colors.Parse(Line ?? "#000000"), Bottom), x, y + inner.Height - Bottom / 2, x + width, y + inner.Height - Bottom / 2);
        })];
    }
}

sealed class ColumnElement(ColumnDescriptor column) : Element
{
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height) =>
        column.Items.SelectMany(item => item.Lay(context, width, null)).ToList();
}

sealed class RowElement(RowDescriptor row) : Element
{
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height)
    {
        float relative = row.Items.Where(i => !i.Constant).Sum(i => i.Size);
        float unit = relative > 0 ? (width - row.Items.Where(i => i.Constant).Sum(i => i.Size)) / relative : 0;
        float x = 0;
        var cells = new List<(Container, float, float)>();
        foreach (var (item, size, constant) in row.Items)
        {
            float w = constant ? size : size * unit;
            cells.Add((item, x, w));
            x += w;
        }
        return [Band(context, cells, width, height)];
    }

    /// <summary>Cells side by side, all as tall as the tallest so their backgrounds and borders line up.</summary>
    public static Slice Band(LayoutContext context, IReadOnlyList<(Container Item, float X, float Width)> cells, float width, float? height)
    {
        float tall = cells.Select(c => Slice.Stack(c.Item.Lay(context, c.Width, height)).Height).Append(height ?? 0).Max();
        var laid = cells.Select(c => (c.X, Slice: Slice.Stack(c.Item.Lay(context, c.Width, tall)))).ToList();
        return new Slice(tall, width, (g, x, y) =>
        {
            foreach (var (dx, slice) in laid)
                slice.Draw?.Invoke(g, x + dx, y);
        });
    }
}

sealed class TableElement(TableDescriptor table) : Element
{
    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height)
    {
        var sizes = table.Columns.Sizes;
        float unit = width / sizes.Sum();
        var lefts = sizes.Select((_, i) => sizes.Take(i).Sum() * unit).ToList();
        List<Slice> Rows(List<Container> cells) => cells.Chunk(sizes.Count)
            .Select(row => RowElement.Band(context, row.Select((cell, i) => (cell, lefts[i], sizes[i] * unit)).ToList(), width, null))
            .ToList();
        var head = Rows(table.HeaderCells.Cells);
        var header = head.Count == 0 ? null : Slice.Stack(head) with { KeepWithNext = true };
        var body = Rows(table.Cells).Select(row => row with { Header = header });
        return (header is null ? body : body.Prepend(header)).ToList();
    }
}

/// <summary>One slice per line: wrapped at spaces to the width, at line breaks, and inside a word too wide for a line.</summary>
sealed class TextElement(TextSpanDescriptor span) : Element
{
    public TextSpanDescriptor Span => span;

    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height)
    {
        var style = span.Style.Over(context.Style);
        var font = new XFont(style.Family ?? "", style.Size ?? 12, style.SemiBold ? XFontStyleEx.Bold : XFontStyleEx.Regular, XPdfFontOptions.UnicodeDefault);
        var brush = new XSolidBrush(Colors.Parse(style.Color ?? "#000000"));
        float lineHeight = (float)font.GetHeight();
        float ascent = (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm);
        return Wrap(context.Measure, font, span.Text, width)
            .Select(line => new Slice(lineHeight, (float)context.Measure.MeasureString(line, font).Width, (g, x, y) =>
            {
                if (line.Length > 0)
                    g.DrawString(line, font, brush, x, y + ascent);
            }))
            .ToList();
    }

    private static IEnumerable<string> Wrap(XGraphics measure, XFont font, string text, float width)
    {
        bool Fits(string s) => measure.MeasureString(s, font).Width <= width;
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (Fits(candidate))
                {
                    line = candidate;
                    continue;
                }
                if (line.Length > 0)
                    yield return line;
                line = word;
                while (line.Length > 1 && !Fits(line))
                {
                    int take = line.Length - 1;
                    while (take > 1 && !Fits(line[..take]))
                        take--;
                    yield return line[..take];
                    line = line[take..];
                }
            }
            yield return line;
        }
    }
}

sealed class ImageElement(ImageDescriptor image) : Element
{
    private XImage? _picture;
    public ImageDescriptor Image => image;

    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height)
    {
        var picture = _picture ??= Picture(image.Data);
        float aspect = (float)picture.PixelHeight / picture.PixelWidth;
        float w = image.Fit && height is > 0 ? Math.Min(width, height.Value / aspect) : width;
        return [new Slice(w * aspect, w, (g, x, y) => g.DrawImage(picture, x, y, w, w * aspect))];
    }

    /// <summary>
    /// PDFsharp reads the image where it can. What it refuses, such as a 16-bit PNG, SkiaSharp decodes
    /// to 8-bit RGBA and hands on as a PNG that PDFsharp reads.
    /// </summary>
    static XImage Picture(byte[] data)
    {
        try
        {
            return XImage.FromStream(new MemoryStream(data));
        }
        catch (InvalidOperationException)
        {
            using var codec = SKCodec.Create(new MemoryStream(data)) ?? throw new InvalidOperationException("Unsupported image format.");
            using var bitmap = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Unpremul));
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return XImage.FromStream(new MemoryStream(png.ToArray()));
        }
    }
}

sealed class LineElement(LineDescriptor line) : Element
{
    public LineDescriptor Line => line;

    public override IReadOnlyList<Slice> Lay(LayoutContext context, float width, float? height) =>
        [new Slice(line.Thickness, width, (g, x, y) =>
            g.DrawLine(new XPen(Colors.Parse(line.Color), line.Thickness), x, y + line.Thickness / 2, x + width, y + line.Thickness / 2))];
}

static class Colors
{
    /// <summary>"#RRGGBB", or "#AARRGGBB" with alpha.</summary>
    public static XColor Parse(string hex)
    {
        uint value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb(hex.Length == 7 ? value | 0xFF000000 : value);
    }
}
