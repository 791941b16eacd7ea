/*
 * Converts bounty data to and from ZPackage binary form, for both the world save file and the
 * state package. Each Read method consumes fields in exactly the order its matching Write method
 * produced them, so a change to one side needs the same change on the other. Readers that take a
 * dataVersion skip fields that older formats lacked, filling them with defaults or with values
 * derived from other fields. Null strings are written as empty, so they come back as empty
 * strings.
 */
using System;
using System.Collections.Generic;

namespace BountyHuntercontract
{
    internal static class BountySerialization
    {
        /// <summary>
        /// Written at the start of every save file and state package. Load rejects larger stored
        /// versions, and each version gate in the readers marks where a field was added.
        /// </summary>
        internal const int DataVersion = 6;

        /// <summary>
        /// Layout: prefab name, display name, stack, quality, variant, durability as a float,
        /// crafter id and name, world level, then the custom-data count followed by key/value
        /// string pairs.
        /// </summary>
        internal static void WriteRewardItem(ZPackage package, BountyRewardItem reward)
        {
            package.Write(reward.PrefabName ?? string.Empty);
            package.Write(reward.DisplayName ?? string.Empty);
            package.Write(reward.Stack);
            package.Write(reward.Quality);
            package.Write(reward.Variant);
            package.Write(reward.Durability);
            package.Write(reward.CrafterId);
            package.Write(reward.CrafterName ?? string.Empty);
            package.Write(reward.WorldLevel);
            package.Write(reward.CustomData.Count);
            foreach (KeyValuePair<string, string> entry in reward.CustomData)
            {
                package.Write(entry.Key ?? string.Empty);
                package.Write(entry.Value ?? string.Empty);
            }
        }

        internal static BountyRewardItem ReadRewardItem(ZPackage package)
        {
            BountyRewardItem reward = new BountyRewardItem();
            reward.PrefabName = package.ReadString();
            reward.DisplayName = package.ReadString();
            reward.Stack = package.ReadInt();
            reward.Quality = package.ReadInt();
            reward.Variant = package.ReadInt();
            reward.Durability = package.ReadSingle();
            reward.CrafterId = package.ReadLong();
            reward.CrafterName = package.ReadString();
            reward.WorldLevel = package.ReadInt();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString();
                string value = package.ReadString();
                // Entries are stored through the indexer, so a duplicate key keeps the last value
                // read.
                reward.CustomData[key] = value;
            }

            return reward;
        }

        /// <summary>
        /// Always writes the newest layout. Hunters go last, as a count followed by id, name,
        /// elimination flag and elimination ticks for each hunter.
        /// </summary>
        internal static void WriteContract(ZPackage package, BountyContract contract)
        {
            package.Write(contract.ContractId);
            package.Write(contract.CreatorPlayerId);
            package.Write(contract.CreatorName ?? string.Empty);
            package.Write(contract.TargetPlayerId);
            package.Write(contract.TargetName ?? string.Empty);
            WriteRewardItem(package, contract.Reward);
            package.Write(contract.BondCoins);
            package.Write(contract.RewardClaimed);
            package.Write(contract.BondClaimed);
            package.Write(contract.MaximumHunters);
            package.Write(contract.DurationMinutes);
            package.Write((int)contract.Status);
            package.Write((int)contract.Outcome);
            package.Write(contract.CreatedUtcTicks);
            package.Write(contract.ExpiresUtcTicks);
            package.Write(contract.FinishedUtcTicks);
            package.Write(contract.RemainingDurationTicks);
            package.Write(contract.LastDurationUpdateUtcTicks);
            package.Write(contract.DurationTimerRunning);
            package.Write(contract.WinnerPlayerId);
            package.Write(contract.WinnerName ?? string.Empty);
            package.Write(contract.Hunters.Count);
            foreach (BountyHunterInfo hunter in contract.Hunters)
            {
                package.Write(hunter.PlayerId);
                package.Write(hunter.Name ?? string.Empty);
                package.Write(hunter.Eliminated);
                package.Write(hunter.EliminatedUtcTicks);
            }
        }

        /// <summary>
        /// dataVersion defaults to the current layout; Load passes the version taken from the file
        /// header.
        /// </summary>
        internal static BountyContract ReadContract(ZPackage package, int dataVersion = DataVersion)
        {
            BountyContract contract = new BountyContract();
            contract.ContractId = package.ReadString();
            contract.CreatorPlayerId = package.ReadLong();
            contract.CreatorName = package.ReadString();
            contract.TargetPlayerId = package.ReadLong();
            contract.TargetName = package.ReadString();
            // Versions up to 1 stored the reward as a single int, which is read back as a coin
            // reward.
            if (dataVersion <= 1)
                contract.Reward = BountyRewardItem.Coins(package.ReadInt());
            else
                contract.Reward = ReadRewardItem(package);
            // Bond fields exist from version 6. Earlier contracts are read as having a 0-coin bond
            // already marked claimed, with the reward not yet claimed.
            if (dataVersion >= 6)
            {
                contract.BondCoins = package.ReadInt();
                contract.RewardClaimed = package.ReadBool();
                contract.BondClaimed = package.ReadBool();
            }
            else
            {
                contract.BondCoins = 0;
                contract.RewardClaimed = false;
                contract.BondClaimed = true;
            }
            contract.MaximumHunters = package.ReadInt();
            // DurationMinutes, Outcome, FinishedUtcTicks and hunter elimination data exist only
            // from version 4; before that they keep BountyContract's initial values unless set
            // below.
            if (dataVersion >= 4)
                contract.DurationMinutes = package.ReadInt();
            contract.Status = (BountyStatus)package.ReadInt();
            if (dataVersion >= 4)
                contract.Outcome = (BountyOutcome)package.ReadInt();
            contract.CreatedUtcTicks = package.ReadLong();
            contract.ExpiresUtcTicks = package.ReadLong();
            if (dataVersion >= 4)
                contract.FinishedUtcTicks = package.ReadLong();
            // The pausable-timer fields exist only from version 5.
            if (dataVersion >= 5)
            {
                contract.RemainingDurationTicks = package.ReadLong();
                contract.LastDurationUpdateUtcTicks = package.ReadLong();
                contract.DurationTimerRunning = package.ReadBool();
            }
            contract.WinnerPlayerId = package.ReadLong();
            contract.WinnerName = package.ReadString();
            // When no duration is stored, it is derived from the creation and expiry ticks and
            // truncated to whole minutes. Example: an expiry 30.5 minutes after creation gives 30.
            if (contract.DurationMinutes <= 0 && contract.CreatedUtcTicks > 0L && contract.ExpiresUtcTicks > contract.CreatedUtcTicks)
                contract.DurationMinutes = (int)((contract.ExpiresUtcTicks - contract.CreatedUtcTicks) / TimeSpan.TicksPerMinute);
            // Pre-5 contracts get their remaining time from the wall clock: the time left until
            // the stored expiry, clamped at 0, or the full duration when no expiry is stored.
            // Example: an expiry 10 minutes from now gives 10 minutes of ticks, and an expiry
            // already past gives 0. The timer is left stopped, with its last update stamped now.
            if (dataVersion < 5 && contract.DurationMinutes > 0)
            {
                long legacyRemainingTicks = contract.ExpiresUtcTicks > 0L ? contract.ExpiresUtcTicks - DateTime.UtcNow.Ticks : TimeSpan.FromMinutes(contract.DurationMinutes).Ticks;
                contract.RemainingDurationTicks = Math.Max(0L, legacyRemainingTicks);
                contract.LastDurationUpdateUtcTicks = DateTime.UtcNow.Ticks;
                contract.DurationTimerRunning = false;
            }
            // Before version 4 no outcome was stored, so each completed contract is read as a
            // hunter victory.
            if (dataVersion < 4 && contract.Status == BountyStatus.Completed)
                contract.Outcome = BountyOutcome.HunterVictory;

            // A negative or zero count reads no hunters.
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                BountyHunterInfo hunter = new BountyHunterInfo();
                hunter.PlayerId = package.ReadLong();
                hunter.Name = package.ReadString();
                if (dataVersion >= 4)
                {
                    hunter.Eliminated = package.ReadBool();
                    hunter.EliminatedUtcTicks = package.ReadLong();
                }
                contract.Hunters.Add(hunter);
            }

            return contract;
        }

        /// <summary>
        /// Pending reward layout: reward id, player id and name, the reward item, then the reason
        /// string.
        /// </summary>
        internal static void WriteReward(ZPackage package, PendingReward reward)
        {
            package.Write(reward.RewardId);
            package.Write(reward.PlayerId);
            package.Write(reward.PlayerName ?? string.Empty);
            WriteRewardItem(package, reward.Reward);
            package.Write(reward.Reason ?? string.Empty);
        }

        internal static PendingReward ReadReward(ZPackage package, int dataVersion = DataVersion)
        {
            PendingReward reward = new PendingReward();
            reward.RewardId = package.ReadString();
            reward.PlayerId = package.ReadLong();
            reward.PlayerName = package.ReadString();
            // As with contracts, files up to version 1 hold only an int coin amount at this
            // position.
            if (dataVersion <= 1)
                reward.Reward = BountyRewardItem.Coins(package.ReadInt());
            else
                reward.Reward = ReadRewardItem(package);
            reward.Reason = package.ReadString();
            return reward;
        }

        /// <summary>
        /// Fixed layout with no version gate: player id, name, then nine int counters. Load reads
        /// this section only from version 4 files.
        /// </summary>
        internal static void WritePlayerStats(ZPackage package, BountyPlayerStats stats)
        {
            package.Write(stats.PlayerId);
            package.Write(stats.LastKnownName ?? string.Empty);
            package.Write(stats.ContractsCreated);
            package.Write(stats.ContractsAccepted);
            package.Write(stats.HunterVictories);
            package.Write(stats.HunterDeaths);
            package.Write(stats.TimesTargeted);
            package.Write(stats.TargetVictories);
            package.Write(stats.TargetDeaths);
            package.Write(stats.HuntersEliminated);
            package.Write(stats.RewardsClaimed);
        }

        internal static BountyPlayerStats ReadPlayerStats(ZPackage package)
        {
            BountyPlayerStats stats = new BountyPlayerStats();
            stats.PlayerId = package.ReadLong();
            stats.LastKnownName = package.ReadString();
            stats.ContractsCreated = package.ReadInt();
            stats.ContractsAccepted = package.ReadInt();
            stats.HunterVictories = package.ReadInt();
            stats.HunterDeaths = package.ReadInt();
            stats.TimesTargeted = package.ReadInt();
            stats.TargetVictories = package.ReadInt();
            stats.TargetDeaths = package.ReadInt();
            stats.HuntersEliminated = package.ReadInt();
            stats.RewardsClaimed = package.ReadInt();
            return stats;
        }

        /// <summary>
        /// Eight int counters in a fixed order with no version gate; ReadGlobalStats returns them
        /// in a new object, in the same order.
        /// </summary>
        internal static void WriteGlobalStats(ZPackage package, BountyGlobalStats stats)
        {
            package.Write(stats.TotalContractsCreated);
            package.Write(stats.TotalContractsCompleted);
            package.Write(stats.TotalContractsCancelled);
            package.Write(stats.TotalContractsExpired);
            package.Write(stats.HunterVictories);
            package.Write(stats.TargetVictories);
            package.Write(stats.HuntersEliminated);
            package.Write(stats.RewardsClaimed);
        }

        internal static BountyGlobalStats ReadGlobalStats(ZPackage package)
        {
            BountyGlobalStats stats = new BountyGlobalStats();
            stats.TotalContractsCreated = package.ReadInt();
            stats.TotalContractsCompleted = package.ReadInt();
            stats.TotalContractsCancelled = package.ReadInt();
            stats.TotalContractsExpired = package.ReadInt();
            stats.HunterVictories = package.ReadInt();
            stats.TargetVictories = package.ReadInt();
            stats.HuntersEliminated = package.ReadInt();
            stats.RewardsClaimed = package.ReadInt();
            return stats;
        }

        internal static void WriteHistory(ZPackage package, BountyHistoryEntry entry)
        {
            package.Write(entry.HistoryId ?? string.Empty);
            package.Write(entry.ContractId ?? string.Empty);
            package.Write(entry.CreatorPlayerId);
            package.Write(entry.CreatorName ?? string.Empty);
            package.Write(entry.TargetPlayerId);
            package.Write(entry.TargetName ?? string.Empty);
            package.Write(entry.WinnerPlayerId);
            package.Write(entry.WinnerName ?? string.Empty);
            package.Write((int)entry.Outcome);
            WriteRewardItem(package, entry.Reward);
            package.Write(entry.BondCoins);
            package.Write(entry.MaximumHunters);
            package.Write(entry.AcceptedHunters);
            package.Write(entry.EliminatedHunters);
            package.Write(entry.DurationMinutes);
            package.Write(entry.CreatedUtcTicks);
            package.Write(entry.FinishedUtcTicks);
        }

        internal static BountyHistoryEntry ReadHistory(ZPackage package, int dataVersion = DataVersion)
        {
            BountyHistoryEntry entry = new BountyHistoryEntry();
            entry.HistoryId = package.ReadString();
            entry.ContractId = package.ReadString();
            entry.CreatorPlayerId = package.ReadLong();
            entry.CreatorName = package.ReadString();
            entry.TargetPlayerId = package.ReadLong();
            entry.TargetName = package.ReadString();
            entry.WinnerPlayerId = package.ReadLong();
            entry.WinnerName = package.ReadString();
            entry.Outcome = (BountyOutcome)package.ReadInt();
            // History always holds a full reward item, because Load reads history only from
            // version 4 files.
            entry.Reward = ReadRewardItem(package);
            // BondCoins was added to history entries in version 6; older entries keep the initial
            // value.
            if (dataVersion >= 6)
                entry.BondCoins = package.ReadInt();
            entry.MaximumHunters = package.ReadInt();
            entry.AcceptedHunters = package.ReadInt();
            entry.EliminatedHunters = package.ReadInt();
            entry.DurationMinutes = package.ReadInt();
            entry.CreatedUtcTicks = package.ReadLong();
            entry.FinishedUtcTicks = package.ReadLong();
            return entry;
        }

        /// <summary>
        /// Writes the data version, a player list of id, name and connection flag, then contracts,
        /// player stats, global stats and history, using the same per-item layouts as the save
        /// file. Unlike the save file, it has no header value and no pending rewards, and history
        /// is written as given, not trimmed.
        /// </summary>
        internal static ZPackage BuildStatePackage(IEnumerable<BountyPlayerInfo> players, IEnumerable<BountyContract> contracts, IEnumerable<BountyPlayerStats> stats, BountyGlobalStats globalStats, IEnumerable<BountyHistoryEntry> history)
        {
            ZPackage package = new ZPackage();
            // Each input is copied to a list first, so each count written matches the items
            // written after it and each enumerable is walked only once.
            List<BountyPlayerInfo> playerList = new List<BountyPlayerInfo>(players);
            List<BountyContract> contractList = new List<BountyContract>(contracts);
            List<BountyPlayerStats> statsList = new List<BountyPlayerStats>(stats);
            List<BountyHistoryEntry> historyList = new List<BountyHistoryEntry>(history);

            package.Write(DataVersion);
            package.Write(playerList.Count);
            foreach (BountyPlayerInfo player in playerList)
            {
                package.Write(player.PlayerId);
                package.Write(player.Name ?? string.Empty);
                package.Write(player.Connected);
            }

            package.Write(contractList.Count);
            foreach (BountyContract contract in contractList)
                WriteContract(package, contract);

            package.Write(statsList.Count);
            foreach (BountyPlayerStats entry in statsList)
                WritePlayerStats(package, entry);

            WriteGlobalStats(package, globalStats);

            package.Write(historyList.Count);
            foreach (BountyHistoryEntry entry in historyList)
                WriteHistory(package, entry);

            return package;
        }
    }
}
