using System.Globalization;

namespace EvneVex.Infrastructure
{
    /// <summary>
    /// The command line: the first word that is not an option is the command. "--name value" gives
    /// a value; "--name" followed by another option or by nothing is a flag.
    /// </summary>
    internal sealed class Args
    {
        private static readonly string[] DayFormats = { "yyyy-MM-dd", "dd/MM/yyyy" };

        private readonly Dictionary<string, string?> options = new Dictionary<string, string?>();
        private readonly List<string> words = new List<string>();

        public Args(string[] argv)
        {
            for (int i = 0; i < argv.Length; i++)
            {
                if (!argv[i].StartsWith("--", StringComparison.Ordinal))
                {
                    words.Add(argv[i]);
                    continue;
                }

                bool hasValue = i + 1 < argv.Length && !argv[i + 1].StartsWith("--", StringComparison.Ordinal);
                options[argv[i][2..]] = hasValue ? argv[++i] : null;
            }
        }

        public string? Command => words.FirstOrDefault();

        public bool Has(string name) => options.ContainsKey(name);

        /// <summary>The option's value, or null when it is absent. An option given without its value is a usage error.</summary>
        public string? Get(string name)
        {
            return options.TryGetValue(name, out string? value)
                ? value ?? throw new CliException($"--{name} needs a value", exitCode: 2)
                : null;
        }

        /// <summary>Any option but these and the global ones, or a second bare word, is a usage error.</summary>
        public void Allow(params string[] names)
        {
            string? unknown = options.Keys.FirstOrDefault(x => !names.Contains(x) && x is not ("site" or "env" or "help"));
            if (unknown is not null)
            {
                throw new CliException($"unknown option --{unknown} for {Command} (evnevex --help)", exitCode: 2);
            }

            if (words.Count > 1)
            {
                throw new CliException($"unexpected '{words[1]}' after {Command} (evnevex --help)", exitCode: 2);
            }
        }

        /// <summary>
        /// --date (required) and --to (default: --date) as yyyy-MM-dd, with the span shown as
        /// "2026-12-01" or "2026-12-01..2026-12-03". At most <paramref name="maxDays"/> days, both ends included.
        /// </summary>
        public (string From, string To, string Shown) Period(int maxDays)
        {
            DateOnly from = Day("date", Get("date") ?? throw new CliException("--date is required", exitCode: 2));
            DateOnly to = Get("to") is string text ? Day("to", text) : from;
            if (to < from)
            {
                throw new CliException("--to comes before --date", exitCode: 2);
            }

            if (to.DayNumber - from.DayNumber >= maxDays)
            {
                throw new CliException($"at most {maxDays} days per call", exitCode: 2);
            }

            string first = from.ToString(DayFormats[0], CultureInfo.InvariantCulture);
            string last = to.ToString(DayFormats[0], CultureInfo.InvariantCulture);
            return (first, last, from == to ? first : first + ".." + last);
        }

        private static DateOnly Day(string name, string text)
        {
            DateOnly today = DateOnly.FromDateTime(DateTime.Now);
            return text.ToLowerInvariant() switch
            {
                "today" => today,
                "yesterday" => today.AddDays(-1),
                _ => DateOnly.TryParseExact(text, DayFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
                    ? day
                    : throw new CliException($"--{name} '{text}' is not a day (yyyy-MM-dd, dd/MM/yyyy, today, yesterday)", exitCode: 2),
            };
        }
    }
}
