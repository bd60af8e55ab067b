/*
 * Checks in-process the rules the commands depend on: how Args reads options and periods, how
 * FieldPolicy scrambles each kind of field, and how Fmt turns codes and values into text.
 */
using System.Text.Json.Nodes;
using EvneVex.Infrastructure;
using EvneVex.Output;
using EvneVex.Scrambling;

namespace EvneVex.Tests
{
    /// <summary>The rules the jobs rest on: options and days, scrambling, and the names of codes.</summary>
    public sealed class RuleTests
    {
        [Fact]
        public void Options_take_a_value_unless_another_option_follows()
        {
            // --json is followed by another option, so it takes no value; --pv ends the line, so
            // asking for its value fails with exit 2.
            Args args = new Args(["documents", "--json", "--date", "today", "--pv"]);

            Assert.Equal("documents", args.Command);
            Assert.True(args.Has("json"));
            Assert.Equal("today", args.Get("date"));
            Assert.Null(args.Get("order"));
            Assert.Equal(2, Assert.Throws<CliException>(() => args.Get("pv")).ExitCode);
            // Allow rejects the line because --pv is not in the allowed list.
            Assert.Equal(2, Assert.Throws<CliException>(() => args.Allow("date", "json")).ExitCode);
        }

        [Fact]
        public void A_period_spans_at_most_the_given_days_both_ends_included()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");

            // The first to the seventh day of a month is seven days counting both ends, so
            // Period(7) accepts it. The label joins the two days with two dots.
            Assert.Equal(("2026-12-01", "2026-12-07", "2026-12-01..2026-12-07"), new Args(["x", "--date", "01/12/2026", "--to", "2026-12-07"]).Period(7));
            Assert.Equal((yesterday, today, yesterday + ".." + today), new Args(["x", "--date", "yesterday", "--to", "Today"]).Period(7));
            // Without --to the period is the single day, shown once.
            Assert.Equal(("2026-02-28", "2026-02-28", "2026-02-28"), new Args(["x", "--date", "28/02/2026"]).Period(1));
        }

        [Fact]
        public void Each_mode_scrambles_its_own_way()
        {
            // Keys match paths ignoring case, as a.Name reaches A.Name, and a trailing [] reaches
            // every element of an array.
            FieldPolicy policy = new FieldPolicy(new Dictionary<string, FieldMode>
            {
                ["Keep"] = FieldMode.Keep,
                ["a.Name"] = FieldMode.Scramble,
                ["A.Phone[]"] = FieldMode.ScrambleDigits,
                ["Card"] = FieldMode.Presence,
                ["Empty"] = FieldMode.Presence,
                ["Link"] = FieldMode.Tracking,
                ["Plain"] = FieldMode.Tracking,
            });
            JsonNode root = JsonNode.Parse("""
                { "Keep": "Rossi", "A": { "Name": "D'Angelò 12", "Phone": ["+39 02-55"] }, "Card": 4111, "Empty": "",
                  "Link": "https://t?n=12&cap=20100", "Plain": "https://t?n=12", "Other": "Bianchi 7", "Null": null }
                """)!;
            HashSet<string> unclassified = new HashSet<string>();

            policy.Apply(root, unclassified);

            Assert.Equal("Rossi", (string)root["Keep"]!);
            // Scramble swaps letters but keeps case, apostrophes, accented letters, spaces and
            // digits.
            Assert.Matches(@"^[A-Z]'[A-Z][a-z]{4}ò 12$", (string)root["A"]!["Name"]!);
            // ScrambleDigits changes only digits, keeping the plus sign, spaces and dashes.
            Assert.Matches(@"^\+\d\d \d\d-\d\d$", (string)root["A"]!["Phone"]![0]!);
            // Presence turns any non-empty value, even a number, into FieldPolicy.Present, but
            // leaves an empty string empty.
            Assert.Equal(FieldPolicy.Present, (string)root["Card"]!);
            Assert.Equal(string.Empty, (string)root["Empty"]!);
            // Tracking keeps the first parameter and replaces the second with a name and value of
            // the same lengths. A link with one parameter is unchanged.
            Assert.Matches(@"^https://t\?n=12&[a-z]{3}=\d{5}$", (string)root["Link"]!);
            Assert.Equal("https://t?n=12", (string)root["Plain"]!);
            Assert.Matches(@"^[A-Z][a-z]{6} 7$", (string)root["Other"]!);
            Assert.NotEqual("Bianchi 7", (string)root["Other"]!);
            Assert.Null(root["Null"]);
            // Fields with no rule are still scrambled keeping their shape, nulls stay null, and
            // both paths are reported as unclassified.
            Assert.Equal(["Other", "Null"], unclassified);
        }

        [Fact]
        public void Codes_are_named_or_printed_raw()
        {
            JsonNode? Parse(string json) => JsonNode.Parse(json);

            // Known codes get names and unknown ones print raw. Order states are named per
            // SiteApi, so 30 is named only for Nop and 3 only for Gestione.
            Assert.Equal("DifettoDiConformità", Fmt.Tipo(Parse("4")));
            Assert.Equal("8", Fmt.Tipo(Parse("8")));
            Assert.Equal("-1", Fmt.Luogo(Parse("-1")));
            Assert.Equal("Complete", Fmt.Order(Parse("30"), SiteApi.Nop));
            Assert.Equal("3", Fmt.Order(Parse("3"), SiteApi.Nop));
            Assert.Equal("Shipped", Fmt.Order(Parse("3"), SiteApi.Gestione));
            Assert.Equal("30", Fmt.Order(Parse("30"), SiteApi.Gestione));
            // Fmt.True accepts only a JSON boolean, not the string true. Fmt.Date drops a midnight
            // time and prints a dash for null.
            Assert.False(Fmt.True(Parse("\"true\"")));
            Assert.Equal("2026-12-01", Fmt.Date(Parse("\"2026-12-01T00:00:00\"")));
            Assert.Equal("-", Fmt.Date(null));
        }
    }
}
