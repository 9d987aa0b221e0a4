// SKELETON ONLY (to be replaced): the public surface PdfQuoteExporter calls, with no layout yet.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Creator { get; set; }
        public string? Subject { get; set; }
    }

    public sealed record PageSize(float Width, float Height);

    public interface IDocumentContainer { }
    public interface IContainer { }

    public sealed class TextStyle
    {
        public TextStyle FontFamily(string family) => this;
        public TextStyle FontSize(float size) => this;
        public TextStyle FontColor(string color) => this;
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static readonly PageSize Letter = new(612, 792);
    }
}

namespace QuestPDF.Drawing
{
    public sealed record RegisteredFont(string FamilyName);

    public static class FontManager
    {
        public static void RegisterFontFromBinaryData(byte[] data) { }
        public static IEnumerable<RegisteredFont> GetRegisteredFonts() => [new RegisteredFont("Inter")];
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        public static Document Create(Action<IDocumentContainer> handler) => new();
        public Document WithMetadata(DocumentMetadata metadata) => this;
        public byte[] GeneratePdf() => [];
    }

    sealed class Container : IContainer, IDocumentContainer { }

    public sealed class PageDescriptor
    {
        public void Size(PageSize size) { }
        public void Margin(float value) { }
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) { }
        public IContainer Header() => new Container();
        public IContainer Content() => new Container();
        public IContainer Footer() => new Container();
    }

    public sealed class ColumnDescriptor { public IContainer Item() => new Container(); }

    public sealed class RowDescriptor
    {
        public IContainer RelativeItem(float size = 1) => new Container();
        public IContainer ConstantItem(float size) => new Container();
    }

    public sealed class TableColumnsDefinitionDescriptor { public void RelativeColumn(float size = 1) { } }

    public class TableCellDescriptor { public IContainer Cell() => new Container(); }

    public sealed class TableDescriptor : TableCellDescriptor
    {
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) { }
        public void Header(Action<TableCellDescriptor> handler) { }
    }

    public sealed class TextSpanDescriptor
    {
        public TextSpanDescriptor FontSize(float size) => this;
        public TextSpanDescriptor SemiBold() => this;
        public TextSpanDescriptor FontColor(string color) => this;
    }

    public sealed class ImageDescriptor { public ImageDescriptor FitArea() => this; }
    public sealed class LineDescriptor { public LineDescriptor LineColor(string color) => this; }

    public static class Extensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler) { }
        public static void Column(this IContainer container, Action<ColumnDescriptor> handler) { }
        public static void Row(this IContainer container, Action<RowDescriptor> handler) { }
        public static void Table(this IContainer container, Action<TableDescriptor> handler) { }
        public static TextSpanDescriptor Text(this IContainer container, string? text) => new();
        public static ImageDescriptor Image(this IContainer container, byte[] data) => new();
        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new();
        public static IContainer AlignLeft(this IContainer container) => container;
        public static IContainer AlignCenter(this IContainer container) => container;
        public static IContainer AlignRight(this IContainer container) => container;
        public static IContainer PaddingTop(this IContainer container, float value) => container;
        public static IContainer PaddingRight(this IContainer container, float value) => container;
        public static IContainer PaddingVertical(this IContainer container, float value) => container;
        public static IContainer PaddingHorizontal(this IContainer container, float value) => container;
        public static IContainer Height(this IContainer container, float value) => container;
        public static IContainer Background(this IContainer container, string color) => container;
        public static IContainer BorderBottom(this IContainer container, float value) => container;
        public static IContainer BorderColor(this IContainer container, string color) => container;
    }
}
