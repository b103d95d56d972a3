using System.Data.Common;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using Npgsql;
using Xunit;

// Runs the program's build output as its users do, against MariaDB and the SQL Server stand-in
// that stubs/start brought up. The tests share those databases, so they run one after another.
public class StockSyncTests
{
    const string Store = "server=127.0.0.1;uid=tienda;pwd=tienda;database=tienda;port=3306";

    /// <summary>
    /// The helper owns the connection it is given and disposes it. The whole string, several
    /// statements included, is sent as a single command.
    /// </summary>
    static void Exec(DbConnection connection, string sql)
    {
        using (connection)
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    // Products, each with its _stock and _stock_status rows.
    static void SetStore(string products) => Exec(new MySqlConnection(Store),
        "DELETE FROM wp_wc_product_meta_lookup; DELETE FROM wp_postmeta; INSERT INTO wp_wc_product_meta_lookup VALUES " + products + ";" +
        "INSERT INTO wp_postmeta (post_id, meta_key, meta_value) SELECT product_id, '_stock', stock_quantity FROM wp_wc_product_meta_lookup" +
        " UNION ALL SELECT product_id, '_stock_status', stock_status FROM wp_wc_product_meta_lookup;");

    // Each product as "id quantity status _stock _stock_status".
    static string ReadStore()
    {
        using var connection = new MySqlConnection(Store);
        connection.Open();
        // The inner joins drop any product that lacks either meta row. When no products remain,
        // the scalar is DBNull and the cast throws.
        return (string)new MySqlCommand("SELECT GROUP_CONCAT(CONCAT_WS(' ', l.product_id, l.stock_quantity, l.stock_status, s.meta_value, t.meta_value)" +
            " ORDER BY l.product_id SEPARATOR ', ') FROM wp_wc_product_meta_lookup l" +
            " JOIN wp_postmeta s ON s.post_id = l.product_id AND s.meta_key = '_stock'" +
            " JOIN wp_postmeta t ON t.post_id = l.product_id AND t.meta_key = '_stock_status'", connection).ExecuteScalar();
    }

    /// <summary>
    /// Tests pass "pubs" here to fill the database that the test environment reads.
    /// </summary>
    static void SetErp(string sql, string database = "erp") =>
        Exec(new NpgsqlConnection("Host=localhost;Username=erp;Password=erp;Database=" + database), sql);

    // Writes the settings beside the program, runs it, and returns the day's log.
    static string Run(params (string Key, string Value)[] changes)
    {
        // A fresh directory per run means the Single below finds just this run's log. It throws if
        // the program wrote no log or more than one.
        var logPath = Directory.CreateTempSubdirectory().FullName;
        var settings = new Dictionary<string, string>
        {
            ["ServidorS"] = "127.0.0.1", ["CatalogoS"] = "erp", ["UsuarioS"] = "erp", ["ContraseniaS"] = "erp",
            ["ServidorM"] = "127.0.0.1", ["CatalogoM"] = "tienda", ["UsuarioM"] = "tienda", ["ContraseniaM"] = "tienda",
            ["PuertoM"] = "3306", ["Ambiente"] = "1", ["logPath"] = logPath, ["Lista"] = "",
        };
        // Changes override the defaults by key, e.g. ("PuertoM", "1") points the MySQL connection
        // at port 1.
        foreach (var (key, value) in changes) settings[key] = value;
        // The config beside the program is overwritten on every run. Escape keeps the quotes in a
        // Lista value such as 'A200','A300' valid inside the XML attribute.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Interface_Actualiza_Inventario.dll.config"),
            "<configuration><appSettings>" + string.Concat(settings.Select(s =>
                $"<add key=\"{s.Key}\" value=\"{System.Security.SecurityElement.Escape(s.Value)}\" />")) + "</appSettings></configuration>");
        using var program = Process.Start(new ProcessStartInfo("dotnet", "Interface_Actualiza_Inventario.dll")
            { WorkingDirectory = AppContext.BaseDirectory })!;
        program.WaitForExit();
        // The program must exit with 0 even when a database cannot be reached.
        Assert.Equal(0, program.ExitCode);
        return File.ReadAllText(Directory.GetFiles(logPath).Single());
    }

    const string Erp = "DELETE FROM Art; DELETE FROM ArtDisponible;" +
        "INSERT INTO Art VALUES ('A100', 1), ('A200', 1), ('A300', 1), ('A400', 0);" +
        "INSERT INTO ArtDisponible VALUES ('AMSPS', 'A100', 'AMS', 3), ('AMSPS', 'A100', 'AMSWEB', 2), ('OTRA', 'A100', 'AMS', 50)," +
        " ('AMSPS', 'A200', 'AMS', 0), ('AMSPS', 'A200', 'CENTRAL', 7), ('AMSPS', 'A300', 'AMSWEB', -4), ('AMSPS', 'A400', 'AMS', 9);";
    const string Products = "(11, 'A100', 1, 'instock'), (12, 'A100', 1, 'instock'), (13, 'A200', 1, 'instock'), " +
        "(14, 'A300', 0, 'outofstock'), (15, 'A400', 1, 'instock')";

    [Fact]
    public void SyncsAllErpStock()
    {
        SetErp(Erp);
        SetStore(Products);
        string log = Run();
        // Worked from Erp: A100 counts only AMSPS rows in AMS and AMSWEB, 3+2=5, and skips the
        // OTRA 50. A200 gets 0 and outofstock, since CENTRAL's 7 is not counted. A300's -4 still
        // reads instock. A400 has 0 in Art and keeps its 1.
        Assert.Equal("11 5 instock 5 instock, 12 5 instock 5 instock, 13 0 outofstock 0 outofstock, " +
            "14 -4 instock -4 instock, 15 1 instock 1 instock", ReadStore());
        Assert.Contains("3 registo(s) insertados", log);
        Assert.Contains("4 registo(s) actualizados", log);
        // The log ends with "Fin de Proceso\n" followed by the platform newline.
        Assert.EndsWith("Fin de Proceso\n" + Environment.NewLine, log);

        // Over two thousand ERP articles, with only B1 present in the store, check that a large
        // ERP result still updates B1.
        SetErp("DELETE FROM Art; DELETE FROM ArtDisponible; INSERT INTO Art SELECT 'B' || g, 1 FROM generate_series(1, 2001) g;" +
            "INSERT INTO ArtDisponible SELECT 'AMSPS', 'B' || g, 'AMS', 7 FROM generate_series(1, 2001) g;");
        SetStore("(31, 'B1', 1, 'instock')");
        Run();
        Assert.Equal("31 7 instock 7 instock", ReadStore());
    }

    [Fact]
    public void SyncsOnlyTheArticlesInLista()
    {
        SetErp(Erp);
        SetStore(Products);
        Run(("Lista", "'A200','A300'"));
        // Only A200 and A300 change. A100's products 11 and 12 and A400's product 15 keep their
        // starting 1.
        Assert.Equal("11 1 instock 1 instock, 12 1 instock 1 instock, 13 0 outofstock 0 outofstock, " +
            "14 -4 instock -4 instock, 15 1 instock 1 instock", ReadStore());
    }

    [Fact]
    public void TestRunReadsTheTitlesOfPubs()
    {
        SetErp("DELETE FROM titles; INSERT INTO titles VALUES ('BU1032', 10), ('MC3026', NULL);", "pubs");
        SetStore("(21, 'BU1032', 1, 'instock'), (22, 'MC3026', 1, 'instock')");
        // Ambiente 0 reads pubs titles instead of ERP stock. The NULL quantity becomes 0 and
        // outofstock.
        Run(("Ambiente", "0"), ("CatalogoS", "pubs"));
        Assert.Equal("21 10 instock 10 instock, 22 0 outofstock 0 outofstock", ReadStore());
    }

    [Fact]
    public void LogsAnUnreachableDatabaseAndStops()
    {
        SetErp(Erp);
        SetStore(Products);
        // With the wrong MySQL port, the program logs the driver error and never truncates.
        string log = Run(("PuertoM", "1"));
        Assert.Contains("Error MySql.Data, Descripción ", log);
        Assert.DoesNotContain("Truncado de tabla", log);
        log = Run(("ContraseniaS", "wrong"));
        Assert.Contains("Descripción ", log);
        Assert.DoesNotContain("Truncado de tabla", log);
        // Both failed runs leave the store exactly as Products set it.
        Assert.Equal("11 1 instock 1 instock, 12 1 instock 1 instock, 13 1 instock 1 instock, " +
            "14 0 outofstock 0 outofstock, 15 1 instock 1 instock", ReadStore());
    }
}
