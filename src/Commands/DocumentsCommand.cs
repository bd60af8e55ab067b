/*
 * Validates the options, fetches the documents of the span from the shop API, drops those that
 * fail any given --type, --order or --pv filter, and hands the rest to ShopApi.Print with a
 * DocumentFormatter writer. Every usage check runs before the target is resolved or any request is
 * made.
 */
using System.Text.Json.Nodes;
using EvneVex.Infrastructure;
using EvneVex.Output;

namespace EvneVex.Commands
{
    /// <summary>evnevex documents: the documents issued on a day or a span of at most 7 days.</summary>
    internal static class DocumentsCommand
    {
        /// <summary>--type names, ignoring case, and the TipoDocumento each stands for.</summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ddt"] = "DDT",
            ["ricevuta"] = "DDTValorizzato",
            ["fattura"] = "Fattura",
            ["nc"] = "NotaDiCredito",
            ["storno"] = "Storno",
        };

        public static async Task<int> RunAsync(Args args, CancellationToken ct)
        {
            args.Allow("date", "to", "type", "order", "pv", "json");
            (string from, string to, string period) = args.Period(7);
            // Each comma-separated name is trimmed and mapped to its TipoDocumento. An unknown or
            // empty name exits with code 2; a trailing comma, as in "ddt,", gives an empty name.
            // The set ignores case when checked against each document.
            HashSet<string>? types = args.Get("type")?.Split(',', StringSplitOptions.TrimEntries)
                .Select(x => Types.GetValueOrDefault(x) ?? throw new CliException($"unknown --type '{x}' (ddt, ricevuta, fattura, nc, storno)", exitCode: 2))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string? order = args.Get("order");
            string? store = args.Get("pv");
            (CliConfig config, string site, string env) = Cli.ResolveTarget(args);

            JsonArray documents = await ShopApi.GetAsync(config, site, env, $"documents?from={from}&to={to}", ct);
            // A document is kept only if it passes every filter that was given. An absent option
            // filters nothing.
            documents.RemoveAll(x => (types is not null && !types.Contains(Fmt.V(x?["DatiGeneraliDocumento"]?["TipoDocumento"])))
                || (order is not null && Fmt.V(x?["Ordine"]) != order)
                || (store is not null && Fmt.V(x?["Negozio"]) != store));
            return ShopApi.Print(args, documents, "documents", output => DocumentFormatter.Write(output, documents, $"{site}/{env}", period));
        }
    }
}
