/*
 * Starts a dedicated server and two clients as separate host runs on one free port, each driven by
 * its own command script. It then checks that every process exits with code 0, that each client's
 * output reports state received from the other peer, and that the server logs Alice joining.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BountyHuntercontract.Tests
{
    public class HostTests
    {
        private static readonly Dictionary<string, string> DetailedLogs = new Dictionary<string, string>
        {
            [HostRun.ConfigFile] = "[4 - Diagnostics]\nDetailed Logs = On\n"
        };

        [Fact]
        public void ServerAndTwoClientsSeeEachOtherOnline()
        {
            int port = HostRun.FreePort();
            HostRun server = HostRun.Server(port, "waitfor Player Alice left 40\nwait 2\nquit");
            HostRun alice = HostRun.Client(port, "Alice", 1001, "waitfor Bob#1002 20\nwait 1\nquit", files: DetailedLogs);
            HostRun bob = HostRun.Client(port, "Bob", 1002, "waitfor Alice#1001 20\nwait 1\nquit", files: DetailedLogs);

            // Results come back in argument order, so index 0 is Alice, 1 is Bob and 2 is the
            // server.
            var results = HostRun.FinishAll(60, alice, bob, server);

            Assert.All(results, result => Assert.True(result.ExitCode == 0, result.Output));
            Assert.Contains(results[0].Output.Split('\n'), line => line.Contains("[STATE] State received") && line.Contains("Bob#1002"));
            Assert.Contains(results[1].Output.Split('\n'), line => line.Contains("[STATE] State received") && line.Contains("Alice#1001"));
            Assert.Contains("Player Alice joined", results[2].Output);
        }
    }
}
