/*
 * Saves a 40-part quote in an in-memory database, stores a 16-bit logo, builds the customer
 * document and renders it to PDF bytes. It checks that the document's total matches the quote list
 * and equals the sum of its rows, then checks the setup row, the labels, the embedded image, the
 * page count and the title by reading the PDF back.
 */
using System.Text;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;
using ShopQuote.Core.Pdf;
using Xunit;

namespace ShopQuote.Tests;

public class PdfExportTests
{
    [Fact]
    public void SavedQuoteOfFortyPartsExportsItsListedTotalOverSeveralPages()
    {
        // ":memory:" keeps the SQLite database off disk for the test's lifetime.
        using var database = new ShopDatabase(":memory:");
        database.Initialize();
        var customer = database.GetCustomers().First();
        var quote = new Quote
        {
            CustomerId = customer.Id,
            QuotedOn = new DateOnly(2026, 3, 9),
            OverheadPercent = 20,
            MarginPercent = 35,
            LeadBusinessDays = 10,
            QuoteValidDays = 30,
            CustomerNotes = "Anodize black.",
            Parts = Enumerable.Range(1, 40).Select(i => new QuotePart
            {
                PartNumber = "P-" + i,
                Description = "Bracket " + i,
                Quantity = i,
                MaterialCost = 2.5m,
                // Only the first part's step uses a machine, so only it has a setup sell.
                Steps = [new QuotePartStep
                {
                    // Part i has quantity i, so each row differs; the machine and rates count only
                    // for the step that uses machines.
                    ProcessName = "Mill", UsesMachines = i == 1, MachineNickname = "Mill 1",
                    ShopRate = 95, SetupHours = 2, RunHoursPerPiece = .25m,
                }],
            }).ToList(),
        };
        long id = database.SaveQuote(quote);

        // A 16-bit PNG logo, which PDFsharp alone cannot read.
        using (var logo = new SKBitmap(new SKImageInfo(30, 12, SKColorType.RgbaF16, SKAlphaType.Unpremul)))
        {
            logo.Erase(SKColors.SteelBlue);
            database.SaveLogo(logo.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        var document = CustomerPdf.Create(database.GetQuote(id), customer, database.GetCompany(), database.GetLogo());

        // The total is the quote list's, and the rows (40 parts and the first part's setup) add up to it.
        Assert.Equal(database.ListQuotes().Single().SellTotal, document.TotalPrice);
        // 41 rows: one for each of the 40 parts, plus a setup row for P-1.
        Assert.Equal(41, document.Lines.Count);
        Assert.Equal(document.TotalPrice, document.Lines.Sum(line => line.LineTotal));
        var setup = document.Lines[1];
        // The setup row comes right after P-1: 2 h × 95 = 190, plus 20% overhead gives 228, and
        // 228 / 0.65 gives 350.77 once rounded.
        Assert.Equal(("P-1", 1, 350.77m), (setup.PartNumber, setup.Quantity, setup.LineTotal));
        // Valid until is the quote date plus QuoteValidDays: March 9 + 30 days = April 8.
        Assert.Equal(("10 business days", "Valid until April 8, 2026"), (document.LeadTimeLabel, document.QuoteValidLabel));

        var bytes = PdfQuoteExporter.Render(document);
        // Latin1 maps each byte to one character, so a search of the raw PDF text finds the image
        // object.
        Assert.Contains("/Subtype/Image", Encoding.Latin1.GetString(bytes));
        // Import mode reads the rendered bytes back to check the page count and the document
        // title.
        using var pdf = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
        Assert.True(pdf.PageCount > 1);
        Assert.Equal("Quotation " + quote.Number, pdf.Info.Title);
    }
}
