/*
 * Entry point and command dispatcher of the command-line tool. The top-level statements switch the
 * console to UTF-8, turn Ctrl+C into cancellation of a shared token, run Cli.RunAsync and
 * translate its exceptions into a line on stderr and an exit code. Cli handles help and routes the
 * command name to the documents, returns and rientri commands or to the local config, login and
 * logout handlers. The key-handling methods build the credential target from the lowercased site
 * and the environment, so the key Login writes is the one ApiKey, Logout and ShowConfig look up.
 */
using EvneVex;
using EvneVex.Infrastructure;

Console.OutputEncoding = System.Text.Encoding.UTF8;
using CancellationTokenSource cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the event keeps the process alive, so the token can stop pending work and the run
    // ends through the catch clauses below with exit code 1.
    e.Cancel = true;
    cancellation.Cancel();
};

try
{
    // The command's return value becomes the process exit code.
    return await Cli.RunAsync(args, cancellation.Token);
}
catch (CliException error)
{
    Console.Error.WriteLine("error: " + error.Message);
    // A CliException carries its own code: 2 for usage errors and 1 otherwise.
    return error.ExitCode;
}
catch (System.Net.Http.HttpRequestException error)
{
    Console.Error.WriteLine("error: request failed: " + error.Message);
    return 1;
}
catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
{
    // TaskCanceledException derives from OperationCanceledException, so this filtered clause must
    // come before the general one. When Ctrl+C was not pressed the cancellation is reported as a
    // timeout; otherwise control falls through to the "cancelled" clause.
    Console.Error.WriteLine("error: the request timed out (120 s)");
    return 1;
}
catch (OperationCanceledException)
{
    Console.Error.WriteLine("cancelled");
    return 1;
}

namespace EvneVex
{
    /// <summary>
    /// Error that carries the process exit code; the top-level catch prints its message and returns
    /// the code.
    /// </summary>
    internal sealed class CliException(string message, int exitCode = 1) : Exception(message)
    {
        public int ExitCode { get; } = exitCode;
    }

    internal static class Cli
    {
        /// <summary>
        /// Printed for the help command, for the help flag and when no command is given.
        /// </summary>
        public const string Help = """
            evnevex — read-only access to shop data (orders, documents) for people and LLM agents.
            Personal data (names, addresses, contacts, tax codes) is scrambled: letters/digits are
            randomised, every other character (accents, apostrophes, emoji, line breaks) is kept.

            Usage:
              evnevex documents --date <day> [--to <day>] [--type <t>[,<t>]] [--order <n>] [--pv <code>] [--json]
                  Shipping documents, receipts, invoices, credit notes and reversals issued on a day
                  (document date, NOT order date). Max 7 days per call.
                  <day>:  yyyy-MM-dd | dd/MM/yyyy | today | yesterday
                  --type: ddt, ricevuta, fattura, nc, storno   (default: all)
                  --order: order number as shown to customers (e.g. 1001234)
                  --pv:    store code (Negozio)
                  --json:  full detail as JSON (still scrambled); default is a compact text summary

              evnevex returns --date <day> [--to <day>] [--order <id>] [--number <n>] [--json]
              evnevex returns --open [--order <id>] [--number <n>] [--json]
                  Return requests (resi). --date/--to select by LAST UPDATE day (open, closed and
                  cancelled; max 31 days); --open = all open requests + those closed today.
                  --order: order id   --number: return number (Numero)

              evnevex rientri [--sku <sku>] [--pratica <n>] [--pending] [--json]
                  Products physically returned, one row per product. --pending = not yet handled.

              evnevex config                show config file, sites, environments and stored keys
              evnevex login  [--site s] [--env e]   store the API key in Windows Credential Manager
              evnevex logout [--site s] [--env e]   remove it

            Global options:
              --site <name>    a site from the config file (default: defaultSite)
              --env  <env>     dev | stage | prod        (default: defaultEnv, normally prod)

            Environment:
              EVNEVEX_CONFIG    config file path (default %APPDATA%\evnevex\config.json)
              EVNEVEX_API_KEY   API key override, instead of Credential Manager (scripts/CI only)

            Exit codes: 0 ok, 1 error, 2 usage error.
            """;

        public static async Task<int> RunAsync(string[] argv, CancellationToken ct)
        {
            Args args = new Args(argv);
            if (args.Command is null or "help")
            {
                Console.WriteLine(Help);
                // No command and no help flag is a usage error (2); the help command or the help
                // flag exits with 0.
                return args.Command is null && !args.Has("help") ? 2 : 0;
            }

            // A help flag on any other command prints the help instead of running the command.
            if (args.Has("help"))
            {
                Console.WriteLine(Help);
                return 0;
            }

            // Command names are matched exactly, with docs and ddt as aliases of documents and
            // resi as an alias of returns; any other name is a usage error.
            return args.Command switch
            {
                "documents" or "docs" or "ddt" => await Commands.DocumentsCommand.RunAsync(args, ct),
                "resi" or "returns" => await Commands.ReturnsCommand.RunAsync(args, ct),
                "rientri" => await Commands.RientriCommand.RunAsync(args, ct),
                "config" => ShowConfig(args),
                "login" => Login(args),
                "logout" => Logout(args),
                _ => throw new CliException($"unknown command '{args.Command}' (evnevex --help)", exitCode: 2),
            };
        }

        /// <summary>Resolves site + env from flags and config, validating both.</summary>
        public static (CliConfig Config, string Site, string Env) ResolveTarget(Args args)
        {
            CliConfig config = CliConfig.Load();
            // --site overrides the configured default, and having neither is a usage error. Site
            // and env are lowercased before validation and use, so the credential target does not
            // depend on how the user typed them.
            string site = (args.Get("site") ?? config.DefaultSite
                ?? throw new CliException("no --site given and no defaultSite in the config", exitCode: 2)).ToLowerInvariant();
            string env = (args.Get("env") ?? config.DefaultEnv).ToLowerInvariant();
            // An environment outside the configured list is a usage error, and the message lists
            // the accepted values.
            if (!CliConfig.Environments.Contains(env))
            {
                throw new CliException($"--env must be one of {string.Join(", ", CliConfig.Environments)}", exitCode: 2);
            }

            return (config, site, env);
        }

        /// <summary>API key from EVNEVEX_API_KEY, else Windows Credential Manager.</summary>
        public static string ApiKey(string site, string env)
        {
            string? fromEnv = Environment.GetEnvironmentVariable("EVNEVEX_API_KEY");
            // A non-blank EVNEVEX_API_KEY takes precedence on every OS and is trimmed. A stored
            // key is returned as is, because Login trims it before writing.
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                return fromEnv.Trim();
            }

            // Without the environment variable only Windows has a key store to read, so other
            // systems stop here.
            if (!OperatingSystem.IsWindows())
            {
                throw new CliException("Credential Manager is Windows-only: set EVNEVEX_API_KEY", exitCode: 1);
            }

            string? secret = Infrastructure.CredentialStore.Read(Infrastructure.CredentialStore.TargetName(site, env));
            // A stored key that is empty or only whitespace counts as missing.
            if (!string.IsNullOrWhiteSpace(secret))
            {
                return secret;
            }

            throw new CliException($"no API key stored for {site}/{env}: a person must run `evnevex login --site {site} --env {env}` in their own terminal", exitCode: 1);
        }

        private static int ShowConfig(Args args)
        {
            args.Allow();
            CliConfig config = CliConfig.Load();
            Console.WriteLine("config:  " + CliConfig.FilePath);
            Console.WriteLine("default: " + (config.DefaultSite ?? "-") + "/" + config.DefaultEnv);
            // Lists every configured site with, for each known environment, its URL (matched
            // case-insensitively) and whether a key is stored; off Windows the key column shows
            // "-".
            foreach ((string name, Dictionary<string, string> urls) in config.Sites)
            {
                Console.WriteLine($"  {name} (api: {config.Api(name).ToString().ToLowerInvariant()})");
                foreach (string env in CliConfig.Environments)
                {
                    string url = urls.FirstOrDefault(x => x.Key.Equals(env, StringComparison.OrdinalIgnoreCase)).Value;
                    // The site name is lowercased here as in ResolveTarget, so the lookup uses the
                    // same target name that Login writes.
                    string key = OperatingSystem.IsWindows()
                        ? (Infrastructure.CredentialStore.Read(Infrastructure.CredentialStore.TargetName(name.ToLowerInvariant(), env)) is { Length: > 0 } ? "key stored" : "no key")
                        : "-";
                    Console.WriteLine($"    {env,-6} {(string.IsNullOrWhiteSpace(url) ? "(no url)" : url),-45} {key}");
                }
            }

            return 0;
        }

        private static int Login(Args args)
        {
            args.Allow();
            (CliConfig config, string site, string env) = ResolveTarget(args);
            config.BaseUrl(site, env);
            // The target is resolved before the platform check, so a bad --site or --env is
            // reported as a usage error on every system.
            if (!OperatingSystem.IsWindows())
            {
                throw new CliException("Credential Manager is Windows-only: set EVNEVEX_API_KEY instead", exitCode: 1);
            }

            // The key is read without echo, or as one line from stdin when input is redirected.
            string secret = ReadSecret($"API key for {site}/{env}: ");
            // Whitespace-only input counts as empty, so nothing is written and any existing key
            // stays as it was.
            if (string.IsNullOrWhiteSpace(secret))
            {
                throw new CliException("empty key, nothing saved", exitCode: 1);
            }

            string target = Infrastructure.CredentialStore.TargetName(site, env);
            Infrastructure.CredentialStore.Write(target, secret.Trim());
            Console.WriteLine("saved in Windows Credential Manager as '" + target + "'");
            return 0;
        }

        private static int Logout(Args args)
        {
            args.Allow();
            (CliConfig _, string site, string env) = ResolveTarget(args);
            if (!OperatingSystem.IsWindows())
            {
                throw new CliException("Credential Manager is Windows-only", exitCode: 1);
            }

            string target = Infrastructure.CredentialStore.TargetName(site, env);
            // Delete returning true means a credential existed and was removed; false means
            // nothing was stored under that name.
            Console.WriteLine(Infrastructure.CredentialStore.Delete(target) ? "removed '" + target + "'" : "nothing stored as '" + target + "'");
            return 0;
        }

        /// <summary>Reads the key from the keyboard without echoing it; falls back to a plain line when stdin is redirected.</summary>
        private static string ReadSecret(string prompt)
        {
            if (Console.IsInputRedirected)
            {
                // Redirected input is read as one line without a prompt; end of input yields an
                // empty string, which Login rejects.
                return Console.In.ReadLine() ?? string.Empty;
            }

            // The prompt goes to stderr, leaving stdout for command output.
            Console.Error.Write(prompt);
            System.Text.StringBuilder secret = new System.Text.StringBuilder();
            while (true)
            {
                // Keys are intercepted, so nothing typed is echoed to the console.
                ConsoleKeyInfo key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }

                // Backspace removes the last typed character and does nothing on empty input;
                // other control keys such as Tab or Escape are dropped.
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (secret.Length > 0)
                    {
                        secret.Length--;
                    }
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    secret.Append(key.KeyChar);
                }
            }

            // Ends the prompt line, because the intercepted Enter was not echoed.
            Console.Error.WriteLine();
            return secret.ToString();
        }
    }
}
