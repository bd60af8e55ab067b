/*
 * Lists return requests in one of two ways: by a last-update span of at most 31 days, or, with
 * --open, through the API's open query. It narrows them by order and request number and prints
 * each request with its products and messages through an inline writer passed to ShopApi.Print.
 */
using System.Text.Json.Nodes;
using EvneVex.Infrastructure;
using EvneVex.Output;

namespace EvneVex.Commands
{
    /// <summary>evnevex returns: return requests by last update day, or the open ones.</summary>
    internal static class ReturnsCommand
    {
        public static async Task<int> RunAsync(Args args, CancellationToken ct)
        {
            args.Allow("date", "to", "open", "order", "number", "json");
            bool open = args.Has("open");
            // Exactly one of --open and --date must be given, and --to only goes with --date.
            // Giving both or neither makes the two sides equal, and --open with --to is caught
            // separately; all of these exit with code 2.
            if (open == args.Has("date") || (open && args.Has("to")))
            {
                throw new CliException("give either --date <day> [--to <day>] or --open", exitCode: 2);
            }

            (string from, string to, string period) = open ? default : args.Period(31);
            string? order = args.Get("order");
            string? number = args.Get("number");
            (CliConfig config, string site, string env) = Cli.ResolveTarget(args);

            JsonArray returns = await ShopApi.GetAsync(config, site, env, open ? "returns?open=true" : $"returns?from={from}&to={to}", ct);
            returns.RemoveAll(x => (order is not null && Fmt.V(x?["Ordine"]) != order) || (number is not null && Fmt.V(x?["Numero"]) != number));
            // Fmt.Order names order states by the site's API kind, so the same code can print
            // differently per site.
            SiteApi api = config.Api(site);
            return ShopApi.Print(args, returns, "returns", output =>
            {
                output.WriteLine($"# {returns.Count} return request(s) — {site}/{env} — " + (open ? "open, and closed today" : "last update " + period));
                foreach (JsonObject request in returns.OfType<JsonObject>())
                {
                    output.WriteLine();
                    output.WriteLine(
                        $"return {Fmt.V(request["Numero"])} {Fmt.Tipo(request["Tipo"])} {Fmt.V(request["Stato"])} | order {Fmt.V(request["Ordine"])} {Fmt.Order(request["StatoOrdine"], api)}"
                        + $" | created {Fmt.Date(request["DataCreazione"])} updated {Fmt.Date(request["DataUltimaModifica"])}");
                    // A missing or non-array Prodotti or Messaggi prints no lines, and entries
                    // that are not objects are skipped.
                    foreach (JsonObject product in (request["Prodotti"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        output.WriteLine($"    {Fmt.V(product["Sku"]),-22} x{Fmt.V(product["Quantita"])}");
                    }

                    foreach (JsonObject message in (request["Messaggi"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        output.WriteLine($"    {Fmt.Date(message["Data"])} {Fmt.Origine(message["Origine"])}: {Fmt.V(message["Testo"])}");
                    }
                }
            });
        }
    }
}
