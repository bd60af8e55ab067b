/*
 * Runs the built program as a separate process for each case, against one local shop API process
 * shared by the class through the ShopApiServer fixture. Each case checks the exit code, standard
 * output and standard error. Exit code 0 means success, 2 a usage error and 1 a failure at run
 * time, as the cases below pin. The expected counts and lines depend on the data that API serves.
 */
using System.Text.Json.Nodes;

namespace EvneVex.Tests
{
    /// <summary>Each job of the built program, against the stand-in shop API.</summary>
    public sealed class JobTests(ShopApiServer api) : IClassFixture<ShopApiServer>
    {
        /// <summary>
        /// Every line here is rejected or answered before any request. Usage errors exit 2 and help
        /// exits 0. The outlet site with env dev exits 1 because the written config gives outlet no
        /// dev URL. An eight-day span, a reversed span, an impossible date, an unknown --type and
        /// --date on rientri are all usage errors.
        /// </summary>
        [Theory]
        [InlineData("", 2)]
        [InlineData("help", 0)]
        [InlineData("config --help", 0)]
        [InlineData("frobnicate", 2)]
        [InlineData("config --bogus", 2)]
        [InlineData("login --site nosuch", 2)]
        [InlineData("login --env qa", 2)]
        [InlineData("documents", 2)]
        [InlineData("documents --date 2026-12-01 --to 2026-12-08", 2)]
        [InlineData("documents --date 2026-12-03 --to 2026-12-01", 2)]
        [InlineData("documents --date 31/02/2026", 2)]
        [InlineData("documents --date today --type bolla", 2)]
        [InlineData("returns", 2)]
        [InlineData("returns --open --date today", 2)]
        [InlineData("returns --open --to today", 2)]
        [InlineData("returns --date 2026-11-01 --to 2026-12-02", 2)]
        [InlineData("rientri --date today", 2)]
        [InlineData("documents --date today --site outlet --env dev", 1)]
        public void Usage_is_checked_before_any_call(string line, int exit)
        {
            (int code, string output, string error) = api.Run(line);

            Assert.Equal(exit, code);
            // Usage text goes to standard output only for help or an empty command line. For
            // example, the empty line exits 2 yet prints usage and no error prefix.
            Assert.Equal(exit == 0 || line.Length == 0, output.Contains("Usage:"));
            // Every other non-zero exit writes a message that starts with the error prefix.
            Assert.Equal(exit != 0 && line.Length > 0, error.StartsWith("error: "));
        }

        [Fact]
        public void Config_shows_sites_or_where_it_looks()
        {
            string missing = Path.Combine(Path.GetTempPath(), "evnevex-none.json");
            // The test assembly itself serves as a config file that is not JSON.
            string notJson = typeof(JobTests).Assembly.Location;
            string output = api.Run("config").Out;
            (int badExit, _, string badError) = api.Run("config", config: notJson);

            // The dev line shows its URL and a dash, and a stage line appears although the written
            // config sets no stage URL.
            Assert.Matches(@"default: shop/prod\n  shop \(api: nop\)\n    dev +http://127\.0\.0\.1:9/ +-\n    stage +\(no url\)", output);
            Assert.Contains("outlet (api: gestione)", output);
            // A missing config file is not an error: the program names the path it looked at and a
            // default with no site.
            Assert.Equal((0, $"config:  {missing}\ndefault: -/prod\n", string.Empty), api.Run("config", config: missing));
            Assert.Equal(1, badExit);
            Assert.StartsWith($"error: config file {notJson} ", badError);
            Assert.Equal(2, api.Run("login", config: missing).Exit);
        }

        [Theory]
        [InlineData("login --site shop --env prod")]
        [InlineData("logout --site shop --env prod")]
        public void Credential_manager_is_windows_only(string line)
        {
            (int exit, _, string error) = api.Run(line);

            // The expected exit and message hold only where the program reports Credential Manager
            // as Windows-only.
            Assert.Equal(1, exit);
            Assert.Contains("Windows-only", error);
        }

        [Fact]
        public void Documents_lists_a_span_and_narrows_it()
        {
            (int exit, string output, string error) = api.Run("documents --date 2026-12-01 --to 2026-12-03");

            Assert.Equal((0, string.Empty), (exit, error));
            // The header gives the count, target and period, then a blank line comes before the
            // first document.
            Assert.StartsWith("# 5 document(s) — shop/prod — document date 2026-12-01..2026-12-03\n\nDDT D-2026-0411", output);
            Assert.Contains("[kit, components 299.9]\n      2  PENTOLA-24             x1   @ 0 (ex VAT 0, UCT PZ)  [component of line 1]", output);
            Assert.Contains("Storno S-2026-0005 of 2026-12-03T00:00:00 | order 1001251 placed 2026-12-02T21:15:00 | store MI01 | CANCELLED", output);
            Assert.StartsWith("# 2 document(s) — shop/prod — document date 2026-12-01\n", api.Run("documents --date 01/12/2026").Out);
            // The site name and the --type values are matched ignoring case.
            Assert.StartsWith("# 2 document(s) — outlet/prod", api.Run("documents --date 2026-12-01 --to 2026-12-03 --site OUTLET --type fattura,NC").Out);
            Assert.StartsWith("# 2 document(s)", api.Run("documents --date 2026-12-01 --to 2026-12-03 --order 1001240").Out);
            Assert.StartsWith("# 3 document(s)", api.Run("documents --date 2026-12-01 --to 2026-12-03 --pv MI01").Out);
        }

        [Fact]
        public void Json_shows_every_field_with_personal_data_scrambled()
        {
            (int exit, string output, string error) = api.Run("documents --date 2026-12-01 --type ddt --json");
            // With --type ddt this day has exactly one document, so Single fails if the filter
            // lets more through.
            JsonNode document = JsonNode.Parse(output)!.AsArray().Single()!;

            Assert.Equal((0, string.Empty), (exit, error));
            // Scrambled personal fields keep their shape: capitals, lowercase runs, accented
            // letters, apostrophes and the digit groups of the phone.
            Assert.Matches(@"^[A-Z][a-z]{5}ò [A-Z]'[A-Z][a-z]{9} \+\d\d \d{3} \d{7}$", $"{document["Cliente"]!["Nome"]} {document["Cliente"]!["Cognome"]} {document["Cliente"]!["Telefono"]}");
            Assert.DoesNotContain("Niccol", output);
            Assert.DoesNotContain("1234567", output);
            Assert.Equal("<present>", (string)document["Pagamento"]!["Carta"]!);
            // The tracking link keeps everything up to its first query parameter.
            Assert.StartsWith("https://tracking.example/t?n=5512&", (string)document["Spedizione"]!);
            Assert.DoesNotContain("Alessandro", output);
            // Article codes are kept as they are.
            Assert.Equal("KIT-CUCINA-3", (string)document["Dettaglio"]![0]!["CodiceArticolo"]!);
        }

        [Fact]
        public void Api_failures_are_errors()
        {
            (int wrongExit, _, string wrongError) = api.Run("documents --date today", key: "wrong");
            (int noKeyExit, _, string noKeyError) = api.Run("rientri", key: null);
            (int downExit, _, string downError) = api.Run("rientri --env dev");

            Assert.Equal(1, wrongExit);
            Assert.Contains(" 401 ", wrongError);
            Assert.Equal(1, noKeyExit);
            Assert.Contains("EVNEVEX_API_KEY", noKeyError);
            Assert.Equal(1, downExit);
            Assert.StartsWith("error: request failed: ", downError);
        }

        [Fact]
        public void Returns_by_update_day_or_open()
        {
            string output = api.Run("returns --date 2026-12-01 --to 2026-12-03").Out;
            string open = api.Run("returns --open --site outlet").Out;

            Assert.StartsWith("# 3 return request(s) — shop/prod — last update 2026-12-01..2026-12-03", output);
            Assert.Contains("return 501 DifettoDiConformità Aperto | order 1001234 Complete | created 2026-12-01 09:12 updated 2026-12-02 10:30\n    PADELLA-28             x1\n    2026-12-01 09:12 Cliente: Il manico si è staccato.\n    2026-12-02 10:30 Controller:", output);
            Assert.Contains("return 503 DannoDaTrasporto Annullato | order 1001251 Cancelled", output);
            Assert.StartsWith("# 2 return request(s) — outlet/prod", open);
            // Code 9 has no name and prints raw, and the order state is named by the outlet site's
            // API kind.
            Assert.Contains("return 497 9 Aperto | order 1000987 Delivered", open);
            Assert.StartsWith("# 1 return request(s)", api.Run("returns --date 2026-12-01 --to 2026-12-03 --number 502").Out);
            Assert.StartsWith("# 0 return request(s)", api.Run("returns --open --order 1001240").Out);
            // The customer name in the returns JSON is scrambled too.
            Assert.NotEqual("Zoë Dell'Acqua", (string)JsonNode.Parse(api.Run("returns --date 2026-12-03 --order 1001240 --json").Out)![0]!["Cliente"]!["Nome"]!);
        }

        [Fact]
        public void Rientri_lists_returned_products_and_narrows_them()
        {
            string output = api.Run("rientri").Out;

            Assert.StartsWith("# 4 returned product(s) — shop/prod", output);
            Assert.Contains("pratica 501 | PADELLA-28 x1 Padella antiaderente 28 cm | received 2026-12-04 10:00 at Magazzino | refund InGestione | pending", output);
            Assert.Contains("received 2026-12-03 at Vettore | refund Gestito | handled", output);
            // Only the two unhandled rows remain, each ending in pending.
            Assert.Matches(@"^# 2 returned product\(s\) — shop/prod — pending\n(pratica .* \| pending\n){2}$", api.Run("rientri --pending").Out);
            Assert.StartsWith("# 1 returned product(s)", api.Run("rientri --sku padella-28").Out);
            // The --json output is the filtered array: two rows for that pratica.
            Assert.Equal(2, JsonNode.Parse(api.Run("rientri --pratica 497 --json").Out)!.AsArray().Count);
        }
    }
}
