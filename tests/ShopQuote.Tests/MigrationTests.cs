/*
 * Checks that ShopDatabase turns a shop file in an older layout into quote parts with process
 * steps, both when it opens such a file and when it restores one as a backup. It also checks that
 * importing a file that isn't a database leaves the current shop as it was. OldShop builds the old
 * layout by initializing a current file and then reshaping it with raw SQL, and AssertMigrated
 * holds the expected parts, steps, lead time and totals. Each test works under its own random temp
 * folder, which Dispose deletes recursively.
 */
using Microsoft.Data.Sqlite;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;
using Xunit;

namespace ShopQuote.Tests;

public sealed class MigrationTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose() => Directory.Delete(_dir, true);

    // A shop file as an older build left it: quote 1 holds quote_lines rows and no parts, its lead
    // time is text on those lines (no quotes.lead_business_days), and no machine is linked to a
    // process yet. Seeded ids: machine 1 is Mill 1 (95/h), processes 1 Deburr and 2 Powder Coat.
    string OldShop()
    {
        string path = Path.Combine(_dir, "old.db");
        // Initialize first so the tables and seeded rows exist; the block disposes the database
        // before the raw connection opens the same file.
        using (var db = new ShopDatabase(path))
            db.Initialize();
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Clearing process_machines and dropping lead_business_days brings back the older schema;
        // lead time exists only as the '5-7' text on the machining line, and the third line
        // carries a manual price with pricing_varies set.
        cmd.CommandText = """
            DELETE FROM process_machines;
            ALTER TABLE quotes DROP COLUMN lead_business_days;
            INSERT INTO quotes (id, number, customer_id, quoted_on, overhead_percent, margin_percent)
            VALUES (1, 'Q-0900', 1, '2024-05-01', '20', '35');
            INSERT INTO quote_lines (quote_id, sort_order, part_number, machine_id, machine_nickname,
                machine_brand, machine_model, shop_rate, material_grade, material_size_x, material_size_y,
                material_size_z, material_unit_cost, quantity, setup_hours, setup_materials,
                run_hours_per_piece, lead_time, line_kind, post_process_id, post_process_name,
                pricing_varies, manual_price)
            VALUES (1, 0, 'A-1', 1, 'Mill 1', 'Haas', 'VF-2', '95', 'T6061', '1', '2', '3', '4.5', 10,
                    '1', '5', '0.25', '5-7', 'machining', NULL, '', 0, NULL),
                   (1, 1, 'A-1', NULL, '', '', '', '55', '', '0', '0', '0', '0', 10,
                    '0', '0', '0.1', '', 'post_process', 1, 'Deburr', 0, NULL),
                   (1, 2, 'A-1', NULL, '', '', '', '75', '', '0', '0', '0', '0', 10,
                    '0', '0', '0', '', 'post_process', 2, 'Powder Coat', 1, '12.34'),
                   (1, 3, 'B-2', NULL, '', '', '', '55', '', '0', '0', '0', '0', 2,
                    '0', '0', '0.5', '', 'post_process', 1, 'Deburr', 0, NULL);
            """;
        cmd.ExecuteNonQuery();
        return path;
    }

    // What the old lines sold for at 20% overhead and 35% margin: the machining line 507.70 plus
    // 183.08 setup, Deburr 101.50, Powder Coat 10 x 12.34, and the Deburr-only part 101.54.
    static void AssertMigrated(ShopDatabase db)
    {
        var quote = db.GetQuote(1);
        Assert.Equal(["A-1", "B-2"], quote.Parts.Select(p => p.PartNumber));
        var steps = quote.Parts[0].Steps;
        // The machining line becomes a machine-using Milling step, ahead of the two post-process
        // steps.
        Assert.Equal(["Milling", "Deburr", "Powder Coat"], steps.Select(s => s.ProcessName));
        Assert.True(steps[0].UsesMachines);
        Assert.Equal(4.5m, quote.Parts[0].MaterialCost);
        // The '5-7' lead-time text comes out as 5 business days.
        Assert.Equal(5, quote.LeadBusinessDays);
        // 507.70 + 183.08 + 101.50 + 123.40 + 101.54 = 1017.22, the list's sell total.
        Assert.Equal(1017.22m, db.ListQuotes().Single(q => q.Id == 1).SellTotal);
        // The manual price comes back through the margin: 8.02 / 0.65 sells at 12.34 a piece.
        var coat = new QuotePart { Quantity = 10, Steps = [steps[2]] };
        Assert.Equal(12.34m, QuoteMath.PricePart(20, 35, coat).PricePer);
    }

    [Fact]
    public void StartBuildsPartsFromOldLinesOnce()
    {
        string path = OldShop();
        // Step ids show whether a second open rebuilt the steps; new rows would get new ids.
        long[] StepIds(ShopDatabase db) => [.. db.GetQuote(1).Parts.SelectMany(p => p.Steps).Select(s => s.Id)];
        long[] ids;
        using (var db = new ShopDatabase(path))
        {
            db.Initialize();
            AssertMigrated(db);
            ids = StepIds(db);
        }

        using var again = new ShopDatabase(path);
        // Opening the already migrated file again must leave the same steps in place.
        again.Initialize();
        Assert.Equal(ids, StepIds(again));
    }

    [Fact]
    public void RestoringAnOldFileBuildsItsParts()
    {
        string old = OldShop();
        using var db = new ShopDatabase(Path.Combine(_dir, "shop.db"));
        db.Initialize();
        // A fresh shop restores the old file as a backup and must end up the same as one that
        // opened it directly.
        db.ImportBackup(old);
        AssertMigrated(db);
    }

    [Fact]
    public void ImportingAFileThatIsNotADatabaseLeavesTheShopAsItWas()
    {
        using var db = new ShopDatabase(Path.Combine(_dir, "shop.db"));
        db.Initialize();
        string junk = Path.Combine(_dir, "junk.db");
        File.WriteAllText(junk, "not a shop file");

        // The exception carries a message fit for the user, not a SQLite error.
        var error = Assert.Throws<ShopDataException>(() => db.ImportBackup(junk));
        Assert.Equal("That file is not a Quote Guru shop database.", error.Message);
        // Only the seeded customer remains, so the shop wasn't wiped or replaced.
        Assert.Equal("Redwood Fabrication", Assert.Single(db.GetCustomers()).Name);
    }
}
