using System.Text.Json;

namespace EvneVex.Infrastructure
{
    /// <summary>The kind of API a site runs, which decides how order statuses read.</summary>
    internal enum SiteApi
    {
        Nop,
        Gestione,
    }

    /// <summary>
    /// The config file: EVNEVEX_CONFIG, else &lt;ApplicationData&gt;/evnevex/config.json. Each site maps
    /// its environments to base URLs, and "api" to its <see cref="SiteApi"/>.
    /// </summary>
    internal sealed class CliConfig
    {
        public static readonly string[] Environments = { "dev", "stage", "prod" };

        public static string FilePath => Environment.GetEnvironmentVariable("EVNEVEX_CONFIG") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evnevex", "config.json");

        public string? DefaultSite { get; set; }

        public string DefaultEnv { get; set; } = "prod";

        public Dictionary<string, Dictionary<string, string>> Sites { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>A missing file is an empty config; one that does not parse is an error naming it.</summary>
        public static CliConfig Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                return new CliConfig();
            }

            try
            {
                return JsonSerializer.Deserialize<CliConfig>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new CliConfig();
            }
            catch (JsonException error)
            {
                throw new CliException($"config file {path} is not valid: {error.Message}");
            }
        }

        public SiteApi Api(string site) =>
            Find(Site(site), "api") is string api && api.Equals("gestione", StringComparison.OrdinalIgnoreCase) ? SiteApi.Gestione : SiteApi.Nop;

        /// <summary>The site's URL for env; site and env are matched ignoring case.</summary>
        public string BaseUrl(string site, string env) =>
            Find(Site(site), env) is { Length: > 0 } url ? url : throw new CliException($"site '{site}' has no URL for {env} in {FilePath}");

        private Dictionary<string, string> Site(string site) =>
            Find(Sites, site) ?? throw new CliException($"unknown site '{site}' (evnevex config lists them)", exitCode: 2);

        private static T? Find<T>(Dictionary<string, T> map, string key) =>
            map.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
