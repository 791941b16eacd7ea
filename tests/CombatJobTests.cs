/*
 * Runs a server and several players together through HostRun and checks, from each host's output,
 * forced PvP, map tracking, combat outcomes and how the open board holds input. Run starts the
 * server with 1001, 1003 and 1004 as admins, one client per tuple, then finishes all of them with
 * the server last, failing on any nonzero exit. Outputs come back in client order followed by the
 * server's. The scripts wait on text printed as the other players act, so the players move in
 * step.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BountyHuntercontract.Tests
{
    /// <summary>Forced PvP, combat, tracking and input while the board is open, run through host/ as players run them.</summary>
    public class CombatJobTests
    {
        /// <summary>
        /// A tracking interval of 1 lets map pins appear within the few seconds each script waits,
        /// and detailed logs print the lines the asserts look for.
        /// </summary>
        private const string Config = "[2 - Contracts]\nTracking Interval Seconds = 1\n[4 - Diagnostics]\nDetailed Logs = On\n";
        /// <summary>
        /// Opens the board, switches to the contracts tab and accepts the first contract it offers.
        /// </summary>
        private const string Accept = "use\nwait 1\nclick Contracts and claims\nwait 1\nclick Accept\n";

        /// <summary>The creator's publish through the window; with three others online, control 29 is the "2 hunters" toggle.</summary>
        private static string Publish(bool twoHunters) =>
            "give DragonEgg 1\ngive Coins 100\nuse\nwait 1\nclick Bob\nclick Dragon egg\nwait 1\n" + (twoHunters ? "click 29\n" : "") +
            "type \"Custom duration\" 60\nclick Deposit reward\n";

        /// <summary>
        /// Every client root gets the same settings; an admin list is written only when ids are
        /// passed.
        /// </summary>
        private static Dictionary<string, string> Files(string admins = null)
        {
            Dictionary<string, string> files = new Dictionary<string, string> { [HostRun.ConfigFile] = Config };
            if (admins != null) files["adminlist.txt"] = admins;
            return files;
        }

        /// <summary>
        /// Bob, 1002, is left off the admin list, so only the other players build boards.
        /// </summary>
        private static string[] Run(int port, string server, params (string Name, long Id, string Script)[] clients)
        {
            HostRun serverRun = HostRun.Server(port, server, files: Files("1001\n1003\n1004"));
            HostRun[] runs = clients.Select(client => HostRun.Client(port, client.Name, client.Id, client.Script, files: Files())).ToArray();
            // Appending the server puts its output last, at the index equal to the number of
            // clients; FinishAll waits on the hosts one after another, with 120 seconds for each.
            var results = HostRun.FinishAll(120, runs.Append(serverRun).ToArray());
            Assert.All(results, result => Assert.True(result.ExitCode == 0, result.Output));
            return results.Select(result => result.Output).ToArray();
        }

        /// <summary>
        /// Keeps the text from the last marker onward, so asserts see only what happened after the
        /// fight; LastIndexOf gives -1 when the marker is missing, and Substring throws.
        /// </summary>
        private static string After(string output, string marker) => output.Substring(output.LastIndexOf(marker));

        [Fact]
        public void PvpIsForcedAndTrackedWhileHuntedAndRestoredAfter()
        {
            // The server stays up until Bob leaves, and Bob leaves last, after the fight has
            // ended.
            string[] outputs = Run(HostRun.FreePort(), "waitfor Player Bob left 90\nquit",
                ("Alice", 1001, "waitfor Carol#1003 40\n" + HostRun.BuildBoard + Publish(false) + "waitfor hunters=1/1 40\nwait 6\nquit"),
                ("Bob", 1002, "waitfor hunters=1/1 40\nwait 3\ninv\npvp off\nmap\nwaitfor Contract combat ended 30\ninv\nmap\nquit"),
                ("Carol", 1003, "waitfor Alice#1001 40\npvp on\n" + HostRun.BuildBoard + "waitfor hunters=0/1 40\n" + Accept +
                    "waitfor hunters=1/1 10\nkey Escape\nwait 4\nmap\nhit Bob 200\nwaitfor Contract combat ended 30\ninv\nmap\nquit"));
            string bob = outputs[1], carol = outputs[2];

            // While hunted, Bob's PvP is forced on and locked, so his pvp off is refused.
            Assert.Contains("  PvP on (locked)", bob);
            Assert.Contains("The PvP toggle is locked", bob);
            // Each side sees exactly one pin, at the other's position.
            Assert.Matches("Map pins: 1\\s+\\S.* Carol at \\(", bob);
            Assert.Matches("Map pins: 1\\s+\\S.* Bob at \\(", carol);
            // Once the hunter wins, each gets their own setting back and the pins are gone.
            string bobAfter = After(bob, "Contract combat ended"), carolAfter = After(carol, "Contract combat ended");
            // Bob never turned PvP on himself, so it goes back to off, while Carol had turned it
            // on and keeps it, unlocked.
            Assert.Contains("  PvP off", bobAfter);
            Assert.Contains("  PvP on", carolAfter);
            Assert.DoesNotContain("(locked)", carolAfter);
            Assert.Contains("Map pins: 0", bobAfter);
            Assert.Contains("Map pins: 0", carolAfter);
        }

        [Fact]
        public void CombatBlocksOthersEliminatesHuntersAndDecidesTheContract()
        {
            // Alice publishes two contracts on Bob: Carol wins the single-hunter one, then Carol
            // and Dave both take the two-hunter one and Bob kills them both.
            string[] outputs = Run(HostRun.FreePort(), "waitfor outcome=TargetVictory 110\nwait 1\nquit",
                ("Alice", 1001, "waitfor Dave#1004 40\n" + HostRun.BuildBoard + Publish(false) +
                    "waitfor Personal announcement queued player=1001 60\nkey Escape\nwait 1\n" + Publish(true) + "waitfor hunters=2/2 40\nwait 8\nquit"),
                ("Bob", 1002, "waitfor hunters=1/1 60\nwaitfor Reporting bounty participant death 30\nrespawn\n" +
                    "waitfor hunters=2/2 60\nwait 4\nhit Carol 200\nwait 2\nhit Dave 200\nwaitfor outcome=TargetVictory 30\nquit"),
                ("Carol", 1003, "waitfor Alice#1001 40\n" + HostRun.BuildBoard + "waitfor hunters=0/1 60\n" + Accept + "waitfor hunters=1/1 30\nkey Escape\nwait 2\nhit Bob 200\n" +
                    "waitfor outcome=HunterVictory 30\nwaitfor hunters=0/2 60\n" + Accept + "waitfor hunters=2/2 30\nkey Escape\nwait 1\nhit Dave 10\n" +
                    "waitfor You died 30\nwait 2\nquit"),
                ("Dave", 1004, "waitfor Alice#1001 40\n" + HostRun.BuildBoard + "waitfor hunters=1/2 90\n" + Accept + "waitfor hunters=2/2 30\nkey Escape\nwaitfor You died 40\nwait 2\nquit"));
            string bob = outputs[1], carol = outputs[2], dave = outputs[3], server = outputs[4];

            // Carol's kill of Bob settles the first contract.
            Assert.Contains("outcome=HunterVictory winner=Carol#1003", server);
            // Bob's client reports the hit it took from Carol.
            Assert.Matches("Reporting victim-owned bounty hit contract=\\w+ attacker=1003 victim=1002", bob);
            // Two hunters of one contract are no opposing pair.
            Assert.Contains("Blocked player damage attacker=1003 victim=1004", carol);
            // Carol's hit of 10 on Dave never reaches him as damage.
            Assert.DoesNotContain("damage from Carol", dave);
            Assert.Contains("Reporting victim-owned bounty hit", carol);
            Assert.Contains("Reporting victim-owned bounty hit", dave);
            // The first elimination leaves the contract running; the second, with every slot filled, gives the target the win.
            int carolOut = server.IndexOf("hunter=Carol#1003 target=Bob activeHunters=1 accepted=2/2");
            int daveOut = server.IndexOf("hunter=Dave#1004 target=Bob activeHunters=0 accepted=2/2");
            int targetWins = server.IndexOf("outcome=TargetVictory winner=Bob#1002");
            // IndexOf gives -1 for a missing line, so this order check also fails when any of the
            // three lines is absent.
            Assert.True(carolOut >= 0 && carolOut < daveOut && daveOut < targetWins, server);
        }

        [Fact]
        public void TheOpenBoardHoldsInputClosesAndKeepsItsLayout()
        {
            Dictionary<string, string> files = Files();
            // A board layout as an earlier session would have saved it, given to Alice's root
            // only.
            files["PlayerPrefs.json"] = "{\"BHC_UI_WindowWidth\":\"1000\",\"BHC_UI_WindowHeight\":\"700\",\"BHC_UI_WindowX\":\"200\",\"BHC_UI_WindowY\":\"100\"}";
            int port = HostRun.FreePort();
            HostRun server = HostRun.Server(port, "waitfor Player Bob left 60\nquit", files: Files("1001"));
            HostRun bob = HostRun.Client(port, "Bob", 1002, "waitfor the hit from Alice 40\nwait 1\nquit", files: Files());
            // The move and hit made while the board is open are swallowed; after Escape the move
            // to (6, 6) goes through; once the board is reopened a hit is swallowed again, and
            // only the hit after Close lands.
            HostRun alice = HostRun.Client(port, "Alice", 1001, "waitfor Bob#1002 40\n" + HostRun.BuildBoard +
                "use\nwait 1\nmove 5 5\nhit Bob 10\nwait 1\nkey Escape\nwait 1\nmove 6 6\nuse\nwait 1\nhit Bob 10\nclick Close\nwait 1\nhit Bob 10\nwait 1\nquit", files: files);
            var results = HostRun.FinishAll(60, alice, bob, server);
            Assert.All(results, result => Assert.True(result.ExitCode == 0, result.Output));
            string aliceOutput = results[0].Output;

            Assert.DoesNotContain("walked to (5, 5)", aliceOutput);
            Assert.Contains("walked to (6, 6)", aliceOutput);
            // Exactly one attack, the one after Close, gets through.
            Assert.Single(aliceOutput.Split('\n'), line => line.StartsWith("Alice attacks Bob"));
            // The board closes twice, once by Escape and once by the Close button.
            Assert.Equal(2, aliceOutput.Split('\n').Count(line => line.Contains("Bounty board UI closed")));
            // The layout saved by an earlier session under this root is restored, and saved again on close.
            Assert.Contains("Saved bounty board layout size=1000x700 position=(200.00, 100.00)", aliceOutput);
        }
    }
}
