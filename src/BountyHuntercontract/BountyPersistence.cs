/*
 * Stores and restores the bounty mod's per-world state as one binary file per world id, under the
 * BepInEx config folder. Save serializes the data into a ZPackage through BountySerialization,
 * writes it to a temporary file and then moves that file into place. Load clears the caller's
 * collections and global stats, checks a header value and the data version, and fills them back
 * in. Files older than data version 4 have no stats or history sections, so Load rebuilds player
 * stats and the created-contract total from the contracts it keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace BountyHuntercontract
{
    internal static class BountyPersistence
    {
        /// <summary>
        /// Header value that Save writes first and Load compares; a file whose first int differs is
        /// ignored, and the collections stay empty.
        /// </summary>
        private const int FileMagic = 0x42484331;

        internal static void Save(long worldId, IEnumerable<BountyContract> contracts, IEnumerable<PendingReward> rewards, IEnumerable<BountyPlayerStats> playerStats, BountyGlobalStats globalStats, IEnumerable<BountyHistoryEntry> history)
        {
            // World id 0 means no world: nothing is written, and Load returns empty collections
            // for that id.
            if (worldId == 0L)
                return;

            try
            {
                string directory = Path.Combine(Paths.ConfigPath, "BountyHunterContract");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "world_" + worldId + ".dat");
                // Bytes go to the .tmp path first, and the existing file is deleted and replaced
                // only after the whole package has been written.
                string temporaryPath = path + ".tmp";
                ZPackage package = new ZPackage();
                package.Write(FileMagic);
                package.Write(BountySerialization.DataVersion);

                // Each enumerable is copied into a list once, so the count written before a
                // section matches the entries written after it. Load reads every section as a
                // count followed by its items, in this exact order.
                List<BountyContract> contractList = new List<BountyContract>(contracts);
                package.Write(contractList.Count);
                foreach (BountyContract contract in contractList)
                    BountySerialization.WriteContract(package, contract);

                List<PendingReward> rewardList = new List<PendingReward>(rewards);
                package.Write(rewardList.Count);
                foreach (PendingReward reward in rewardList)
                    BountySerialization.WriteReward(package, reward);

                List<BountyPlayerStats> statsList = new List<BountyPlayerStats>(playerStats);
                package.Write(statsList.Count);
                foreach (BountyPlayerStats stats in statsList)
                    BountySerialization.WritePlayerStats(package, stats);

                BountySerialization.WriteGlobalStats(package, globalStats);

                // History is sorted newest first and cut to a limit that is never below 10.
                // Example: with the setting at 5 the limit is 10, so of 25 entries only the 10
                // with the largest FinishedUtcTicks are saved.
                List<BountyHistoryEntry> historyList = history.OrderByDescending(entry => entry.FinishedUtcTicks).ToList();
                int historyLimit = Math.Max(10, BountyHuntercontractPlugin.MaximumHistoryEntries.Value);
                List<BountyHistoryEntry> historyToSave;
                if (historyList.Count > historyLimit)
                    historyToSave = historyList.GetRange(0, historyLimit);
                else
                    historyToSave = historyList;
                package.Write(historyToSave.Count);
                foreach (BountyHistoryEntry entry in historyToSave)
                    BountySerialization.WriteHistory(package, entry);

                File.WriteAllBytes(temporaryPath, package.GetArray());
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temporaryPath, path);
                BountyDiagnostics.Detailed("SAVE", "Persistence file written path='" + path + "' contracts=" + contractList.Count + " rewards=" + rewardList.Count + " stats=" + statsList.Count + " history=" + historyToSave.Count + " bytes=" + new FileInfo(path).Length + ".");
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so callers never get an exception from
                // saving.
                BountyDiagnostics.Error("SAVE", exception, "Could not save bounty data.");
            }
        }

        /// <summary>
        /// Fills caller-owned collections in place instead of returning new ones; globalStats is
        /// overwritten field by field, so existing references to it stay valid.
        /// </summary>
        internal static void Load(long worldId, List<BountyContract> contracts, List<PendingReward> rewards, Dictionary<long, BountyPlayerStats> playerStats, BountyGlobalStats globalStats, List<BountyHistoryEntry> history)
        {
            // Clearing happens before the world-id and file checks, so each early return, whether
            // for world 0, a missing file, a bad header or a newer version, leaves empty state.
            contracts.Clear();
            rewards.Clear();
            playerStats.Clear();
            history.Clear();
            ResetGlobalStats(globalStats);

            if (worldId == 0L)
                return;

            try
            {
                string path = Path.Combine(Paths.ConfigPath, "BountyHunterContract", "world_" + worldId + ".dat");
                if (!File.Exists(path))
                {
                    BountyDiagnostics.Info("SAVE", "No persistence file exists for world=" + worldId + " path='" + path + "'. Starting empty.");
                    return;
                }

                ZPackage package = new ZPackage(File.ReadAllBytes(path));
                if (package.ReadInt() != FileMagic)
                {
                    BountyDiagnostics.Warning("SAVE", "Ignored bounty data with an invalid header.");
                    return;
                }

                int version = package.ReadInt();
                if (version > BountySerialization.DataVersion)
                {
                    BountyDiagnostics.Warning("SAVE", "Bounty data was created by a newer mod version=" + version + " supported=" + BountySerialization.DataVersion + ".");
                    return;
                }

                int contractCount = package.ReadInt();
                for (int i = 0; i < contractCount; i++)
                {
                    BountyContract contract = BountySerialization.ReadContract(package, version);
                    // Only Open and Completed contracts are kept. Contracts with any other status
                    // are dropped, and the counts and rebuilt legacy stats below use only the kept
                    // ones.
                    if (contract.Status == BountyStatus.Open || contract.Status == BountyStatus.Completed)
                        contracts.Add(contract);
                }

                int rewardCount = package.ReadInt();
                for (int i = 0; i < rewardCount; i++)
                    rewards.Add(BountySerialization.ReadReward(package, version));

                if (version >= 4)
                {
                    int statsCount = package.ReadInt();
                    for (int i = 0; i < statsCount; i++)
                    {
                        BountyPlayerStats stats = BountySerialization.ReadPlayerStats(package);
                        // Entries with player id 0 are skipped, and for a repeated id the last
                        // entry read wins.
                        if (stats.PlayerId != 0L)
                            playerStats[stats.PlayerId] = stats;
                    }

                    CopyGlobalStats(BountySerialization.ReadGlobalStats(package), globalStats);

                    int historyCount = package.ReadInt();
                    for (int i = 0; i < historyCount; i++)
                        history.Add(BountySerialization.ReadHistory(package, version));
                }
                else
                {
                    // Pre-4 files carry no stats, so each kept contract adds one creation for its
                    // creator, one targeting for its target and one acceptance for each hunter.
                    // Example: a single contract with two hunters gives TotalContractsCreated 1
                    // and up to four player entries.
                    globalStats.TotalContractsCreated = contracts.Count;
                    foreach (BountyContract contract in contracts)
                    {
                        GetOrCreateStats(playerStats, contract.CreatorPlayerId, contract.CreatorName).ContractsCreated += 1;
                        GetOrCreateStats(playerStats, contract.TargetPlayerId, contract.TargetName).TimesTargeted += 1;
                        foreach (BountyHunterInfo entry in contract.Hunters)
                            GetOrCreateStats(playerStats, entry.PlayerId, entry.Name).ContractsAccepted += 1;
                    }
                }

                BountyDiagnostics.Info("SAVE", "Persistence loaded path='" + path + "' version=" + version + " activeOrClaimableContracts=" + contracts.Count + " pendingRewards=" + rewards.Count + " playerStats=" + playerStats.Count + " history=" + history.Count + ".");
            }
            catch (Exception exception)
            {
                // If reading fails partway, the collections keep whatever was added before the
                // failure.
                BountyDiagnostics.Error("SAVE", exception, "Could not load bounty data.");
            }
        }

        /// <summary>
        /// Looks up or creates the stats entry for playerId, using an empty name when none is
        /// given. An existing entry's name is replaced only by a non-blank name, so a blank name
        /// never erases a known one.
        /// </summary>
        private static BountyPlayerStats GetOrCreateStats(Dictionary<long, BountyPlayerStats> stats, long playerId, string name)
        {
            BountyPlayerStats entry;
            if (!stats.TryGetValue(playerId, out entry))
            {
                entry = new BountyPlayerStats();
                entry.PlayerId = playerId;
                entry.LastKnownName = name == null ? string.Empty : name;
                stats[playerId] = entry;
            }
            else if (!string.IsNullOrWhiteSpace(name))
            {
                entry.LastKnownName = name;
            }

            return entry;
        }

        /// <summary>
        /// Copies a fresh BountyGlobalStats into the given object, so the counters return to their
        /// defaults without replacing the instance.
        /// </summary>
        private static void ResetGlobalStats(BountyGlobalStats stats)
        {
            CopyGlobalStats(new BountyGlobalStats(), stats);
        }

        /// <summary>
        /// Copies the eight counters one at a time; a counter that is not listed here is left
        /// untouched by both Load and reset.
        /// </summary>
        private static void CopyGlobalStats(BountyGlobalStats source, BountyGlobalStats destination)
        {
            destination.TotalContractsCreated = source.TotalContractsCreated;
            destination.TotalContractsCompleted = source.TotalContractsCompleted;
            destination.TotalContractsCancelled = source.TotalContractsCancelled;
            destination.TotalContractsExpired = source.TotalContractsExpired;
            destination.HunterVictories = source.HunterVictories;
            destination.TargetVictories = source.TargetVictories;
            destination.HuntersEliminated = source.HuntersEliminated;
            destination.RewardsClaimed = source.RewardsClaimed;
        }
    }
}
