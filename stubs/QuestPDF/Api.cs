// Stand-in replacement for QuestPDF (no registry here serves it): only the namespaces, types and members
// that ShopQuote.Core's PdfQuoteExporter calls. Layout.cs lays the content out; PDFsharp 6.2.4 draws and
// writes the PDF.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>GeneratePdf refuses to run while no licence type is set.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    /// <summary>
    /// This stub's metadata carries only title, author, creator and subject, and GeneratePdf writes
    /// an unset one as an empty string; QuestPDF's DocumentMetadata also has fields such as
    /// keywords, producer and creation and modified dates, which have no place here.
    /// </summary>
    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Creator { get; set; }
        public string? Subject { get; set; }
    }

    /// <summary>In points.</summary>
    public sealed record PageSize(float Width, float Height);

    public interface IDocumentContainer { }
    public interface IContainer { }

    /// <summary>Fields left unset fall back to the style underneath (a text's to its page's default).</summary>
    public sealed record TextStyle
    {
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool SemiBold { get; init; }

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle under) => new()
        {
            Family = Family ?? under.Family,
            Size = Size ?? under.Size,
            Color = Color ?? under.Color,
            SemiBold = SemiBold || under.SemiBold,
        };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>
    /// Only Letter (8.5 by 11 inches at 72 points each) is defined in this stub, unlike QuestPDF,
    /// whose PageSizes also offers A-series and other standard sizes.
    /// </summary>
    public static class PageSizes
    {
        public static readonly PageSize Letter = new(612, 792);
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly DocumentContainer _container = new();
        private DocumentMetadata _metadata = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document._container);
            return document;
        }

        public Document WithMetadata(DocumentMetadata metadata)
        {
            _metadata = metadata;
            return this;
        }

        public byte[] GeneratePdf()
        {
            if (Settings.License is null)
                throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
            FontManager.Install();
            using var pdf = new PdfDocument();
            pdf.Info.Title = _metadata.Title ?? "";
            pdf.Info.Author = _metadata.Author ?? "";
            pdf.Info.Creator = _metadata.Creator ?? "";
            pdf.Info.Subject = _metadata.Subject ?? "";
            foreach (var page in _container.Pages)
                page.Render(pdf);
            using var stream = new MemoryStream();
            pdf.Save(stream, false);
            return stream.ToArray();
        }
    }

    sealed class DocumentContainer : IDocumentContainer
    {
        public List<PageDescriptor> Pages { get; } = new();
    }

    /// <summary>Header and footer are drawn on every page; the content flows over as many pages as it needs.</summary>
    public sealed class PageDescriptor
    {
        /// <summary>
        /// A page that never calls Size comes out as Letter in this stub, whereas QuestPDF's page
        /// defaults to A4.
        /// </summary>
        private PageSize _size = PageSizes.Letter;
        private float _margin;
        private TextStyle _style = new() { Size = 12, Color = "#000000" };
        private readonly Container _header = new(), _content = new(), _footer = new();

        public void Size(PageSize size) => _size = size;
        public void Margin(float value) => _margin = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _style = style(_style);
        public IContainer Header() => _header;
        public IContainer Content() => _content;
        public IContainer Footer() => _footer;

        internal void Render(PdfDocument pdf)
        {
            float width = _size.Width - 2 * _margin;
            using var measure = XGraphics.CreateMeasureContext(new XSize(_size.Width, _size.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
            var context = new LayoutContext(measure, _style);
            var header = Slice.Stack(_header.Lay(context, width, null));
            var footer = Slice.Stack(_footer.Lay(context, width, null));
            float room = _size.Height - 2 * _margin - header.Height - footer.Height;
            foreach (var slices in Slice.Paginate(_content.Lay(context, width, null), room))
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(_size.Width);
                page.Height = XUnit.FromPoint(_size.Height);
                using var graphics = XGraphics.FromPdfPage(page);
                header.Draw?.Invoke(graphics, _margin, _margin);
                float y = _margin + header.Height;
                foreach (var slice in slices)
                {
                    slice.Draw?.Invoke(graphics, _margin, y);
                    y += slice.Height;
                }
                footer.Draw?.Invoke(graphics, _margin, _size.Height - _margin - footer.Height);
            }
        }
    }

    public sealed class ColumnDescriptor
    {
        internal List<Container> Items { get; } = new();
        public IContainer Item() => Add(Items, new Container());

        internal static Container Add(List<Container> list, Container item)
        {
            list.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal List<(Container Item, float Size, bool Constant)> Items { get; } = new();

        /// <summary>Shares the width left after the constant items, in proportion to size.</summary>
        public IContainer RelativeItem(float size = 1) => Add(size, false);
        /// <summary>Exactly size points wide.</summary>
        public IContainer ConstantItem(float size) => Add(size, true);

        private Container Add(float size, bool constant)
        {
            var item = new Container();
            Items.Add((item, size, constant));
            return item;
        }
    }

    /// <summary>
    /// Columns can only be relative in this stub, each taking its share of the table width (sizes
    /// 1, 2 and 1 over 400 points give 100, 200 and 100); QuestPDF also offers ConstantColumn for
    /// fixed widths, which this stub lacks.
    /// </summary>
    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<float> Sizes { get; } = new();
        public void RelativeColumn(float size = 1) => Sizes.Add(size);
    }

    /// <summary>Cells fill the columns left to right, row by row.</summary>
    public class TableCellDescriptor
    {
        internal List<Container> Cells { get; } = new();
        public IContainer Cell() => ColumnDescriptor.Add(Cells, new Container());
    }

    /// <summary>The header rows repeat at the top of each page the table continues on.</summary>
    public sealed class TableDescriptor : TableCellDescriptor
    {
        internal TableColumnsDefinitionDescriptor Columns { get; } = new();
        internal TableCellDescriptor HeaderCells { get; } = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    }

    public sealed class TextSpanDescriptor
    {
        internal TextSpanDescriptor(string text) => Text = text;
        internal string Text { get; }
        internal TextStyle Style { get; private set; } = new();
        public TextSpanDescriptor FontSize(float size) => Set(Style with { Size = size });
        public TextSpanDescriptor SemiBold() => Set(Style with { SemiBold = true });
        public TextSpanDescriptor FontColor(string color) => Set(Style with { Color = color });

        private TextSpanDescriptor Set(TextStyle style)
        {
            Style = style;
            return this;
        }
    }

    /// <summary>Without FitArea the image takes the full width; with it, it also stays inside the box's height.</summary>
    public sealed class ImageDescriptor
    {
        internal ImageDescriptor(byte[] data) => Data = data;
        internal byte[] Data { get; }
        internal bool Fit { get; private set; }

        public ImageDescriptor FitArea()
        {
            Fit = true;
            return this;
        }
    }

    public sealed class LineDescriptor
    {
        internal LineDescriptor(float thickness) => Thickness = thickness;
        internal float Thickness { get; }
        internal string Color { get; private set; } = "#000000";

        public LineDescriptor LineColor(string color)
        {
            Color = color;
            return this;
        }
    }

    /// <summary>Each container holds one element; the decorating calls return the container inside it.</summary>
    public static class Extensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)container).Pages.Add(page);
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Set(container, new ColumnElement(column));
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            Set(container, new RowElement(row));
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            Set(container, new TableElement(table));
        }

        public static TextSpanDescriptor Text(this IContainer container, string? text) =>
            Set(container, new TextElement(new TextSpanDescriptor(text ?? ""))).Span;

        public static ImageDescriptor Image(this IContainer container, byte[] data) =>
            Set(container, new ImageElement(new ImageDescriptor(data))).Image;

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
            Set(container, new LineElement(new LineDescriptor(thickness))).Line;

        public static IContainer AlignLeft(this IContainer container) => Set(container, new Align(0));
        public static IContainer AlignCenter(this IContainer container) => Set(container, new Align(.5f));
        public static IContainer AlignRight(this IContainer container) => Set(container, new Align(1));
        public static IContainer PaddingTop(this IContainer container, float value) => Set(container, new Padding(0, value, 0, 0));
        public static IContainer PaddingRight(this IContainer container, float value) => Set(container, new Padding(0, 0, value, 0));
        public static IContainer PaddingVertical(this IContainer container, float value) => Set(container, new Padding(0, value, 0, value));
        public static IContainer PaddingHorizontal(this IContainer container, float value) => Set(container, new Padding(value, 0, value, 0));
        public static IContainer Height(this IContainer container, float value) => Set(container, new FixedHeight(value));

        // Background, border width and border colour given in a row go to the same box.
        public static IContainer Background(this IContainer container, string color) => With(container, box => box.Fill = color);
        public static IContainer BorderBottom(this IContainer container, float value) => With(container, box => box.Bottom = value);
        public static IContainer BorderColor(this IContainer container, string color) => With(container, box => box.Line = color);

        private static Box With(IContainer container, Action<Box> change)
        {
            var box = container as Box is { Child: null } fresh ? fresh : Set(container, new Box());
            change(box);
            return box;
        }

        private static T Set<T>(IContainer container, T element) where T : Element
        {
            var holder = (Container)container;
            if (holder.Child is not null)
                throw new InvalidOperationException("A container holds only one element.");
            holder.Child = element;
            return element;
        }
    }
}
