/*
 * Keeps a machine shop's quoting data in one SQLite file through a connection held open for the
 * object's lifetime. That data is company defaults and logo, customers, materials, machines, post
 * processes with their machine links, and quotes made of parts with ordered process steps.
 * Initialize must run after construction: it creates tables, adds columns older files lack, seeds
 * sample data into an empty file, links sample machines to processes, reconciles the quote-number
 * counter and calls MigrateQuoteLines. Library saves insert when Id is 0 and update otherwise,
 * raising ShopDataException on bad input or a missing row. Decimals are stored as invariant text,
 * and backups are exported with SQLite's backup call and imported by clearing all tables and
 * copying shared columns.
 */
using System.Globalization;
using ShopQuote.Core.Domain;
using Microsoft.Data.Sqlite;

namespace ShopQuote.Core.Data;

public sealed partial class ShopDatabase : IDisposable
{
    /// <summary>
    /// The one connection every command in this class runs on, so all of them share its transaction
    /// state and its last_insert_rowid; it is opened in the constructor and closed only by Dispose.
    /// </summary>
    readonly SqliteConnection _connection;
    /// <summary>
    /// Opens the file at once, creating it if absent, but no tables exist until Initialize runs.
    /// ":memory:" in any letter case skips folder creation and gives a database that lasts only as
    /// long as this object.
    /// </summary>
    public ShopDatabase(string filePath)
    {
        FilePath = filePath;
        if (!string.Equals(filePath, ":memory:", StringComparison.OrdinalIgnoreCase))
        {
            // A bare file name such as "shop.db" has an empty directory part, so a folder is only
            // created when the path names one.
            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }

        _connection = new SqliteConnection($"Data Source={filePath}");
        _connection.Open();
    }

    public string FilePath { get; }

    /// <summary>
    /// Returns LocalApplicationData/ShopQuote/shopquote.db for the current user; the ShopQuote
    /// folder itself is created later by the constructor, not here.
    /// </summary>
    public static string DefaultDatabasePath()
    {
        // Create: where the folder does not exist yet (a new Linux user), GetFolderPath would give
        // an empty path and the shop file would land in the current directory.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "ShopQuote", "shopquote.db");
    }

    /// <summary>
    /// Brings a new or older file up to the current schema. CREATE TABLE IF NOT EXISTS leaves an
    /// existing table untouched, so columns added later reach older files only through the
    /// EnsureColumn calls below. A second run on an up-to-date file changes no schema, though the
    /// material reset below runs on every call.
    /// </summary>
    public void Initialize()
    {
        // SQLite turns foreign keys off by default for each connection, so without this the
        // REFERENCES checks and ON DELETE CASCADE rules below are not enforced on this connection.
        Exec("PRAGMA foreign_keys = ON;");
        // WAL mode is recorded in the database file, so it also applies to later connections
        // opened on the same file.
        Exec("PRAGMA journal_mode = WAL;");

        // CHECK (id = 1) allows only a single company row, and every company read and update in
        // this class targets id 1. Percentages are TEXT holding invariant decimals.
        Exec("""
            CREATE TABLE IF NOT EXISTS company (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                shop_name TEXT NOT NULL,
                overhead_percent TEXT NOT NULL,
                default_margin_percent TEXT NOT NULL,
                quote_valid_days INTEGER NOT NULL DEFAULT 30
            );
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS customers (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                email TEXT,
                address TEXT
            );
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS materials (
                id INTEGER PRIMARY KEY,
                grade TEXT NOT NULL,
                size_x TEXT NOT NULL,
                size_y TEXT NOT NULL,
                size_z TEXT NOT NULL,
                unit_cost TEXT NOT NULL
            );
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS machines (
                id INTEGER PRIMARY KEY,
                brand TEXT NOT NULL,
                model TEXT NOT NULL,
                nickname TEXT NOT NULL,
                shop_rate TEXT NOT NULL
            );
            """);
        // number is UNIQUE, so an insert with a number already in use fails; SaveQuote runs
        // NextFreeNumber first to step past taken numbers.
        Exec("""
            CREATE TABLE IF NOT EXISTS quotes (
                id INTEGER PRIMARY KEY,
                number TEXT NOT NULL UNIQUE,
                customer_id INTEGER NOT NULL REFERENCES customers(id),
                quoted_on TEXT NOT NULL,
                internal_notes TEXT,
                overhead_percent TEXT NOT NULL,
                margin_percent TEXT NOT NULL,
                lead_business_days INTEGER NOT NULL DEFAULT 0,
                customer_notes TEXT,
                quote_valid_days INTEGER NOT NULL DEFAULT 30
            );
            """);
        // The older one-table quote layout, with machine and material details copied onto each
        // line. SaveQuote writes quote_parts and quote_part_steps instead, and DeleteQuoteChildren
        // still clears rows here.
        Exec("""
            CREATE TABLE IF NOT EXISTS quote_lines (
                id INTEGER PRIMARY KEY,
                quote_id INTEGER NOT NULL REFERENCES quotes(id) ON DELETE CASCADE,
                sort_order INTEGER NOT NULL,
                part_number TEXT NOT NULL,
                machine_id INTEGER,
                machine_nickname TEXT NOT NULL,
                machine_brand TEXT NOT NULL,
                machine_model TEXT NOT NULL,
                shop_rate TEXT NOT NULL,
                material_id INTEGER,
                material_grade TEXT NOT NULL,
                material_size_x TEXT NOT NULL,
                material_size_y TEXT NOT NULL,
                material_size_z TEXT NOT NULL,
                material_unit_cost TEXT NOT NULL,
                quantity INTEGER NOT NULL,
                setup_hours TEXT NOT NULL,
                setup_materials TEXT NOT NULL DEFAULT '0',
                run_hours_per_piece TEXT NOT NULL,
                lead_time TEXT NOT NULL,
                line_kind TEXT NOT NULL DEFAULT 'machining',
                post_process_id INTEGER,
                post_process_name TEXT NOT NULL DEFAULT '',
                pricing_varies INTEGER NOT NULL DEFAULT 0,
                manual_price TEXT
            );
            """);
        Exec("""
            CREATE TABLE IF NOT EXISTS post_processes (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                shop_rate TEXT NOT NULL,
                pricing_varies INTEGER NOT NULL DEFAULT 0,
                uses_machines INTEGER NOT NULL DEFAULT 0
            );
            """);
        // Join table between processes and the machines that can run them; deleting either side
        // removes the link through the cascades.
        Exec("""
            CREATE TABLE IF NOT EXISTS process_machines (
                process_id INTEGER NOT NULL REFERENCES post_processes(id) ON DELETE CASCADE,
                machine_id INTEGER NOT NULL REFERENCES machines(id) ON DELETE CASCADE,
                PRIMARY KEY (process_id, machine_id)
            );
            """);
        // material_id has no REFERENCES clause and material_grade holds a copy of the name, so
        // removing a library material leaves saved parts readable. material_cost_basis holds
        // "total" or "per_part".
        Exec("""
            CREATE TABLE IF NOT EXISTS quote_parts (
                id INTEGER PRIMARY KEY,
                quote_id INTEGER NOT NULL REFERENCES quotes(id) ON DELETE CASCADE,
                sort_order INTEGER NOT NULL,
                part_number TEXT NOT NULL,
                description TEXT NOT NULL DEFAULT '',
                quantity INTEGER NOT NULL,
                material_id INTEGER,
                material_grade TEXT NOT NULL,
                material_cost TEXT NOT NULL,
                material_cost_basis TEXT NOT NULL
            );
            """);
        // Each step copies the process name, rate and machine names at save time, and process_id
        // and machine_id carry no foreign key, so later library edits do not alter saved steps.
        // internal_cost is NULL when none was entered.
        Exec("""
            CREATE TABLE IF NOT EXISTS quote_part_steps (
                id INTEGER PRIMARY KEY,
                part_id INTEGER NOT NULL REFERENCES quote_parts(id) ON DELETE CASCADE,
                sort_order INTEGER NOT NULL,
                process_id INTEGER,
                process_name TEXT NOT NULL,
                uses_machines INTEGER NOT NULL,
                pricing_varies INTEGER NOT NULL,
                shop_rate TEXT NOT NULL,
                machine_id INTEGER,
                machine_nickname TEXT NOT NULL,
                machine_brand TEXT NOT NULL,
                machine_model TEXT NOT NULL,
                setup_hours TEXT NOT NULL,
                run_hours_per_piece TEXT NOT NULL,
                setup_materials TEXT NOT NULL,
                internal_cost TEXT,
                internal_cost_basis TEXT NOT NULL
            );
            """);

        // Runs ahead of the EnsureColumn calls. It adds lead_business_days and converts old text
        // lead times only in the run that adds the column, so each file is converted once.
        EnsureLeadBusinessDays();
        EnsureColumn("quotes", "customer_notes", "TEXT");
        // SQLite only allows ALTER TABLE ADD COLUMN with NOT NULL when a default is given, which
        // is why each NOT NULL definition here carries one; rows already present take that
        // default.
        EnsureColumn("quote_lines", "setup_materials", "TEXT NOT NULL DEFAULT '0'");
        EnsureColumn("company", "quote_valid_days", "INTEGER NOT NULL DEFAULT 30");
        EnsureColumn("quotes", "quote_valid_days", "INTEGER NOT NULL DEFAULT 30");
        EnsureColumn("quote_lines", "line_kind", "TEXT NOT NULL DEFAULT 'machining'");
        EnsureColumn("quote_lines", "post_process_id", "INTEGER");
        EnsureColumn("quote_lines", "post_process_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn("quote_lines", "pricing_varies", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("quote_lines", "manual_price", "TEXT");
        // material_pricing_varies is not in the CREATE TABLE for quote_lines above, so new files
        // get it from this call as well.
        EnsureColumn("quote_lines", "material_pricing_varies", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("company", "address", "TEXT");
        EnsureColumn("company", "phone", "TEXT");
        EnsureColumn("company", "email", "TEXT");
        EnsureColumn("company", "logo", "BLOB");

        EnsureColumn("materials", "pricing_varies", "INTEGER NOT NULL DEFAULT 0");

        EnsureColumn("customers", "contact_name", "TEXT");
        EnsureColumn("customers", "phone", "TEXT");

        EnsureColumn("post_processes", "uses_machines", "INTEGER NOT NULL DEFAULT 0");

        // Materials are priced per quote instead of from a fixed catalog, so any
        // fixed rates in the library are cleared.
        Exec("""
            UPDATE materials
            SET size_x = '0', size_y = '0', size_z = '0', unit_cost = '0', pricing_varies = 0
            """);

        // Loose key/value settings; the PDF folder is stored under the key 'pdf_folder'.
        Exec("""
            CREATE TABLE IF NOT EXISTS app_settings (
                key TEXT PRIMARY KEY,
                value TEXT
            );
            """);
        // Single-row table (id 1) holding the next quote number to suggest, maintained by
        // EnsureQuoteCounter and CommitQuoteNumber.
        Exec("""
            CREATE TABLE IF NOT EXISTS quote_counter (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                next_number INTEGER NOT NULL
            );
            """);

        // Seeding depends only on the company row: a file without one gets the sample shop, while
        // a file with one is left alone even if its other tables are empty.
        long companies = ScalarLong("SELECT COUNT(*) FROM company");
        if (companies == 0)
            Seed();

        // Runs after Seed, so on a fresh file the seeded sample machines are found by nickname and
        // linked rather than inserted a second time. MigrateQuoteLines runs last, once the counter
        // row exists.
        EnsureDefaultMachineProcesses();
        EnsureQuoteCounter();
        MigrateQuoteLines();
    }

    /// <summary>
    /// Adds lead_business_days only when it is missing; an up-to-date file returns at once and
    /// nothing is converted.
    /// </summary>
    void EnsureLeadBusinessDays()
    {
        if (HasColumn("quotes", "lead_business_days"))
            return;

        // Every existing quote gets 0 from the column default, and ConvertLeadTimes then
        // overwrites it from the old text.
        Exec("ALTER TABLE quotes ADD COLUMN lead_business_days INTEGER NOT NULL DEFAULT 0");
        ConvertLeadTimes();
    }

    // Older quotes carried lead time as text like "5-7" or an empty string. Each quote takes the
    // leading number of its first line's text.
    void ConvertLeadTimes()
    {
        // The correlated subquery picks each quote's first line by sort_order, then id. A quote
        // with no lines gets NULL, which becomes "" below and then 0 days.
        using var read = Command(
            "SELECT q.id, (" +
            "    SELECT l.lead_time FROM quote_lines l" +
            "    WHERE l.quote_id = q.id" +
            "    ORDER BY l.sort_order, l.id" +
            "    LIMIT 1) " +
            "FROM quotes q");
        using var reader = read.ExecuteReader();
        // Results are gathered first and written after the reader is closed, so no UPDATE runs
        // while the reader is still open on the same connection.
        var updates = new List<(long Id, int Days)>();
        while (reader.Read())
        {
            string text = reader.IsDBNull(1) ? "" : reader.GetString(1);
            // For example, "5-7" gives 5, " 10 days" gives 10, and "" or "TBD" gives 0.
            updates.Add((reader.GetInt64(0), ParseLeadingInt(text)));
        }
        reader.Close();

        // One UPDATE per quote, with no transaction of its own; ImportBackup calls this after its
        // own transaction has committed.
        foreach (var (id, days) in updates)
        {
            using var write = Command("UPDATE quotes SET lead_business_days = $days WHERE id = $id");
            write.Parameters.AddWithValue("$days", days);
            write.Parameters.AddWithValue("$id", id);
            write.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// table and definition go straight into the SQL text, so they have to be fixed strings written
    /// in this class, as all the calls here pass.
    /// </summary>
    void EnsureColumn(string table, string column, string definition)
    {
        if (HasColumn(table, column))
            return;
        Exec($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
    }

    bool HasColumn(string table, string column)
    {
        using var cmd = Command($"SELECT name FROM pragma_table_info('{table}')");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(0), column, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Skips leading whitespace, reads the run of digits after it and ignores whatever follows. No
    /// digits gives 0. Trace for " 12-14": i skips the space to 1, the digits end at 3, and "12"
    /// parses to 12.
    /// </summary>
    static int ParseLeadingInt(string text)
    {
        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
            i++;

        int start = i;
        while (i < text.Length && char.IsDigit(text[i]))
            i++;

        if (i == start)
            return 0;

        return int.Parse(text[start..i], CultureInfo.InvariantCulture);
    }

    // --- settings and reference data ---

    public CompanySettings GetCompany()
    {
        // Only row 1 is read. A missing row is raised as ShopDataException rather than filled with
        // defaults.
        using var cmd = Command(
            "SELECT shop_name, overhead_percent, default_margin_percent, quote_valid_days, address, phone, email " +
            "FROM company WHERE id = 1");
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new ShopDataException("Company defaults are missing.");

        return new CompanySettings
        {
            ShopName = reader.GetString(0),
            OverheadPercent = ParseDecimal(reader.GetString(1)),
            DefaultMarginPercent = ParseDecimal(reader.GetString(2)),
            QuoteValidDays = reader.GetInt32(3),
            Address = Optional(reader, 4),
            Phone = Optional(reader, 5),
            Email = Optional(reader, 6)
        };
    }

    /// <summary>
    /// A NULL column and an empty blob both come back as null, and so does a missing company row,
    /// because ExecuteScalar then returns null. Callers see only two states: logo bytes, or none.
    /// </summary>
    public byte[]? GetLogo()
    {
        using var cmd = Command("SELECT logo FROM company WHERE id = 1");
        var value = cmd.ExecuteScalar() as byte[];
        return value is { Length: > 0 } ? value : null;
    }

    public void SaveLogo(byte[]? logo)
    {
        // The limit is 1,500,000 bytes. Null or empty input passes the check and clears the stored
        // logo.
        if (logo is { Length: > 1500000 })
            throw new ShopDataException("Logo images are limited to 1.5 MB.");
        using var cmd = Command("UPDATE company SET logo = $logo WHERE id = 1");
        cmd.Parameters.AddWithValue("$logo", logo is { Length: > 0 } ? logo : DBNull.Value);
        // Zero rows updated means there is no company row to hold the logo.
        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("Company defaults are missing.");
    }


    // Optional folder for saved PDFs. Empty means none is set.
    public string? GetPdfFolder()
    {
        // A missing row, a NULL value and a whitespace-only value all read as null.
        using var cmd = Command("SELECT value FROM app_settings WHERE key = 'pdf_folder'");
        var value = cmd.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void SetPdfFolder(string? folder)
    {
        // Null or whitespace is stored as NULL; anything else is trimmed first, so " Quotes " is
        // stored as "Quotes".
        string? value = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
        // The upsert inserts the pdf_folder row the first time and replaces its value after that;
        // it depends on key being the primary key.
        using var cmd = Command(
            "INSERT INTO app_settings (key, value) VALUES ('pdf_folder', $value)" +
            "ON CONFLICT(key) DO UPDATE SET value = excluded.value");
        AddOptional(cmd, "$value", value);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Every field is checked before the database is touched, so a rejected call writes nothing.
    /// Text is trimmed and blank optional fields become NULL.
    /// </summary>
    public void SaveCompany(CompanySettings settings)
    {
        string name = RequireText(settings.ShopName, "Company name is required.");
        if (settings.OverheadPercent < 0)
            throw new ShopDataException("Overhead percent cannot be negative.");
        // QuoteMath.IsMarginValid decides the accepted range; the message describes it as at least
        // 0% and under 100%.
        if (!QuoteMath.IsMarginValid(settings.DefaultMarginPercent))
            throw new ShopDataException("Default margin must be at least 0% and under 100%.");
        // 0 through 3650 inclusive are accepted; -1 and 3651 are rejected.
        if (settings.QuoteValidDays < 0 || settings.QuoteValidDays > 3650)
            throw new ShopDataException("Quote valid for days must be a whole number from 0 to 3650.");

        string? address = BlankToNull(settings.Address);
        string? phone = BlankToNull(settings.Phone);
        string? email = BlankToNull(settings.Email);
        // Length limits count the trimmed text, so surrounding spaces do not use up the allowance.
        if (address is { Length: > 500 })
            throw new ShopDataException("Company address is limited to 500 characters.");
        if (phone is { Length: > 40 })
            throw new ShopDataException("Phone number is limited to 40 characters.");
        if (email is { Length: > 200 })
            throw new ShopDataException("Email is limited to 200 characters.");

        using var cmd = Command("""
            UPDATE company
            SET shop_name = $name,
                overhead_percent = $overhead,
                default_margin_percent = $margin,
                quote_valid_days = $valid,
                address = $address,
                phone = $phone,
                email = $email
            WHERE id = 1
            """);
        cmd.Parameters.AddWithValue("$name", name);
        // Decimals are bound as invariant text, matching the TEXT columns and ParseDecimal on the
        // way back.
        cmd.Parameters.AddWithValue("$overhead", FormatDecimal(settings.OverheadPercent));
        cmd.Parameters.AddWithValue("$margin", FormatDecimal(settings.DefaultMarginPercent));
        cmd.Parameters.AddWithValue("$valid", settings.QuoteValidDays);
        AddOptional(cmd, "$address", address);
        AddOptional(cmd, "$phone", phone);
        AddOptional(cmd, "$email", email);

        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("Company defaults are missing.");
    }

    public IReadOnlyList<Customer> GetCustomers()
    {
        using var cmd = Command(
            "SELECT id, name, email, address, contact_name, phone FROM customers ORDER BY name COLLATE NOCASE, id");
        using var reader = cmd.ExecuteReader();
        var list = new List<Customer>();
        while (reader.Read())
        {
            list.Add(new Customer
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Email = Optional(reader, 2),
                Address = Optional(reader, 3),
                ContactName = Optional(reader, 4),
                Phone = Optional(reader, 5)
            });
        }

        return list;
    }

    /// <summary>
    /// Id 0 means new: the row is inserted and its new rowid returned. Any other Id updates that
    /// row and returns the same Id. The passed object's Id is not set here in either case.
    /// </summary>
    public long SaveCustomer(Customer customer)
    {
        string name = RequireText(customer.Name, "A customer name is required.");
        string? email = BlankToNull(customer.Email);
        string? address = BlankToNull(customer.Address);
        string? contact = BlankToNull(customer.ContactName);
        string? phone = BlankToNull(customer.Phone);

        if (customer.Id == 0)
        {
            using var cmd = Command(
                "INSERT INTO customers (name, email, address, contact_name, phone) " +
                "VALUES ($name, $email, $address, $contact, $phone)");
            cmd.Parameters.AddWithValue("$name", name);
            AddOptional(cmd, "$email", email);
            AddOptional(cmd, "$address", address);
            AddOptional(cmd, "$contact", contact);
            AddOptional(cmd, "$phone", phone);
            cmd.ExecuteNonQuery();
            // LastId has to follow the INSERT on this connection with no other insert in between,
            // or it reports the wrong row.
            return LastId();
        }

        using (var cmd = Command(
                   "UPDATE customers SET name = $name, email = $email, address = $address, " +
                   "contact_name = $contact, phone = $phone WHERE id = $id"))
        {
            cmd.Parameters.AddWithValue("$name", name);
            AddOptional(cmd, "$email", email);
            AddOptional(cmd, "$address", address);
            AddOptional(cmd, "$contact", contact);
            AddOptional(cmd, "$phone", phone);
            cmd.Parameters.AddWithValue("$id", customer.Id);
            // No matching row means the id is not in the table, which is raised rather than
            // ignored.
            if (cmd.ExecuteNonQuery() != 1)
                throw new ShopDataException("That customer is not in the library.");
        }

        return customer.Id;
    }

    public void DeleteCustomer(long id)
    {
        // quotes.customer_id references customers, so with foreign keys on, deleting a quoted
        // customer would fail in SQLite. This count turns that case into a readable message first.
        long quotes = ScalarLong("SELECT COUNT(*) FROM quotes WHERE customer_id = $id",
            ("$id", id));
        if (quotes > 0)
            throw new ShopDataException(
                "This customer is on a saved quote. Point that quote at someone else before deleting them.");

        using var cmd = Command("DELETE FROM customers WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("That customer is not in the library.");
    }

    public IReadOnlyList<Material> GetMaterials()
    {
        // The size columns are TEXT, so they are cast to REAL to sort by number; compared as text,
        // "10" would come before "9".
        using var cmd = Command(
            "SELECT id, grade, size_x, size_y, size_z, unit_cost, pricing_varies " +
            "FROM materials " +
            "ORDER BY grade COLLATE NOCASE, CAST(size_z AS REAL), CAST(size_x AS REAL), id");
        using var reader = cmd.ExecuteReader();
        var list = new List<Material>();
        while (reader.Read())
        {
            list.Add(new Material
            {
                Id = reader.GetInt64(0),
                Grade = reader.GetString(1),
                SizeX = ParseDecimal(reader.GetString(2)),
                SizeY = ParseDecimal(reader.GetString(3)),
                SizeZ = ParseDecimal(reader.GetString(4)),
                UnitCost = ParseDecimal(reader.GetString(5)),
                PricingVaries = reader.GetInt32(6) != 0
            });
        }

        return list;
    }

    /// <summary>
    /// Only the grade comes from the caller. Sizes, cost and PricingVaries are zeroed on the passed
    /// object itself, so the caller sees those values after the call. Id 0 inserts; any other Id
    /// updates.
    /// </summary>
    public long SaveMaterial(Material material)
    {
        string grade = RequireText(material.Grade, "Material name is required.");
        // Shop inventory no longer prices material. A quote records the material,
        // then the shop enters the actual price on that job.
        material.SizeX = 0;
        material.SizeY = 0;
        material.SizeZ = 0;
        material.UnitCost = 0;
        material.PricingVaries = false;

        if (material.Id == 0)
        {
            using var cmd = Command(
                "INSERT INTO materials (grade, size_x, size_y, size_z, unit_cost, pricing_varies) " +
                "VALUES ($grade, $x, $y, $z, $cost, $varies)");
            BindMaterial(cmd, grade, material);
            cmd.ExecuteNonQuery();
            return LastId();
        }

        using (var cmd = Command(
                   "UPDATE materials " +
                   "SET grade = $grade, size_x = $x, size_y = $y, size_z = $z, unit_cost = $cost, pricing_varies = $varies " +
                   "WHERE id = $id"))
        {
            BindMaterial(cmd, grade, material);
            cmd.Parameters.AddWithValue("$id", material.Id);
            if (cmd.ExecuteNonQuery() != 1)
                throw new ShopDataException("That material is not in the library.");
        }

        return material.Id;
    }

    /// <summary>
    /// Saved quote parts keep their own material_grade copy and have no foreign key on material_id,
    /// so they are unaffected by this delete.
    /// </summary>
    public void DeleteMaterial(long id)
    {
        using var cmd = Command("DELETE FROM materials WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("That material is not in the library.");
    }

    public IReadOnlyList<Machine> GetMachines()
    {
        using var cmd = Command(
            "SELECT id, brand, model, nickname, shop_rate " +
            "FROM machines " +
            "ORDER BY nickname COLLATE NOCASE, id");
        using var reader = cmd.ExecuteReader();
        var list = new List<Machine>();
        while (reader.Read())
        {
            list.Add(new Machine
            {
                Id = reader.GetInt64(0),
                Brand = reader.GetString(1),
                Model = reader.GetString(2),
                Nickname = reader.GetString(3),
                ShopRate = ParseDecimal(reader.GetString(4))
            });
        }

        return list;
    }

    public long SaveMachine(Machine machine)
    {
        // Brand and model may be blank, and null becomes "", while the nickname is required and
        // trimmed.
        string brand = (machine.Brand ?? "").Trim();
        string model = (machine.Model ?? "").Trim();
        string nickname = RequireText(machine.Nickname, "Machine nickname is required.");
        // A rate of zero is allowed; only a negative rate is rejected.
        if (machine.ShopRate < 0)
            throw new ShopDataException("Shop rate cannot be negative.");

        if (machine.Id == 0)
        {
            using var cmd = Command(
                "INSERT INTO machines (brand, model, nickname, shop_rate) " +
                "VALUES ($brand, $model, $nickname, $rate)");
            BindMachine(cmd, brand, model, nickname, machine.ShopRate);
            cmd.ExecuteNonQuery();
            return LastId();
        }

        using (var cmd = Command(
                   "UPDATE machines " +
                   "SET brand = $brand, model = $model, nickname = $nickname, shop_rate = $rate " +
                   "WHERE id = $id"))
        {
            BindMachine(cmd, brand, model, nickname, machine.ShopRate);
            cmd.Parameters.AddWithValue("$id", machine.Id);
            if (cmd.ExecuteNonQuery() != 1)
                throw new ShopDataException("That machine is not in the library.");
        }

        return machine.Id;
    }

    /// <summary>
    /// With foreign keys on, this machine's process_machines links go with it through ON DELETE
    /// CASCADE. Saved quote steps keep their copied machine names.
    /// </summary>
    public void DeleteMachine(long id)
    {
        using var cmd = Command("DELETE FROM machines WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("That machine is not in the library.");
    }

    /// <summary>
    /// Reads all machine links first and groups them by process, then reads the processes and
    /// attaches each one's machine ids. A process with no links gets an empty list.
    /// </summary>
    public IReadOnlyList<PostProcess> GetPostProcesses()
    {
        var validMachines = new Dictionary<long, List<long>>();
        using (var machineCommand = Command(
                   "SELECT process_id, machine_id FROM process_machines ORDER BY process_id, machine_id"))
        using (var machines = machineCommand.ExecuteReader())
        {
            while (machines.Read())
            {
                long processId = machines.GetInt64(0);
                if (!validMachines.TryGetValue(processId, out var ids))
                {
                    ids = [];
                    validMachines[processId] = ids;
                }

                ids.Add(machines.GetInt64(1));
            }
        }

        using var cmd = Command(
            "SELECT id, name, shop_rate, pricing_varies, uses_machines " +
            "FROM post_processes " +
            "ORDER BY name COLLATE NOCASE, id");
        // The process query above was only prepared, not run, so this UPDATE lands first and
        // machine-backed processes are read back with a rate of 0 whatever rate had been stored.
        ClearMachineProcessRates();
        using var reader = cmd.ExecuteReader();
        var list = new List<PostProcess>();
        while (reader.Read())
        {
            long id = reader.GetInt64(0);
            list.Add(new PostProcess
            {
                Id = id,
                Name = reader.GetString(1),
                ShopRate = ParseDecimal(reader.GetString(2)),
                PricingVaries = reader.GetInt32(3) != 0,
                UsesMachines = reader.GetInt32(4) != 0,
                MachineIds = validMachines.TryGetValue(id, out var ids) ? ids : []
            });
        }

        return list;
    }

    void ClearMachineProcessRates()
    {
        // A machine-backed process gets its rate from its validated machines.
        // Do not create a second cloneable rate on the process.
        Exec("""
            UPDATE post_processes
            SET shop_rate = '0'
            WHERE uses_machines = 1 AND CAST(shop_rate AS REAL) != 0
            """);
    }

    /// <summary>
    /// Normalizes the process by kind before saving. A machine-backed process needs at least one
    /// existing machine and is given rate 0 with PricingVaries false; a manual process keeps no
    /// machine links. The passed object gets its Id and its deduplicated MachineIds back.
    /// </summary>
    public long SavePostProcess(PostProcess process)
    {
        string name = RequireText(process.Name, "Process name is required.");
        // Distinct drops repeats, so [3, 3, 5] becomes [3, 5] and the link inserts below cannot
        // hit the (process_id, machine_id) primary key twice.
        var machineIds = process.MachineIds.Distinct().ToList();
        if (process.UsesMachines)
        {
            if (machineIds.Count == 0)
                throw new ShopDataException("Pick at least one machine for this process.");
            foreach (long machineId in machineIds)
            {
                // Each machine id is checked before the transaction begins, so an unknown id stops
                // the save with nothing written.
                if (ScalarLong("SELECT COUNT(*) FROM machines WHERE id = $id", ("$id", machineId)) == 0)
                    throw new ShopDataException("That machine is not in the library.");
            }

            process.PricingVaries = false;
            process.ShopRate = 0;
        }
        else
        {
            machineIds.Clear();
            // A varying-price process has a negative rate clamped to 0, so -5 becomes 0; a
            // fixed-price process rejects a negative rate instead.
            if (process.PricingVaries)
                process.ShopRate = process.ShopRate < 0 ? 0 : process.ShopRate;
            else if (process.ShopRate < 0)
                throw new ShopDataException("Shop rate cannot be negative.");
        }

        // The process row and its links are written in one transaction. If the update finds no
        // row, the exception leaves the transaction uncommitted and it rolls back when disposed.
        using var tx = _connection.BeginTransaction();
        if (process.Id == 0)
        {
            using var cmd = Command(
                "INSERT INTO post_processes (name, shop_rate, pricing_varies, uses_machines) " +
                "VALUES ($name, $rate, $varies, $machines)");
            cmd.Transaction = tx;
            BindPostProcess(cmd, name, process.ShopRate, process.PricingVaries, process.UsesMachines);
            cmd.ExecuteNonQuery();
            process.Id = LastId();
        }
        else
        {
            using var cmd = Command(
                "UPDATE post_processes " +
                "SET name = $name, shop_rate = $rate, pricing_varies = $varies, uses_machines = $machines " +
                "WHERE id = $id");
            cmd.Transaction = tx;
            BindPostProcess(cmd, name, process.ShopRate, process.PricingVaries, process.UsesMachines);
            cmd.Parameters.AddWithValue("$id", process.Id);
            if (cmd.ExecuteNonQuery() != 1)
                throw new ShopDataException("That process is not in the library.");
        }

        // Links are replaced as a whole: all old rows for the process are deleted and the current
        // list inserted, so machines taken off the list drop out and a manual process ends with
        // none.
        using (var cmd = Command("DELETE FROM process_machines WHERE process_id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$id", process.Id);
            cmd.ExecuteNonQuery();
        }

        foreach (long machineId in machineIds)
        {
            using var cmd = Command(
                "INSERT INTO process_machines (process_id, machine_id) VALUES ($process, $machine)");
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$process", process.Id);
            cmd.Parameters.AddWithValue("$machine", machineId);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        process.MachineIds = machineIds;
        return process.Id;
    }

    /// <summary>
    /// This process's machine links go with it through ON DELETE CASCADE. Saved steps keep their
    /// copied process_name.
    /// </summary>
    public void DeletePostProcess(long id)
    {
        using var cmd = Command("DELETE FROM post_processes WHERE id = $id");
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("That process is not in the library.");
    }

    // --- quotes ---

    // What the next save will use, without spending the number. A quote that is never
    // saved must not take a number away from one that is.
    public string PeekNextQuoteNumber() => $"Q-{ReadQuoteCounter():0000}";

    /// <summary>
    /// Each summary comes from the fully loaded quote, with every part priced by
    /// QuoteMath.PricePart at the quote's overhead and margin. SellTotal adds each part's LineTotal
    /// and SetupSell, InternalCost adds each Cost, and MarginValid stays true only when the margin
    /// and every part are valid. LineCount is the number of parts.
    /// </summary>
    public IReadOnlyList<QuoteSummary> ListQuotes()
    {
        return LoadQuotes(null)
            .Select(quote =>
            {
                decimal total = 0;
                decimal cost = 0;
                bool valid = QuoteMath.IsMarginValid(quote.MarginPercent);
                foreach (var part in quote.Parts)
                {
                    var sell = QuoteMath.PricePart(quote.OverheadPercent, quote.MarginPercent, part);
                    total += sell.LineTotal + sell.SetupSell;
                    cost += sell.Cost;
                    valid = valid && sell.IsValid;
                }
                return new QuoteSummary
                {
                    Id = quote.Id,
                    Number = quote.Number,
                    CustomerName = quote.CustomerName,
                    CustomerId = quote.CustomerId,
                    QuotedOn = quote.QuotedOn,
                    LineCount = quote.Parts.Count,
                    SellTotal = total,
                    InternalCost = cost,
                    MarginValid = valid
                };
            })
            .ToList();
    }

    public Quote GetQuote(long id)
    {
        // Passing an id gives at most one quote, since id is the primary key; none means the quote
        // does not exist.
        var quote = LoadQuotes(id).FirstOrDefault();
        if (quote is null)
            throw new ShopDataException("That quote is not on this computer.");
        return quote;
    }

    /// <summary>
    /// All validation runs before the transaction, so a rejected quote writes nothing. A new quote
    /// (Id 0) gets a number and a row; an existing one has its header updated and all its parts and
    /// steps replaced. New ids and sort orders are written back onto the passed quote, parts and
    /// steps.
    /// </summary>
    public long SaveQuote(Quote quote)
    {
        // A CustomerId of 0 is treated as no customer chosen.
        if (quote.CustomerId == 0)
            throw new ShopDataException("Pick a customer. Guest quotes are not in this version.");
        EnsureCustomer(quote.CustomerId);
        if (quote.OverheadPercent < 0)
            throw new ShopDataException("Overhead percent cannot be negative.");
        if (!QuoteMath.IsMarginValid(quote.MarginPercent))
            throw new ShopDataException("Margin must be at least 0% and under 100%.");
        if (quote.LeadBusinessDays < 0)
            throw new ShopDataException("Lead time is a whole number of business days, zero or more.");
        if (quote.QuoteValidDays < 0 || quote.QuoteValidDays > 3650)
            throw new ShopDataException("Quote valid for days must be a whole number from 0 to 3650.");
        // Notes are trimmed and blank becomes NULL before the 4000-character check, so the limit
        // counts trimmed text.
        string? customerNotes = BlankToNull(quote.CustomerNotes);
        if (customerNotes is { Length: > 4000 })
            throw new ShopDataException("Customer notes are limited to 4000 characters.");
        string? internalNotes = BlankToNull(quote.InternalNotes);
        if (internalNotes is { Length: > 4000 })
            throw new ShopDataException("Internal notes are limited to 4000 characters.");

        foreach (var part in quote.Parts)
            ValidatePart(part);

        using var tx = _connection.BeginTransaction();
        if (quote.Id == 0)
        {
            // A blank number takes the counter's next value; a given number is kept if it is free.
            // Either way NextFreeNumber steps up past numbers in use, so a taken Q-1005 with
            // Q-1006 free gives Q-1006.
            quote.Number = NextFreeNumber(string.IsNullOrWhiteSpace(quote.Number)
                ? PeekNextQuoteNumber()
                : quote.Number);

            using var cmd = Command("""
                INSERT INTO quotes (number, customer_id, quoted_on, internal_notes, overhead_percent, margin_percent, lead_business_days, customer_notes, quote_valid_days)
                VALUES ($number, $customer, $date, $notes, $overhead, $margin, $lead, $customerNotes, $valid)
                """);
            cmd.Transaction = tx;
            BindQuote(cmd, quote, internalNotes, customerNotes);
            cmd.ExecuteNonQuery();
            quote.Id = LastId();

            // Committing inside the transaction means the counter and the quote go
            // in together or not at all. No number is ever spent and lost.
            CommitQuoteNumber(quote.Number);
        }
        else
        {
            // number is not among the updated columns, so a saved quote keeps its number even if
            // quote.Number was changed.
            using (var cmd = Command("""
                UPDATE quotes
                SET customer_id = $customer,
                    quoted_on = $date,
                    internal_notes = $notes,
                    overhead_percent = $overhead,
                    margin_percent = $margin,
                    lead_business_days = $lead,
                    customer_notes = $customerNotes,
                    quote_valid_days = $valid
                WHERE id = $id
                """))
            {
                cmd.Transaction = tx;
                BindQuote(cmd, quote, internalNotes, customerNotes);
                cmd.Parameters.AddWithValue("$id", quote.Id);
                if (cmd.ExecuteNonQuery() != 1)
                    throw new ShopDataException("That quote is not on this computer.");
            }

            // The old parts, steps and legacy lines are removed and written again below, so part
            // and step ids change on every save.
            DeleteQuoteChildren(tx, quote.Id);
        }

        // SortOrder is reset from list position as 0, 1, 2 and so on, so the stored order follows
        // the order of the list passed in.
        int partOrder = 0;
        foreach (var part in quote.Parts)
        {
            part.SortOrder = partOrder++;
            using (var cmd = Command("""
                INSERT INTO quote_parts (
                    quote_id, sort_order, part_number, description, quantity,
                    material_id, material_grade, material_cost, material_cost_basis)
                VALUES ($quote, $sort, $part, $description, $qty, $material, $grade, $cost, $basis)
                """))
            {
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("$quote", quote.Id);
                cmd.Parameters.AddWithValue("$sort", part.SortOrder);
                cmd.Parameters.AddWithValue("$part", part.PartNumber.Trim());
                cmd.Parameters.AddWithValue("$description", part.Description.Trim());
                cmd.Parameters.AddWithValue("$qty", part.Quantity);
                AddOptionalId(cmd, "$material", part.MaterialId);
                cmd.Parameters.AddWithValue("$grade", part.MaterialGrade.Trim());
                cmd.Parameters.AddWithValue("$cost", FormatDecimal(part.MaterialCost));
                // Only CostBasis.Total is written as "total" and every other value as "per_part";
                // on load, anything but "total" becomes PerPart.
                cmd.Parameters.AddWithValue("$basis", part.MaterialCostBasis == CostBasis.Total ? "total" : "per_part");
                cmd.ExecuteNonQuery();
                // The new part id is the parent key for the steps inserted just below.
                part.Id = LastId();

                int stepOrder = 0;
                foreach (var step in part.Steps)
                {
                    step.SortOrder = stepOrder++;

                    using var stepCommand = Command("""
                        INSERT INTO quote_part_steps (
                            part_id, sort_order, process_id, process_name, uses_machines, pricing_varies, shop_rate,
                            machine_id, machine_nickname, machine_brand, machine_model,
                            setup_hours, run_hours_per_piece, setup_materials, internal_cost, internal_cost_basis)
                        VALUES (
                            $part, $sort, $process, $name, $machines, $varies, $rate,
                            $machine, $nickname, $brand, $model,
                            $setup, $run, $setupMaterials, $internal, $basis)
                        """);
                    stepCommand.Transaction = tx;
                    stepCommand.Parameters.AddWithValue("$part", part.Id);
                    stepCommand.Parameters.AddWithValue("$sort", step.SortOrder);
                    AddOptionalId(stepCommand, "$process", step.ProcessId);
                    stepCommand.Parameters.AddWithValue("$name", step.ProcessName.Trim());
                    stepCommand.Parameters.AddWithValue("$machines", step.UsesMachines ? 1 : 0);
                    stepCommand.Parameters.AddWithValue("$varies", step.PricingVaries ? 1 : 0);
                    stepCommand.Parameters.AddWithValue("$rate", FormatDecimal(step.ShopRate));
                    AddOptionalId(stepCommand, "$machine", step.MachineId);
                    stepCommand.Parameters.AddWithValue("$nickname", step.MachineNickname.Trim());
                    stepCommand.Parameters.AddWithValue("$brand", step.MachineBrand.Trim());
                    stepCommand.Parameters.AddWithValue("$model", step.MachineModel.Trim());
                    stepCommand.Parameters.AddWithValue("$setup", FormatDecimal(step.SetupHours));
                    stepCommand.Parameters.AddWithValue("$run", FormatDecimal(step.RunHoursPerPiece));
                    stepCommand.Parameters.AddWithValue("$setupMaterials", FormatDecimal(step.SetupMaterials));
                    // A missing internal cost is stored as NULL rather than 0, so "not entered"
                    // stays distinct from a cost of zero.
                    if (step.InternalCost is decimal cost)
                        stepCommand.Parameters.AddWithValue("$internal", FormatDecimal(cost));
                    else
                        stepCommand.Parameters.AddWithValue("$internal", DBNull.Value);
                    stepCommand.Parameters.AddWithValue("$basis",
                        step.InternalCostBasis == CostBasis.Total ? "total" : "per_part");
                    stepCommand.ExecuteNonQuery();
                    step.Id = LastId();
                }
            }
        }

        // The commit comes only after every part and step is written; an exception before it
        // leaves the transaction uncommitted, so none of this save's changes persist.
        tx.Commit();
        return quote.Id;
    }

    /// <summary>
    /// Children are deleted first in the same transaction. If no quote row matches, the exception
    /// comes before Commit and the child deletes roll back as well.
    /// </summary>
    public void DeleteQuote(long id)
    {
        using var tx = _connection.BeginTransaction();
        DeleteQuoteChildren(tx, id);
        using var cmd = Command("DELETE FROM quotes WHERE id = $id");
        cmd.Transaction = tx;
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteNonQuery() != 1)
            throw new ShopDataException("That quote is not on this computer.");
        tx.Commit();
    }

    /// <summary>
    /// Steps are deleted first because they are found through their quote_parts rows; once the
    /// parts are gone the subquery would match nothing.
    /// </summary>
    void DeleteQuoteChildren(SqliteTransaction tx, long quoteId)
    {
        using (var cmd = Command("""
            DELETE FROM quote_part_steps
            WHERE part_id IN (SELECT id FROM quote_parts WHERE quote_id = $id)
            """))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$id", quoteId);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = Command("DELETE FROM quote_parts WHERE quote_id = $id"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$id", quoteId);
            cmd.ExecuteNonQuery();
        }

        // Rows in the older quote_lines table are cleared too, so a quote rewritten in the
        // part/step layout keeps no leftover legacy lines.
        using var legacy = Command("DELETE FROM quote_lines WHERE quote_id = $id");
        legacy.Transaction = tx;
        legacy.Parameters.AddWithValue("$id", quoteId);
        legacy.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes the shared connection; no method works after this.
    /// </summary>
    public void Dispose() => _connection.Dispose();

    // Makes sure each sample mill and lathe is linked to a Milling or Turning process.
    void EnsureDefaultMachineProcesses()
    {
        // The nickname prefix, in any letter case, picks the process: "Mill 1" links to Milling
        // and "lathe-2" to Turning, while any other sample machine is skipped.
        foreach (Machine template in SampleShop.Machines())
        {
            string processName = template.Nickname.StartsWith("Mill", StringComparison.OrdinalIgnoreCase)
                ? "Milling"
                : template.Nickname.StartsWith("Lathe", StringComparison.OrdinalIgnoreCase)
                    ? "Turning"
                    : "";
            if (processName.Length == 0)
                continue;

            EnsureMachineProcess(processName, template);
        }
    }

    /// <summary>
    /// Finds or creates the machine by nickname, finds or creates the process by name, then adds
    /// the link if it is missing, so repeated calls add nothing new. A sample machine the shop has
    /// deleted is inserted again here. An existing process with uses_machines 0 is left as it is
    /// and gets no link.
    /// </summary>
    void EnsureMachineProcess(string processName, Machine template)
    {
        // When several machines share the nickname in any letter case, the one with the lowest id
        // is used.
        long machineId = FindId(
            "SELECT id FROM machines WHERE nickname = $name COLLATE NOCASE ORDER BY id LIMIT 1",
            template.Nickname);
        if (machineId == 0)
        {
            using var cmd = Command(
                "INSERT INTO machines (brand, model, nickname, shop_rate) " +
                "VALUES ($brand, $model, $nickname, $rate)");
            BindMachine(cmd, template.Brand, template.Model, template.Nickname, template.ShopRate);
            cmd.ExecuteNonQuery();
            machineId = LastId();
        }

        long processId = FindId(
            "SELECT id FROM post_processes WHERE name = $name COLLATE NOCASE ORDER BY id LIMIT 1",
            processName);
        if (processId == 0)
        {
            using var cmd = Command(
                "INSERT INTO post_processes (name, shop_rate, pricing_varies, uses_machines) " +
                "VALUES ($name, $rate, $varies, $machines)");
            // A process created here is machine-backed with rate 0 and PricingVaries false, the
            // same shape SavePostProcess gives such processes.
            BindPostProcess(cmd, processName, 0, false, true);
            cmd.ExecuteNonQuery();
            processId = LastId();
        }
        else if (ScalarLong(
            "SELECT uses_machines FROM post_processes WHERE id = $id",
            ("$id", processId)) == 0)
        {
            // A manual process with this name keeps its shop rate and is not
            // turned into a machine operation.
            return;
        }

        // An existing link is left alone, since inserting it again would break the composite
        // primary key.
        if (ScalarLong(
            "SELECT COUNT(*) FROM process_machines WHERE process_id = $process AND machine_id = $machine",
            ("$process", processId), ("$machine", machineId)) > 0)
            return;

        using var link = Command(
            "INSERT INTO process_machines (process_id, machine_id) VALUES ($process, $machine)");
        link.Parameters.AddWithValue("$process", processId);
        link.Parameters.AddWithValue("$machine", machineId);
        link.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the single $name parameter and returns the first column of the first row, or 0 when no
    /// row matches; callers treat 0 as not found.
    /// </summary>
    long FindId(string sql, string name)
    {
        using var cmd = Command(sql);
        cmd.Parameters.AddWithValue("$name", name);
        object? value = cmd.ExecuteScalar();
        return value == null || value is DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fills an empty file with the sample company, one customer, processes, machines and materials
    /// in one transaction, so a failure leaves no half-seeded shop. The company row is given id 1
    /// to satisfy its CHECK.
    /// </summary>
    void Seed()
    {
        using var tx = _connection.BeginTransaction();

        CompanySettings company = SampleShop.Company();
        using (var cmd = Command(
                   "INSERT INTO company (id, shop_name, overhead_percent, default_margin_percent, quote_valid_days) " +
                   "VALUES (1, $name, $overhead, $margin, $valid)"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$name", company.ShopName);
            cmd.Parameters.AddWithValue("$overhead", FormatDecimal(company.OverheadPercent));
            cmd.Parameters.AddWithValue("$margin", FormatDecimal(company.DefaultMarginPercent));
            cmd.Parameters.AddWithValue("$valid", company.QuoteValidDays);
            cmd.ExecuteNonQuery();
        }

        Customer customer = SampleShop.Customer();
        using (var cmd = Command(
                   "INSERT INTO customers (name, email, address) VALUES ($name, $email, $address)"))
        {
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$name", customer.Name);
            cmd.Parameters.AddWithValue("$email", customer.Email);
            cmd.Parameters.AddWithValue("$address", customer.Address);
            cmd.ExecuteNonQuery();
        }

        foreach (PostProcess process in SampleShop.PostProcesses())
        {
            // Only three columns are named, so seeded processes take the uses_machines default of
            // 0.
            using var cmd = Command(
                "INSERT INTO post_processes (name, shop_rate, pricing_varies) " +
                "VALUES ($name, $rate, $varies)");
            cmd.Transaction = tx;
            BindPostProcess(cmd, process.Name, process.ShopRate, process.PricingVaries, process.UsesMachines);
            cmd.ExecuteNonQuery();
        }

        foreach (Machine machine in SampleShop.Machines())
        {
            using var cmd = Command(
                "INSERT INTO machines (brand, model, nickname, shop_rate) " +
                "VALUES ($brand, $model, $nickname, $rate)");
            cmd.Transaction = tx;
            BindMachine(cmd, machine.Brand, machine.Model, machine.Nickname, machine.ShopRate);
            cmd.ExecuteNonQuery();
        }

        foreach (Material material in SampleShop.Materials())
        {
            using var cmd = Command(
                "INSERT INTO materials (grade, size_x, size_y, size_z, unit_cost) " +
                "VALUES ($grade, $x, $y, $z, $cost)");
            cmd.Transaction = tx;
            BindMaterial(cmd, material.Grade, material);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// With a null id, all quotes are loaded, highest id first; with an id, only that quote. All
    /// parts and steps are read first by LoadParts and attached by quote id, and a quote without
    /// parts gets an empty list.
    /// </summary>
    List<Quote> LoadQuotes(long? id)
    {
        var partsByQuote = LoadParts();
        using var cmd = Command(id is null
            ? """
              SELECT q.id, q.number, q.customer_id, c.name, q.quoted_on, q.internal_notes,
                     q.overhead_percent, q.margin_percent, q.lead_business_days,
                     q.customer_notes, q.quote_valid_days
              FROM quotes q
              JOIN customers c ON c.id = q.customer_id
              ORDER BY q.id DESC
              """
            : """
              SELECT q.id, q.number, q.customer_id, c.name, q.quoted_on, q.internal_notes,
                     q.overhead_percent, q.margin_percent, q.lead_business_days,
                     q.customer_notes, q.quote_valid_days
              FROM quotes q
              JOIN customers c ON c.id = q.customer_id
              WHERE q.id = $id
              """);
        if (id is not null)
            cmd.Parameters.AddWithValue("$id", id.Value);

        using var reader = cmd.ExecuteReader();
        var quotes = new List<Quote>();
        while (reader.Read())
        {
            long quoteId = reader.GetInt64(0);
            quotes.Add(new Quote
            {
                Id = quoteId,
                Number = reader.GetString(1),
                CustomerId = reader.GetInt64(2),
                CustomerName = reader.GetString(3),
                QuotedOn = DateOnly.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                InternalNotes = Optional(reader, 5),
                OverheadPercent = ParseDecimal(reader.GetString(6)),
                MarginPercent = ParseDecimal(reader.GetString(7)),
                LeadBusinessDays = reader.GetInt32(8),
                CustomerNotes = Optional(reader, 9),
                QuoteValidDays = reader.GetInt32(10),
                Parts = partsByQuote.TryGetValue(quoteId, out var parts) ? parts : []
            });
        }

        return quotes;
    }

    /// <summary>
    /// Works in two passes: steps are grouped by part id, then parts are grouped by quote id with
    /// their steps attached. Ordering by sort_order and then id keeps the saved sequence, with id
    /// breaking ties.
    /// </summary>
    Dictionary<long, List<QuotePart>> LoadParts()
    {
        var stepsByPart = new Dictionary<long, List<QuotePartStep>>();
        using (var cmd = Command("""
            SELECT id, part_id, sort_order, process_id, process_name, uses_machines, pricing_varies, shop_rate,
                   machine_id, machine_nickname, machine_brand, machine_model,
                   setup_hours, run_hours_per_piece, setup_materials, internal_cost, internal_cost_basis
            FROM quote_part_steps
            ORDER BY part_id, sort_order, id
            """))
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                long partId = reader.GetInt64(1);
                if (!stepsByPart.TryGetValue(partId, out var steps))
                {
                    steps = [];
                    stepsByPart[partId] = steps;
                }

                steps.Add(new QuotePartStep
                {
                    Id = reader.GetInt64(0),
                    SortOrder = reader.GetInt32(2),
                    ProcessId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                    ProcessName = reader.GetString(4),
                    UsesMachines = reader.GetInt32(5) != 0,
                    PricingVaries = reader.GetInt32(6) != 0,
                    ShopRate = ParseDecimal(reader.GetString(7)),
                    MachineId = reader.IsDBNull(8) ? null : reader.GetInt64(8),
                    MachineNickname = reader.GetString(9),
                    MachineBrand = reader.GetString(10),
                    MachineModel = reader.GetString(11),
                    SetupHours = ParseDecimal(reader.GetString(12)),
                    RunHoursPerPiece = ParseDecimal(reader.GetString(13)),
                    SetupMaterials = ParseDecimal(reader.GetString(14)),
                    InternalCost = reader.IsDBNull(15) ? null : ParseDecimal(reader.GetString(15)),
                    InternalCostBasis = reader.GetString(16) == "total"
                        ? CostBasis.Total
                        : CostBasis.PerPart
                });
            }
        }

        var byQuote = new Dictionary<long, List<QuotePart>>();
        using var parts = Command("""
            SELECT id, quote_id, sort_order, part_number, description, quantity,
                   material_id, material_grade, material_cost, material_cost_basis
            FROM quote_parts
            ORDER BY quote_id, sort_order, id
            """);
        using var partReader = parts.ExecuteReader();
        while (partReader.Read())
        {
            long quoteId = partReader.GetInt64(1);
            if (!byQuote.TryGetValue(quoteId, out var list))
            {
                list = [];
                byQuote[quoteId] = list;
            }

            long partId = partReader.GetInt64(0);
            list.Add(new QuotePart
            {
                Id = partId,
                SortOrder = partReader.GetInt32(2),
                PartNumber = partReader.GetString(3),
                Description = partReader.GetString(4),
                Quantity = partReader.GetInt32(5),
                MaterialId = partReader.IsDBNull(6) ? null : partReader.GetInt64(6),
                MaterialGrade = partReader.GetString(7),
                MaterialCost = ParseDecimal(partReader.GetString(8)),
                MaterialCostBasis = partReader.GetString(9) == "total"
                    ? CostBasis.Total
                    : CostBasis.PerPart,
                Steps = stepsByPart.TryGetValue(partId, out var steps) ? steps : []
            });
        }

        return byQuote;
    }

    /// <summary>
    /// Checked before the transaction so that a missing customer gives a readable message instead
    /// of a foreign-key failure on insert.
    /// </summary>
    void EnsureCustomer(long id)
    {
        if (ScalarLong("SELECT COUNT(*) FROM customers WHERE id = $id", ("$id", id)) == 0)
            throw new ShopDataException("That customer is not in the library.");
    }

    /// <summary>
    /// A part needs a non-blank part number, a quantity of at least 1, a non-negative material cost
    /// and at least one step. Each step must have a name and a non-negative rate, and the remaining
    /// checks depend on the step's kind.
    /// </summary>
    static void ValidatePart(QuotePart part)
    {
        if (string.IsNullOrWhiteSpace(part.PartNumber))
            throw new ShopDataException("Each part needs a part number.");
        if (part.Quantity < 1)
            throw new ShopDataException("Quantity must be at least 1.");
        if (part.MaterialCost < 0)
            throw new ShopDataException("Material cost cannot be negative.");
        if (part.Steps.Count == 0)
            throw new ShopDataException("Each part needs a process.");

        foreach (QuotePartStep step in part.Steps)
        {
            if (string.IsNullOrWhiteSpace(step.ProcessName))
                throw new ShopDataException("Each process needs a process name.");
            if (step.ShopRate < 0)
                throw new ShopDataException("Shop rate cannot be negative.");

            // A machine step needs a machine nickname and non-negative setup hours, run hours and
            // setup materials.
            if (step.UsesMachines)
            {
                if (string.IsNullOrWhiteSpace(step.MachineNickname))
                    throw new ShopDataException("Pick a machine for this process.");
                if (step.SetupHours < 0 || step.RunHoursPerPiece < 0)
                    throw new ShopDataException("Setup and run hours cannot be negative.");
                if (step.SetupMaterials < 0)
                    throw new ShopDataException("Setup materials/special tooling cost cannot be negative.");
            }
            else if (step.PricingVaries)
            {
                // A varying-price manual step is priced by its entered internal cost, so that cost
                // must be present and non-negative and run hours must be 0. InternalCost 40 with
                // RunHoursPerPiece 0.5 is rejected.
                if (step.InternalCost is null or < 0)
                    throw new ShopDataException("Enter the internal cost.");
                if (step.RunHoursPerPiece != 0)
                    throw new ShopDataException("Use an internal cost or run hours, not both.");
            }
            else if (step.RunHoursPerPiece < 0)
            {
                // A fixed-price manual step is only checked for negative run hours; its rate was
                // already checked above along with every other step's.
                throw new ShopDataException("Run hours cannot be negative.");
            }
        }
    }
    // --- backup and restore ---

    // Writes a complete, consistent copy to `path`. Safe while the app is live.
    public void ExportBackup(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ShopDataException("Choose a file for the shop database.");

        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // A file already at the path is deleted first, so the backup goes into a new empty
        // database rather than into another file's contents.
        if (File.Exists(path))
            File.Delete(path);

        // Opening the path creates the new file, and the using closes this second connection when
        // the method returns.
        using var destination = new SqliteConnection($"Data Source={path}");
        destination.Open();
        // Copies the database page by page, so the backup is never half written.
        _connection.BackupDatabase(destination);
    }

    // Replaces the whole shop with a backup file. The counter, settings and library
    // all come from that file. Nothing currently open stays behind and gets mixed in.
    public void ImportBackup(string path)
    {
        // A blank path and a path with no file behind it are rejected with the same message.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new ShopDataException("That shop database file is missing.");

        // Make sure this really is a shop database, not some other SQLite file, nor a file that
        // SQLite cannot open at all.
        long companyTables;
        try
        {
            // The probe is read-only and closed before the import starts. A file SQLite cannot
            // read throws SqliteException, which counts as having no company table.
            using var probe = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            probe.Open();
            using var check = probe.CreateCommand();
            check.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'company'";
            companyTables = (long)(check.ExecuteScalar() ?? 0L);
        }
        catch (SqliteException)
        {
            companyTables = 0;
        }
        // The file must have exactly one table named company to be accepted.
        if (companyTables != 1)
            throw new ShopDataException("That file is not a Quote Guru shop database.");

        using var source = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
        source.Open();
        // A backup from before lead_business_days kept its lead times as text on its lines.
        bool textLeadTimes = !SourceColumns(source, "quotes").Contains("lead_business_days");

        // All clearing and copying happen in one transaction, so if any copy throws, the
        // uncommitted transaction rolls back and the current shop is left as it was.
        using var tx = _connection.BeginTransaction();
        // Tables are cleared children first: steps before parts, parts and lines before quotes,
        // quotes before customers, links before machines and processes. That order keeps foreign
        // keys from blocking the deletes.
        foreach (string table in new[]
                 {
                     "quote_part_steps", "quote_parts", "process_machines", "quote_lines", "quotes",
                     "materials", "machines", "post_processes", "customers",
                     "app_settings", "quote_counter", "company"
                 })
        {
            using var clear = Command("DELETE FROM " + table);
            clear.Transaction = tx;
            clear.ExecuteNonQuery();
        }

        // Parents are copied before children, so each row finds the row it references: company and
        // library tables first, then links, quotes, parts, steps and lines. Ids are copied
        // unchanged, so references between tables still match.
        CopyTable(source, tx, "company", ["id", "shop_name", "overhead_percent",
            "default_margin_percent", "quote_valid_days", "address", "phone", "email",
            "logo"]);
        CopyTable(source, tx, "customers", ["id", "name", "email", "address",
            "contact_name", "phone"]);
        CopyTable(source, tx, "materials", ["id", "grade", "size_x", "size_y", "size_z",
            "unit_cost", "pricing_varies"]);
        CopyTable(source, tx, "machines", ["id", "brand", "model", "nickname", "shop_rate"]);
        CopyTable(source, tx, "post_processes",
            ["id", "name", "shop_rate", "pricing_varies", "uses_machines"]);
        // Copied after both post_processes and machines, because each link references one row in
        // each.
        CopyTable(source, tx, "process_machines", ["process_id", "machine_id"]);
        CopyTable(source, tx, "quotes", ["id", "number", "customer_id", "quoted_on",
            "internal_notes", "overhead_percent", "margin_percent", "lead_business_days",
            "customer_notes", "quote_valid_days"]);
        CopyTable(source, tx, "quote_parts", ["id", "quote_id", "sort_order", "part_number",
            "description", "quantity", "material_id", "material_grade", "material_cost",
            "material_cost_basis"]);
        CopyTable(source, tx, "quote_part_steps", ["id", "part_id", "sort_order",
            "process_id", "process_name", "uses_machines", "pricing_varies", "shop_rate",
            "machine_id", "machine_nickname", "machine_brand", "machine_model",
            "setup_hours", "run_hours_per_piece", "setup_materials", "internal_cost",
            "internal_cost_basis"]);
        CopyTable(source, tx, "quote_lines", ["id", "quote_id", "sort_order", "part_number",
            "machine_id", "machine_nickname", "machine_brand", "machine_model", "shop_rate",
            "material_id", "material_grade", "material_size_x", "material_size_y",
            "material_size_z", "material_unit_cost", "quantity", "setup_hours",
            "setup_materials", "run_hours_per_piece", "lead_time", "line_kind",
            "post_process_id", "post_process_name", "pricing_varies", "manual_price",
            "material_pricing_varies"]);
        CopyTable(source, tx, "app_settings", ["key", "value"]);
        CopyTable(source, tx, "quote_counter", ["id", "next_number"]);

        tx.Commit();

        // In a backup without lead_business_days, every imported quote holds the column default 0,
        // which ConvertLeadTimes then fills from its first line's text, as on an upgrade at start.
        if (textLeadTimes)
            ConvertLeadTimes();
        // A backup from an older build may not carry everything this build expects. Its machines
        // are linked to their processes first, as on start, so its old lines migrate the same way.
        EnsureDefaultMachineProcesses();
        // The counter is reconciled with the imported numbers, so it ends at least one past the
        // highest Q- number present.
        EnsureQuoteCounter();
        MigrateQuoteLines();
    }

    // Copies the columns the two databases have in common. That way a backup from an
    // older build still restores instead of failing because the file is newer.
    void CopyTable(SqliteConnection source, SqliteTransaction tx, string table, string[] columns)
    {
        // Only columns that are both listed and present in the source are copied. A column the
        // backup lacks takes its default, or NULL, in each new row, so customers from a backup
        // without contact_name come back with NULL contact names.
        var present = SourceColumns(source, table);
        var shared = columns.Where(present.Contains).ToArray();
        // No shared columns, as when the backup lacks the table, means nothing is copied.
        if (shared.Length == 0)
            return;

        string list = string.Join(", ", shared);
        using var read = source.CreateCommand();
        // Table and column names come from the fixed lists in ImportBackup and go into the SQL
        // text directly; the values themselves are bound as parameters.
        read.CommandText = $"SELECT {list} FROM {table}";
        using var reader = read.ExecuteReader();
        while (reader.Read())
        {
            // One parameter per column, named after it, so copying customers' id and name gives
            // "$id, $name".
            string names = string.Join(", ", shared.Select(column => "$" + column));
            using var write = Command($"INSERT INTO {table} ({list}) VALUES ({names})");
            write.Transaction = tx;
            for (int i = 0; i < shared.Length; i++)
            {
                write.Parameters.AddWithValue(
                    "$" + shared[i],
                    reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i));
            }
            write.ExecuteNonQuery();
        }
    }

    static HashSet<string> SourceColumns(SqliteConnection source, string table)
    {
        // Names are matched exactly and case-sensitively against the lists in ImportBackup.
        var columns = new HashSet<string>(StringComparer.Ordinal);
        using var cmd = source.CreateCommand();
        cmd.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
        try
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                columns.Add(reader.GetString(0));
        }
        catch (SqliteException)
        {
            // Table not in this backup, so there is nothing to copy from it.
        }
        return columns;
    }

    // --- quote numbers ---

    void EnsureQuoteCounter()
    {
        // The sequence starts after the highest number already used, so an imported
        // library never hands out a duplicate.
        int highest = HighestQuoteNumber();
        // No counter row gives stored = 0, which below means insert rather than update.
        int stored = ScalarLong("SELECT COUNT(*) FROM quote_counter WHERE id = 1") == 0
            ? 0
            : (int)ScalarLong("SELECT next_number FROM quote_counter WHERE id = 1");

        // Trace: quotes up to Q-1042 with a stored 1040 give max(1040, 1043) = 1043. An empty file
        // has highest 1000, so next is 1001, and the floor keeps numbering from starting below
        // 1001.
        int next = Math.Max(stored, highest + 1);
        if (next < 1001)
            next = 1001;

        // The row is written only when it is missing or its value has changed.
        if (stored == 0)
        {
            using var cmd = Command("INSERT INTO quote_counter (id, next_number) VALUES (1, $next)");
            cmd.Parameters.AddWithValue("$next", next);
            cmd.ExecuteNonQuery();
        }
        else if (next != stored)
        {
            using var cmd = Command("UPDATE quote_counter SET next_number = $next WHERE id = 1");
            cmd.Parameters.AddWithValue("$next", next);
            cmd.ExecuteNonQuery();
        }
    }

    int ReadQuoteCounter()
    {
        // Reconciling first means the row exists and its value is at least one past the highest
        // saved number before it is read.
        EnsureQuoteCounter();
        return (int)ScalarLong("SELECT next_number FROM quote_counter WHERE id = 1");
    }

    // Steps past whatever number the new quote used, so the next save carries on from
    // there rather than reusing it.
    void CommitQuoteNumber(string number)
    {
        // A number not in the Q-digits form leaves the counter unchanged.
        if (!TryParseQuoteNumber(number, out int used))
            return;

        // The counter only moves forward. With it at 1043, using Q-1050 sets it to 1051, while
        // using Q-1010 leaves it at 1043.
        int next = Math.Max(ReadQuoteCounter(), used + 1);
        using var cmd = Command("UPDATE quote_counter SET next_number = $next WHERE id = 1");
        cmd.Parameters.AddWithValue("$next", next);
        cmd.ExecuteNonQuery();
    }

    int HighestQuoteNumber()
    {
        // Every saved number is scanned; numbers not in the Q-digits form are ignored.
        using var cmd = Command("SELECT number FROM quotes");
        using var reader = cmd.ExecuteReader();
        // Starting at 1000 means the result is never below 1000, which puts the first generated
        // number at 1001.
        int highest = 1000;
        while (reader.Read())
        {
            if (TryParseQuoteNumber(reader.GetString(0), out int value) && value > highest)
                highest = value;
        }

        return highest;
    }

    string NextFreeNumber(string preferred)
    {
        // A preferred number that does not parse is replaced by Q-1001 and the search starts
        // there.
        string candidate = preferred;
        if (!TryParseQuoteNumber(candidate, out int value))
        {
            candidate = "Q-1001";
            value = 1001;
        }

        // Each pass checks the candidate against saved quotes and moves up by one until a free
        // number is found. Candidates are formatted with at least four digits, so 1001 gives
        // "Q-1001" and 10000 gives "Q-10000".
        while (ScalarLong("SELECT COUNT(*) FROM quotes WHERE number = $number",
                   ("$number", candidate)) > 0)
        {
            value++;
            candidate = $"Q-{value:0000}";
        }

        return candidate;
    }

    static bool TryParseQuoteNumber(string number, out int value)
    {
        value = 0;
        // The prefix check is case-sensitive, so "q-1001" fails.
        if (!number.StartsWith("Q-", StringComparison.Ordinal))
            return false;
        // NumberStyles.None allows digits only, so "Q-1001" gives 1001 while "Q- 1001", "Q-+5" and
        // "Q-1,001" fail. Leading zeros are accepted: "Q-0042" gives 42.
        return int.TryParse(number[2..], NumberStyles.None, CultureInfo.InvariantCulture,
            out value);
    }

    // --- helpers ---

    long ScalarLong(string sql, params (string name, object value)[] parameters)
    {
        // Binds each name/value pair and returns the first column of the first row, with no row
        // giving 0. The result is cast straight to long, so it suits queries that return integers,
        // such as COUNT(*).
        using var cmd = Command(sql);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    long LastId()
    {
        // last_insert_rowid is per connection, so this reports the row from the latest INSERT on
        // the shared connection.
        using var cmd = Command("SELECT last_insert_rowid()");
        return (long)cmd.ExecuteScalar()!;
    }

    void Exec(string sql)
    {
        // For statements with no parameters and no result to read.
        using var cmd = Command(sql);
        cmd.ExecuteNonQuery();
    }

    SqliteCommand Command(string sql)
    {
        // Every command is created on the shared connection, and each caller disposes the command
        // it gets.
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd;
    }

    /// <summary>
    /// Parameter names must match $grade, $x, $y, $z, $cost and $varies in the calling SQL. Sizes
    /// and cost become invariant text and the flag becomes 1 or 0.
    /// </summary>
    static void BindMaterial(SqliteCommand cmd, string grade, Material material)
    {
        cmd.Parameters.AddWithValue("$grade", grade);
        cmd.Parameters.AddWithValue("$x", FormatDecimal(material.SizeX));
        cmd.Parameters.AddWithValue("$y", FormatDecimal(material.SizeY));
        cmd.Parameters.AddWithValue("$z", FormatDecimal(material.SizeZ));
        cmd.Parameters.AddWithValue("$cost", FormatDecimal(material.UnitCost));
        cmd.Parameters.AddWithValue("$varies", material.PricingVaries ? 1 : 0);
    }

    /// <summary>
    /// Binds $name, $rate, $varies and $machines; the rate becomes invariant text and each flag
    /// becomes 1 or 0.
    /// </summary>
    static void BindPostProcess(SqliteCommand cmd, string name, decimal rate, bool pricingVaries, bool usesMachines)
    {
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$rate", FormatDecimal(rate));
        cmd.Parameters.AddWithValue("$varies", pricingVaries ? 1 : 0);
        cmd.Parameters.AddWithValue("$machines", usesMachines ? 1 : 0);
    }

    /// <summary>
    /// Binds $brand, $model, $nickname and $rate, with the rate as invariant text.
    /// </summary>
    static void BindMachine(SqliteCommand cmd, string brand, string model, string nickname, decimal rate)
    {
        cmd.Parameters.AddWithValue("$brand", brand);
        cmd.Parameters.AddWithValue("$model", model);
        cmd.Parameters.AddWithValue("$nickname", nickname);
        cmd.Parameters.AddWithValue("$rate", FormatDecimal(rate));
    }

    /// <summary>
    /// The date is written as yyyy-MM-dd, which LoadQuotes parses back, and blank notes arrive here
    /// already as null and are stored as NULL.
    /// </summary>
    static void BindQuote(SqliteCommand cmd, Quote quote, string? notes, string? customerNotes)
    {
        cmd.Parameters.AddWithValue("$number", quote.Number);
        cmd.Parameters.AddWithValue("$customer", quote.CustomerId);
        cmd.Parameters.AddWithValue("$date",
            quote.QuotedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddOptional(cmd, "$notes", notes);
        cmd.Parameters.AddWithValue("$overhead", FormatDecimal(quote.OverheadPercent));
        cmd.Parameters.AddWithValue("$margin", FormatDecimal(quote.MarginPercent));
        cmd.Parameters.AddWithValue("$lead", quote.LeadBusinessDays);
        AddOptional(cmd, "$customerNotes", customerNotes);
        cmd.Parameters.AddWithValue("$valid", quote.QuoteValidDays);
    }

    /// <summary>
    /// A null string is passed as DBNull.Value, so the column receives SQL NULL.
    /// </summary>
    static void AddOptional(SqliteCommand cmd, string name, string? value)
    {
        cmd.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);
    }

    static void AddOptionalId(SqliteCommand cmd, string name, long? value)
    {
        // A null id is stored as NULL, so a part or step with no library link keeps an empty
        // reference column.
        cmd.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);
    }

    static string RequireText(string? value, string message)
    {
        // Trims before checking, so "  Acme  " gives "Acme", and null, empty or whitespace-only
        // input throws with the given message.
        string text = value?.Trim() ?? "";
        if (text.Length == 0)
            throw new ShopDataException(message);
        return text;
    }

    static string? BlankToNull(string? value)
    {
        // Trims like RequireText but returns null instead of throwing, so "   " gives null.
        string text = value?.Trim() ?? "";
        return text.Length == 0 ? null : text;
    }

    static string? Optional(SqliteDataReader reader, int ordinal)
    {
        // SQL NULL becomes null; any other value is read as text.
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    static string FormatDecimal(decimal value)
    {
        // The invariant culture always writes a period, so 12.5m is stored as "12.5" even where
        // the current culture would write "12,5". The decimal's scale is kept, so 12.50m writes
        // "12.50".
        return value.ToString(CultureInfo.InvariantCulture);
    }

    static decimal ParseDecimal(string value)
    {
        // Reads what FormatDecimal writes. Text that is not an invariant decimal throws
        // FormatException, and TEXT storage returns a value such as 0.1 exactly as written.
        return decimal.Parse(value, CultureInfo.InvariantCulture);
    }
}
