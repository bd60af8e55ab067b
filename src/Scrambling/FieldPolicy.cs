/*
 * Anonymises a parsed JSON response in place, following one endpoint's table of field paths and
 * modes from the embedded fields.json. Apply walks the tree recursively, building paths such as
 * Cliente.Nome or Dettaglio[].CodiceArticolo. Transform receives every leaf and keeps it,
 * scrambles it, masks it or scrambles part of it. A leaf whose path is not in the table is added
 * to the caller's unclassified set and scrambled as letters, so new fields default to being hidden
 * rather than shown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvneVex.Scrambling
{
    internal sealed class FieldPolicy
    {
        /// <summary>
        /// Replacement value for fields in presence mode; it shows only that a value was there.
        /// </summary>
        public const string Present = "<present>";

        private readonly Dictionary<string, FieldMode> fields;

        public FieldPolicy(IEnumerable<KeyValuePair<string, FieldMode>> fields)
        {
            // Paths match case-insensitively, and two entries differing only by case make this
            // constructor throw, because the dictionary rejects duplicate keys.
            this.fields = new Dictionary<string, FieldMode>(fields, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Reads one endpoint's section of the embedded `fields.json`.</summary>
        public static FieldPolicy Load(string endpoint)
        {
            using Stream stream = typeof(FieldPolicy).Assembly.GetManifestResourceStream("EvneVex.fields.json")
                ?? throw new InvalidOperationException("embedded fields.json not found");
            // Comments in the embedded file are skipped during parsing instead of causing an
            // error.
            JsonNode file = JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })
                ?? throw new InvalidOperationException("fields.json is empty");
            JsonObject section = file[endpoint] as JsonObject
                ?? throw new InvalidOperationException("fields.json has no section '" + endpoint + "'");
            // Each entry's value must be a mode string; a missing or unknown mode stops loading
            // with the path in the message.
            return new FieldPolicy(section.Select(x => KeyValuePair.Create(x.Key, ParseMode(x.Key, x.Value?.GetValue<string>()))));
        }

        private static FieldMode ParseMode(string path, string? mode) => mode switch
        {
            "keep" => FieldMode.Keep,
            "scramble" => FieldMode.Scramble,
            "scramble+digits" => FieldMode.ScrambleDigits,
            "presence" => FieldMode.Presence,
            "tracking" => FieldMode.Tracking,
            _ => throw new InvalidOperationException($"fields.json: unknown mode '{mode}' for '{path}'"),
        };

        public void Apply(JsonNode root, ISet<string> unclassified)
        {
            Visit(root, string.Empty, unclassified);
        }

        private void Visit(JsonNode node, string path, ISet<string> unclassified)
        {
            if (node is JsonObject obj)
            {
                // Iterates over a snapshot, because replacing obj[key] while enumerating the
                // object itself would invalidate the enumeration.
                foreach ((string key, JsonNode? child) in obj.ToList())
                {
                    // Top-level keys have no prefix; nested keys are joined with dots.
                    string childPath = path.Length == 0 ? key : path + "." + key;
                    if (child is JsonObject or JsonArray)
                    {
                        Visit(child, childPath, unclassified);
                        continue;
                    }

                    JsonNode? transformed = Transform(child, childPath, unclassified);
                    if (!ReferenceEquals(transformed, child))
                    {
                        obj[key] = transformed;
                    }
                }

                return;
            }

            // A scalar root is left as it is; only leaves inside objects or arrays are
            // transformed.
            if (node is not JsonArray array)
            {
                return;
            }

            // All items of an array share one path ending in [], so a root array's items use []
            // and an array nested inside Dettaglio items gives Dettaglio[][].
            string itemPath = path + "[]";
            for (int i = 0; i < array.Count; i++)
            {
                JsonNode? child = array[i];
                if (child is JsonObject or JsonArray)
                {
                    Visit(child, itemPath, unclassified);
                    continue;
                }

                JsonNode? transformed = Transform(child, itemPath, unclassified);
                if (!ReferenceEquals(transformed, child))
                {
                    array[i] = transformed;
                }
            }
        }

        private JsonNode? Transform(JsonNode? leaf, string path, ISet<string> unclassified)
        {
            // Each unknown path enters the set once and is then handled as Scramble, which changes
            // letters only.
            if (!fields.TryGetValue(path, out FieldMode mode))
            {
                unclassified.Add(path);
                mode = FieldMode.Scramble;
            }

            // JSON null leaves are not JsonValue instances, so they pass through unchanged after
            // their path has been classified.
            if (mode == FieldMode.Keep || leaf is not JsonValue value)
            {
                return leaf;
            }

            bool isString = value.TryGetValue(out string? text);
            switch (mode)
            {
                case FieldMode.Presence:
                    // Numbers, booleans and non-empty strings become <present>; an empty string
                    // stays empty, so emptiness is still visible.
                    return !isString || !string.IsNullOrEmpty(text) ? JsonValue.Create(Present) : leaf;
                case FieldMode.Tracking:
                {
                    // Tracking keeps the text before the first '&' and scrambles from there on,
                    // digits included: abc&id=12 keeps abc& and the rest becomes random letters
                    // and digits with = kept. Without '&', or for a non-string value, the leaf is
                    // kept.
                    int separator = isString ? text!.IndexOf('&', StringComparison.Ordinal) : -1;
                    return separator >= 0
                        ? JsonValue.Create(text![..separator] + Scrambler.Scramble(text[separator..], digits: true))
                        : leaf;
                }
            }

            // Scramble and ScrambleDigits rewrite strings only; numbers and booleans under these
            // modes keep their values.
            return isString ? JsonValue.Create(Scrambler.Scramble(text!, mode == FieldMode.ScrambleDigits)) : leaf;
        }
    }
}
