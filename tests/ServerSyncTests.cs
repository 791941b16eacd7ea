/*
 * Tests ServerSync's ConfigSync with two in-process sides, each with its own temp .cfg and entries
 * bound like the plug-in's: a lock, a synced integer and an unsynced webhook. A config package
 * built by one side is applied to the other. This checks which values the client takes, what stays
 * local, how the lock and admin flag decide whether local edits apply, and which peer versions are
 * refused.
 */
using System.IO;
using System.Text;
using BepInEx.Configuration;
using ServerSync;
using Xunit;
using OnOff = BountyHuntercontract.BountyHuntercontractPlugin.Toggle;

namespace BountyHuntercontract.Tests
{
    public class ServerSyncTests
    {
        /// <summary>One machine: its .cfg, its ConfigSync and entries bound the way the plug-in binds them.</summary>
        private sealed class Side
        {
            /// <summary>
            /// CreateTempSubdirectory gives each side its own folder, so the server's and client's
            /// files never clash.
            /// </summary>
            public readonly string Path = System.IO.Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cfg");
            public readonly ConfigFile Config;
            public readonly ConfigSync Sync = new ConfigSync("test.sync") { CurrentVersion = "1.0.2", MinimumRequiredVersion = "1.0.2" };
            public readonly ConfigEntry<OnOff> Lock;
            public readonly ConfigEntry<int> Maximum;
            public readonly ConfigEntry<string> Webhook;

            public Side(OnOff locked, int maximum, string webhook)
            {
                // The true argument writes the file at once, so Edit has text to replace.
                Config = new ConfigFile(Path, true);
                Lock = Config.Bind("1 - General", "Lock Configuration", locked, new ConfigDescription("Lock."));
                Sync.AddConfigEntry(Lock);
                // The lock entry is both synced and registered as the locking entry, so the
                // server's value decides whether a client's local edits to synced values take
                // effect.
                Sync.AddLockingConfigEntry(Lock);
                Maximum = Config.Bind("2 - Contracts", "Maximum", maximum, new ConfigDescription("Max."));
                Sync.AddConfigEntry(Maximum);
                Webhook = Config.Bind("5 - Discord Webhook", "Webhook URL", webhook, new ConfigDescription("Url."));
                // Turning synchronization off keeps the webhook out of the package and leaves each
                // side its own value.
                Sync.AddConfigEntry(Webhook).SynchronizedConfig = false;
            }

            /// <summary>
            /// Rewrites the file text and reloads it, as a user editing the .cfg would; a search
            /// string that matches nothing changes nothing.
            /// </summary>
            public void Edit(string from, string to)
            {
                File.WriteAllText(Path, File.ReadAllText(Path).Replace(from, to));
                Config.Reload();
            }
        }

        /// <summary>
        /// Copies the package through a byte array into a new ZPackage, the form a peer would
        /// receive, passing the admin flag to ConfigPackage.
        /// </summary>
        private static ZPackage Sent(Side server, bool admin) => new ZPackage(server.Sync.ConfigPackage(admin).GetArray());

        [Fact]
        public void ClientTakesServerValuesKeepsUnsyncedOnesAndGetsItsOwnBackOnLeaving()
        {
            Side server = new Side(OnOff.Off, 50, "https://hooks.example/secret");
            Side client = new Side(OnOff.Off, 3, "");

            byte[] sent = server.Sync.ConfigPackage(false).GetArray();
            // The unsynced webhook text must not appear anywhere in the raw bytes.
            Assert.DoesNotContain("secret", Encoding.UTF8.GetString(sent));
            client.Sync.ApplyServerConfig(new ZPackage(sent));

            Assert.Equal(50, client.Maximum.Value);
            Assert.Equal("", client.Webhook.Value);
            // The server value applies in memory only, and the client's file still holds its own
            // 3.
            Assert.Contains("Maximum = 3", File.ReadAllText(client.Path));

            // A later change on the server arrives the same way.
            server.Edit("Maximum = 50", "Maximum = 60");
            client.Sync.ApplyServerConfig(Sent(server, false));
            Assert.Equal(60, client.Maximum.Value);

            // ResetFromServer brings back the client's own values, here 3 again.
            client.Sync.ResetFromServer();
            Assert.Equal(3, client.Maximum.Value);
        }

        /// <summary>
        /// With the lock on and a non-admin client, the local edit to 9 is overridden by the
        /// server's 50. An admin client or an unlocked server lets it apply. After reset, the
        /// file's 9 is the value in every case.
        /// </summary>
        [Theory]
        [InlineData(OnOff.On, false, 50)]
        [InlineData(OnOff.On, true, 9)]
        [InlineData(OnOff.Off, false, 9)]
        public void LocalEditOnClientFollowsTheLock(OnOff locked, bool admin, int live)
        {
            Side server = new Side(locked, 50, "");
            Side client = new Side(OnOff.Off, 3, "");
            client.Sync.ApplyServerConfig(Sent(server, admin));

            client.Edit("Maximum = 3", "Maximum = 9");

            Assert.Equal(live, client.Maximum.Value);
            client.Sync.ResetFromServer();
            Assert.Equal(9, client.Maximum.Value);
        }

        /// <summary>
        /// This side is at 1.0.2 with minimum 1.0.2. A peer is refused if its version is below that
        /// minimum (1.0.1) or if its own minimum is above 1.0.2 (1.0.3). A peer at 1.0.3 with
        /// minimum 1.0.0 is accepted.
        /// </summary>
        [Theory]
        [InlineData("1.0.2", "1.0.2", false)]
        [InlineData("1.0.3", "1.0.0", false)]
        [InlineData("1.0.1", "1.0.0", true)]
        [InlineData("1.0.3", "1.0.3", true)]
        public void PeerBelowEitherMinimumIsRefused(string peerVersion, string peerMinimum, bool refused)
        {
            Side side = new Side(OnOff.Off, 0, "");
            Assert.Equal(refused, side.Sync.RefusalReason(peerVersion, peerMinimum) != null);
        }
    }
}
