/*
 * Fetches every returned-product row from the shop API with no date limit and narrows them by
 * --sku, --pratica or --pending. It prints one line per row, ending in its handled or pending
 * state.
 */
using System.Text.Json.Nodes;
using EvneVex.Infrastructure;
using EvneVex.Output;

namespace EvneVex.Commands
{
    /// <summary>evnevex rientri: the products physically returned, one row each.</summary>
    internal static class RientriCommand
    {
        public static async Task<int> RunAsync(Args args, CancellationToken ct)
        {
            args.Allow("sku", "pratica", "pending", "json");
            string? sku = args.Get("sku");
            string? pratica = args.Get("pratica");
            bool pending = args.Has("pending");
            (CliConfig config, string site, string env) = Cli.ResolveTarget(args);

            JsonArray rientri = await ShopApi.GetAsync(config, site, env, "rientri", ct);
            // SKU matches ignoring case, so padella-28 finds PADELLA-28, while --pratica must
            // match exactly. --pending drops rows whose Gestito is the JSON value true, so a
            // string "true" still counts as pending.
            rientri.RemoveAll(x => (sku is not null && !Fmt.V(x?["Sku"]).Equals(sku, StringComparison.OrdinalIgnoreCase))
                || (pratica is not null && Fmt.V(x?["Pratica"]) != pratica)
                || (pending && Fmt.True(x?["Gestito"])));
            return ShopApi.Print(args, rientri, "rientri", output =>
            {
                output.WriteLine($"# {rientri.Count} returned product(s) — {site}/{env} — " + (pending ? "pending" : "all"));
                foreach (JsonObject row in rientri.OfType<JsonObject>())
                {
                    // The filter and the last column both read Gestito through Fmt.True, so the
                    // pending count and the labels agree.
                    output.WriteLine(
                        $"pratica {Fmt.V(row["Pratica"])} | {Fmt.V(row["Sku"])} x{Fmt.V(row["Quantita"])} {Fmt.V(row["Descrizione"])} | received {Fmt.Date(row["DataRientro"])} at {Fmt.Luogo(row["Luogo"])}"
                        + $" | refund {Fmt.Indennizzo(row["Indennizzo"])} | " + (Fmt.True(row["Gestito"]) ? "handled" : "pending"));
                }
            });
        }
    }
}
