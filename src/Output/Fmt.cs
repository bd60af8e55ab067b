/*
 * Turns JSON values from API responses into display text: raw strings, boolean tests, compact
 * dates and names for numeric enum codes. Each helper falls back to V, so an unknown code or
 * unparsable value is shown as it came rather than causing a failure.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using EvneVex.Infrastructure;

namespace EvneVex.Output
{
    /// <summary>String and enum conversion shared by the commands.</summary>
    internal static class Fmt
    {
        /// <summary>
        /// Enum name tables are indexed by the numeric code, so position is the code: for TipoReso,
        /// 0 is None and 3 is DannoOcculto.
        /// </summary>
        private static readonly string[] TipoReso = { "None", "Recesso", "DannoDaTrasporto", "DannoOcculto", "DifettoDiConformità", "ErroreInterno", "ProdottoNonDisponibile", "Smarrimento" };
        private static readonly string[] LuoghiRientro = { "None", "Vettore", "Magazzino", "CAT", "Cliente" };
        private static readonly string[] StatoIndennizzo = { "None", "InGestione", "Gestito" };
        private static readonly string[] OrigineMessaggio = { "Controller", "Cliente" };
        /// <summary>
        /// Nop statuses are sparse codes, hence a dictionary; the Gestione statuses are a
        /// zero-based table used through Enum.
        /// </summary>
        private static readonly Dictionary<int, string> NopOrderStatus = new Dictionary<int, string> { [10] = "Pending", [20] = "Processing", [30] = "Complete", [40] = "Cancelled" };
        private static readonly string[] GestioneOrderStatus = { "Created", "Confirmed", "Pending", "Shipped", "Delivered" };

        public static string V(JsonNode? node)
        {
            string? text = node is JsonValue value && value.TryGetValue(out string? raw)
                ? raw
                : node?.ToJsonString();
            return string.IsNullOrEmpty(text) ? "-" : text;
        }

        /// <summary>
        /// Gives true only for a JSON boolean true; missing, null, false or any non-boolean value
        /// gives false.
        /// </summary>
        public static bool True(JsonNode? node) => node is JsonValue value && value.TryGetValue(out bool flag) && flag;

        public static string Date(JsonNode? node)
        {
            string text = V(node);
            // Parses with the invariant culture and keeps the kind. A value at exactly midnight
            // prints as yyyy-MM-dd and any other time adds HH:mm. Text that does not parse,
            // including "-", is returned unchanged.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date)
                ? date.TimeOfDay == TimeSpan.Zero
                    ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                : text;
        }

        public static string Tipo(JsonNode? node) => Enum(node, TipoReso);

        public static string Luogo(JsonNode? node) => Enum(node, LuoghiRientro);

        public static string Indennizzo(JsonNode? node) => Enum(node, StatoIndennizzo);

        public static string Origine(JsonNode? node) => Enum(node, OrigineMessaggio);

        /// <summary>
        /// With the Gestione API a code indexes GestioneOrderStatus, so 1 gives Confirmed.
        /// Otherwise 20 gives Processing, an unlisted integer such as 50 prints as "50", and a
        /// non-integer value goes through V.
        /// </summary>
        public static string Order(JsonNode? node, SiteApi api) => api == SiteApi.Gestione
            ? Enum(node, GestioneOrderStatus)
            : node is JsonValue value && value.TryGetValue(out int status)
                ? NopOrderStatus.GetValueOrDefault(status, status.ToString(CultureInfo.InvariantCulture))
                : V(node);

        private static string Enum(JsonNode? node, string[] names)
        {
            // Negative or too-large indices and non-integer values fall back to V, so Tipo of 8
            // prints "8".
            return node is JsonValue value && value.TryGetValue(out int index) && index >= 0 && index < names.Length
                ? names[index]
                : V(node);
        }
    }
}
