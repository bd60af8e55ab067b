/*
 * Renders a JSON array of documents as a plain-text summary. It writes one header line with the
 * count, target and period, then a block of lines for each object in the array: document header,
 * totals, payment, shipping and ids. When a detail array is present, the block adds one indented
 * row per line item. Array entries that are not JSON objects are skipped. Every field passes
 * through V, so a missing value prints as "-" and the layout keeps its shape when fields are
 * absent.
 */
using System.Text.Json.Nodes;

namespace EvneVex.Output
{
    internal static class DocumentFormatter
    {
        /// <summary>
        /// Maps document type codes to display labels, matched case-insensitively; a code not
        /// listed is printed as it came, because the code itself is the default of
        /// GetValueOrDefault.
        /// </summary>
        private static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DDT"] = "DDT",
            ["DDTValorizzato"] = "Ricevuta",
            ["Fattura"] = "Fattura",
            ["NotaDiCredito"] = "Nota di credito",
            ["Storno"] = "Storno",
        };

        public static void Write(TextWriter output, JsonArray documents, string target, string period)
        {
            output.WriteLine($"# {documents.Count} document(s) — {target} — document date {period}");
            foreach (JsonObject document in documents.OfType<JsonObject>())
            {
                JsonNode? header = document["DatiGeneraliDocumento"];
                JsonNode? payment = document["Pagamento"];
                string type = V(header?["TipoDocumento"]);
                output.WriteLine();
                output.WriteLine(
                    $"{TypeNames.GetValueOrDefault(type, type)} {V(header?["Numero"])} of {V(header?["Data"])} | order {V(document["Ordine"])} placed {V(document["DataDiInserimento"])} | store {V(document["Negozio"])}"
                    + ((document["Annullato"]?.GetValue<bool>() ?? false) ? " | CANCELLED" : string.Empty));
                output.WriteLine($"  total {V(header?["ImportoTotaleDocumento"])}  bonifico {V(header?["ImportoBonifico"])}  bonus {V(header?["ImportoBonus"])}  voucher {V(header?["Voucher"])}");
                output.WriteLine($"  payment {V(payment?["Tipo"])}  tx {V(payment?["TransactionId"])}  card {V(payment?["Carta"])}");
                output.WriteLine($"  shipment {V(document["Spedizione"])}  carrier {V(header?["Vettore"])}  shipped {V(header?["Spedizione"])}  delivered {V(header?["Consegna"])}");
                output.WriteLine("  order guid " + V(document["Id"]) + "  customer " + V(document["Cliente"]?["Id"]));
                if (document["Dettaglio"] is JsonArray lines)
                {
                    foreach (JsonObject line in lines.OfType<JsonObject>())
                    {
                        // A kit line shows its components' amount, a kit component points at its
                        // parent line number, and a line that is neither gets no suffix. Composto
                        // is tested first, so a line flagged as both is shown as a kit.
                        string kit = (line["Composto"]?.GetValue<bool>() ?? false)
                            ? "  [kit, components " + V(line["ImportoComponentiIvaInclusa"]) + "]"
                            : (line["ComponenteKit"]?.GetValue<bool>() ?? false) ? "  [component of line " + V(line["Padre"]) + "]" : string.Empty;
                        // Progressivo is right-aligned in 3 columns and the article code
                        // left-aligned in 22, so rows line up as long as values fit those widths.
                        output.WriteLine($"    {V(line["Progressivo"]),3}  {V(line["CodiceArticolo"]),-22} x{V(line["Quantita"]),-3} @ {V(line["PrezzoUnitario"])} (ex VAT {V(line["PrezzoIVAEsclusa"])}, UCT {V(line["UCT"])}){kit}");
                    }
                }
            }
        }

        /// <summary>
        /// Strings come back without JSON quotes and other values as JSON text (a number 12.5 gives
        /// 12.5). A missing node, a JSON null or an empty string gives "-".
        /// </summary>
        private static string V(JsonNode? node)
        {
            string? text = node is JsonValue value && value.TryGetValue(out string? raw)
                ? raw
                : node?.ToJsonString();
            return string.IsNullOrEmpty(text) ? "-" : text;
        }
    }
}
