/*
 * Runs the client side of the bounty contract system. A per-frame Update drives several tasks:
 * session resets, periodic Hello and position packets, the local duration countdown, death
 * detection, forced PvP, stale pin removal and queued announcements. Every outgoing packet starts
 * from CreateIdentifiedPackage, which writes the local player ID and name before any
 * request-specific fields, and is sent with BountyNetwork.SendToServer. Each incoming Rpc handler
 * first drops packets whose sender fails BountyNetwork.IsFromServer, then updates the shared
 * static lists of players, contracts, statistics and history that other classes read. Map pins,
 * recorded hits and announcement bookkeeping are keyed by contract ID and pruned when a contract
 * is no longer Active; all server-sourced state is cleared when the local player ID or the network
 * registration generation changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BountyHuntercontract;

/// <summary>
/// All members are static, so there is one client bounty session per process, and it is reset from
/// Update rather than by constructing anything.
/// </summary>
internal static class BountyClient
{
    /// <summary>
    /// A personal announcement waiting in PersonalAnnouncementQueue. It may show once DelaySeconds
    /// have passed since ReceivedUtc, and it is dropped unshown once more than 30 seconds have
    /// passed.
    /// </summary>
    private sealed class PendingPersonalAnnouncement
    {
        /// <summary>
        /// Zero means the entry is shown to whoever is the local player. A nonzero ID that does not
        /// match LocalPlayerId when the entry is dequeued causes it to be discarded.
        /// </summary>
        internal long PlayerId;
        internal string ContractId = string.Empty;
        internal string Title = string.Empty;
        internal string Message = string.Empty;
        internal DateTime ReceivedUtc;
        internal float DelaySeconds;
    }

    /// <summary>
    /// Seconds left before the next queued personal announcement may be shown. It is set to 3 after
    /// each display and counted down by UpdatePersonalAnnouncements.
    /// </summary>
    private static float _personalAnnouncementCooldown;
    /// <summary>
    /// OnlinePlayers and Contracts are cleared and refilled on every state packet, so readers only
    /// ever see the latest full snapshot.
    /// </summary>
    internal static readonly List<BountyPlayerInfo> OnlinePlayers = new List<BountyPlayerInfo>();
    internal static readonly List<BountyContract> Contracts = new List<BountyContract>();
    /// <summary>
    /// The player statistics are rebuilt from each state packet, and the list stays empty for
    /// packet versions below 4.
    /// </summary>
    internal static readonly List<BountyPlayerStats> PlayerStatistics = new List<BountyPlayerStats>();
    /// <summary>
    /// Replaced only when a state packet carries at least one entry or when a history packet
    /// arrives. An empty history section in a state packet leaves the old entries in place.
    /// </summary>
    internal static readonly List<BountyHistoryEntry> History = new List<BountyHistoryEntry>();
    internal static BountyGlobalStats GlobalStatistics = new BountyGlobalStats();
    /// <summary>
    /// Holds the last UTC time a tracking packet arrived for each contract. RemoveStalePins
    /// compares these times against a cutoff to drop pins that are no longer being refreshed.
    /// </summary>
    private static readonly Dictionary<string, DateTime> TrackingReceived = new Dictionary<string, DateTime>();
    /// <summary>
    /// Holds the pin handles returned by MinimapPinAdapter for each contract, so they can be
    /// removed again later. Each tracking packet replaces a contract's handles as a whole.
    /// </summary>
    private static readonly Dictionary<string, List<object>> PinsByContract = new Dictionary<string, List<object>>();
    /// <summary>
    /// Reward IDs already handled by RpcGrantReward, so a repeated packet is ignored. This set is
    /// not cleared by the session reset in Update.
    /// </summary>
    private static readonly HashSet<string> GrantedRewardIds = new HashSet<string>();
    /// <summary>
    /// Holds the newest bounty hit taken by the local player for each contract. ReportLocalDeath
    /// reads it to credit an attacker within the kill credit window.
    /// </summary>
    private static readonly Dictionary<string, LastValidHit> LocalLastHits = new Dictionary<string, LastValidHit>();
    /// <summary>
    /// Personal announcements waiting to be shown, one at a time in arrival order.
    /// </summary>
    private static readonly Queue<PendingPersonalAnnouncement> PersonalAnnouncementQueue = new Queue<PendingPersonalAnnouncement>();
    /// <summary>
    /// Contract IDs whose completion announcement has already been queued. Both
    /// RpcPersonalAnnouncement and QueueCompletionAnnouncementFallbacks consult it, so each
    /// contract is announced once per session.
    /// </summary>
    private static readonly HashSet<string> CompletionAnnouncementsShown = new HashSet<string>();
    /// <summary>
    /// Together with _lastNetworkGeneration this identifies the current session. A change in either
    /// value triggers the full reset in Update.
    /// </summary>
    private static long _lastPlayerId;
    private static int _lastNetworkGeneration;
    /// <summary>
    /// Both timers are seeded to 999 on reset, so the first frame after a reset sends a Hello at
    /// once, and also a position if the player is already in contract combat.
    /// </summary>
    private static float _helloTimer;
    private static float _positionTimer;
    /// <summary>
    /// Throttle timestamp for LogBlockedPvpDisable, which logs at most once every 5 seconds.
    /// </summary>
    private static DateTime _lastBlockedPvpLogUtc = DateTime.MinValue;
    /// <summary>
    /// Shared by ReassertForcedPvp and LogPveRuleConvertedToPvp, so a log written by either one
    /// also delays the other.
    /// </summary>
    private static DateTime _lastPveOverrideLogUtc = DateTime.MinValue;
    /// <summary>
    /// Together with _lastDeathReportedContractId, this suppresses a second death report for the
    /// same contract within 5 seconds.
    /// </summary>
    private static DateTime _lastDeathReportUtc = DateTime.MinValue;
    private static string _lastDeathReportedContractId = string.Empty;
    internal static bool HistoryLoaded { get; private set; }
    /// <summary>
    /// Set when a history request is sent, which blocks further requests. It is cleared on session
    /// reset, when a state packet carries history, and on every exit of RpcHistory after the sender
    /// check.
    /// </summary>
    private static bool _historyRequestPending;
    /// <summary>
    /// True once UpdateForcedPvp has captured the player's own setting into _previousPvp.
    /// RestorePvpIfNeeded writes that setting back and then clears this flag.
    /// </summary>
    private static bool _wasForcedPvp;
    private static bool _previousPvp;
    /// <summary>
    /// Dead state seen on the previous frame, so that only the alive-to-dead transition reports a
    /// death.
    /// </summary>
    private static bool _wasLocalDead;
    /// <summary>
    /// Records that ForcePvpUi locked the PvP toggle, so ReleaseForcedPvpUi only touches the UI
    /// when there is something to undo.
    /// </summary>
    private static bool _pvpUiForced;
    /// <summary>
    /// The Player PvP getter and setter, looked up by name through Harmony AccessTools. If either
    /// is null, ReadPvp reports false and WritePvp does nothing.
    /// </summary>
    private static readonly MethodInfo IsPvpMethod = AccessTools.Method(typeof(Player), "IsPVPEnabled");
    private static readonly MethodInfo SetPvpMethod = AccessTools.Method(typeof(Player), "SetPVP");

    /// <summary>
    /// Zero when no local player exists, and several checks below treat zero as having no identity.
    /// </summary>
    internal static long LocalPlayerId => Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();

    /// <summary>
    /// Called with the frame's elapsed seconds. Without a local player or networking, forced PvP is
    /// undone and pins are cleared, and _lastPlayerId is zeroed so the next valid frame counts as a
    /// new session.
    /// </summary>
    internal static void Update(float deltaTime)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            RestorePvpIfNeeded();
            ClearAllPins();
            _lastPlayerId = 0;
            return;
        }

        long playerId = player.GetPlayerID();
        int generation = BountyNetwork.RegistrationGeneration;
        // A different character or a new RPC registration invalidates everything received so far.
        // All server-sourced state is therefore dropped and rebuilt from fresh packets.
        if (_lastPlayerId != playerId || _lastNetworkGeneration != generation)
        {
            // Announcements queued while no player existed on this connection are kept for it.
            if (_lastNetworkGeneration != generation) PersonalAnnouncementQueue.Clear();
            _lastPlayerId = playerId;
            _lastNetworkGeneration = generation;
            _helloTimer = 999f;
            _positionTimer = 999f;
            OnlinePlayers.Clear();
            Contracts.Clear();
            PlayerStatistics.Clear();
            History.Clear();
            HistoryLoaded = false;
            _historyRequestPending = false;
            GlobalStatistics = new BountyGlobalStats();
            LocalLastHits.Clear();
            CompletionAnnouncementsShown.Clear();
            _personalAnnouncementCooldown = 0f;
            _pvpUiForced = false;
            ClearAllPins();
            // Seeded from the current state, so a player who is already dead at reset is not
            // reported as a new death.
            _wasLocalDead = player.IsDead();
            _lastDeathReportedContractId = string.Empty;
            _lastDeathReportUtc = DateTime.MinValue;
            BountyDiagnostics.Info("CLIENT", "Local bounty session initialized/reset. " + BountyDiagnostics.LocalIdentity() + " rpcGeneration=" + generation + ".");
        }

        _helloTimer += deltaTime;
        _positionTimer += deltaTime;
        // A Hello goes out every 15 seconds of accumulated frame time.
        if (_helloTimer >= 15f)
        {
            _helloTimer = 0f;
            SendHello();
        }

        // The configured tracking interval is raised to at least 1 second; for example, a setting
        // of 0.5 becomes 1.
        float interval = Mathf.Max(1f, BountyHuntercontractPlugin.TrackingIntervalSeconds.Value);
        if (IsLocalParticipantInActiveCombat())
        {
            if (_positionTimer >= interval)
            {
                _positionTimer = 0f;
                SendPosition();
            }
        }
        else
        {
            // The timer is held at zero outside combat, so once combat begins the first position
            // is sent only after one full interval, except right after a reset.
            _positionTimer = 0f;
        }

        AdvanceLocalContractTimers(deltaTime);
        // Fallback death detection from the update loop.
        bool isDead = player.IsDead();
        // ReportLocalDeath drops a second report for the same contract within 5 seconds, so this
        // fallback and any other caller do not send the same death twice.
        if (isDead && !_wasLocalDead)
        {
            BountyDiagnostics.Info("DEATH", "Detected local alive->dead transition from client update fallback for " + BountyDiagnostics.LocalIdentity() + ".");
            ReportLocalDeath(player);
        }
        _wasLocalDead = isDead;
        UpdateForcedPvp();
        // Pins that have had no tracking update for 3.5 intervals are removed. With a 5-second
        // interval, for example, that happens after 17.5 seconds.
        RemoveStalePins(interval * 3.5f);
        // Runs last, so an announcement queued by a state packet this frame can still be shown
        // within the same Update once its delay has passed.
        UpdatePersonalAnnouncements(deltaTime);
    }

    /// <summary>
    /// Writes the identity prefix that the server reads first from every client packet. Without a
    /// player, it writes 0 and an empty string.
    /// </summary>
    private static ZPackage CreateIdentifiedPackage()
    {
        ZPackage package = new ZPackage();
        Player player = Player.m_localPlayer;
        package.Write(player == null ? 0L : player.GetPlayerID());
        package.Write(player == null ? string.Empty : player.GetPlayerName());
        return package;
    }

    internal static void SendHello()
    {
        // No Hello is sent without a local player, because the identity prefix would be empty.
        if (Player.m_localPlayer == null) return;
        BountyDiagnostics.Detailed("CLIENT", "Sending Hello. " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcHello, CreateIdentifiedPackage());
    }

    internal static void RequestState()
    {
        if (Player.m_localPlayer == null) return;
        BountyDiagnostics.Detailed("CLIENT", "Requesting complete bounty state. " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcRequestState, CreateIdentifiedPackage());
    }

    /// <summary>
    /// Keeps at most one request outstanding. Once history is loaded, it is only requested again
    /// when force is true.
    /// </summary>
    internal static void RequestHistory(bool force = false)
    {
        if (Player.m_localPlayer == null) return;
        if (_historyRequestPending) return;
        if (HistoryLoaded && !force) return;
        _historyRequestPending = true;
        BountyDiagnostics.Detailed("CLIENT", "Requesting bounty history on demand. " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcRequestHistory, CreateIdentifiedPackage());
    }

    /// <summary>
    /// A null or invalid reward is dropped locally with no message. After the identity prefix the
    /// fields are written in this order: target ID, reward, hunter limit, minutes.
    /// </summary>
    internal static void RequestCreate(long targetPlayerId, BountyRewardItem reward, int maximumHunters, int durationMinutes)
    {
        if (Player.m_localPlayer == null || reward == null || !reward.IsValid()) return;
        ZPackage package = CreateIdentifiedPackage();
        package.Write(targetPlayerId);
        BountySerialization.WriteRewardItem(package, reward);
        package.Write(maximumHunters);
        package.Write(durationMinutes);
        BountyDiagnostics.Info("CLIENT", "Create requested target=" + targetPlayerId + " reward='" + BountyItemCodec.Describe(reward, false) + "' maxHunters=" + maximumHunters + " durationMinutes=" + durationMinutes + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcCreateIntent, package);
    }

    /// <summary>
    /// Accept, Leave, Cancel, Claim and ClaimBond all send the identity prefix followed by the
    /// contract ID, and each differs only in the RPC it uses.
    /// </summary>
    internal static void RequestAccept(string contractId)
    {
        if (Player.m_localPlayer == null) return;
        var package = CreateIdentifiedPackage();
        package.Write(contractId);
        BountyDiagnostics.Info("CLIENT", "Accept requested contract=" + contractId + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcAcceptContract, package);
    }

    internal static void RequestLeave(string contractId)
    {
        if (Player.m_localPlayer == null) return;
        var package = CreateIdentifiedPackage();
        package.Write(contractId);
        BountyDiagnostics.Info("CLIENT", "Leave requested contract=" + contractId + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcLeaveContract, package);
    }

    internal static void RequestCancel(string contractId)
    {
        if (Player.m_localPlayer == null) return;
        var package = CreateIdentifiedPackage();
        package.Write(contractId);
        BountyDiagnostics.Info("CLIENT", "Cancel requested contract=" + contractId + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcCancelContract, package);
    }

    /// <summary>
    /// Unlike the other requests, this one prints a local message when no player exists. A null
    /// command is sent as an empty string.
    /// </summary>
    internal static void RequestAdminCommand(string command)
    {
        if (Player.m_localPlayer == null) { BountyCommands.PrintLocal("Debes estar dentro de un mundo para usar los comandos BHC."); return; }
        var package = CreateIdentifiedPackage();
        package.Write(command ?? string.Empty);
        BountyDiagnostics.Info("ADMIN", "Admin command requested: " + command + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcAdminCommand, package);
    }

    internal static void RequestClaim(string contractId)
    {
        if (Player.m_localPlayer == null) return;
        var package = CreateIdentifiedPackage();
        package.Write(contractId);
        BountyDiagnostics.Info("CLAIM", "Reward claim requested contract=" + contractId + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcClaimReward, package);
    }

    internal static void RequestClaimBond(string contractId)
    {
        if (Player.m_localPlayer == null) return;
        var package = CreateIdentifiedPackage();
        package.Write(contractId);
        BountyDiagnostics.Info("BOND", "Bond claim requested contract=" + contractId + " by " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcClaimBond, package);
    }

    /// <summary>
    /// Reads a full snapshot in a fixed order: version, players, contracts, and then, from version
    /// 4 on, player statistics, global statistics and history. If a read throws, the error is
    /// logged and any lists already rebuilt keep their new contents.
    /// </summary>
    internal static void RpcState(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender)) return;
        try
        {
            int version = package.ReadInt();
            // Packets with a format version above DataVersion are ignored, and the previous state
            // is kept as it was.
            if (version > BountySerialization.DataVersion) return;
            OnlinePlayers.Clear();
            int playerCount = package.ReadInt();
            for (int index = 0; index < playerCount; index++)
            {
                OnlinePlayers.Add(new BountyPlayerInfo { PlayerId = package.ReadLong(), Name = package.ReadString(), Connected = package.ReadBool() });
            }

            Contracts.Clear();
            int contractCount = package.ReadInt();
            for (int index = 0; index < contractCount; index++)
            {
                Contracts.Add(BountySerialization.ReadContract(package, version));
            }

            // Sums the finished contracts before the update. If the sum changes and the packet
            // carried no history, the cached history is marked stale so the next RequestHistory
            // fetches it again.
            int previousFinishedTotal = GlobalStatistics.TotalContractsCompleted + GlobalStatistics.TotalContractsCancelled + GlobalStatistics.TotalContractsExpired;
            PlayerStatistics.Clear();
            // Packets below version 4 carry no statistics, so the global statistics fall back to a
            // fresh object.
            BountyGlobalStats globalStatistics = new BountyGlobalStats();
            bool historyReceived = false;
            if (version >= 4)
            {
                int statsCount = package.ReadInt();
                for (int index = 0; index < statsCount; index++)
                {
                    PlayerStatistics.Add(BountySerialization.ReadPlayerStats(package));
                }
                globalStatistics = BountySerialization.ReadGlobalStats(package);
                int historyCount = package.ReadInt();
                // A zero count keeps the cached history and HistoryLoaded as they were.
                if (historyCount > 0)
                {
                    History.Clear();
                    for (int index = 0; index < historyCount; index++)
                    {
                        History.Add(BountySerialization.ReadHistory(package, version));
                    }
                    SortHistoryNewestFirst();
                    HistoryLoaded = true;
                    historyReceived = true;
                    _historyRequestPending = false;
                }
            }
            GlobalStatistics = globalStatistics;

            // The posters are refreshed after the contracts and statistics are in place, so they
            // read the new snapshot.
            BountyBoardInteract.RefreshAllContractPosters();

            int finishedTotal = GlobalStatistics.TotalContractsCompleted + GlobalStatistics.TotalContractsCancelled + GlobalStatistics.TotalContractsExpired;
            // For example, 3 completed, 1 cancelled and 0 expired before, and 4, 1 and 0 after,
            // gives totals of 4 and 5, so HistoryLoaded becomes false.
            if (!historyReceived && finishedTotal != previousFinishedTotal)
            {
                HistoryLoaded = false;
            }

            // Pins, tracking times and recorded hits survive only for contracts that are still
            // Active in the new snapshot.
            HashSet<string> activeContractIds = new HashSet<string>(Contracts.Where(contract => contract.Status == BountyStatus.Active).Select(contract => contract.ContractId));
            // The stale keys are copied with ToList first, because RemovePins and Remove change
            // the dictionaries during the loop.
            foreach (string staleContractId in PinsByContract.Keys.Where(contractId => !activeContractIds.Contains(contractId)).ToList())
            {
                RemovePins(staleContractId);
                TrackingReceived.Remove(staleContractId);
            }
            foreach (string staleContractId in LocalLastHits.Keys.Where(contractId => !activeContractIds.Contains(contractId)).ToList()) LocalLastHits.Remove(staleContractId);
            // Queues completion announcements for contracts that this snapshot reports as won by
            // the local player.
            QueueCompletionAnnouncementFallbacks();
            BountyDiagnostics.Info("STATE", "State received from sender=" + sender + " version=" + version + " players=" + playerCount + " contracts=" + contractCount + " stats=" + PlayerStatistics.Count + " history=" + History.Count + ". Players=[" + string.Join(", ", OnlinePlayers.Select(player => player.Name + "#" + player.PlayerId).ToArray()) + "] Contracts=[" + string.Join(", ", Contracts.Select(contract => contract.ContractId + ":" + contract.TargetName + " hunters=" + contract.Hunters.Count + "/" + contract.MaximumHunters).ToArray()) + "].");
        }
        catch (Exception exception) { BountyDiagnostics.Error("STATE", exception, "Failed to read bounty state."); }
    }

    /// <summary>
    /// Replaces the whole history with the received entries and sorts them newest first.
    /// </summary>
    internal static void RpcHistory(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender)) return;
        try
        {
            int version = package.ReadInt();
            // A history packet with a newer format is skipped, but the pending flag is still
            // cleared so a later request can be made.
            if (version > BountySerialization.DataVersion) { _historyRequestPending = false; return; }
            int count = package.ReadInt();
            History.Clear();
            for (int index = 0; index < count; index++) History.Add(BountySerialization.ReadHistory(package, version));
            SortHistoryNewestFirst();
            HistoryLoaded = true;
            _historyRequestPending = false;
            BountyDiagnostics.Info("STATE", "History received from sender=" + sender + " entries=" + History.Count + ".");
        }
        catch (Exception exception) { _historyRequestPending = false; BountyDiagnostics.Error("STATE", exception, "Failed to read bounty history."); }
    }

    private static void SortHistoryNewestFirst()
    {
        // Newest activity first.
        History.Sort((left, right) => right.FinishedUtcTicks.CompareTo(left.FinishedUtcTicks));
    }

    /// <summary>
    /// The server asks this client to remove the reward items and bond coins from its own
    /// inventory. The result goes back on RpcReserveConfirmed as the token, a success flag and the
    /// error text.
    /// </summary>
    internal static void RpcReserveReward(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender) || Player.m_localPlayer == null) return;
        string token = package.ReadString();
        BountyRewardItem reward = BountySerialization.ReadRewardItem(package);
        int bondCoins = package.ReadInt();
        BountyDiagnostics.Info("REWARD", "Server requested item reservation token=" + token + " reward='" + BountyItemCodec.Describe(reward, false) + "' bondCoins=" + bondCoins + ".");

        bool success = false;
        string error = string.Empty;
        // Begin and End bracket the inventory change for compatibility diagnostics. End runs in
        // the finally block, even when the removal throws.
        BountyCompatibilityDiagnostics.BeginInventoryTransaction("deposit", token, reward);
        try
        {
            success = BountyItemCodec.TryRemoveRewardAndBond(Player.m_localPlayer, reward, bondCoins, out error);
        }
        catch (Exception exception)
        {
            error = exception.Message;
            // The exception is rethrown after its message is recorded, so in that case the
            // confirmation below is not sent.
            throw;
        }
        finally
        {
            BountyCompatibilityDiagnostics.EndInventoryTransaction(success, error);
        }

        BountyDiagnostics.Info("REWARD", "Item and bond reservation result token=" + token + " removed=" + success + " bondCoins=" + bondCoins + " error='" + error + "'.");
        // The deposit notice appears only when the removal succeeded, but the response is sent
        // either way.
        if (success) BountyUI.NotifyDepositedReward(reward, bondCoins);
        ZPackage response = CreateIdentifiedPackage();
        response.Write(token);
        response.Write(success);
        response.Write(error ?? string.Empty);
        BountyNetwork.SendToServer(BountyNetwork.RpcReserveConfirmed, response);
    }

    /// <summary>
    /// Each packet carries the full list of tracked positions for one contract. Existing pins for
    /// that contract are replaced rather than merged, and its receive time is refreshed.
    /// </summary>
    internal static void RpcTracking(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender) || Player.m_localPlayer == null || Minimap.instance == null) return;
        string contractId = package.ReadString();
        int count = package.ReadInt();
        var entries = new List<TrackingEntry>();
        for (int index = 0; index < count; index++)
        {
            // Each entry holds a player ID, a name, a position and a role string, in that order,
            // which matches what the server writes.
            entries.Add(new TrackingEntry { PlayerId = package.ReadLong(), Name = package.ReadString(), Position = package.ReadVector3(), Role = package.ReadString() });
        }

        ReplacePins(contractId, entries);
        TrackingReceived[contractId] = DateTime.UtcNow;
        BountyDiagnostics.Tracking("TRACK", "Tracking packet received contract=" + contractId + " entries=" + count + " [" + string.Join(", ", entries.Select(entry => entry.Role + ":" + entry.Name + "#" + entry.PlayerId + "@" + BountyDiagnostics.Format(entry.Position)).ToArray()) + "].");
    }

    internal static void RpcGrantReward(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender) || Player.m_localPlayer == null) return;
        // Rewards are always read with the current format version.
        PendingReward reward = BountySerialization.ReadReward(package, BountySerialization.DataVersion);
        // A reward addressed to another player ID is ignored before it is recorded as granted.
        if (reward.PlayerId != Player.m_localPlayer.GetPlayerID()) return;
        // The ID is recorded before delivery is attempted, so a later packet with the same ID is
        // ignored even if this delivery threw.
        if (!GrantedRewardIds.Add(reward.RewardId))
        {
            BountyDiagnostics.Warning("REWARD", "Duplicate reward packet ignored id=" + reward.RewardId + ".");
            return;
        }

        BountyDiagnostics.Info("REWARD", "Reward received id=" + reward.RewardId + " item='" + BountyItemCodec.Describe(reward.Reward, false) + "' reason='" + reward.Reason + "'.");
        bool delivered = false;
        string deliveryError = string.Empty;
        BountyCompatibilityDiagnostics.BeginInventoryTransaction("grant", reward.RewardId, reward.Reward);
        try
        {
            BountyItemCodec.GiveReward(Player.m_localPlayer, reward.Reward);
            delivered = true;
        }
        catch (Exception exception)
        {
            deliveryError = exception.Message;
            throw;
        }
        finally
        {
            BountyCompatibilityDiagnostics.EndInventoryTransaction(delivered, deliveryError);
        }
        // Shown only after GiveReward returned, because an exception leaves this method earlier.
        ShowMessage(BountyLocalization.Text("Recibiste ", "You received ") + BountyItemCodec.Describe(reward.Reward, true) + ". " + BountyLocalization.TranslateIncoming(reward.Reason));
    }

    /// <summary>
    /// The status text goes both to the bounty UI status line and to the center-screen message.
    /// </summary>
    internal static void RpcStatus(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender)) return;
        bool success = package.ReadBool();
        string messageBody = BountyLocalization.TranslateIncoming(package.ReadString());
        BountyDiagnostics.Info("STATUS", "Server status success=" + success + " message='" + messageBody + "'.");
        BountyUI.SetStatus(messageBody, success);
        ShowMessage(messageBody);
    }

    internal static void RpcAdminResult(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender)) return;
        // The packet holds a line count followed by that many strings, and each string is printed
        // locally.
        int count = package.ReadInt();
        for (int index = 0; index < count; index++) BountyCommands.PrintLocal(package.ReadString());
    }

    /// <summary>
    /// Global announcements are shown at once, without going through the personal queue or its
    /// cooldown.
    /// </summary>
    internal static void RpcAnnouncement(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender)) return;
        string title = BountyLocalization.TranslateIncoming(package.ReadString());
        string message = BountyLocalization.TranslateIncoming(package.ReadString());
        BountyDiagnostics.Info("ANNOUNCEMENT", "Global contract announcement received title='" + title + "' message='" + message.Replace("\n", " | ") + "'.");
        ShowAnnouncement(title, message);
    }

    /// <summary>
    /// Reads the intended player, contract ID, title and message. When the local ID is zero the
    /// packet is still accepted, and it waits in the queue for a player.
    /// </summary>
    internal static void RpcPersonalAnnouncement(long sender, ZPackage package)
    {
        if (!BountyNetwork.IsFromServer(sender)) return;
        long intendedPlayerId = package.ReadLong();
        string contractId = package.ReadString();
        string title = BountyLocalization.TranslateIncoming(package.ReadString());
        string message = BountyLocalization.TranslateIncoming(package.ReadString());
        long localPlayerId = LocalPlayerId;
        // Only an actual local player with a different ID rejects the packet here. A mismatch
        // found after a player appears is handled when the entry is dequeued.
        if (localPlayerId != 0 && intendedPlayerId != localPlayerId)
        {
            BountyDiagnostics.Warning("ANNOUNCEMENT", "Personal announcement ignored because intendedPlayer=" + intendedPlayerId + " localPlayer=" + localPlayerId + ".");
            return;
        }
        // Announcements with a contract ID are checked against the state-based fallback, so each
        // contract is announced once. Announcements without a contract ID are always queued.
        if (!string.IsNullOrEmpty(contractId) && !CompletionAnnouncementsShown.Add(contractId))
        {
            BountyDiagnostics.Detailed("ANNOUNCEMENT", "Duplicate personal completion announcement ignored contract=" + contractId + ".");
            return;
        }
        PersonalAnnouncementQueue.Enqueue(new PendingPersonalAnnouncement
        {
            PlayerId = intendedPlayerId,
            ContractId = contractId ?? string.Empty,
            Title = title ?? string.Empty,
            Message = message ?? string.Empty,
            ReceivedUtc = DateTime.UtcNow,
            DelaySeconds = 1.5f
        });
        BountyDiagnostics.Info("ANNOUNCEMENT", "Personal announcement queued player=" + intendedPlayerId + " contract=" + contractId + " title='" + title + "'.");
    }

    /// <summary>
    /// True only while the local player is an active participant in an Active contract that has at
    /// least one active hunter. This check gates position sending and forced PvP.
    /// </summary>
    internal static bool IsLocalParticipantInActiveCombat()
    {
        long localId = LocalPlayerId;
        if (localId == 0) return false;
        return Contracts.Any(contract =>
            contract.Status == BountyStatus.Active &&
            contract.ActiveHunterCount > 0 &&
            contract.IsActiveParticipant(localId));
    }

    /// <summary>
    /// Receives the arguments of a SetPVP call. It returns true only for a false argument on the
    /// local player during contract combat, and any other call is allowed, including one with
    /// missing or non-bool arguments.
    /// </summary>
    internal static bool ShouldBlockPvpDisable(Player player, object[] arguments)
    {
        if (player != Player.m_localPlayer || arguments.Length == 0 || !(arguments[0] is bool)) return false;
        return !(bool)arguments[0] && IsLocalParticipantInActiveCombat();
    }

    internal static void LogBlockedPvpDisable()
    {
        DateTime now = DateTime.UtcNow;
        // Blocked attempts inside a 5-second window are not logged.
        if ((now - _lastBlockedPvpLogUtc).TotalSeconds < 5d) return;
        _lastBlockedPvpLogUtc = now;
        BountyDiagnostics.Info("PVP", "Blocked SetPVP(false) while a bounty contract is active for " + BountyDiagnostics.LocalIdentity() + ". Further identical logs are throttled for 5 seconds.");
    }

    internal static void ReassertForcedPvp(string source)
    {
        Player player = Player.m_localPlayer;
        // Outside contract combat, or before UpdateForcedPvp has captured the player's own setting,
        // this only unlocks the toggle and never writes the PvP state.
        if (player == null || !_wasForcedPvp || !IsLocalParticipantInActiveCombat()) { ReleaseForcedPvpUi(); return; }
        // SetPVP is only written when the player's PvP is currently off, so calling this every
        // frame does not repeat the write.
        bool changedUnderlyingState = !ReadPvp(player);
        if (changedUnderlyingState) WritePvp(player, true);
        ForcePvpUi();
        DateTime now = DateTime.UtcNow;
        // Logs every actual change, and otherwise logs at most once every 30 seconds.
        if (changedUnderlyingState || (now - _lastPveOverrideLogUtc).TotalSeconds >= 30d)
        {
            _lastPveOverrideLogUtc = now;
            BountyDiagnostics.Info("PVE-OVERRIDE", "Forced bounty PvP over biome/ward/city/territory PvE rule source=" + (string.IsNullOrWhiteSpace(source) ? "unknown" : source) + " for " + BountyDiagnostics.LocalIdentity() + ".");
        }
    }

    /// <summary>
    /// Logs at most once every 5 seconds, using the same timestamp as ReassertForcedPvp.
    /// </summary>
    internal static void LogPveRuleConvertedToPvp(string source)
    {
        DateTime now = DateTime.UtcNow;
        if ((now - _lastPveOverrideLogUtc).TotalSeconds < 5d) return;
        _lastPveOverrideLogUtc = now;
        BountyDiagnostics.Info("PVE-OVERRIDE", "Converted an external forced-PvE request into PvP because the local player is in an active bounty. source=" + (string.IsNullOrWhiteSpace(source) ? "unknown" : source) + ".");
    }

    /// <summary>
    /// Shows the toggle as on and locks it. _pvpUiForced is set only after both UI writes succeed.
    /// </summary>
    private static void ForcePvpUi()
    {
        try
        {
            if (InventoryGui.instance == null || InventoryGui.instance.m_pvp == null) return;
            InventoryGui.instance.m_pvp.isOn = true;
            InventoryGui.instance.m_pvp.interactable = false;
            _pvpUiForced = true;
        }
        catch (Exception exception) { BountyDiagnostics.Detailed("PVE-OVERRIDE", "Could not synchronize the PvP toggle UI: " + exception.Message); }
    }

    /// <summary>
    /// The flag is cleared before the UI is touched, so a missing toggle is not retried. The toggle
    /// is re-enabled and set to the player's actual PvP state.
    /// </summary>
    private static void ReleaseForcedPvpUi()
    {
        if (!_pvpUiForced) return;
        _pvpUiForced = false;
        try
        {
            if (InventoryGui.instance == null || InventoryGui.instance.m_pvp == null) return;
            InventoryGui.instance.m_pvp.interactable = true;
            Player player = Player.m_localPlayer;
            if (player != null) InventoryGui.instance.m_pvp.isOn = ReadPvp(player);
        }
        catch { }
    }

    /// <summary>
    /// Has three results. It returns true with the contract ID at the first Active contract with
    /// hunters for which IsOpposingPair holds. It returns false when either player takes part in
    /// such a contract without that match, and null when neither does.
    /// </summary>
    internal static bool? EvaluatePlayerDamage(long attackerPlayerId, long victimPlayerId, out string contractId)
    {
        contractId = string.Empty;
        bool anyActive = false;
        foreach (BountyContract contract in Contracts)
        {
            if (contract.Status != BountyStatus.Active || contract.Hunters.Count == 0) continue;
            if (contract.IsParticipant(attackerPlayerId) || contract.IsParticipant(victimPlayerId)) anyActive = true;
            if (contract.IsOpposingPair(attackerPlayerId, victimPlayerId))
            {
                contractId = contract.ContractId;
                return true;
            }
        }
        // For example, a hunter hitting an uninvolved player gives false, while two players
        // outside every active contract give null.
        return anyActive ? (bool?)false : null;
    }

    /// <summary>
    /// Only the victim's client records and reports the hit. The stored time is the local time of
    /// the report, which ReportLocalDeath compares against the kill credit window.
    /// </summary>
    internal static void ReportValidHit(string contractId, long attackerPlayerId, long victimPlayerId)
    {
        if (Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != victimPlayerId) return;
        LocalLastHits[contractId] = new LastValidHit { ContractId = contractId, AttackerPlayerId = attackerPlayerId, VictimPlayerId = victimPlayerId, ServerReceivedUtc = DateTime.UtcNow };
        var package = CreateIdentifiedPackage();
        package.Write(contractId); package.Write(attackerPlayerId); package.Write(victimPlayerId);
        BountyDiagnostics.Info("COMBAT", "Reporting victim-owned bounty hit contract=" + contractId + " attacker=" + attackerPlayerId + " victim=" + victimPlayerId + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcCombatHit, package);
    }

    /// <summary>
    /// Picks the contract for the death report. It first uses the newest hit in the kill credit
    /// window whose contract is still Active with the local player as an active participant,
    /// crediting that attacker. Otherwise it uses an Active contract that targets the local player,
    /// with attacker 0.
    /// </summary>
    internal static void ReportLocalDeath(Player player)
    {
        if (player != Player.m_localPlayer) return;
        long playerId = player.GetPlayerID();
        DateTime now = DateTime.UtcNow;
        BountyContract associatedContract = null;
        long localLastAttacker = 0;

        // The window is KillCreditSeconds, raised to at least 1 second; with a value of 10, a hit
        // 12 seconds old is ignored. Hits stamped later than now fail the zero check.
        LastValidHit newestHit = LocalLastHits.Values
            .Where(hit => hit.VictimPlayerId == playerId && (now - hit.ServerReceivedUtc).TotalSeconds >= 0 && (now - hit.ServerReceivedUtc).TotalSeconds <= Math.Max(1f, BountyHuntercontractPlugin.KillCreditSeconds.Value))
            .OrderByDescending(hit => hit.ServerReceivedUtc)
            .FirstOrDefault();
        if (newestHit != null)
        {
            associatedContract = Contracts.FirstOrDefault(item => item.Status == BountyStatus.Active && item.ContractId == newestHit.ContractId && item.IsActiveParticipant(playerId));
            if (associatedContract != null) localLastAttacker = newestHit.AttackerPlayerId;
        }
        if (associatedContract == null)
        {
            associatedContract = Contracts.FirstOrDefault(item => item.Status == BountyStatus.Active && item.TargetPlayerId == playerId);
        }
        if (associatedContract == null)
        {
            BountyDiagnostics.Detailed("DEATH", "Local death is not an active bounty participant player=" + playerId + ".");
            return;
        }
        // Only a repeat for the same contract inside 5 seconds is suppressed. A death tied to a
        // different contract is always reported.
        if (_lastDeathReportedContractId == associatedContract.ContractId && (now - _lastDeathReportUtc).TotalSeconds < 5d)
        {
            BountyDiagnostics.Detailed("DEATH", "Duplicate local death report suppressed contract=" + associatedContract.ContractId + ".");
            return;
        }
        _lastDeathReportedContractId = associatedContract.ContractId;
        _lastDeathReportUtc = now;
        ZPackage package = CreateIdentifiedPackage();
        package.Write(playerId);
        package.Write(associatedContract.ContractId);
        package.Write(localLastAttacker);
        BountyDiagnostics.Info("DEATH", "Reporting bounty participant death player=" + playerId + " contract=" + associatedContract.ContractId + " localLastAttacker=" + localLastAttacker + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcDeath, package);
    }

    /// <summary>
    /// Counts down the remaining duration locally between state packets, clamped at zero. For
    /// example, a 0.016-second frame subtracts 160000 ticks, and a frame too short to yield one
    /// tick changes nothing.
    /// </summary>
    private static void AdvanceLocalContractTimers(float deltaTime)
    {
        if (deltaTime <= 0f) return;
        long elapsed = (long)(deltaTime * TimeSpan.TicksPerSecond);
        if (elapsed <= 0) return;
        foreach (BountyContract contract in Contracts)
        {
            // Skips contracts that are not Active, have no duration, are paused, or have already
            // run out.
            if (contract.Status != BountyStatus.Active || contract.DurationMinutes <= 0 || !contract.DurationTimerRunning || contract.RemainingDurationTicks <= 0) continue;
            contract.RemainingDurationTicks = Math.Max(0L, contract.RemainingDurationTicks - elapsed);
        }
    }

    /// <summary>
    /// Sends the identity prefix followed by the player's world position. Update calls this only
    /// during contract combat.
    /// </summary>
    private static void SendPosition()
    {
        if (Player.m_localPlayer == null) return;
        var package = CreateIdentifiedPackage();
        Vector3 position = Player.m_localPlayer.transform.position;
        package.Write(position);
        BountyDiagnostics.Tracking("TRACK", "Sending local position " + BountyDiagnostics.Format(position) + " for " + BountyDiagnostics.LocalIdentity() + ".");
        BountyNetwork.SendToServer(BountyNetwork.RpcPosition, package);
    }

    /// <summary>
    /// On entering combat, the player's own PvP setting is captured once. While combat lasts the
    /// setting is reasserted every frame, and after combat it is restored.
    /// </summary>
    private static void UpdateForcedPvp()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        bool activeContract = IsLocalParticipantInActiveCombat();
        // Capturing only on the first combat frame keeps _previousPvp as the setting from before
        // PvP was forced, not the forced value.
        if (activeContract && !_wasForcedPvp)
        {
            _previousPvp = ReadPvp(player);
            _wasForcedPvp = true;
            BountyDiagnostics.Info("PVP", "Beginning absolute bounty PvP override. previousState=" + _previousPvp + " for " + BountyDiagnostics.LocalIdentity() + ".");
        }
        if (activeContract)
        {
            ReassertForcedPvp("BountyClient.Update");
        }
        else
        {
            RestorePvpIfNeeded();
        }
    }

    /// <summary>
    /// Writes the captured setting back only when a player exists, but clears the forced state and
    /// releases the toggle either way.
    /// </summary>
    private static void RestorePvpIfNeeded()
    {
        if (!_wasForcedPvp) return;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            BountyDiagnostics.Info("PVP", "Contract combat ended; restoring PvP=" + _previousPvp + ".");
            WritePvp(player, _previousPvp);
        }
        _wasForcedPvp = false;
        ReleaseForcedPvpUi();
    }

    /// <summary>
    /// A missing method, a failed invoke or a bad cast all read as PvP off.
    /// </summary>
    private static bool ReadPvp(Player player)
    {
        try
        {
            return IsPvpMethod != null && (bool)IsPvpMethod.Invoke(player, null);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Failures are logged as warnings and never thrown to the caller.
    /// </summary>
    private static void WritePvp(Player player, bool enabled)
    {
        try
        {
            SetPvpMethod?.Invoke(player, new object[] { enabled });
            BountyDiagnostics.Detailed("PVP", "SetPVP invoked enabled=" + enabled + ".");
        }
        catch (Exception exception) { BountyDiagnostics.Warning("PVP", "Could not change PvP state: " + exception.Message); }
    }

    /// <summary>
    /// The pins for a contract are removed first, so the map never shows two sets for it. Pins the
    /// adapter fails to create are not stored.
    /// </summary>
    private static void ReplacePins(string contractId, List<TrackingEntry> entries)
    {
        RemovePins(contractId);
        List<object> pins = new List<object>();
        foreach (TrackingEntry entry in entries)
        {
            object pin = MinimapPinAdapter.AddPin(entry.Position, "[Contrato] " + entry.Role + ": " + entry.Name);
            if (pin != null) pins.Add(pin);
        }
        PinsByContract[contractId] = pins;
        BountyDiagnostics.Tracking("TRACK", "Map pins replaced contract=" + contractId + " requested=" + entries.Count + " created=" + pins.Count + ".");
    }

    /// <summary>
    /// The cutoff is the current time minus the given age, and every contract whose last tracking
    /// packet is older than the cutoff loses its pins.
    /// </summary>
    private static void RemoveStalePins(float maximumAgeSeconds)
    {
        DateTime cutoff = DateTime.UtcNow.AddSeconds(-maximumAgeSeconds);
        List<string> staleContractIds = TrackingReceived.Where(pair => pair.Value < cutoff).Select(pair => pair.Key).ToList();
        foreach (string staleContractId in staleContractIds)
        {
            RemovePins(staleContractId);
            TrackingReceived.Remove(staleContractId);
        }
    }

    /// <summary>
    /// Does nothing for a contract that has no stored pins, so calling it more than once is
    /// harmless.
    /// </summary>
    private static void RemovePins(string contractId)
    {
        if (!PinsByContract.TryGetValue(contractId, out List<object> pins)) return;
        foreach (object pin in pins) MinimapPinAdapter.RemovePin(pin);
        PinsByContract.Remove(contractId);
        BountyDiagnostics.Tracking("TRACK", "Removed " + pins.Count + " map pin(s) for contract=" + contractId + ".");
    }

    /// <summary>
    /// The keys are copied first, because RemovePins deletes entries from the dictionary.
    /// </summary>
    private static void ClearAllPins()
    {
        foreach (string contractId in PinsByContract.Keys.ToList()) RemovePins(contractId);
        TrackingReceived.Clear();
    }

    /// <summary>
    /// Handles Completed contracts won by the local player whose reward is still unclaimed. Each
    /// one gets a single queued announcement unless one was already queued, and the wording depends
    /// on whether the player won as the surviving target.
    /// </summary>
    private static void QueueCompletionAnnouncementFallbacks()
    {
        long localId = LocalPlayerId;
        if (localId == 0) return;
        foreach (BountyContract contract in Contracts.Where(item => item.Status == BountyStatus.Completed && item.WinnerPlayerId == localId && !item.RewardClaimed))
        {
            if (!CompletionAnnouncementsShown.Add(contract.ContractId)) continue;
            bool targetSurvived = contract.Outcome == BountyOutcome.TargetVictory && contract.TargetPlayerId == localId;
            string rewardText = BountyItemCodec.Describe(contract.Reward, true);
            PersonalAnnouncementQueue.Enqueue(new PendingPersonalAnnouncement
            {
                PlayerId = localId,
                ContractId = contract.ContractId,
                Title = targetSurvived
                    ? BountyLocalization.Text("<color=#66ff66><b>¡SOBREVIVISTE AL CONTRATO!</b></color>", "<color=#66ff66><b>YOU SURVIVED THE CONTRACT!</b></color>")
                    : BountyLocalization.Text("<color=#66ff66><b>¡CONTRATO CUMPLIDO!</b></color>", "<color=#66ff66><b>CONTRACT COMPLETED!</b></color>"),
                Message = targetSurvived
                    ? BountyLocalization.Text("La recompensa ahora es tuya. Vuelve al tablón para cobrar ", "The reward is now yours. Return to the board to claim ") + rewardText + "."
                    : BountyLocalization.Text("Eliminaste a ", "You eliminated ") + contract.TargetName + BountyLocalization.Text(". Vuelve al tablón para cobrar ", ". Return to the board to claim ") + rewardText + ".",
                ReceivedUtc = DateTime.UtcNow,
                DelaySeconds = 0.75f
            });
            BountyDiagnostics.Info("ANNOUNCEMENT", "Queued completion announcement from synchronized state contract=" + contract.ContractId + " outcome=" + contract.Outcome + ".");
        }
    }

    /// <summary>
    /// Shows at most one announcement per call, with a 3-second gap between them. The head entry is
    /// dropped after 30 seconds and otherwise waits for its delay, which blocks the entries behind
    /// it.
    /// </summary>
    private static void UpdatePersonalAnnouncements(float deltaTime)
    {
        if (_personalAnnouncementCooldown > 0f)
        {
            _personalAnnouncementCooldown -= deltaTime;
            // Returning here means the cooldown also delays expiry checks until it runs out.
            return;
        }
        if (PersonalAnnouncementQueue.Count == 0 || Player.m_localPlayer == null) return;
        PendingPersonalAnnouncement next = PersonalAnnouncementQueue.Peek();
        if ((DateTime.UtcNow - next.ReceivedUtc).TotalSeconds > 30d)
        {
            PersonalAnnouncementQueue.Dequeue();
            BountyDiagnostics.Warning("ANNOUNCEMENT", "Expired queued personal announcement contract=" + next.ContractId + ".");
            return;
        }
        // For example, an entry received at time t with a 0.75-second delay is shown on the first
        // call after t plus 0.75, provided no cooldown is running.
        if ((DateTime.UtcNow - next.ReceivedUtc).TotalSeconds < next.DelaySeconds) return;
        PersonalAnnouncementQueue.Dequeue();
        // An entry for another player is discarded without starting the cooldown, so the next
        // entry can show on the following call.
        if (next.PlayerId != 0 && next.PlayerId != LocalPlayerId) return;
        ShowAnnouncement(next.Title, next.Message);
        _personalAnnouncementCooldown = 3f;
        BountyDiagnostics.Info("ANNOUNCEMENT", "Displayed queued personal announcement contract=" + next.ContractId + ".");
    }

    /// <summary>
    /// If the HUD call throws, the text is written to the diagnostics log instead.
    /// </summary>
    private static void ShowMessage(string message)
    {
        try
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message, 0, null);
        }
        catch
        {
            BountyDiagnostics.Info("MESSAGE", message);
        }
    }

    /// <summary>
    /// The title and message are joined with a newline into one center-screen message. Without a
    /// local player, the text is only logged.
    /// </summary>
    private static void ShowAnnouncement(string title, string message)
    {
        string text = title + "\n" + message;
        try
        {
            if (Player.m_localPlayer == null)
            {
                BountyDiagnostics.Warning("ANNOUNCEMENT", "Announcement arrived before the local player was ready: " + text.Replace("\n", " | ") + ".");
                return;
            }
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
            BountyDiagnostics.Info("ANNOUNCEMENT", "Displayed center-screen global contract announcement.");
        }
        catch (Exception exception) { BountyDiagnostics.Error("ANNOUNCEMENT", exception, "Could not display global contract announcement."); }
    }
}
