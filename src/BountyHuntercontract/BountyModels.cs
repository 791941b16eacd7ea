/*
 * Plain data types for the bounty contract system: a contract with its creator, target, reward
 * item and hunter list, plus pending-creation and pending-reward records, hit and tracking
 * entries, per-player and global counters, and a history record. Several types draw a fresh
 * 32-hex-digit id from Guid's "N" format when constructed, so each new instance starts with its
 * own id and needs no further setup. Reward items, hunters and the stats types offer Clone methods
 * that give independent copies. BountyContract answers membership questions (hunter, participant,
 * opposing pair) by scanning its Hunters list. No type here guards its fields, so callers keep
 * counts and flags consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BountyHuntercontract
{
    internal sealed class BountyPlayerInfo
    {
        internal long PeerId;
        internal long PlayerId;
        internal string Name = string.Empty;
        internal bool Connected;
        internal UnityEngine.Vector3 Position;
        internal DateTime LastSeenUtc;
    }

    internal sealed class BountyHunterInfo
    {
        internal long PlayerId;
        internal string Name = string.Empty;
        internal bool Eliminated;
        internal long EliminatedUtcTicks;

        /// <summary>
        /// Field-by-field copy. Every field is a value type or an immutable string, so the copy
        /// shares nothing mutable with the original.
        /// </summary>
        internal BountyHunterInfo Clone()
        {
            return new BountyHunterInfo
            {
                PlayerId = PlayerId,
                Name = Name,
                Eliminated = Eliminated,
                EliminatedUtcTicks = EliminatedUtcTicks,
            };
        }
    }

    internal sealed class BountyRewardItem
    {
        internal string PrefabName = string.Empty;
        internal string DisplayName = string.Empty;
        internal int Stack = 1;
        internal int Quality = 1;
        internal int Variant;
        internal float Durability;
        internal long CrafterId;
        internal string CrafterName = string.Empty;
        internal int WorldLevel;
        /// <summary>
        /// readonly fixes only the reference, and entries can still be added or removed, which is
        /// why Clone copies them one by one.
        /// </summary>
        internal readonly Dictionary<string, string> CustomData = new Dictionary<string, string>();

        /// <summary>
        /// An item passes only with a non-blank prefab name, a positive stack and quality, and the
        /// length and count caps below. Variant, Durability and WorldLevel are not checked.
        /// DisplayName and CrafterName must be non-null, since their Length is read directly.
        /// Example: Stack 0 or Quality 0 fails even with a valid prefab.
        /// </summary>
        internal bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(PrefabName) &&
                Stack > 0 &&
                Quality > 0 &&
                PrefabName.Length <= 256 &&
                DisplayName.Length <= 512 &&
                CrafterName.Length <= 512 &&
                CustomData.Count <= 256;
        }

        internal BountyRewardItem Clone()
        {
            var copy = new BountyRewardItem
            {
                PrefabName = PrefabName,
                DisplayName = DisplayName,
                Stack = Stack,
                Quality = Quality,
                Variant = Variant,
                Durability = Durability,
                CrafterId = CrafterId,
                CrafterName = CrafterName,
                WorldLevel = WorldLevel,
            };

            // Entries go into the copy's own dictionary, so later edits to either item's
            // CustomData never reach the other.
            foreach (KeyValuePair<string, string> entry in CustomData)
            {
                copy.CustomData[entry.Key] = entry.Value;
            }

            return copy;
        }

        /// <summary>
        /// Stack is clamped to at least 1. Coins(0) and Coins(-5) give a stack of 1, and Coins(250)
        /// gives 250. The result always passes IsValid.
        /// </summary>
        internal static BountyRewardItem Coins(int amount)
        {
            return new BountyRewardItem
            {
                PrefabName = "Coins",
                DisplayName = "Coins",
                Stack = Math.Max(1, amount),
                Quality = 1,
            };
        }
    }

    internal sealed class BountyContract
    {
        internal string ContractId = Guid.NewGuid().ToString("N");
        internal long CreatorPlayerId;
        internal string CreatorName = string.Empty;
        internal long TargetPlayerId;
        internal string TargetName = string.Empty;
        /// <summary>
        /// The one-coin default means Reward is never null on a freshly built contract.
        /// </summary>
        internal BountyRewardItem Reward = BountyRewardItem.Coins(1);
        internal int BondCoins;
        internal readonly List<BountyHunterInfo> Hunters = new List<BountyHunterInfo>();
        internal BountyStatus Status = BountyStatus.Active;
        internal BountyOutcome Outcome = BountyOutcome.None;
        internal bool RewardClaimed;
        internal bool BondClaimed;
        internal long WinnerPlayerId;
        internal string WinnerName = string.Empty;
        internal int MaximumHunters;
        internal int DurationMinutes;
        internal long CreatedUtcTicks;
        internal long ExpiresUtcTicks;
        /// <summary>
        /// This is the countdown read by IsExpired and RemainingDuration. It may go negative, and
        /// both treat that as run out.
        /// </summary>
        internal long RemainingDurationTicks;
        internal long LastDurationUpdateUtcTicks;
        internal bool DurationTimerRunning;
        internal long FinishedUtcTicks;

        /// <summary>
        /// Expiry depends only on DurationMinutes and RemainingDurationTicks. A contract with
        /// DurationMinutes 0 never expires, while one set to 30 expires once the remaining ticks
        /// reach 0 or below.
        /// </summary>
        internal bool IsExpired(DateTime utcNow)
        {
            return DurationMinutes > 0 && RemainingDurationTicks <= 0;
        }

        internal TimeSpan RemainingDuration
        {
            get
            {
                // Negative remainders clamp to zero, so -5000 ticks reads as TimeSpan.Zero rather
                // than a negative span.
                long ticks = Math.Max(0L, RemainingDurationTicks);
                return TimeSpan.FromTicks(ticks);
            }
        }

        internal bool HasHunter(long playerId)
        {
            return Hunters.Exists(hunter => hunter.PlayerId == playerId);
        }

        internal bool HasActiveHunter(long playerId)
        {
            return Hunters.Exists(hunter => hunter.PlayerId == playerId && !hunter.Eliminated);
        }

        internal BountyHunterInfo GetHunter(long playerId)
        {
            // Returns the first matching hunter, or null when the player never joined.
            return Hunters.FirstOrDefault(hunter => hunter.PlayerId == playerId);
        }

        /// <summary>
        /// Together with EliminatedHunterCount this always adds up to Hunters.Count.
        /// </summary>
        internal int ActiveHunterCount => Hunters.Count(hunter => !hunter.Eliminated);

        internal int EliminatedHunterCount => Hunters.Count(hunter => hunter.Eliminated);

        internal bool IsParticipant(long playerId)
        {
            // Eliminated hunters still count here, unlike in IsActiveParticipant.
            return TargetPlayerId == playerId || HasHunter(playerId);
        }

        internal bool IsActiveParticipant(long playerId)
        {
            return TargetPlayerId == playerId || HasActiveHunter(playerId);
        }

        /// <summary>
        /// True only when one id is the target and the other is a non-eliminated hunter, in either
        /// order. With target 7 and active hunter 9, both (7,9) and (9,7) pass. Two hunters (9,11),
        /// or an eliminated hunter against the target, do not.
        /// </summary>
        internal bool IsOpposingPair(long firstPlayerId, long secondPlayerId)
        {
            if (TargetPlayerId == firstPlayerId && HasActiveHunter(secondPlayerId)) return true;
            if (TargetPlayerId == secondPlayerId && HasActiveHunter(firstPlayerId)) return true;

            return false;
        }
    }

    internal sealed class PendingCreation
    {
        /// <summary>
        /// A fresh id per pending creation, separate from the ContractId a BountyContract draws for
        /// itself.
        /// </summary>
        internal string Token = Guid.NewGuid().ToString("N");
        internal long RequestPeerId;
        internal long CreatorPlayerId;
        internal string CreatorName = string.Empty;
        internal long TargetPlayerId;
        internal string TargetName = string.Empty;
        internal BountyRewardItem Reward = BountyRewardItem.Coins(1);
        internal int BondCoins;
        internal int MaximumHunters;
        internal int DurationMinutes;
        internal DateTime CreatedUtc;
    }

    internal sealed class PendingReward
    {
        internal long PlayerId;
        internal string PlayerName = string.Empty;
        internal string RewardId = Guid.NewGuid().ToString("N");
        internal BountyRewardItem Reward = BountyRewardItem.Coins(1);
        internal string Reason = string.Empty;
    }

    internal sealed class LastValidHit
    {
        internal long AttackerPlayerId;
        internal long VictimPlayerId;
        internal string ContractId = string.Empty;
        internal DateTime ServerReceivedUtc;
    }

    internal sealed class TrackingEntry
    {
        internal long PlayerId;
        internal UnityEngine.Vector3 Position;
        internal string Name = string.Empty;
        internal string Role = string.Empty;
    }

    internal sealed class BountyPlayerStats
    {
        internal long PlayerId;
        internal string LastKnownName = string.Empty;
        internal int ContractsCreated;
        internal int ContractsAccepted;
        internal int HunterVictories;
        internal int HunterDeaths;
        internal int TimesTargeted;
        internal int TargetVictories;
        internal int TargetDeaths;
        internal int HuntersEliminated;
        internal int RewardsClaimed;

        internal int TotalVictories => HunterVictories + TargetVictories;

        internal BountyPlayerStats Clone()
        {
            // MemberwiseClone is shallow, but every field is an int, long or string, so the copy
            // is fully independent.
            return (BountyPlayerStats)MemberwiseClone();
        }
    }

    internal sealed class BountyGlobalStats
    {
        internal int TotalContractsCreated;
        internal int TotalContractsCompleted;
        internal int TotalContractsCancelled;
        internal int TotalContractsExpired;
        internal int HunterVictories;
        internal int TargetVictories;
        internal int HuntersEliminated;
        internal int RewardsClaimed;

        internal BountyGlobalStats Clone()
        {
            return (BountyGlobalStats)MemberwiseClone();
        }
    }

    /// <summary>
    /// Mirrors a finished BountyContract, with the hunter list reduced to accepted and eliminated
    /// counts.
    /// </summary>
    internal sealed class BountyHistoryEntry
    {
        internal string HistoryId = Guid.NewGuid().ToString("N");
        internal string ContractId = string.Empty;
        internal long CreatorPlayerId;
        internal string CreatorName = string.Empty;
        internal long TargetPlayerId;
        internal string TargetName = string.Empty;
        internal long WinnerPlayerId;
        internal string WinnerName = string.Empty;
        internal BountyOutcome Outcome;
        internal int BondCoins;
        internal BountyRewardItem Reward = BountyRewardItem.Coins(1);
        internal int MaximumHunters;
        internal int AcceptedHunters;
        internal int EliminatedHunters;
        internal int DurationMinutes;
        internal long CreatedUtcTicks;
        internal long FinishedUtcTicks;
    }
}
