/*
 * Renders a customer quotation to PDF bytes with QuestPDF. Render builds one Letter-sized page
 * template: a header with shop, quote and customer details; content with a five-column line table,
 * the total and optional notes; and a footer carrying the quote number. Before any layout,
 * EnsureFonts registers the embedded .ttf resources once per process, guarded by a shared lock and
 * flag. It also confirms the Inter family that Render's default text style names. Header and Cell
 * each add one table cell, so the number and order of their calls must match the column
 * definitions.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ShopQuote.Core.Domain;

namespace ShopQuote.Core.Pdf;

public static class PdfQuoteExporter
{
    /// <summary>
    /// Gate serializes font registration across threads, and _fontsReady is only read and written
    /// while Gate is held.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _fontsReady;

    public static byte[] Render(CustomerPdfDocument document)
    {
        EnsureFonts();
        // QuestPDF requires a license type to be set before a document is generated, so it is set
        // on every call ahead of Document.Create.
        QuestPDF.Settings.License = LicenseType.Community;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Letter is 612 pt wide, so 48 pt margins on each side leave 516 pt for the
                // header, content and footer.
                page.Size(PageSizes.Letter);
                page.Margin(48);
                page.DefaultTextStyle(style => style.FontFamily("Inter").FontSize(10).FontColor("#1C1915"));

                page.Header().Column(column =>
                {
                    column.Item().AlignCenter().Text("QUOTATION").FontSize(14).SemiBold().FontColor("#8C6239");
                    column.Item().PaddingTop(8).Row(row =>
                    {
                        // A null or empty logo skips the 78 pt image slot. The shop column then
                        // gets 516 − 180 = 336 pt instead of 516 − 78 − 180 = 258 pt.
                        if (document.Logo is { Length: > 0 })
                            row.ConstantItem(78).Height(58).PaddingRight(10).Image(document.Logo).FitArea();

                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(document.ShopName).FontSize(22).SemiBold();
                            if (!string.IsNullOrWhiteSpace(document.ShopAddress))
                                left.Item().PaddingTop(2).Text(document.ShopAddress).FontSize(9).FontColor("#3C3832");
                            if (!string.IsNullOrWhiteSpace(document.ShopPhone))
                                left.Item().Text(document.ShopPhone).FontSize(9).FontColor("#3C3832");
                            if (!string.IsNullOrWhiteSpace(document.ShopEmail))
                                left.Item().Text(document.ShopEmail).FontSize(9).FontColor("#3C3832");
                        });

                        row.ConstantItem(180).AlignRight().Column(right =>
                        {
                            right.Item().AlignRight().Text(document.QuoteNumber).FontSize(14).SemiBold();
                            right.Item().AlignRight().Text(MoneyFormat.LongDate(document.QuotedOn)).FontColor("#5C564C");
                            right.Item().AlignRight().PaddingTop(4).Text("Lead time: " + document.LeadTimeLabel).FontColor("#5C564C");
                            right.Item().AlignRight().Text(document.QuoteValidLabel).FontColor("#5C564C");
                        });
                    });

                    column.Item().PaddingTop(12).LineHorizontal(1.25f).LineColor("#1C1915");
                    column.Item().PaddingTop(12).Text("PREPARED FOR").FontSize(8).FontColor("#8C6239");
                    column.Item().PaddingTop(2).Text(document.CustomerName).FontSize(13).SemiBold();
                    if (!string.IsNullOrWhiteSpace(document.CustomerAddress))
                        column.Item().PaddingTop(2).Text(document.CustomerAddress).FontColor("#3C3832");
                    if (!string.IsNullOrWhiteSpace(document.CustomerPhone))
                        column.Item().Text(document.CustomerPhone).FontColor("#3C3832");
                    if (!string.IsNullOrWhiteSpace(document.CustomerEmail))
                        column.Item().Text(document.CustomerEmail).FontColor("#3C3832");
                });

                page.Content().PaddingTop(18).Column(column =>
                {
                    column.Item().Table(table =>
                    {
                        // Relative widths sum to 7.5, so on 516 pt the description column gets 516
                        // × 2.6 / 7.5 ≈ 179 pt and quantity gets 516 × 0.7 / 7.5 ≈ 48 pt.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(2.6f);
                            columns.RelativeColumn(.7f);
                            columns.RelativeColumn(1.3f);
                            columns.RelativeColumn(1.4f);
                        });

                        // Cells added through the table header repeat at the top of each page the
                        // table spans.
                        table.Header(header =>
                        {
                            Header(header, "Part #");
                            Header(header, "Description");
                            Header(header, "Qty", alignRight: true);
                            Header(header, "Price per", alignRight: true);
                            Header(header, "Line total", alignRight: true);
                        });

                        // The table fills cells left to right and wraps after five, so exactly
                        // five Cell calls per line, in column order, keep each value under its
                        // heading.
                        foreach (var line in document.Lines)
                        {
                            Cell(table, line.PartNumber, bold: true);
                            Cell(table, line.Description);
                            Cell(table, line.Quantity.ToString(), alignRight: true);
                            Cell(table, MoneyFormat.Dollars(line.PricePerPart), alignRight: true, bold: true);
                            Cell(table, MoneyFormat.Dollars(line.LineTotal), alignRight: true, bold: true);
                        }
                    });

                    column.Item().PaddingTop(16).AlignRight().Column(total =>
                    {
                        total.Item().AlignRight().Text("TOTAL").FontSize(8).FontColor("#8C6239");
                        total.Item().AlignRight().Text(MoneyFormat.Dollars(document.TotalPrice)).FontSize(20).SemiBold();
                        total.Item().AlignRight().PaddingTop(4).Text("Plus applicable taxes").FontSize(9).FontColor("#5C564C");
                        total.Item().AlignRight().Text("Terms and Conditions Apply").FontSize(9).FontColor("#5C564C");
                    });

                    // Notes appear only when present, after the total, so a blank value leaves no
                    // empty "NOTES" label.
                    if (!string.IsNullOrWhiteSpace(document.CustomerNotes))
                    {
                        column.Item().PaddingTop(16).Text("NOTES").FontSize(8).FontColor("#8C6239");
                        column.Item().PaddingTop(2).Text(document.CustomerNotes).FontColor("#3C3832");
                    }
                });

                page.Footer().Column(column =>
                {
                    column.Item().LineHorizontal(.6f).LineColor("#E4DDD2");
                    column.Item().PaddingTop(6).Row(row =>
                    {
                        row.RelativeItem().Text("Quotation only. Plus applicable taxes").FontSize(8).FontColor("#5C564C");
                        row.ConstantItem(80).AlignRight().Text(document.QuoteNumber).FontSize(8).FontColor("#5C564C");
                    });
                });
            });
        }).WithMetadata(new DocumentMetadata
        {
            Title = "Quotation " + document.QuoteNumber,
            Author = document.ShopName,
            Creator = "Quote Guru",
            Subject = "Machining quotation",
        }).GeneratePdf();
    }

    /// <summary>
    /// Header adds one dark cell with light 8 pt text, left-aligned unless alignRight is set, to
    /// whichever header row it is given.
    /// </summary>
    private static void Header(TableCellDescriptor table, string text, bool alignRight = false)
    {
        var cell = table.Cell().Background("#1C1915").PaddingVertical(7).PaddingHorizontal(6);
        var body = alignRight ? cell.AlignRight() : cell.AlignLeft();
        body.Text(text).FontSize(8).SemiBold().FontColor("#F6F1E7");
    }

    /// <summary>
    /// Cell adds one body cell with a thin bottom rule. Bold is applied with SemiBold only when
    /// requested, and the part number and money columns request it.
    /// </summary>
    private static void Cell(TableDescriptor table, string text, bool alignRight = false, bool bold = false)
    {
        var cell = table.Cell().BorderBottom(.6f).BorderColor("#E4DDD2").PaddingVertical(8).PaddingHorizontal(6);
        var body = alignRight ? cell.AlignRight() : cell.AlignLeft();
        var paragraph = body.Text(text).FontSize(9.5f);
        if (bold)
            paragraph.SemiBold();
    }

    /// <summary>
    /// EnsureFonts must run before layout because the default style names Inter. Calls after the
    /// first successful one return at once under the lock.
    /// </summary>
    private static void EnsureFonts()
    {
        lock (Gate)
        {
            if (_fontsReady)
                return;

            var assembly = typeof(PdfQuoteExporter).Assembly;
            // The suffix test ignores case, so resource names ending in ".ttf" or ".TTF" are both
            // registered, and all other resources are skipped.
            foreach (var name in assembly.GetManifestResourceNames().Where(name => name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = assembly.GetManifestResourceStream(name)
                    ?? throw new InvalidOperationException($"Missing font resource {name}.");
                // Each font stream is copied into a byte array because the registration call here
                // takes the whole font as binary data.
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                FontManager.RegisterFontFromBinaryData(memory.ToArray());
            }

            // Registration of the resources alone does not prove Inter is present, so its family
            // name is checked explicitly and a missing Inter stops export with an exception.
            if (!FontManager.GetRegisteredFonts().Any(font => string.Equals(font.FamilyName, "Inter", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Inter was not registered for PDF export.");

            // The flag is set only after every step succeeds. A thrown exception leaves it false,
            // and the next call retries, re-registering any fonts already added.
            _fontsReady = true;
        }
    }
}
