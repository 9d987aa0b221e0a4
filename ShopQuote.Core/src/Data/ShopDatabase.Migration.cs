using ShopQuote.Core.Domain;

namespace ShopQuote.Core.Data;

public sealed partial class ShopDatabase
{
    // Older builds kept a quote as flat rows in quote_lines. A quote with such rows and no parts
    // gets its parts and steps built from them, so a quote is converted once and a quote already in
    // the part layout is never touched. quote_lines itself is left as it was.
    void MigrateQuoteLines()
    {
        var quoteIds = new List<long>();
        using (var cmd = Command("""
            SELECT q.id FROM quotes q
            WHERE EXISTS (SELECT 1 FROM quote_lines l WHERE l.quote_id = q.id)
              AND NOT EXISTS (SELECT 1 FROM quote_parts p WHERE p.quote_id = q.id)
            """))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
                quoteIds.Add(reader.GetInt64(0));
        }

        if (quoteIds.Count == 0)
            return;

        // Commands made on this connection while the transaction is open run inside it.
        using var tx = _connection.BeginTransaction();
        foreach (long quoteId in quoteIds)
        {
            // A machining line's process is the one its machine is linked to (lowest id), as
            // EnsureDefaultMachineProcesses links Milling and Turning.
            using var read = Command("""
                SELECT l.part_number, l.quantity, l.material_id, l.material_grade, l.material_unit_cost,
                       l.line_kind, l.post_process_id, l.post_process_name, l.pricing_varies, l.manual_price,
                       l.shop_rate, l.machine_id, l.machine_nickname, l.machine_brand, l.machine_model,
                       l.setup_hours, l.run_hours_per_piece, l.setup_materials, q.margin_percent, p.id, p.name
                FROM quote_lines l
                JOIN quotes q ON q.id = l.quote_id
                LEFT JOIN post_processes p ON p.id =
                    (SELECT MIN(m.process_id) FROM process_machines m WHERE m.machine_id = l.machine_id)
                WHERE l.quote_id = $quote
                ORDER BY l.sort_order, l.id
                """);
            read.Parameters.AddWithValue("$quote", quoteId);
            using var reader = read.ExecuteReader();
            // A post-process line joins the latest part with its part number and quantity, so its
            // own quantity still prices it; otherwise it becomes a part of its own.
            var parts = new Dictionary<(string, int), (long Id, int Steps)>();
            int partOrder = 0;
            while (reader.Read())
            {
                var key = (reader.GetString(0).Trim(), reader.GetInt32(1));
                bool machining = reader.GetString(5) == "machining";
                bool varies = !machining && reader.GetInt32(8) != 0;
                if (machining || !parts.TryGetValue(key, out var part))
                {
                    using var insert = Command("""
                        INSERT INTO quote_parts (
                            quote_id, sort_order, part_number, quantity,
                            material_id, material_grade, material_cost, material_cost_basis)
                        VALUES ($quote, $sort, $part, $qty, $material, $grade, $cost, $basis)
                        """);
                    insert.Parameters.AddWithValue("$quote", quoteId);
                    insert.Parameters.AddWithValue("$sort", partOrder++);
                    insert.Parameters.AddWithValue("$part", key.Item1);
                    insert.Parameters.AddWithValue("$qty", key.Item2);
                    insert.Parameters.AddWithValue("$material", reader.GetValue(2));
                    insert.Parameters.AddWithValue("$grade", reader.GetString(3).Trim());
                    insert.Parameters.AddWithValue("$cost", reader.GetString(4));
                    insert.Parameters.AddWithValue("$basis", "per_part");
                    insert.ExecuteNonQuery();
                    part = (LastId(), 0);
                }

                parts[key] = (part.Id, part.Steps + 1);
                using var step = Command("""
                    INSERT INTO quote_part_steps (
                        part_id, sort_order, process_id, process_name, uses_machines, pricing_varies, shop_rate,
                        machine_id, machine_nickname, machine_brand, machine_model,
                        setup_hours, run_hours_per_piece, setup_materials, internal_cost, internal_cost_basis)
                    VALUES (
                        $part, $sort, $process, $name, $machines, $varies, $rate,
                        $machine, $nickname, $brand, $model,
                        $setup, $run, $setupMaterials, $internal, $basis)
                    """);
                step.Parameters.AddWithValue("$part", part.Id);
                step.Parameters.AddWithValue("$sort", part.Steps);
                step.Parameters.AddWithValue("$process", reader.GetValue(machining ? 19 : 6));
                // A machine with no linked process still needs a process name to be saved again.
                step.Parameters.AddWithValue("$name", machining
                    ? Optional(reader, 20) ?? "Machining"
                    : reader.GetString(7).Trim());
                step.Parameters.AddWithValue("$machines", machining ? 1 : 0);
                step.Parameters.AddWithValue("$varies", varies ? 1 : 0);
                step.Parameters.AddWithValue("$rate", reader.GetString(10));
                step.Parameters.AddWithValue("$machine", reader.GetValue(11));
                step.Parameters.AddWithValue("$nickname", reader.GetString(12).Trim());
                step.Parameters.AddWithValue("$brand", reader.GetString(13).Trim());
                step.Parameters.AddWithValue("$model", reader.GetString(14).Trim());
                step.Parameters.AddWithValue("$setup", reader.GetString(15));
                // A varying price is charged through the internal cost instead of run hours.
                step.Parameters.AddWithValue("$run", varies ? "0" : reader.GetString(16));
                step.Parameters.AddWithValue("$setupMaterials", reader.GetString(17));
                // The line's manual price was its sell per piece. QuoteMath divides the quote's
                // margin out of the internal cost and adds no overhead to it, so the cost is the
                // price with the margin taken off. A missing price stays missing.
                string? manual = varies ? Optional(reader, 9) : null;
                AddOptional(step, "$internal", manual is null
                    ? null
                    : FormatDecimal(QuoteMath.Round(
                        ParseDecimal(manual) * (1 - ParseDecimal(reader.GetString(18)) / 100))));
                step.Parameters.AddWithValue("$basis", "per_part");
                step.ExecuteNonQuery();
            }
        }

        tx.Commit();
    }
}
