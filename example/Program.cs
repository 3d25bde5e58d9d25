// The host's part: makes the stand-in agent with its internal plugins from the device details on the command line,
// loads the MyAccount plugin, starts it and calls it through IMyAccount, a command a line from standard input.

namespace Example
{
    using System.Text.Json;
    using Torritix.SupportAssist.Client.AgentContracts;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.Host;
    using Torritix.SupportAssist.Client.Plugin.MyAccount;
    using Torritix.SupportAssist.Client.Utilities;

    public static class Program
    {
        /// <summary>
        /// Arguments follow the usage line's order: project type, service tag, registration ID,
        /// environment; a wrong count or an unparsable type prints this line and exits with 2.
        /// </summary>
        private const string Usage = "usage: Example <Consumer|Commercial> <serviceTag> <registrationId> <SIT|UAT|PROD>";

        private const string Commands = "commands: info | tokens <code> <verifier> | access-token | user [idToken] | time [reset] | clear-time"
            + " | techdirect-user [accessToken] | states <country> [accessToken]"
            + " | validate-address <country>|<state>|<zip>|<city>|<line1>|<line2>|<line3> [accessToken] | logout | delete | quit";

        /// <summary>
        /// The tokens the plugin last handed out, passed on where a command gives none, as a host keeps them.
        /// </summary>
        private static string _accessToken;

        /// <summary>
        /// Set by the tokens command; user falls back to it when given no idToken, and it stays
        /// null until tokens succeeds.
        /// </summary>
        private static string _idToken;

        public static int Main(string[] args)
        {
            // The first argument is parsed ignoring case, so consumer works as well as Consumer.
            if (args.Length != 4 || !Enum.TryParse(args[0], true, out EProjectType subClientType))
            {
                Console.WriteLine(Usage);
                return 2;
            }

            CentralDataStore centralDataStore = new CentralDataStore(subClientType, args[1], Environment.MachineName, args[2], "1.0.0", args[3]);
            // The agent and its registration manager share the one store built from the command
            // line.
            Agent agent = new Agent(centralDataStore, new RegistrationManager(centralDataStore));

            IMyAccount plugin = new MyAccount(agent);
            StartAndWait(plugin);
            Console.WriteLine($"MyAccount plugin started ({subClientType}). {Commands}");

            // With redirected input no prompt is printed and each command is echoed instead, so a
            // transcript shows commands beside answers.
            bool echo = Console.IsInputRedirected;
            string line;
            while ((line = ReadCommand(echo)) != null)
            {
                // Splits off the command word and keeps the rest whole, e.g. "states US tok" gives
                // "states" and "US tok"; a blank line gives no words.
                string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                // quit never reaches Run, whose default case would only print the command list.
                if (words[0] == "quit")
                {
                    break;
                }

                // A failing command, including an exception rethrown by GetAsyncResult, prints one
                // error line and the loop goes on.
                try
                {
                    Console.WriteLine(Show(Run(plugin, words[0], words.Length > 1 ? words[1] : string.Empty)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"error: {ex.GetType().Name}: {ex.Message}".ReplaceLineEndings(" "));
                }
            }

            plugin.OnStopPlugin();
            return 0;
        }

        /// <summary>
        /// Starts the plugin and waits until the start, which the plugin runs on the thread pool, has finished.
        /// </summary>
        private static void StartAndWait(IMyAccount plugin)
        {
            long completedBefore = ThreadPool.CompletedWorkItemCount;
            plugin.OnStartPlugin();
            // Waits up to 30 seconds for some pool item to complete after the count was taken and
            // for none to be pending; any pool work counts, not only the start, and a timeout is
            // not reported.
            SpinWait.SpinUntil(() => ThreadPool.CompletedWorkItemCount > completedBefore && ThreadPool.PendingWorkItemCount == 0, TimeSpan.FromSeconds(30));
            // A null ServiceProvider is taken as a failed start; the command loop still runs.
            if (MyAccountDependencyResolver.GetInstance().ServiceProvider == null)
            {
                Console.WriteLine("The plugin's start failed; see its log.");
            }
        }

        private static string ReadCommand(bool echo)
        {
            if (!echo)
            {
                Console.Write("> ");
            }

            string line = Console.ReadLine();
            if (echo && line != null)
            {
                Console.WriteLine("> " + line);
            }

            return line;
        }

        private static object Run(IMyAccount plugin, string command, string arguments)
        {
            string[] words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Word gives the word at index or the fallback: "states US" gives Word(0) "US" and
            // Word(1, _accessToken) the kept token.
            string Word(int index, string otherwise = null) => words.Length > index ? words[index] : otherwise;

            switch (command)
            {
                case "info":
                    // ToString makes the enum show by name, as JsonSerializer writes enums as
                    // numbers by default.
                    return new { Info = plugin.GetAgentPluginInfo(), ServiceType = plugin.GetServiceTypeAsync().GetAsyncResult().ToString() };
                case "tokens":
                    // A missing code or verifier is passed as null; the returned tokens are kept
                    // for later commands.
                    MyAccountDetails details = plugin.GetTokensAsync(Word(0), Word(1)).GetAsyncResult();
                    _accessToken = details.AccessToken;
                    _idToken = details.IdToken;
                    return details;
                case "access-token":
                    return _accessToken = plugin.GetAccessTokenAsync().GetAsyncResult();
                case "user":
                    return plugin.GetUserDetailsAsync(Word(0, _idToken)).GetAsyncResult();
                case "time":
                    // Only the exact word reset passes true.
                    return plugin.GetServerTimeAsync(Word(0) == "reset").GetAsyncResult();
                case "clear-time":
                    plugin.ClearServerTimeAsync().GetAsyncResult();
                    return "cleared";
                case "techdirect-user":
                    return plugin.GetTechDirectUserResponseAsync(Word(0, _accessToken)).GetAsyncResult();
                case "states":
                    return plugin.GetStatesDetailsAsync(Word(0), Word(1, _accessToken)).GetAsyncResult();
                case "validate-address":
                    return ValidateAddress(plugin, arguments);
                case "logout":
                    return plugin.LogoutAsync().GetAsyncResult();
                case "delete":
                    return plugin.DeleteAccessTokenAsync().GetAsyncResult();
                default:
                    return Commands;
            }
        }

        /// <summary>
        /// Reads "country|state|zip|city|line1|line2|line3 [accessToken]"; line3 ends at the first space.
        /// </summary>
        private static object ValidateAddress(IMyAccount plugin, string arguments)
        {
            // E.g. "US|TX|78701|Austin|1 Main St|Apt 4|B tok1": the last field splits into
            // AddressLine3 "B" and token "tok1"; a '|' inside a field breaks the count of seven.
            string[] fields = arguments.Split('|');
            if (fields.Length != 7)
            {
                return "validate-address needs 7 fields separated by '|'";
            }

            string[] last = fields[6].Split(' ', 2, StringSplitOptions.TrimEntries);
            Address address = new Address
            {
                Country = fields[0],
                StateCode = fields[1],
                ZipOrPostalCode = fields[2],
                City = fields[3],
                AddressLine1 = fields[4],
                AddressLine2 = fields[5],
                AddressLine3 = last[0]
            };
            // With no token word the kept access token is passed, which is null before tokens has
            // run.
            return plugin.ValidateAddressAsync(address, last.Length > 1 ? last[1] : _accessToken).GetAsyncResult();
        }

        private static string Show(object value)
        {
            // An empty string shows as "" so it is told apart from no output; other strings print
            // raw and anything else as JSON.
            return value switch
            {
                null => "null",
                string text when text.Length == 0 => "\"\"",
                string text => text,
                _ => JsonSerializer.Serialize(value)
            };
        }
    }
}
