/*
 * Runs three scripted client hosts (Alice 1001, Bob 1002, Carol 1003) against a scripted server
 * host and asserts on the text each prints. Every test takes a free port, starts the server, then
 * the clients, and collects outputs through Outputs, which returns them in the order the clients
 * were passed. Scripts drive the game through typed commands, so assertions can only rely on text
 * that a script causes to be printed. Tests that pass a root reuse one folder across server runs,
 * so world state and the log can be read or carried over.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BountyHuntercontract.Tests
{
    /// <summary>Contract jobs through host/: Alice creates, Bob is the target, Carol hunts; all admins, to place their own boards.</summary>
    public class ContractJobTests
    {
        /// <summary>
        /// Each client script that uses the board starts with this, so the board is built only
        /// after the connection line has appeared.
        /// </summary>
        private const string Board = "waitfor Connected to server 40\n" + HostRun.BuildBoard;
        /// <summary>
        /// Cancels the creator's open contract from the Contracts and claims tab, including the
        /// confirmation step.
        /// </summary>
        private const string Cancel = "click Contracts and claims\nwait 0.3\nclick Cancel\nwait 0.3\nclick CONFIRM CANCELLATION\nwaitfor Contract cancelled 40\n";
        private const string TestMode = "[4 - Diagnostics]\nEnable 5 Second Test Contracts = On\nDetailed Logs = On\n";

        private static string Publish(string target, string item) =>
            "click " + target + "\nclick " + item + "\ntype \"Custom duration\" 60\nwait 0.2\nclick Deposit reward\nwaitfor published successfully 40\n";

        /// <summary>
        /// All three client ids are in adminlist.txt, which is what lets each of them build a
        /// board. The default script makes the server quit on its own after 150 seconds of waiting.
        /// </summary>
        private static HostRun Server(int port, string root, string cfg, string script = "wait 150\nquit") =>
            HostRun.Server(port, script, root, new Dictionary<string, string>
            {
                ["adminlist.txt"] = "1001\n1002\n1003",
                [HostRun.ConfigFile] = cfg
            });

        /// <summary>
        /// Any name other than Alice or Bob gets id 1003. "quit" is appended as a new line, so
        /// every script passed here must end with "\n", or the last command would be merged with
        /// it.
        /// </summary>
        private static HostRun Client(int port, string name, string script, string language = "English") =>
            HostRun.Client(port, name, name == "Alice" ? 1001 : name == "Bob" ? 1002 : 1003, script + "quit", language);

        /// <summary>Finishes the clients (each must have run its script through), then the server (stopped unless it quits).</summary>
        private static string[] Outputs(HostRun server, bool serverQuits, params HostRun[] clients)
        {
            // Clients are finished one after another, each with its own 150-second limit.
            var results = HostRun.FinishAll(150, clients);
            // Finish(0) kills a server that is still running at once; its exit code is never
            // checked.
            server.Finish(serverQuits ? 30 : 0);
            // The client's whole output becomes the failure message.
            Assert.All(results, result => Assert.True(result.ExitCode == 0, result.Output));
            return results.Select(result => result.Output).ToArray();
        }

        [Fact]
        public void BoardPublishAndEachLanguage()
        {
            int port = HostRun.FreePort();
            HostRun server = Server(port, null, "");
            HostRun alice = Client(port, "Alice", Board + "look\ngive DragonEgg 1\ngive Coins 200\nuse\nwaitfor Carol 40\nwaitfor Bob 40\nscreen\n" +
                Publish("Bob", "Dragon egg") + "look\ninv\n");
            HostRun bob = Client(port, "Bob", Board + "use\nclick Contratos y cobros\nwaitfor NUEVO CONTRATO 40\nwaitfor OBJETIVO: Bob 40\nscreen\n", "Spanish");
            HostRun carol = Client(port, "Carol", Board + "look\nuse\nclick Contratos e resgates\nwaitfor NOVO CONTRATO 40\nwaitfor ALVO: Bob 40\nscreen\n", "Portuguese_Brazilian");
            // The outputs come back as Alice, Bob, Carol, in that order.
            string[] output = Outputs(server, false, alice, bob, carol);

            // The board's hover, its window, and one poster per active contract.
            Has(output[0], "Looking at Bounty Board: [<color=yellow><b>E</b></color>] Open assassination contracts\nPosters shown: 0 of 7",
                "[window] Bounty Contract Board",
                "Posters shown: 1 of 7: contra1");
            // Reward and bond left the inventory; the creator's status; the announcement on every client.
            Assert.DoesNotContain("Dragon egg", Tail(output[0], "Inventory of Alice"));
            // Alice was given 200 Coins, and the 100-Coin bond leaves her with 100.
            Assert.Contains("Coins x100", Tail(output[0], "Inventory of Alice"));
            // The 60 typed by Publish comes back as "1h 0m".
            Has(output[0], "Contract published successfully. Effective duration: 1h 0m of real time accumulated while the target is online. Bond: 100 Coins.",
                "Hunters: 1 | Active time: 1h 0m (only while the target is online)");
            // The contract reached the Spanish and the Portuguese client, each in its own language.
            Has(output[1], "[window] Tablón de contratos de asesinato",
                "¡NUEVO CONTRATO DE ASESINATO!",
                "Tiempo activo: 1h 0m (solo con el objetivo conectado)");
            Has(output[2], "Abrir contratos de recompensa", "[window] Quadro de contratos de recompensa",
                "NOVO CONTRATO DE RECOMPENSA!",
                "Alvo: <color=#ffcc33><b>Bob</b></color>",
                "Tempo ativo: 1h 0m (somente com o alvo conectado)");
        }

        [Fact]
        public void EachRefusalSaysWhyAndTakesNothing()
        {
            int port = HostRun.FreePort();
            // These limits give the refusals their reasons: a maximum of 3 items per reward, Wood
            // forbidden as a reward, and one open contract per creator.
            HostRun server = Server(port, null, "[2 - Contracts]\nMaximum Reward Item Amount = 3\nProhibited Reward Prefabs = Wood\nMaximum Open Contracts Per Creator = 1\n");
            const string amount = "type \"Amount to deposit\" ";
            const string deposit = "\nwait 0.2\nclick Deposit reward\nwaitfor ";
            // Each refusal is traced in order. An amount of 0 is invalid, 20 is more than the 10
            // Fine wood she holds, and 5 exceeds the maximum of 3. An amount of 2 with a duration
            // of 5 falls below the 10-minute minimum. With duration 60, the bond of 100 is more
            // than her 50 Coins. After 100 more Coins she has 150 and the contract is published.
            HostRun alice = Client(port, "Alice", Board + "give Wood 5\ngive FineWood 10\ngive Coins 50\nuse\nwaitfor Carol 40\nscreen\nclick Bob\nclick Fine wood\n" +
                amount + "0" + deposit + "Enter a valid reward amount. 10\n" +
                amount + "20" + deposit + "You only have 10 matching units of the selected item. 10\n" +
                amount + "5" + deposit + "The amount exceeds the server-configured maximum. 10\n" +
                amount + "2\ntype \"Custom duration\" 5" + deposit + "Duration must be between 10 and 10080 minutes. 10\n" +
                "type \"Custom duration\" 60" + deposit + "You do not have enough Coins for the bond: you need 100 and you have 50. 40\ninv\n" +
                "give Coins 100\nwait 0.2\nclick Deposit reward\nwaitfor published successfully 40\nwait 0.5\nscreen\n");
            // Bob's HUNTER notice comes only when Carol accepts at the end of her script.
            HostRun bob = Client(port, "Bob", "waitfor Connected to server 40\nwaitfor HUNTER 60\n");
            // Carol targets Bob while Alice's contract against him is open, and she ends by
            // accepting that contract.
            HostRun carol = Client(port, "Carol", Board + "give FineWood 2\ngive Coins 100\nuse\nwaitfor NEW BOUNTY 60\nclick Bob\nclick Fine wood\n" +
                "type \"Custom duration\" 60" + deposit + "That player already has an active contract. 40\ninv\n" +
                "click Contracts and claims\nwait 0.5\nclick Accept contract\nwaitfor accepted 40\n");
            // Outputs are indexed as Alice, Bob, Carol.
            string[] output = Outputs(server, false, alice, bob, carol);

            // No target and no item: publishing is not offered; a prohibited item cannot be picked.
            Has(output[0], "[button, disabled] Deposit reward + bond and publish",
                "[button, disabled] ? Wood [PROHIBITED]");
            // Not enough coins for the bond is answered by the server and nothing left the inventory.
            Has(Tail(output[0], "Inventory of Alice"), "Fine wood x10",
                "Coins x50");
            // Too many open contracts: once one is open, publishing another is not offered.
            Has(Tail(output[0], "[window]"), "Your open contracts: 1/1",
                "[button, disabled] Deposit reward + bond and publish");
            // Target already hunted: Carol keeps her items.
            Assert.Contains("Fine wood x2", Tail(output[2], "Inventory of Carol"));
        }

        [Fact]
        public void AcceptLeaveAndCancelWithAndWithoutHunters()
        {
            int port = HostRun.FreePort();
            HostRun server = Server(port, null, "");
            HostRun alice = Client(port, "Alice", Board + "give DragonEgg 1\ngive Coins 200\nuse\nwaitfor Carol 40\nwaitfor Bob 40\n" + Publish("Bob", "Dragon egg") +
                "click Contracts and claims\nwaitfor Active hunters: Carol 40\nwaitfor 0 active, 0 eliminated, 0/1 40\n" + Cancel +
                "wait 1\ninv\nclick Publish\nwait 0.3\n" + Publish("Bob", "Dragon egg") + "click Contracts and claims\nwaitfor Active hunters: Carol 40\n" + Cancel + "wait 1\ninv\n");
            // Bob waits for two notices because Carol accepts twice.
            HostRun bob = Client(port, "Bob", "waitfor Connected to server 40\nwaitfor NEW HUNTER 60\nwaitfor NEW HUNTER 60\n");
            // After leaving, Carol waits for the second contract, accepts it, and then sees it
            // cancelled.
            HostRun carol = Client(port, "Carol", Board + "use\nwaitfor NEW BOUNTY 40\nclick Contracts and claims\nwait 0.5\nclick Accept contract\nwaitfor accepted 40\nwait 0.5\nscreen\n" +
                "click Leave contract\nwaitfor Hunters: 0 active 40\nwaitfor NEW BOUNTY 40\nwait 0.5\nclick Accept contract\nwaitfor CANCELLED 40\nwait 1\ninv\n");
            string[] output = Outputs(server, false, alice, bob, carol);

            // Accepted: Carol is on the hunter list and Bob is told.
            Assert.Contains("[label] Active hunters: Carol", output[2]);
            Assert.Contains("NEW HUNTER</b></color>\nCarol accepted the contract against you. Active hunters: 1/1.", output[1]);
            // She leaves and is off the list.
            Assert.Contains("You left the contract.", output[2]);
            // Cancelled without hunters: reward and bond come back.
            string[] inventories = output[0].Split("Inventory of Alice").Skip(1).ToArray();
            Assert.Contains("Contract cancelled. You recovered the full reward and bond.", output[0]);
            // Full refund: Alice again has the 200 Coins she was given and the egg.
            Has(inventories[0], "Coins x200",
                "Dragon egg x1");
            // Cancelled with a hunter: the reward comes back and the bond goes to the hunter.
            Assert.Contains("Contract cancelled. You recovered the reward; the bond of 100 Coins was shared among the accepted hunters.", output[0]);
            // The reward comes back but the 100-Coin bond does not, so 200 - 100 = 100.
            Has(inventories[1], "Coins x100",
                "Dragon egg x1");
            Assert.Contains("You received Coins x100. Compensation for the cancelled contract against Bob", output[2]);
            // Carol, the only hunter, gets the whole 100-Coin bond.
            Assert.Contains("Coins x100", Tail(output[2], "Inventory of Carol"));
        }

        [Fact]
        public void TheClockDecidesAndTheRewardAndBondAreClaimed()
        {
            int port = HostRun.FreePort();
            string root = HostRun.NewRoot();
            // Test mode makes each contract last 5 seconds, so the clock decides inside the test's
            // time.
            HostRun server = Server(port, root, TestMode);
            HostRun alice = Client(port, "Alice", Board + "give DragonEgg 1\ngive Coins 300\ngive Wood 5\nuse\nwaitfor Carol 40\nwaitfor Bob 40\n" + Publish("Bob", "Dragon egg") +
                "click Contracts and claims\nwaitfor RECOVER BOND 40\nclick RECOVER BOND\nwaitfor Bond recovered 40\nclick Publish\nwait 0.3\n" + Publish("Bob", "Wood") +
                "waitfor CONTRACT EXPIRED 40\nwait 1\ninv\n");
            HostRun bob = Client(port, "Bob", Board + "use\nclick Contracts and claims\nwaitfor CLAIM REWARD 40\nscreen\nclick CLAIM REWARD\nwaitfor Reward claimed 40\nwait 0.5\ninv\nwaitfor Wood 40\nwait 60\n");
            HostRun carol = Client(port, "Carol", Board + "use\nwaitfor NEW BOUNTY 40\nclick Contracts and claims\nwait 0.5\nclick Accept contract\nwaitfor won the contract 40\n");

            // The second contract gets no hunter; an admin then turns test mode off, so its 5 seconds run without one.
            string log = Path.Combine(root, "BepInEx", "LogOutput.log");
            // Split gives one piece more than there are matches, so a length of 3 means two
            // published contracts have been logged. The poll gives up after 180 tries of half a
            // second (90 seconds) and edits the file anyway. Read returns "" until the log exists.
            for (int tries = 0; tries < 180 && Read(log).Split("[CONTRACT] Published contract=").Length < 3; tries++) Thread.Sleep(500);
            string cfg = Path.Combine(root, "BepInEx", "config", "Norvalio.BountyHunterContract.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Enable 5 Second Test Contracts = On", "Enable 5 Second Test Contracts = Off"));

            // Bob is left out of Outputs, so output[1] here is Carol.
            string[] output = Outputs(server, false, alice, carol);
            // Bob is finished only after the others, and his exit code is not checked.
            string aliceOutput = output[0], bobOutput = bob.Finish(0).Output;
            // Time runs out with a hunter: the target wins; he claims the reward and Alice her bond.
            Assert.Contains("Bob won the contract and can claim the reward.", output[1]);
            Has(bobOutput, "[box] The target survived | Winner: Bob",
                "Reward claimed: Dragon egg x1.");
            Assert.Contains("Dragon egg x1", Tail(bobOutput, "Inventory of Bob"));
            Assert.Contains("Bond recovered: 100 Coins.", aliceOutput);
            // Time runs out without hunters: reward and bond go back to the creator.
            Has(aliceOutput, "Nobody accepted the contract against Bob. You will recover the reward and the bond.",
                "You received Wood x5. Refund for a contract expired without hunters");
            // Traced: 300 Coins, minus the first bond of 100, plus 100 recovered, minus the second
            // bond of 100, plus 100 refunded, gives 300.
            Assert.Contains("Coins x300", Tail(aliceOutput, "Inventory of Alice"));
        }

        [Fact]
        public void RegistryTabsAndAWorldThatRemembers()
        {
            string root = HostRun.NewRoot();
            int port = HostRun.FreePort();
            // This server quits one second after Alice leaves, so Outputs is told it quits and
            // gives it 30 seconds. The same root is used for all three server runs.
            HostRun server = Server(port, root, "", "waitfor Player Alice left 120\nwait 1\nquit");
            HostRun alice = Client(port, "Alice", Board + "give DragonEgg 1\ngive Coins 300\ngive Wood 5\nuse\nwaitfor Carol 40\nwaitfor Bob 40\nclick Global registry\nwait 1\nclick Publish\nwait 0.3\n" +
                Publish("Bob", "Dragon egg") + Cancel + "click Global registry\nwaitfor Cancelled by the creator 20\nclick Publish\nwait 0.3\n" + Publish("Bob", "Wood") + "click Contracts and claims\nwaitfor Active hunters: Carol 40\n");
            HostRun bob = Client(port, "Bob", "waitfor Connected to server 40\nwaitfor NEW HUNTER 60\n");
            HostRun carol = Client(port, "Carol", Board + "use\nwaitfor Wood 60\nclick Contracts and claims\nwait 0.5\nclick Accept contract\nwaitfor accepted 40\n");
            Outputs(server, true, alice, bob, carol);

            // After a restart the open contract, statistics and history are back; Carol looks in and leaves, and Alice cancels it while Carol is away.
            port = HostRun.FreePort();
            server = Server(port, root, "", "waitfor Player Alice left 120\nwait 1\nquit");
            // FinishAll waits for Carol's process to end before Alice's client starts, so Carol is
            // gone when Alice cancels.
            HostRun.FinishAll(60, Client(port, "Carol", "waitfor Connected to server 40\nwait 3\n"));
            alice = Client(port, "Alice", Board + "use\nclick Contracts and claims\nwaitfor Active hunters: Carol 40\nclick Players\nwait 0.5\nscreen\n" +
                "type \"Search player\" car\nwait 0.5\nscreen\nclick Global registry\nwaitfor Published by Alice against Bob 40\nscreen\n" + Cancel);
            string aliceOutput = Outputs(server, true, alice)[0];

            // After another restart Carol returns and gets her share of the bond.
            port = HostRun.FreePort();
            server = Server(port, root, "");
            // This server keeps its default 150-second script and is killed once Carol is done.
            string carolOutput = Outputs(server, false, Client(port, "Carol", "waitfor Connected to server 40\nwaitfor You received 40\nwait 0.5\ninv\n"))[0];

            // Index 0 is the text before the first window, so indices 1 to 3 are the three screens
            // in the order taken.
            string[] screens = aliceOutput.Split("[window]");
            // Each player's counts, then the search; the world totals and the finished contract, fetched on demand.
            Has(screens[1], "Contracts created: 2 | Contracts accepted: 0 | Times targeted: 0",
                "Contracts created: 0 | Contracts accepted: 0 | Times targeted: 2");
            Assert.Contains("Carol\n", screens[2]);
            Assert.DoesNotContain("Alice\n", screens[2]);
            // Active is still 1 because the screen was taken before the Cancel at the end of
            // Alice's script.
            Has(screens[3], "Total contracts created: 2 | Active: 1 | Pending claims: 0",
                "Completed with a winner: 0 | Cancelled: 1",
                "| Cancelled by the creator");
            // The pending bond share survived a restart and reached Carol when she came back.
            Assert.Contains("You received Coins x100. Compensation for the cancelled contract against Bob", carolOutput);
            Assert.Contains("Coins x100", Tail(carolOutput, "Inventory of Carol"));
        }

        private static void Has(string text, params string[] parts)
        {
            foreach (string part in parts) Assert.Contains(part, text);
        }

        /// <summary>
        /// Starts at the last occurrence. If the marker is missing, LastIndexOf gives -1 and
        /// Substring throws, which fails the test.
        /// </summary>
        private static string Tail(string text, string from) => text.Substring(text.LastIndexOf(from));

        private static string Read(string path)
        {
            if (!File.Exists(path)) return "";
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
