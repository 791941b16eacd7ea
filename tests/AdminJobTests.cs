/*
 * Runs whole server and client hosts through HostRun scripts, then checks what they printed, the
 * settings files left in their roots and, for the webhook, the HTTPS requests that a local
 * listener captures. Most tests start a server on a free port, then clients that connect to it,
 * and finish the clients before the server. Files writes the settings text and admin list into a
 * root before that host starts. Scripts are chained from pieces such as OpenBoard and Publish,
 * whose waitfor steps hold a client until the text it needs has been printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BountyHuntercontract.Tests
{
    /// <summary>Loading, settings, admin commands, webhook and diagnostics, each run through host/.</summary>
    public class AdminJobTests
    {
        /// <summary>
        /// A path relative to a host's root: Files writes a test's settings there, and tests read
        /// the plug-in's rewritten file back from the same place.
        /// </summary>
        private const string Cfg = HostRun.ConfigFile;
        /// <summary>
        /// Files fills this with 1001, the id the tests give Alice, which is what lets her build
        /// the board and run bhc commands.
        /// </summary>
        private const string Admin = "adminlist.txt";
        // The admin places a board (only an admin may) and opens it once Bob shows among the targets.
        private const string OpenBoard = "waitfor Connected 40\n" + HostRun.BuildBoard + "give DragonEgg 1\ngive Wood 10\ngive Coins 400\nuse\nwaitfor Bob 40\n";

        /// <summary>
        /// Targets Bob, picks the item, types the amount and deposits it, then holds the script
        /// until the publish message shows. Calls can be chained, so Publish("Wood", 5) puts up a
        /// five-wood contract on the board that is already open.
        /// </summary>
        private static string Publish(string item, int amount = 1) =>
            "click Bob\nclick " + item + "\ntype \"Amount to deposit\" " + amount + "\nclick Deposit reward\nwaitfor Contract published 20\n";

        /// <summary>
        /// Every root gets the given settings text; the admin list naming 1001 is written only when
        /// admin is true, so passing false leaves that root with no admin file at all.
        /// </summary>
        private static Dictionary<string, string> Files(string cfg, bool admin = true)
        {
            Dictionary<string, string> files = new Dictionary<string, string> { [Cfg] = cfg };
            if (admin) files[Admin] = "1001";
            return files;
        }

        /// <summary>
        /// Keeps the output from the last inventory listing onward, so asserts see the final state
        /// and not an earlier listing; with no listing, LastIndexOf gives -1 and Substring throws.
        /// </summary>
        private static string Inventory(string output) => output.Substring(output.LastIndexOf("Inventory of"));

        [Fact]
        public void PluginLoadsBindsItsSettingsRegistersTheBoardAndPatches()
        {
            // A server alone with no admin list, whose settings file holds one value, so every
            // other setting in the file must come from the plug-in writing its defaults.
            HostRun server = HostRun.Server(HostRun.FreePort(), "wait 1\nquit", files: Files("[4 - Diagnostics]\nDetailed Logs = On\n", false));
            (int code, string output) = server.Finish();

            // Passing the output as the message prints the whole host log whenever the exit code
            // isn't 0.
            Assert.True(code == 0, output);
            Assert.Contains("[BOOT] BountyHunterContract 1.0.2 loaded.", output);
            Assert.Contains("[BOARD] ZNetScene registration OK", output);
            Assert.Contains("[BOARD] Hammer registration OK", output);
            Assert.Contains("[RPC] Registered 23 routed RPC handlers", output);
            // Read after the host has quit, so this is the file as the plug-in left it.
            string cfg = File.ReadAllText(Path.Combine(server.Root, Cfg));
            Assert.Contains("contract. [Synced with Server]\n# Setting type: Int32\n# Default value: 1440\nDefault Contract Duration Minutes = 1440", cfg);
            Assert.Contains("synchronized to clients. [Not Synced with Server]\n# Setting type: String\n# Default value: \nWebhook URL = ", cfg);
            // Counts the sync tag of every setting in the file, so adding or removing a setting
            // changes this expected count.
            Assert.Equal(36, Regex.Matches(cfg, @"\[(Not )?Synced with Server\]").Count);
            // The value given in advance survives the rewrite and is not reset to its default.
            Assert.Contains("Detailed Logs = On", cfg);
        }

        [Fact]
        public void EditingTheServerCfgChangesTheLiveValue()
        {
            const string status = "waitfor Connected 40\nwait 1\nconsole bhc debug status\nwait 2\nquit";
            int port = HostRun.FreePort();
            // The server outlives both client runs, which happen one after another against the
            // same server process.
            HostRun server = HostRun.Server(port, "wait 60\nquit", files: Files("[4 - Diagnostics]\nDetailed Logs = Off\n"));
            string before = HostRun.Client(port, "Alice", 1001, status).Finish().Output;
            string path = Path.Combine(server.Root, Cfg);
            // The server's file is edited while it runs, and the second client must see On without
            // a restart.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Detailed Logs = Off", "Detailed Logs = On"));
            string after = HostRun.Client(port, "Alice", 1001, status).Finish().Output;
            string serverOutput = server.Finish(0).Output;

            Assert.Contains("Detailed Logging cfg=Off", before);
            Assert.Contains("Detailed Logging cfg=On", after);
            // Detailed logs are on for the server by the end, and they show up as Info lines in
            // its output.
            Assert.Contains("[Info:BountyHunterContract]", serverOutput);
        }

        [Fact]
        public void ClientTakesTheServersSyncedValuesAndKeepsItsOwnLocalOnes()
        {
            int port = HostRun.FreePort();
            // The bond of 250 and the cap of 3 are set on the server only; Alice's root gets no
            // settings file.
            HostRun server = HostRun.Server(port, "wait 60\nquit", files: Files("[2 - Contracts]\nCancellation Bond Coins = 250\nMaximum Open Contracts Per Creator = 3\n[4 - Diagnostics]\nDetailed Logs = On\n"));
            HostRun bob = HostRun.Client(port, "Bob", 1002, "waitfor Connected 40\nwait 30\nquit");
            HostRun alice = HostRun.Client(port, "Alice", 1001, OpenBoard + "screen\nquit");
            string output = alice.Finish().Output;
            bob.Finish(0);
            server.Finish(0);

            Assert.Contains("Coins  x250  |  Available: 400", output);
            Assert.Contains("Your open contracts: 0/3", output);
            // Detailed Logs is local to each side, so the server's On doesn't reach Alice and she
            // prints no Info lines.
            Assert.DoesNotContain("[Info:BountyHunterContract]", output);
            // Alice's own file still holds the default bond of 100, so synced values are taken at
            // run time and not written into the client's file.
            Assert.Contains("Cancellation Bond Coins = 100", File.ReadAllText(Path.Combine(alice.Root, Cfg)));
        }

        [Fact]
        public void AdminCommandsAnswerInTheConsoleAndRemovalModesSendRewardAndBond()
        {
            int port = HostRun.FreePort();
            // Only the admin list is given, so every setting keeps its default, including the bond
            // of 100 the inventory check depends on.
            HostRun server = HostRun.Server(port, "wait 90\nquit", files: new Dictionary<string, string> { [Admin] = "1001" });
            // Bob isn't on the admin list, so his bhc list is refused; he then waits for the item
            // sent to him and prints his inventory.
            HostRun bob = HostRun.Client(port, "Bob", 1002, "waitfor Connected 40\nconsole bhc list\nwaitfor You received 60\ninv\nwait 60\nquit");
            // Three contracts, each removed in another mode (target, destroy, winner), then
            // clear-all on an empty board and a final inventory.
            string script = OpenBoard + "console bhc help\nconsole bhc debug on\nconsole bhc debug status\nconsole bhc debug off\nwait 1\n" +
                Publish("Dragon egg") + "console bhc remove-target \"Bob\" target\nwait 2\n" +
                Publish("Wood", 5) + "console bhc list active\nconsole bhc remove-creator \"Alice\" destroy\nwait 2\n" +
                Publish("Wood", 5) + "console bhc remove \"\" winner\nwait 2\nconsole bhc clear-all\nwait 1\ninv\nquit";
            string output = HostRun.Client(port, "Alice", 1001, script).Finish(90).Output;
            string bobOutput = bob.Finish(0).Output;
            server.Finish(0);

            Assert.Contains("BHC: bhc remove-creator \"Nombre\" [modo]", output);
            // Debug on sets only the temporary flag; the cfg value it reports stays Off.
            Assert.Contains("debug temporal=On, Detailed Logging cfg=Off", output);
            Assert.Contains("debug temporal desactivado", output);
            Assert.Contains("BHC: eliminados 1 contrato(s). Modo de recompensa: target.", output);
            Assert.Contains("BHC contratos: 1", output);
            // List active shows the single wood contract still open, with its bond not yet
            // settled.
            Assert.Matches(@"\| Active \| creador=Alice \| objetivo=Bob \| premio=Wood x5 \| fianza=100 pendiente", output);
            Assert.Contains("Modo de recompensa: destroy.", output);
            Assert.Contains("Modo de recompensa: winner.", output);
            Assert.Contains("No se encontraron contratos coincidentes.", output);
            // target: the egg goes to Bob, the bond back; destroy: wood and bond are gone; winner without one: the creator.
            Assert.Contains("Coins x300", Inventory(output));
            // Wood: 10 given, 5 lost with the destroyed contract, 5 returned from the winner-mode
            // one, leaves 5. Coins: 400 less three bonds of 100 is 100, plus the bonds returned
            // after target and winner removals, gives 300.
            Assert.Contains("Wood x5", Inventory(output));
            Assert.Contains("No tienes permisos de administrador", bobOutput);
            Assert.Contains("Dragon egg x1", Inventory(bobOutput));
        }

        [Fact]
        public void WebhookPostsOneEmbedPerEventAndRetriesOnly429()
        {
            using ECDsa key = ECDsa.Create();
            CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
            // Port 0 lets the system pick a free port, which is read back below to build the
            // webhook URL.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Shared between the background listener and the asserts, so every access goes through
            // a lock on it.
            List<string> bodies = new List<string>();
            // Handles one request per connection and loops until the listener stops; the task is
            // discarded and is never awaited.
            _ = Task.Run(async () =>
            {
                // The first post is rate limited, a cancellation is refused as malformed, the rest are taken.
                while (true)
                {
                    using TcpClient client = await listener.AcceptTcpClientAsync();
                    using SslStream ssl = new SslStream(client.GetStream());
                    await ssl.AuthenticateAsServerAsync(certificate);
                    string body = ReadRequest(ssl);
                    int count;
                    // Adding and counting under one lock means exactly the first request received,
                    // whatever event it carries, is the one answered with 429.
                    lock (bodies) { bodies.Add(body); count = bodies.Count; }
                    // The first post is told to retry after 1 second, any cancellation gets 400,
                    // and the rest get 204.
                    string status = count == 1 ? "429 Too Many Requests\r\nRetry-After: 1" : body.Contains("CONTRACT CANCELLED") ? "400 Bad Request" : "204 No Content";
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                }
            });
            int port = HostRun.FreePort();
            // Test contracts last 8 seconds, so the third one runs out within the run, and admin
            // removals are set to post too.
            string cfg = "[4 - Diagnostics]\nEnable 5 Second Test Contracts = On\nTest Contract Duration Seconds = 8\n[5 - Discord Webhook]\nEnabled = On\nLanguage = English\nUsername = Board Watch\nNotify Admin Removed = On\n" +
                "Webhook URL = https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/api/webhooks/1/token\n";
            // The server runs under a culture with another calendar; the embeds' timestamps stay ISO-8601.
            Environment.SetEnvironmentVariable("LC_ALL", "th_TH.UTF-8");
            // A child takes its environment at Process.Start, so the culture variable applies to
            // the server only; clearing it straight after keeps every later host on the default
            // culture.
            HostRun server = HostRun.Server(port, "wait 90\nquit", files: Files(cfg));
            Environment.SetEnvironmentVariable("LC_ALL", null);
            // Bob is only the target and stays online while all three contracts run.
            HostRun bob = HostRun.Client(port, "Bob", 1002, "waitfor Connected 40\nwait 90\nquit");
            // Carol takes the third contract, so that its time runs out with a hunter: the target survives it.
            HostRun carol = HostRun.Client(port, "Carol", 1003, "waitfor Connected 40\nwaitfor NEW BOUNTY 60\nwaitfor NEW BOUNTY 60\nwaitfor NEW BOUNTY 60\nuse\nclick Contracts and claims\nwaitfor Accept contract 10\nclick Accept contract\nwait 60\nquit");
            // The first contract is cancelled through the window, the second is removed by admin
            // command, and the third is taken by Carol and left to time out.
            string script = OpenBoard + "waitfor Carol 40\n" + Publish("Dragon egg") + "click Contracts and claims\nwaitfor Cancel and recover 10\nclick Cancel and recover\nwaitfor CONFIRM 10\nclick CONFIRM CANCELLATION\nwaitfor You received Dragon egg 20\nclick Publish\n" +
                Publish("Dragon egg") + "console bhc remove \"\"\nwait 2\n" + Publish("Dragon egg") + "waitfor THE TARGET SURVIVED 40\nwait 2\nquit";
            string output = HostRun.Client(port, "Alice", 1001, script).Finish(90).Output;
            carol.Finish(0);
            bob.Finish(0);
            string serverOutput = server.Finish(0).Output;
            listener.Stop();

            // Bye shows the script reached quit, and no waitfor gave up.
            Assert.True(output.Contains("Bye") && !output.Contains("timed out"), output);
            lock (bodies)
            {
                // Seven posts: the first publish twice (429, then its retry), two more publishes,
                // then one each for the cancel (400, not retried), the admin removal and the
                // timeout.
                Assert.Equal(7, bodies.Count);
                Assert.All(bodies, body => Assert.Contains("\"username\":\"Board Watch\"", body));
                Assert.Contains(bodies, body => body.Contains("x1 Dragon egg"));
                // Each timestamp must start with the current UTC year and a dash even though the
                // server ran under the Thai culture, whose calendar counts years differently.
                Assert.All(bodies, body => Assert.Contains("\"timestamp\":\"" + DateTime.UtcNow.Year + "-", body));
                Assert.Equal(new[] { 4, 1, 1, 1 }, new[] { "NEW BOUNTY CONTRACT", "CONTRACT CANCELLED", "CONTRACT REMOVED BY ADMIN", "TARGET SURVIVED THE TIMER" }
                    .Select(title => bodies.Count(body => body.Contains(title))));
            }
            // The 429 is retried after the 1 second given by Retry-After, while the 400 below is
            // logged as failed after its first attempt.
            Assert.Contains("Webhook event retry event=published status=429 attempt=1/3 wait=1.0s", serverOutput);
            Assert.Contains("Webhook event failed event=cancelled status=400 attempt=1/3", serverOutput);
        }

        [Fact]
        public void CompatibilityDiagnosticsListModsOwnersRpcInventoryPvpAndDamage()
        {
            // These diagnostics are written into both clients' roots only; the server keeps its
            // defaults.
            const string diagnostics = "[4 - Diagnostics]\nCompatibility Diagnostics = On\nCompatibility Player PvP Logs = On\nCompatibility RPC Summary = On\n" +
                "Compatibility Inventory Transactions = On\nCompatibility Summary Interval Seconds = 1\n";
            int port = HostRun.FreePort();
            HostRun server = HostRun.Server(port, "wait 90\nquit", files: new Dictionary<string, string> { [Admin] = "1001" });
            // Bob turns PvP on and stays until Alice's hit is reported by his damage diagnostics.
            HostRun bob = HostRun.Client(port, "Bob", 1002, "waitfor Connected 40\npvp on\nwaitfor COMPAT-DAMAGE 60\nquit", files: Files(diagnostics, false));
            // Publishing and then removing the contract logs a deposit and a grant; after the
            // board is closed, a hit of 10 on Bob gives the PvP damage line.
            string script = OpenBoard + Publish("Dragon egg") + "console bhc remove \"\"\nwait 2\nkey Escape\npvp on\nhit Bob 10\nwaitfor COMPAT-SUMMARY 30\nquit";
            string output = HostRun.Client(port, "Alice", 1001, script, files: Files(diagnostics, false)).Finish(90).Output;
            string bobOutput = bob.Finish().Output;
            server.Finish(0);

            Assert.Contains("[COMPAT] ServerCharacters=not detected.", output);
            Assert.Contains("[COMPAT-PATCHES] Player.SetPVP prefixes=[Norvalio.BountyHunterContract] postfixes=[Norvalio.BountyHunterContract]", output);
            Assert.Contains("[COMPAT-PATCHES] ZDOMan.SendZDOs has no Harmony patches.", output);
            // Though the setting asks for 1 second, the summary reports an interval of 10s.
            Assert.Matches(@"\[COMPAT-SUMMARY\] interval=10s rpcSent=\d+ bytes=\d+ top=\[client->server:BHC_", output);
            // The deposit takes the bond of 100, so coins go from 400 to 300; the removal's grant
            // brings them back to 400.
            Assert.Matches(@"END kind=deposit ref=\w+ success=True changedEvents=\d+ slots=\d+->\d+ units=\d+->\d+ coins=400->300", output);
            Assert.Matches(@"END kind=grant ref=\w+ success=True changedEvents=1 slots=\d+->\d+ units=\d+->\d+ coins=300->400", output);
            Assert.Contains("[COMPAT-PVP] SetPVP player=Alice#1001 requested=True before=False after=True mismatch=False", output);
            // The hit of 10 takes Bob from 100 to 90 health, and with the contract already removed
            // no pair or contract is linked to it.
            Assert.Contains("[COMPAT-DAMAGE] PvP ApplyDamage outcome=HEALTH_REDUCED bountyPair=unknown contract=<none> attacker=Alice#1001 victim=Bob#1002 hp=100.0->90.0", bobOutput);
        }

        /// <summary>Reads one HTTP/1.1 request and returns its body.</summary>
        private static string ReadRequest(Stream stream)
        {
            // Reads one byte at a time until the blank line ends the head, so no body byte is
            // consumed with it.
            List<byte> head = new List<byte>();
            while (head.Count < 4 || Encoding.ASCII.GetString(head.GetRange(head.Count - 4, 4).ToArray()) != "\r\n\r\n")
            {
                int next = stream.ReadByte();
                // A stream that closes before the blank line ends the read with
                // EndOfStreamException.
                head.Add(next < 0 ? throw new EndOfStreamException() : (byte)next);
            }
            // The header name is matched case-insensitively; a request without Content-Length
            // counts as having an empty body.
            Match length = Regex.Match(Encoding.ASCII.GetString(head.ToArray()), @"Content-Length: (\d+)", RegexOptions.IgnoreCase);
            byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
            // ReadExactly throws if the connection closes before the whole body has arrived.
            stream.ReadExactly(body);
            return Encoding.UTF8.GetString(body);
        }
    }
}
