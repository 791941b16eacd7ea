/*
 * Runs the server side of player bounty contracts. It keeps one world's state in static
 * collections, loads that state from BountyPersistence once the world id is known, and saves it
 * after most changes; countdown changes are saved in batches every 30 seconds. Every Rpc* handler
 * first checks it runs on the server and that the world state is loaded, then registers the sender
 * through RegisterOrRefreshPlayer, which checks that the peer owns the claimed player id.
 * Publishing is a two-step handshake: a reservation, then the client's confirmation that it
 * removed the reward item. Outcomes come from hit evidence recorded on the server, with the
 * victim's death packet as a fallback. Update drives the periodic work, and every payout or refund
 * goes through a pending queue that is sent to connected, verified peers.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BountyHuntercontract
{
    /// <summary>
    /// All state lives in the static readonly fields at the end of the class, so there is one
    /// bounty state per process; it is emptied and refilled whenever the world id changes.
    /// </summary>
    internal static class BountyServer
    {

        /// <summary>
        /// Upper bound on the number of history entries one SendHistory reply carries; it applies
        /// on top of the configured MaximumHistoryEntries.
        /// </summary>
        private const int HistoryTransferLimit = 75;

        /// <summary>
        /// Gates every handler and periodic task. It turns true only after BountyPersistence.Load
        /// and PrepareLoadedContractTimers have finished for the current _worldId.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// World UID that the in-memory state belongs to. The value 0 means no world is loaded, and
        /// it keeps Shutdown and EnsureLoaded from saving.
        /// </summary>
        private static long _worldId;
        /// <summary>
        /// Accumulators in seconds used by Update: the state broadcast every 30 s, tracking at the
        /// configured interval, maintenance every 2 s and the dirty-timer save check every 30 s.
        /// </summary>
        private static float _stateTimer;
        private static float _trackingTimer;
        private static float _maintenanceTimer;
        private static float _timerSaveTimer;
        /// <summary>
        /// Set by UpdateContractTimers when a countdown moved or a timer paused or resumed. These
        /// changes are not saved right away; Update saves them at the next 30-second check.
        /// </summary>
        private static bool _contractTimerDirty;

        /// <summary>
        /// Server tick driven by the frame delta. Each timer is reset to 0 rather than reduced by
        /// its period, so a long frame fires a task once and drops the excess. For example,
        /// maintenance at 1.5 s followed by a 5 s hitch reaches 6.5 s and still runs maintenance
        /// only once.
        /// </summary>
        internal static void Update(float deltaTime)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            _stateTimer += deltaTime;
            _trackingTimer += deltaTime;
            _maintenanceTimer += deltaTime;
            _timerSaveTimer += deltaTime;

            // The order matters. Connection flags are refreshed first, so UpdateContractTimers
            // pauses the countdown of a target that just timed out. Expiry then works on the
            // updated timers, and rewards queued by expiry are delivered in the same pass.
            if (_maintenanceTimer >= 2f)
            {
                _maintenanceTimer = 0f;
                MaintainPlayers();
                UpdateContractTimers();
                ExpirePendingCreations();
                ExpireContracts();
                DeliverPendingRewards();
            }

            if (_timerSaveTimer >= 30f)
            {
                _timerSaveTimer = 0f;
                // Handlers that change contracts call Save themselves, so this deferred save
                // covers the countdown drift written by UpdateContractTimers.
                if (_contractTimerDirty)
                {
                    _contractTimerDirty = false;
                    Save();
                }
            }

            // Resends the board even when nothing changed, so every client gets the current state
            // at least every 30 seconds while a world is loaded.
            if (_stateTimer >= 30f)
            {
                _stateTimer = 0f;
                BroadcastState();
            }

            // The configured interval is clamped to at least 1 s; a setting of 0.2 gives one
            // tracking round per second.
            float interval = Mathf.Max(1f, BountyHuntercontractPlugin.TrackingIntervalSeconds.Value);
            if (_trackingTimer >= interval)
            {
                _trackingTimer = 0f;
                SendTrackingUpdates();
            }
        }

        /// <summary>
        /// Saves the world only when one is loaded, then empties every collection and global
        /// counter. This leaves the server as it was before the first EnsureLoaded, and a later
        /// Update reloads from persistence.
        /// </summary>
        internal static void Shutdown()
        {
            BountyDiagnostics.Info("SERVER", "Shutdown requested. loaded=" + _loaded + " world=" + _worldId + " players=" + PlayersById.Count + " contracts=" + Contracts.Count + " pendingRewards=" + PendingRewards.Count + " stats=" + PlayerStatsById.Count + " history=" + History.Count + ".");

            if (_loaded && _worldId != 0L) Save();
            _loaded = false;
            _worldId = 0L;
            PlayersByPeer.Clear();
            PlayersById.Clear();
            Contracts.Clear();
            PendingCreations.Clear();
            PendingRewards.Clear();
            LastHits.Clear();
            PlayerStatsById.Clear();
            History.Clear();
            ResetGlobalStats();
        }

        /// <summary>
        /// Shared guard for all entry points; it is false while networking is not up or on a
        /// client.
        /// </summary>
        private static bool IsServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Loads the world's bounty data on first use and reloads it when the world UID changes. It
        /// returns silently while the UID is 0 or unavailable, so callers must check _loaded
        /// afterwards.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (ZNet.instance == null) return;

            try
            {
                long worldId = ZNet.instance.GetWorldUID();
                if (worldId == 0L) return;

                if (_loaded && worldId == _worldId) return;

                // Save writes to _worldId, so the previous world has to be saved before _worldId
                // is overwritten with the new UID.
                if (_loaded && _worldId != 0L) Save();
                // _loaded drops before the collections are cleared. If Load throws below, handlers
                // keep refusing work, and the next call retries the whole load without saving the
                // half-filled state, because _loaded is still false.
                _loaded = false;
                _worldId = worldId;

                PlayersByPeer.Clear();
                PlayersById.Clear();
                Contracts.Clear();
                PendingCreations.Clear();
                PendingRewards.Clear();
                LastHits.Clear();
                PlayerStatsById.Clear();
                History.Clear();
                ResetGlobalStats();

                // Load fills the cleared collections and the GlobalStats object in place. The
                // fields are readonly, so they are only emptied and refilled, never replaced.
                BountyPersistence.Load(_worldId, Contracts, PendingRewards, PlayerStatsById, GlobalStats, History);
                // Countdowns are normalised before _loaded turns true, so no tick sees a loaded
                // contract with a stale running flag.
                PrepareLoadedContractTimers();
                _loaded = true;
                BountyDiagnostics.Info("SERVER", "World bounty state ready world=" + _worldId + " contracts=" + Contracts.Count + " pendingRewards=" + PendingRewards.Count + " stats=" + PlayerStatsById.Count + " history=" + History.Count + ".");
            }
            catch (Exception ex)
            {
                // Any failure leaves _loaded false, and the next handler or Update call tries
                // again.
                BountyDiagnostics.Detailed("SERVER", "World data not ready: " + ex.Message);
            }
        }

        // -----------------------------------------------------------------
        // Client registration and synchronisation
        // -----------------------------------------------------------------

        internal static void RpcHello(long sender, ZPackage package)
        {
            // Greeting from a client. It registers or refreshes the sender and broadcasts the
            // board when the player is new or changed in any way clients can see.
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();

            BountyDiagnostics.Detailed("SERVER", "RPC Hello received peer=" + sender + " player=" + playerName + "#" + playerId + ".");

            BountyPlayerInfo player;
            bool stateChanged;

            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged))
            {
                BountyDiagnostics.Warning("PLAYER", "Ignored invalid bounty hello from peer " + sender + ".");
                return;
            }

            if (stateChanged)
            {
                BountyDiagnostics.Info("PLAYER", "Player online " + player.Name + "#" + player.PlayerId + " peer=" + sender + ".");
                BroadcastState();
            }

            // Delivery runs even when nothing changed, so a returning player receives items queued
            // while they were away as soon as they greet the server.
            DeliverPendingRewards(player.PlayerId);
        }

        /// <summary>
        /// Replies with the board. A registration that changed something triggers a broadcast,
        /// which includes the sender; otherwise only the sender gets a copy.
        /// </summary>
        internal static void RpcRequestState(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();

            BountyDiagnostics.Detailed("SERVER", "RPC RequestState received peer=" + sender + " player=" + playerName + "#" + playerId + ".");

            bool stateChanged;
            BountyPlayerInfo player;
            // The registration result is not checked. A rejected identity leaves stateChanged
            // false, so the sender still receives the board through SendState.
            RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged);
            if (stateChanged) BroadcastState();
            else SendState(sender);
        }

        /// <summary>
        /// History is left out of the board package and is sent only here, to the requesting peer,
        /// and only after the identity check passes.
        /// </summary>
        internal static void RpcRequestHistory(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();

            BountyDiagnostics.Detailed("SERVER", "RPC RequestHistory received peer=" + sender + " player=" + playerName + "#" + playerId + ".");

            bool stateChanged;
            BountyPlayerInfo player;
            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged)) return;
            if (stateChanged) BroadcastState();
            SendHistory(sender);
        }

        /// <summary>
        /// First half of publishing. It validates the request, stores a PendingCreation and asks
        /// the creator's client, through RpcReserveReward, to take the reward item out of its
        /// inventory. Nothing enters Contracts yet; RpcReserveConfirmed completes or refunds the
        /// reservation. The reads below follow the packet layout: creator id, name, target id,
        /// reward item, hunter count, duration.
        /// </summary>
        internal static void RpcCreateIntent(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded)
            {
                SendStatus(sender, false, "El mundo todavía no está listo. Inténtalo nuevamente.");
                return;
            }

            long creatorId = package.ReadLong();
            string creatorName = package.ReadString();
            long targetPlayerId = package.ReadLong();
            BountyRewardItem reward = BountySerialization.ReadRewardItem(package);
            int maximumHunters = package.ReadInt();
            int duration = package.ReadInt();
            // The bond comes from the server configuration, not from the client, and negative
            // settings become 0. The same amount is sent back to the client and later refunded or
            // paid out.
            int bondCoins = Math.Max(0, BountyHuntercontractPlugin.CancellationBondCoins.Value);
            BountyDiagnostics.Info("SERVER", "RPC CreateIntent peer=" + sender + " creator=" + creatorName + "#" + creatorId + " targetId=" + targetPlayerId + " reward='" + BountyItemCodec.Describe(reward, false) + "' maxHunters=" + maximumHunters + " durationMinutes=" + duration + " bondCoins=" + bondCoins + ".");

            BountyPlayerInfo creator;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, creatorId, creatorName, out creator, out stateChanged))
            {
                SendStatus(sender, false, "No fue posible identificar al creador del contrato.");
                return;
            }

            BountyPlayerInfo target;
            // The target must be known to this server and still flagged connected. A player whose
            // Connected flag MaintainPlayers cleared cannot be targeted, even though they stay in
            // PlayersById.
            if (!PlayersById.TryGetValue(targetPlayerId, out target) || !target.Connected)
            {
                SendStatus(sender, false, "El jugador objetivo ya no está conectado.");
                return;
            }

            if (creator.PlayerId == targetPlayerId)
            {
                SendStatus(sender, false, "No puedes publicar un contrato contra ti mismo.");
                return;
            }

            string error;
            if (!BountyItemCodec.ValidateForServer(reward, out error))
            {
                SendStatus(sender, false, error);
                BountyDiagnostics.Warning("REWARD", "Rejected creation reward from " + creator.Name + ": " + error + " reward='" + BountyItemCodec.Describe(reward, false) + "'.");
                return;
            }

            // The hunter count is fixed to the range 1 to 5 here, regardless of configuration.
            if (maximumHunters < 1 || maximumHunters > 5)
            {
                SendStatus(sender, false, "La cantidad de cazadores debe estar entre 1 y 5.");
                return;
            }

            string durationError;
            if (!ValidateDuration(duration, out durationError))
            {
                SendStatus(sender, false, durationError);
                return;
            }

            // The limit is clamped to at least 1, and the count includes this creator's
            // reservations still in flight. For example, with a limit of 2, one Active contract
            // plus one open reservation rejects a third request.
            int maximumOpen = Math.Max(1, BountyHuntercontractPlugin.MaximumOpenContractsPerCreator.Value);
            if (CountOpenContractsForCreator(creator.PlayerId, true) >= maximumOpen)
            {
                SendStatus(sender, false, "Ya tienes " + maximumOpen + " contratos abiertos. Debes esperar, cobrar o pedir a un administrador que elimine alguno.");
                return;
            }

            // Only one Active contract per target is allowed. Completed contracts that are still
            // waiting for claims do not block a new one.
            if (Contracts.Any(c => c.Status == BountyStatus.Active && c.TargetPlayerId == targetPlayerId))
            {
                SendStatus(sender, false, "Ese jugador ya tiene un contrato activo.");
                return;
            }

            // Also blocks a second reservation against the same target while any creator's
            // handshake for it is still in flight.
            if (PendingCreations.Values.Any(pending => pending.TargetPlayerId == targetPlayerId))
            {
                SendStatus(sender, false, "Ya se está publicando un contrato contra ese jugador.");
                return;
            }

            // CreatedUtc starts the 30-second window after which ExpirePendingCreations drops the
            // reservation.
            PendingCreation pending = new PendingCreation
            {
                RequestPeerId = sender,
                CreatorPlayerId = creator.PlayerId,
                CreatorName = creator.Name,
                TargetPlayerId = target.PlayerId,
                TargetName = target.Name,
                Reward = reward.Clone(),
                BondCoins = bondCoins,
                MaximumHunters = maximumHunters,
                DurationMinutes = duration,
                CreatedUtc = DateTime.UtcNow
            };
            // Keyed by the reservation's Token, which RpcReserveConfirmed reads back from the
            // client's reply.
            PendingCreations[pending.Token] = pending;
            BountyDiagnostics.Info("CONTRACT", "Creation reserved token=" + pending.Token + " creator=" + creator.Name + " target=" + target.Name + " reward='" + BountyItemCodec.Describe(reward, false) + "' maxHunters=" + maximumHunters + " durationMinutes=" + duration + " bondCoins=" + bondCoins + ".");

            // Response layout: token, reward item, bond coins.
            ZPackage response = new ZPackage();
            response.Write(pending.Token);
            BountySerialization.WriteRewardItem(response, pending.Reward);
            response.Write(pending.BondCoins);
            BountyNetwork.SendToPeer(sender, BountyNetwork.RpcReserveReward, response);
        }

        /// <summary>
        /// Second half of publishing. The client reports whether it removed the reward item. The
        /// report is accepted only if the token exists and was reserved by the same peer for the
        /// same player, so a different peer or character cannot complete it.
        /// </summary>
        internal static void RpcReserveConfirmed(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();
            string token = package.ReadString();
            bool removed = package.ReadBool();
            string error = package.ReadString();
            BountyDiagnostics.Info("SERVER", "RPC ReserveConfirmed peer=" + sender + " player=" + playerName + "#" + playerId + " token=" + token + " removed=" + removed + " error='" + error + "'.");

            BountyPlayerInfo player;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged))
            {
                SendStatus(sender, false, "No fue posible confirmar el depósito de la recompensa.");
                return;
            }

            PendingCreation pending;
            if (!PendingCreations.TryGetValue(token, out pending) || pending.RequestPeerId != sender || pending.CreatorPlayerId != player.PlayerId)
            {
                SendStatus(sender, false, "La solicitud de publicación expiró.");
                return;
            }

            // The reservation is consumed before any further check. A repeated confirmation with
            // the same token finds nothing and is answered as expired.
            PendingCreations.Remove(token);

            // No refund is queued in this branch. The client's own error text is passed on when it
            // has one, otherwise a generic message.
            if (!removed)
            {
                SendStatus(sender, false, string.IsNullOrWhiteSpace(error)
                    ? "No fue posible retirar del inventario el objeto seleccionado como recompensa."
                    : error);
                return;
            }

            // The conditions are checked again because they may have changed during the round
            // trip: the target may have disconnected, another contract may now target them, or the
            // creator may have reached the limit. Reservations are left out of the count here,
            // since this one was just removed.
            int maximumOpen = Math.Max(1, BountyHuntercontractPlugin.MaximumOpenContractsPerCreator.Value);
            BountyPlayerInfo target;
            if (!PlayersById.TryGetValue(pending.TargetPlayerId, out target) ||
                !target.Connected ||
                CountOpenContractsForCreator(pending.CreatorPlayerId, false) >= maximumOpen ||
                Contracts.Any(contract => contract.Status == BountyStatus.Active && contract.TargetPlayerId == pending.TargetPlayerId))
            {
                // The client reported the item as removed, so failing here refunds both the reward
                // and the bond through the pending queue. A bond of 0 coins queues nothing.
                AddPendingReward(pending.CreatorPlayerId, pending.CreatorName, pending.Reward,
                    "Devolución de contrato no publicado");
                AddPendingCoins(pending.CreatorPlayerId, pending.CreatorName, pending.BondCoins,
                    "Devolución de fianza de contrato no publicado");
                SendStatus(sender, false, "El contrato ya no pudo publicarse; la recompensa y la fianza fueron devueltas.");
                // The queued refund is saved before delivery is attempted. DeliverPendingRewards
                // removes entries only as it sends them.
                Save();
                DeliverPendingRewards(pending.CreatorPlayerId);
                return;
            }

            // ExpiresUtcTicks stays 0. The countdown lives in RemainingDurationTicks, which
            // UpdateContractTimers reduces only while the target is connected. BondClaimed starts
            // true for a 0-coin bond, so only the reward claim then settles the contract.
            DateTime now = DateTime.UtcNow;
            BountyContract contract = new BountyContract
            {
                CreatorPlayerId = pending.CreatorPlayerId,
                CreatorName = pending.CreatorName,
                TargetPlayerId = pending.TargetPlayerId,
                TargetName = pending.TargetName,
                Reward = pending.Reward.Clone(),
                BondCoins = pending.BondCoins,
                RewardClaimed = false,
                BondClaimed = pending.BondCoins <= 0,
                MaximumHunters = pending.MaximumHunters,
                DurationMinutes = pending.DurationMinutes,
                CreatedUtcTicks = now.Ticks,
                ExpiresUtcTicks = 0L,
                RemainingDurationTicks = GetInitialDurationTicks(pending.DurationMinutes),
                LastDurationUpdateUtcTicks = now.Ticks,
                // Outside test mode the timer starts as soon as the contract
                // is published; in test mode it waits for the first hunter.
                DurationTimerRunning = pending.DurationMinutes > 0 && !IsFiveSecondTestMode()
            };
            Contracts.Add(contract);
            // Stats count at publication, not at reservation, so reservations that fail or expire
            // never touch them.
            GetOrCreateStats(contract.CreatorPlayerId, contract.CreatorName).ContractsCreated++;
            GetOrCreateStats(contract.TargetPlayerId, contract.TargetName).TimesTargeted++;
            GlobalStats.TotalContractsCreated++;
            Save();

            BountyDiagnostics.Info("CONTRACT", "Published contract=" + contract.ContractId +
                " target=" + contract.TargetName + "#" + contract.TargetPlayerId +
                " creator=" + contract.CreatorName + "#" + contract.CreatorPlayerId +
                " reward='" + BountyItemCodec.Describe(contract.Reward, false) + "'" +
                " maxHunters=" + contract.MaximumHunters +
                " durationMinutes=" + contract.DurationMinutes +
                " effectiveRemaining=" + FormatRemainingTicks(contract.RemainingDurationTicks) +
                " bondCoins=" + contract.BondCoins + ".");
            // The board is broadcast before the global announcement, the webhook notification and
            // the creator's status message are sent.
            BroadcastState();
            BroadcastContractAnnouncement(contract);
            string effectiveDuration = FormatEffectiveDuration(contract);
            BountyDiscordWebhook.NotifyPublished(contract, effectiveDuration);
            SendStatus(sender, true, "Contrato publicado correctamente. Duración efectiva: " +
                effectiveDuration + " de tiempo real acumulado mientras el objetivo esté conectado. Fianza: " +
                contract.BondCoins + " Coins.");
        }

        /// <summary>
        /// Adds the sender as a hunter on an Active contract. The sender must be neither the target
        /// nor the creator, must have no hunter record on the contract yet, and OccupiedHunterSlots
        /// must leave a free slot.
        /// </summary>
        internal static void RpcAcceptContract(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded)
            {
                SendStatus(sender, false, "El mundo todavía no está listo. Inténtalo nuevamente.");
                return;
            }

            long hunterId = package.ReadLong();
            string hunterName = package.ReadString();
            string contractId = package.ReadString();
            BountyDiagnostics.Info("SERVER", "RPC AcceptContract peer=" + sender + " hunter=" + hunterName + "#" + hunterId + " contract=" + contractId + ".");

            BountyPlayerInfo hunter;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, hunterId, hunterName, out hunter, out stateChanged))
            {
                SendStatus(sender, false, "No fue posible identificar al cazador.");
                return;
            }

            // Only Active contracts can be joined; Completed contracts waiting for claims report
            // as unavailable.
            BountyContract contract = Contracts.FirstOrDefault(item => item.ContractId == contractId && item.Status == BountyStatus.Active);
            if (contract == null)
            {
                SendStatus(sender, false, "Ese contrato ya no está disponible.");
                return;
            }

            if (hunter.PlayerId == contract.TargetPlayerId || hunter.PlayerId == contract.CreatorPlayerId)
            {
                SendStatus(sender, false, "No puedes aceptar este contrato.");
                return;
            }

            if (contract.HasHunter(hunter.PlayerId))
            {
                SendStatus(sender, false, contract.HasActiveHunter(hunter.PlayerId)
                    ? "Ya aceptaste este contrato."
                    : "El objetivo ya te eliminó de este contrato y no puedes volver a aceptarlo.");
                return;
            }

            // What counts as an occupied slot depends on TargetCanWinReward; see
            // OccupiedHunterSlots.
            if (OccupiedHunterSlots(contract) >= contract.MaximumHunters)
            {
                SendStatus(sender, false, "El contrato ya alcanzó su máximo de cazadores.");
                return;
            }

            // Hunters.Count includes eliminated records. A hunter who left through
            // RpcLeaveContract is removed entirely, so if the only hunter left, the next
            // acceptance counts as the first again and re-arms the test timer to its full length.
            bool firstHunter = contract.Hunters.Count == 0;
            contract.Hunters.Add(new BountyHunterInfo { PlayerId = hunter.PlayerId, Name = hunter.Name });
            // In test mode the countdown is reset to the full test length at the first acceptance,
            // and it runs only if the target is connected. Outside test mode it already started at
            // publication and is left alone here.
            if (firstHunter && IsFiveSecondTestMode() && contract.DurationMinutes > 0)
            {
                contract.RemainingDurationTicks = GetInitialDurationTicks(contract.DurationMinutes);
                contract.LastDurationUpdateUtcTicks = DateTime.UtcNow.Ticks;
                // Start only after at least one hunter has accepted the
                // contract. The timer remains frozen instead of running with
                // zero active hunters.
                BountyPlayerInfo contractTarget;
                contract.DurationTimerRunning = PlayersById.TryGetValue(contract.TargetPlayerId, out contractTarget) && contractTarget.Connected;
                BountyDiagnostics.Info("TIMER", "5-second test timer armed after first hunter accepted contract=" + contract.ContractId + " remaining=" + FormatRemainingTicks(contract.RemainingDurationTicks) + ".");
            }
            // Counts acceptances, not distinct players: someone who leaves and accepts again is
            // counted twice.
            GetOrCreateStats(hunter.PlayerId, hunter.Name).ContractsAccepted++;
            Save();

            BountyDiagnostics.Info("CONTRACT", "Accepted contract=" + contract.ContractId + " hunter=" + hunter.Name + "#" + hunter.PlayerId + " huntersNow=" + contract.ActiveHunterCount + "/" + contract.MaximumHunters + ".");
            BroadcastState();
            SendStatus(sender, true, "Contrato aceptado. El objetivo ya puede rastrearte y atacarte.");
            // The target is told that a hunter joined. If the target is offline,
            // SendPersonalAnnouncement only logs a warning.
            SendPersonalAnnouncement(contract.TargetPlayerId, "<color=#ff3b30><b>NUEVO CAZADOR</b></color>",
                hunter.Name + " aceptó el contrato contra ti. Cazadores activos: " + contract.ActiveHunterCount + "/" + contract.MaximumHunters + ".");
        }

        /// <summary>
        /// Lets a hunter who is still active drop out of an Active contract. The record is removed
        /// from Hunters entirely, which frees a slot in both OccupiedHunterSlots modes.
        /// Elimination, by contrast, keeps the record.
        /// </summary>
        internal static void RpcLeaveContract(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long hunterId = package.ReadLong();
            string hunterName = package.ReadString();
            string contractId = package.ReadString();
            BountyPlayerInfo hunter;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, hunterId, hunterName, out hunter, out stateChanged))
            {
                SendStatus(sender, false, "No fue posible identificar al cazador.");
                return;
            }

            BountyContract contract = Contracts.FirstOrDefault(item => item.ContractId == contractId && item.Status == BountyStatus.Active);
            if (contract == null)
            {
                SendStatus(sender, false, "Ese contrato ya no está activo.");
                return;
            }

            BountyHunterInfo record = contract.GetHunter(hunter.PlayerId);
            if (record == null || record.Eliminated)
            {
                SendStatus(sender, false, record == null ? "No formas parte de ese contrato." : "Ya fuiste eliminado del contrato.");
                return;
            }

            contract.Hunters.Remove(record);
            // The stored hit evidence belongs to the whole contract, not to this hunter, so
            // leaving also discards a hit dealt by anyone else.
            LastHits.Remove(contract.ContractId);
            Save();
            BountyDiagnostics.Info("SERVER", "Hunter " + hunter.Name + " left contract=" + contract.ContractId + ". huntersNow=" + contract.ActiveHunterCount + ".");
            BroadcastState();
            SendStatus(sender, true, "Abandonaste el contrato.");
        }


        /// <summary>
        /// Cancellation by the creator. The lookup requires Active status, so Completed contracts
        /// waiting for claims cannot be cancelled here.
        /// </summary>
        internal static void RpcCancelContract(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long creatorId = package.ReadLong();
            string creatorName = package.ReadString();
            string contractId = package.ReadString();

            BountyPlayerInfo creator;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, creatorId, creatorName, out creator, out stateChanged))
            {
                SendStatus(sender, false, "No fue posible identificar al creador.");
                return;
            }

            BountyContract contract = Contracts.FirstOrDefault(item => item.ContractId == contractId && item.Status == BountyStatus.Active);
            if (contract == null || contract.CreatorPlayerId != creator.PlayerId)
            {
                SendStatus(sender, false, "No puedes cancelar ese contrato.");
                return;
            }

            // The reward always goes back to the creator. If at least one
            // hunter accepted, the bond is split among the hunters; otherwise
            // it is refunded as well.
            bool acceptedHunters = contract.Hunters.Count > 0;

            // Both claimed flags are set because the refunds are queued directly below. The
            // contract leaves Contracts at once and remains only as a history entry.
            contract.Status = BountyStatus.Cancelled;
            contract.Outcome = BountyOutcome.CancelledByCreator;
            contract.FinishedUtcTicks = DateTime.UtcNow.Ticks;
            contract.RewardClaimed = true;
            contract.BondClaimed = true;

            Contracts.Remove(contract);
            LastHits.Remove(contract.ContractId);
            GlobalStats.TotalContractsCancelled++;
            RecordHistory(contract);
            AddPendingReward(contract.CreatorPlayerId, contract.CreatorName, contract.Reward,
                "Devolución de recompensa por contrato cancelado");

            if (acceptedHunters)
            {
                DistributeCancellationBond(contract);
            }
            else
            {
                AddPendingCoins(contract.CreatorPlayerId, contract.CreatorName, contract.BondCoins,
                    "Devolución de fianza por contrato cancelado sin cazadores");
            }

            // One save covers the status change, the history entry and every queued payout.
            Save();

            BountyDiagnostics.Info("SERVER", "Contract cancelled id=" + contract.ContractId +
                " rewardRefund='" + BountyItemCodec.Describe(contract.Reward, false) + "'" +
                " creator=" + contract.CreatorName +
                " acceptedHunters=" + contract.Hunters.Count +
                " bondCoins=" + contract.BondCoins +
                " bondResult=" + (acceptedHunters ? "distributed" : "refunded") + ".");

            BountyDiscordWebhook.NotifyCancelled(contract, acceptedHunters);

            BroadcastState();
            // Delivers to every connected player, because bond shares may go to several hunters.
            DeliverPendingRewards();
            SendStatus(sender, true, acceptedHunters
                ? "Contrato cancelado. Recuperaste la recompensa; la fianza de " + contract.BondCoins +
                    " Coins fue repartida entre los cazadores aceptados."
                : "Contrato cancelado. Recuperaste la recompensa y la fianza completas.");
        }

        // -----------------------------------------------------------------
        // Admin commands and contract/history removal
        // -----------------------------------------------------------------

        internal static void RpcAdminCommand(long sender, ZPackage package)
        {
            // Admin entry point. The sender must pass the identity check and then IsAdministrator;
            // the command runs and its result lines go back through RpcAdminResult.
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();
            string command = package.ReadString();

            BountyPlayerInfo player;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged))
            {
                SendAdminResult(sender, "No fue posible identificar al administrador.");
                return;
            }

            // A registered sender without admin rights gets a refusal, and the attempt is logged
            // with the full command text.
            if (!IsAdministrator(sender))
            {
                SendAdminResult(sender, "No tienes permisos de administrador para usar comandos BHC.");
                BountyDiagnostics.Warning("ADMIN", "Rejected admin command from " + player.Name + "#" + player.PlayerId + ": " + command);
                return;
            }

            List<string> lines = ExecuteAdminCommand(command);
            SendAdminResult(sender, lines.ToArray());
        }

        /// <summary>
        /// Splits a command line into an action and arguments. A leading "bhc" is optional and is
        /// dropped, the next token is the action (help when there is none), and the remaining
        /// tokens are arguments. help, list and debug return before the reward-mode parsing used by
        /// the removal actions.
        /// </summary>
        private static List<string> ExecuteAdminCommand(string command)
        {
            List<string> tokens = BountyCommands.Tokenize(command);
            if (tokens.Count > 0 && tokens[0].Equals("bhc", StringComparison.OrdinalIgnoreCase)) tokens.RemoveAt(0);
            string action = tokens.Count == 0 ? "help" : tokens[0].ToLowerInvariant();
            if (tokens.Count > 0) tokens.RemoveAt(0);

            if (action == "help")
            {
                return new List<string>
                {
                    "BHC: bhc list [active|completed|all]",
                    "BHC: bhc debug [on|off|status]",
                    "BHC: bhc remove <id/prefijo> [auto|creator|winner|target|destroy]",
                    "BHC: bhc remove-target \"Nombre\" [modo]",
                    "BHC: bhc remove-creator \"Nombre\" [modo]",
                    "BHC: bhc clear-active|clear-completed|clear-all [modo]",
                    "Modo auto: resuelve la recompensa pendiente y devuelve cualquier fianza pendiente al creador."
                };
            }

            if (action == "list")
            {
                // Unknown filters fall back to listing everything; "bhc list foo" behaves like
                // "bhc list all".
                string filter = tokens.Count > 0 ? tokens[0].ToLowerInvariant() : "all";
                IEnumerable<BountyContract> items = Contracts;
                if (filter == "active") items = items.Where(item => item.Status == BountyStatus.Active);
                else if (filter == "completed") items = items.Where(item => item.Status == BountyStatus.Completed);
                // Sorted by status enum value, then by target name. At most 30 rows are printed,
                // with IDs cut to their first 8 characters, followed by a count of the rest.
                List<BountyContract> contracts = items.OrderBy(item => item.Status).ThenBy(item => item.TargetName).ToList();
                List<string> lines = new List<string> { "BHC contratos: " + contracts.Count };
                foreach (BountyContract contract in contracts.Take(30))
                {
                    lines.Add(contract.ContractId.Substring(0, Math.Min(8, contract.ContractId.Length)) + " | " + contract.Status +
                        " | creador=" + contract.CreatorName + " | objetivo=" + contract.TargetName +
                        " | premio=" + BountyItemCodec.Describe(contract.Reward, false) +
                        " | fianza=" + contract.BondCoins + (contract.BondClaimed ? " cobrada" : " pendiente"));
                }
                if (contracts.Count > 30) lines.Add("... y " + (contracts.Count - 30) + " contratos más.");
                return lines;
            }

            // Debug mode changes only the runtime flag in BountyDiagnostics; the configuration
            // values are just reported.
            if (action == "debug")
            {
                string mode = tokens.Count > 0 ? tokens[0].ToLowerInvariant() : "status";
                if (mode == "on")
                {
                    BountyDiagnostics.SetRuntimeDebug(true);
                    return new List<string> { "BHC: debug temporal activado en el servidor. Los logs Info/Detailed volverán a mostrarse hasta reiniciar o usar 'bhc debug off'." };
                }
                if (mode == "off")
                {
                    BountyDiagnostics.SetRuntimeDebug(false);
                    return new List<string> { "BHC: debug temporal desactivado. Solo permanecerán visibles advertencias y errores." };
                }
                if (mode == "status")
                {
                    return new List<string> { "BHC: debug temporal=" + (BountyDiagnostics.RuntimeDebugEnabled ? "On" : "Off") + ", Detailed Logging cfg=" + BountyHuntercontractPlugin.DetailedLogging.Value + ", Compatibility Diagnostics cfg=" + BountyHuntercontractPlugin.CompatibilityDiagnostics.Value + "." };
                }
                return new List<string> { "Uso: bhc debug [on|off|status]" };
            }

            // With two or more argument tokens, the last one is the mode. With a single token, it
            // is the mode only if it names one; otherwise the mode is auto. So "bhc remove ab12
            // winner" gives id ab12 and mode winner, "bhc clear-all destroy" gives destroy, and
            // "bhc remove-target Ann Lee" without quotes gives mode "lee" and is rejected.
            string rewardMode = tokens.Count > 1 ? tokens[tokens.Count - 1].ToLowerInvariant() : (tokens.Count == 1 && IsRemovalMode(tokens[0]) ? tokens[0].ToLowerInvariant() : "auto");
            if (!IsRemovalMode(rewardMode)) return new List<string> { "Modo de recompensa inválido. Usa auto, creator, winner, target o destroy." };

            List<BountyContract> selected = new List<BountyContract>();
            if (action == "remove")
            {
                if (tokens.Count == 0) return new List<string> { "Uso: bhc remove <id/prefijo> [modo]" };
                string id = tokens[0];
                // Case-insensitive prefix match. No match falls through to the not-found reply;
                // more than one match removes nothing.
                selected = Contracts.Where(item => item.ContractId.StartsWith(id, StringComparison.OrdinalIgnoreCase)).ToList();
                if (selected.Count > 1) return new List<string> { "Ese prefijo coincide con varios contratos. Usa más caracteres del ID." };
            }
            else if (action == "remove-target" || action == "remove-creator")
            {
                if (tokens.Count == 0) return new List<string> { "Debes indicar el nombre del jugador entre comillas si contiene espacios." };
                string name = tokens[0];
                // Exact, case-insensitive match against the name stored in the contract, which can
                // differ from the player's current name.
                selected = action == "remove-target"
                    ? Contracts.Where(item => item.TargetName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList()
                    : Contracts.Where(item => item.CreatorName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else if (action == "clear-active") selected = Contracts.Where(item => item.Status == BountyStatus.Active).ToList();
            else if (action == "clear-completed") selected = Contracts.Where(item => item.Status == BountyStatus.Completed).ToList();
            else if (action == "clear-all") selected = Contracts.ToList();
            else return new List<string> { "Comando desconocido. Usa: bhc help" };

            if (selected.Count == 0) return new List<string> { "No se encontraron contratos coincidentes." };

            int removed = 0;
            // Each removal only queues payouts. One Save, one broadcast and one delivery round
            // follow the whole batch.
            foreach (BountyContract contract in selected.ToList())
            {
                if (AdminRemoveContract(contract, rewardMode)) removed++;
            }
            Save();
            BroadcastState();
            DeliverPendingRewards();
            return new List<string> { "BHC: eliminados " + removed + " contrato(s). Modo de recompensa: " + rewardMode + "." };
        }

        /// <summary>
        /// Null-tolerant, case-insensitive check against the five removal modes.
        /// </summary>
        private static bool IsRemovalMode(string value)
        {
            string mode = (value ?? string.Empty).ToLowerInvariant();
            return mode == "auto" || mode == "creator" || mode == "winner" || mode == "target" || mode == "destroy";
        }

        /// <summary>
        /// Decides who receives an unclaimed reward, refunds any unclaimed bond to the creator,
        /// closes Active contracts into history and removes the contract. Returns false only when
        /// the contract is no longer in Contracts.
        /// </summary>
        private static bool AdminRemoveContract(BountyContract contract, string mode)
        {
            if (!Contracts.Contains(contract)) return false;

            string effectiveMode = string.IsNullOrWhiteSpace(mode) ? "auto" : mode.ToLowerInvariant();
            long rewardPlayerId = 0L;
            string rewardPlayerName = string.Empty;

            if (effectiveMode == "auto")
            {
                // auto gives the reward to the winner only for a Completed contract that has one;
                // Active contracts go back to the creator.
                effectiveMode = contract.Status == BountyStatus.Completed && contract.WinnerPlayerId != 0L ? "winner" : "creator";
            }

            if (effectiveMode == "creator")
            {
                rewardPlayerId = contract.CreatorPlayerId;
                rewardPlayerName = contract.CreatorName;
            }
            else if (effectiveMode == "winner")
            {
                if (contract.WinnerPlayerId != 0L)
                {
                    rewardPlayerId = contract.WinnerPlayerId;
                    rewardPlayerName = contract.WinnerName;
                }
                else
                {
                    rewardPlayerId = contract.CreatorPlayerId;
                    rewardPlayerName = contract.CreatorName;
                    // The mode is rewritten so the log and the webhook notification name who
                    // actually received the reward.
                    effectiveMode = "creator";
                }
            }
            else if (effectiveMode == "target")
            {
                rewardPlayerId = contract.TargetPlayerId;
                rewardPlayerName = contract.TargetName;
            }

            // destroy leaves rewardPlayerId at 0, so nothing is queued. A reward already claimed
            // on the board is not paid a second time.
            if (rewardPlayerId != 0L && effectiveMode != "destroy" && !contract.RewardClaimed)
            {
                AddPendingReward(rewardPlayerId, rewardPlayerName, contract.Reward, "Recompensa resuelta por eliminación administrativa del contrato " + contract.ContractId);
                contract.RewardClaimed = true;
            }

            // Unlike a creator cancellation, administrative removal refunds
            // any unclaimed bond to the creator instead of splitting it among
            // the hunters.
            if (effectiveMode != "destroy" && contract.BondCoins > 0 && !contract.BondClaimed)
            {
                AddPendingCoins(contract.CreatorPlayerId, contract.CreatorName, contract.BondCoins,
                    "Devolución de fianza por eliminación administrativa del contrato " + contract.ContractId);
                contract.BondClaimed = true;
            }

            // Completed contracts got their history entry and counters in CompleteContract. Only
            // Active ones are closed and recorded here.
            if (contract.Status == BountyStatus.Active)
            {
                contract.Status = BountyStatus.Cancelled;
                contract.Outcome = BountyOutcome.AdminRemoved;
                contract.FinishedUtcTicks = DateTime.UtcNow.Ticks;
                GlobalStats.TotalContractsCancelled++;
                RecordHistory(contract);
            }

            Contracts.Remove(contract);
            LastHits.Remove(contract.ContractId);
            BountyDiagnostics.Info("ADMIN", "Removed contract=" + contract.ContractId + " status=" + contract.Status + " rewardMode=" + effectiveMode + " bondCoins=" + contract.BondCoins + ".");
            BountyDiscordWebhook.NotifyAdminRemoved(contract, effectiveMode);
            return true;
        }

        /// <summary>
        /// The host itself (sender 0 or the server's own peer id) counts as admin. Other peers are
        /// matched by socket host name against the game's admin list, and any exception during the
        /// lookup denies access.
        /// </summary>
        private static bool IsAdministrator(long sender)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            if (sender == 0L || sender == ZRoutedRpc.instance.GetServerPeerID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            try
            {
                return ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Package layout: the line count, then each line, with null lines written as empty
        /// strings.
        /// </summary>
        private static void SendAdminResult(long peerId, params string[] lines)
        {
            ZPackage package = new ZPackage();
            package.Write(lines.Length);
            foreach (string line in lines) package.Write(line ?? string.Empty);
            BountyNetwork.SendToPeer(peerId, BountyNetwork.RpcAdminResult, package);
        }

        /// <summary>
        /// Stores the sender's last reported position, which SendTrackingUpdates sends out.
        /// Registration already refreshes LastSeenUtc, so these reports also keep a player inside
        /// MaintainPlayers' 45-second window.
        /// </summary>
        internal static void RpcPosition(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();
            BountyPlayerInfo player;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged)) return;

            // The position is read only after the identity check; a rejected packet leaves its
            // remaining bytes unread.
            player.Position = package.ReadVector3();
            BountyDiagnostics.Tracking("SERVER", "RPC Position peer=" + sender + " player=" + player.Name + "#" + player.PlayerId + " pos=" + BountyDiagnostics.Format(player.Position) + ".");
            player.LastSeenUtc = DateTime.UtcNow;
            player.Connected = true;
            if (stateChanged) BroadcastState();
        }

        // -----------------------------------------------------------------
        // Combat evidence and result validation
        // -----------------------------------------------------------------

        internal static void RpcCombatHit(long sender, ZPackage package)
        {
            // Records hit evidence for a contract. Only the victim's own peer may report a hit,
            // and the two players must form an opposing pair in an Active contract. One entry is
            // kept per contract, so each valid hit overwrites the previous one; RpcDeath consults
            // it when a death arrives.
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long reporterId = package.ReadLong();
            string reporterName = package.ReadString();
            string contractId = package.ReadString();
            long attackerPlayerId = package.ReadLong();
            long victimPlayerId = package.ReadLong();
            BountyDiagnostics.Detailed("SERVER", "RPC CombatHit peer=" + sender + " contract=" + contractId + " attacker=" + attackerPlayerId + " victim=" + victimPlayerId + ".");

            BountyPlayerInfo reporter;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, reporterId, reporterName, out reporter, out stateChanged) || reporter.PlayerId != victimPlayerId)
            {
                BountyDiagnostics.Warning("COMBAT", "Rejected hit report: reporting peer is not the victim. peer=" + sender + " senderPlayer=" + reporterId + " victim=" + victimPlayerId + ".");
                return;
            }

            BountyContract contract = Contracts.FirstOrDefault(item => item.ContractId == contractId && item.Status == BountyStatus.Active);
            if (contract == null || !contract.IsOpposingPair(attackerPlayerId, victimPlayerId))
            {
                BountyDiagnostics.Warning("COMBAT", "Rejected hit report: contract/pair validation failed contract=" + contractId + " attacker=" + attackerPlayerId + " victim=" + victimPlayerId + ".");
                return;
            }

            // The timestamp comes from the server clock, so the kill-credit window does not depend
            // on client time.
            LastHits[contractId] = new LastValidHit
            {
                ContractId = contractId,
                AttackerPlayerId = attackerPlayerId,
                VictimPlayerId = victimPlayerId,
                ServerReceivedUtc = DateTime.UtcNow
            };
            BountyDiagnostics.Info("COMBAT", "Valid bounty hit recorded contract=" + contractId + " attacker=" + attackerPlayerId + " victim=" + victimPlayerId + ".");
        }

        /// <summary>
        /// Decides a contract from a participant's death. The packet carries the sender's player id
        /// and the victim id separately, and the two must match. The contract is found by the
        /// reported id and must list the victim as an active participant.
        /// </summary>
        internal static void RpcDeath(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long victimId = package.ReadLong();
            string victimName = package.ReadString();
            long victimPlayerId = package.ReadLong();
            string reportedContractId = package.ReadString();
            long reportedAttackerId = package.ReadLong();
            BountyDiagnostics.Info("SERVER", "RPC Death peer=" + sender + " victim=" + victimName + "#" + victimPlayerId + " contract=" + reportedContractId + " reportedAttacker=" + reportedAttackerId + ".");

            BountyPlayerInfo victim;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, victimId, victimName, out victim, out stateChanged) || victim.PlayerId != victimPlayerId)
            {
                BountyDiagnostics.Warning("DEATH", "Rejected death report: peer identity does not match victim. peer=" + sender + " senderPlayer=" + victimId + " victim=" + victimPlayerId + ".");
                return;
            }

            BountyContract contract = Contracts.FirstOrDefault(item => item.Status == BountyStatus.Active && item.ContractId == reportedContractId && item.IsActiveParticipant(victimPlayerId));
            if (contract == null)
            {
                BountyDiagnostics.Detailed("DEATH", "Death does not match an active contract participant victim=" + victimPlayerId + " contract=" + reportedContractId + ".");
                return;
            }

            string evidenceSource;
            // Evidence recorded on the server is preferred; the hitter named in the victim's own
            // death packet is the fallback.
            long attackerPlayerId = ResolveDeathAttacker(contract, victimPlayerId, reportedAttackerId, out evidenceSource);
            if (attackerPlayerId == 0L)
            {
                // Deaths without valid opposing-player evidence do not count
                // as contract kills; the contract stays active.
                BountyDiagnostics.Info("DEATH", "Participant died without valid opposing-player evidence. Contract remains active id=" + contract.ContractId + " victim=" + victimPlayerId + ".");
                return;
            }

            // The target was killed by an active hunter, so that hunter wins. The name comes from
            // live player info, then from stats, then from the hunter record.
            if (victimPlayerId == contract.TargetPlayerId && contract.HasActiveHunter(attackerPlayerId))
            {
                string attackerName = GetKnownName(attackerPlayerId, contract.GetHunter(attackerPlayerId)?.Name ?? string.Empty);
                CompleteContract(contract, BountyOutcome.HunterVictory, attackerPlayerId, attackerName, "evidence=" + evidenceSource);
                return;
            }

            // An active hunter was killed by the target, so that hunter is eliminated, which may
            // end the contract in a target victory.
            if (contract.HasActiveHunter(victimPlayerId) && attackerPlayerId == contract.TargetPlayerId)
            {
                EliminateHunter(contract, victimPlayerId, evidenceSource);
                return;
            }

            BountyDiagnostics.Warning("DEATH", "Death evidence did not match a valid victory direction contract=" + contract.ContractId + " attacker=" + attackerPlayerId + " victim=" + victimPlayerId + ".");
        }

        /// <summary>
        /// Pays the main reward of a Completed contract to its recorded winner, once. The item goes
        /// through the pending queue and is sent to the claimer right away. The contract leaves
        /// Contracts once the bond is settled as well.
        /// </summary>
        internal static void RpcClaimReward(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();
            string contractId = package.ReadString();
            BountyDiagnostics.Info("CLAIM", "RPC claim received peer=" + sender + " player=" + playerName + "#" + playerId + " contract=" + contractId + ".");

            BountyPlayerInfo player;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged))
            {
                SendStatus(sender, false, "No se pudo validar tu identidad para cobrar la recompensa.");
                return;
            }

            // Looks only at Completed contracts; Active, cancelled and expired ones never have a
            // claimable reward here.
            BountyContract contract = Contracts.FirstOrDefault(item => item.ContractId == contractId && item.Status == BountyStatus.Completed);
            if (contract == null)
            {
                SendStatus(sender, false, "Ese contrato no tiene una recompensa pendiente.");
                return;
            }

            if (contract.WinnerPlayerId != player.PlayerId)
            {
                SendStatus(sender, false, "La recompensa pertenece a " + contract.WinnerName + ".");
                return;
            }

            if (contract.RewardClaimed)
            {
                SendStatus(sender, false, "La recompensa principal de ese contrato ya fue cobrada.");
                return;
            }

            // RewardClaimed is set before the item is queued and saved, so a second claim packet
            // is refused by the check above.
            contract.RewardClaimed = true;
            AddPendingReward(player.PlayerId, player.Name, contract.Reward,
                contract.Outcome == BountyOutcome.TargetVictory
                    ? "Recompensa por sobrevivir al contrato contra ti"
                    : "Recompensa por eliminar a " + contract.TargetName);
            GetOrCreateStats(player.PlayerId, player.Name).RewardsClaimed++;
            GlobalStats.RewardsClaimed++;
            RemoveContractIfFullySettled(contract);
            Save();
            BroadcastState();
            DeliverPendingRewards(player.PlayerId);
            SendStatus(sender, true, "Recompensa cobrada: " + BountyItemCodec.Describe(contract.Reward, true) + ".");
            BountyDiagnostics.Info("CLAIM", "Reward claimed contract=" + contract.ContractId + " winner=" + player.Name + "#" + player.PlayerId + " reward='" + BountyItemCodec.Describe(contract.Reward, false) + "' bondClaimed=" + contract.BondClaimed + ".");
        }

        /// <summary>
        /// The creator's counterpart of RpcClaimReward: it returns the bond of a Completed contract
        /// to its creator, whoever won the reward. Cancelled and expired contracts settled their
        /// bond when they ended and are no longer in Contracts.
        /// </summary>
        internal static void RpcClaimBond(long sender, ZPackage package)
        {
            if (!IsServer()) return;
            EnsureLoaded();
            if (!_loaded) return;

            long playerId = package.ReadLong();
            string playerName = package.ReadString();
            string contractId = package.ReadString();
            BountyDiagnostics.Info("BOND", "RPC bond claim received peer=" + sender + " player=" + playerName + "#" + playerId + " contract=" + contractId + ".");

            BountyPlayerInfo player;
            bool stateChanged;
            if (!RegisterOrRefreshPlayer(sender, playerId, playerName, out player, out stateChanged))
            {
                SendStatus(sender, false, "No se pudo validar tu identidad para recuperar la fianza.");
                return;
            }

            BountyContract contract = Contracts.FirstOrDefault(item => item.ContractId == contractId && item.Status == BountyStatus.Completed);
            if (contract == null)
            {
                SendStatus(sender, false, "Ese contrato no tiene una fianza pendiente.");
                return;
            }

            if (contract.CreatorPlayerId != player.PlayerId)
            {
                SendStatus(sender, false, "La fianza pertenece al creador " + contract.CreatorName + ".");
                return;
            }

            if (contract.BondCoins <= 0 || contract.BondClaimed)
            {
                SendStatus(sender, false, "La fianza de ese contrato ya fue recuperada o no existía.");
                return;
            }

            contract.BondClaimed = true;
            AddPendingCoins(player.PlayerId, player.Name, contract.BondCoins,
                "Devolución de fianza del contrato resuelto contra " + contract.TargetName);
            RemoveContractIfFullySettled(contract);
            Save();
            BroadcastState();
            DeliverPendingRewards(player.PlayerId);
            SendStatus(sender, true, "Fianza recuperada: " + contract.BondCoins + " Coins.");
            BountyDiagnostics.Info("BOND", "Bond claimed contract=" + contract.ContractId + " creator=" + player.Name + "#" + player.PlayerId + " bondCoins=" + contract.BondCoins + " rewardClaimed=" + contract.RewardClaimed + ".");
        }

        /// <summary>
        /// Returns the player credited with a death, or 0 when none qualifies, and names the
        /// evidence used. The stored hit counts only if it is no older than KillCreditSeconds
        /// (clamped to at least 1 s), was dealt to this victim and still forms an opposing pair.
        /// With the setting at 10, a hit received 3.2 s before the death is accepted and one 12 s
        /// old is rejected.
        /// </summary>
        private static long ResolveDeathAttacker(BountyContract contract, long victimPlayerId, long reportedAttackerId, out string evidenceSource)
        {
            evidenceSource = string.Empty;
            LastValidHit lastHit;
            if (LastHits.TryGetValue(contract.ContractId, out lastHit))
            {
                double age = (DateTime.UtcNow - lastHit.ServerReceivedUtc).TotalSeconds;
                // age >= 0 rejects a hit stamped in the future, for example after the server clock
                // moved backwards.
                if (age >= 0d && age <= Math.Max(1f, BountyHuntercontractPlugin.KillCreditSeconds.Value) &&
                    lastHit.VictimPlayerId == victimPlayerId && contract.IsOpposingPair(lastHit.AttackerPlayerId, victimPlayerId))
                {
                    evidenceSource = "server-hit";
                    return lastHit.AttackerPlayerId;
                }
                // A rejected hit is only logged; the fallback below can still credit the same
                // player.
                BountyDiagnostics.Warning("DEATH", "Server hit evidence rejected contract=" + contract.ContractId + " attacker=" + lastHit.AttackerPlayerId + " victim=" + lastHit.VictimPlayerId + " ageSeconds=" + age.ToString("0.00") + ".");
            }

            // Fallback: accept the attacker reported in the victim's death
            // packet when both players oppose each other in this contract.
            if (reportedAttackerId != 0L && contract.IsOpposingPair(reportedAttackerId, victimPlayerId))
            {
                evidenceSource = "victim-death-packet";
                BountyDiagnostics.Warning("DEATH", "Using victim death-packet fallback contract=" + contract.ContractId + " attacker=" + reportedAttackerId + ".");
                return reportedAttackerId;
            }

            return 0L;
        }

        /// <summary>
        /// Marks a hunter as eliminated but keeps the record, clears the contract's hit evidence,
        /// updates stats and notifies both sides. A second call for the same hunter does nothing.
        /// </summary>
        private static void EliminateHunter(BountyContract contract, long hunterPlayerId, string evidenceSource)
        {
            BountyHunterInfo hunter = contract.GetHunter(hunterPlayerId);
            if (hunter == null || hunter.Eliminated) return;

            hunter.Eliminated = true;
            hunter.EliminatedUtcTicks = DateTime.UtcNow.Ticks;
            LastHits.Remove(contract.ContractId);
            GetOrCreateStats(contract.TargetPlayerId, contract.TargetName).HuntersEliminated++;
            GetOrCreateStats(hunter.PlayerId, hunter.Name).HunterDeaths++;
            GlobalStats.HuntersEliminated++;
            BountyDiagnostics.Info("CONTRACT", "Hunter eliminated contract=" + contract.ContractId + " hunter=" + hunter.Name + "#" + hunter.PlayerId + " target=" + contract.TargetName + " activeHunters=" + contract.ActiveHunterCount + " accepted=" + contract.Hunters.Count + "/" + contract.MaximumHunters + " evidence=" + evidenceSource + ".");
            SendPersonalAnnouncement(hunter.PlayerId, "<color=#ff3b30><b>HAS SIDO ELIMINADO</b></color>",
                contract.TargetName + " te derrotó. Quedaste fuera de este contrato.");
            SendPersonalAnnouncement(contract.TargetPlayerId, "<color=#66ff66><b>CAZADOR ELIMINADO</b></color>",
                "Eliminaste a " + hunter.Name + ". Cazadores activos restantes: " + contract.ActiveHunterCount + ".");

            bool survivalEnabled = BountyHuntercontractPlugin.TargetCanWinReward.Value == BountyHuntercontractPlugin.Toggle.On;
            // Survival needs every slot filled as well as no active hunter. With 3 slots and 2
            // accepted hunters both eliminated, the contract stays Active.
            if (survivalEnabled && contract.Hunters.Count >= contract.MaximumHunters && contract.ActiveHunterCount == 0)
            {
                // Every hunter slot was filled and all hunters are eliminated:
                // the target wins the reward.
                CompleteContract(contract, BountyOutcome.TargetVictory, contract.TargetPlayerId, contract.TargetName, "all hunters eliminated");
            }
            else
            {
                // The completion branch saves and broadcasts inside CompleteContract, so these two
                // run only when the contract stays Active.
                Save();
                BroadcastState();
            }
        }

        /// <summary>
        /// Moves an Active contract to Completed and records a winner. The contract stays in
        /// Contracts so that the winner can claim the reward and the creator the bond. Any call for
        /// a contract that is not Active returns at once, so repeated death or expiry reports
        /// change nothing.
        /// </summary>
        private static void CompleteContract(BountyContract contract, BountyOutcome outcome, long winnerPlayerId, string winnerName, string evidence)
        {
            if (contract.Status != BountyStatus.Active) return;

            DateTime now = DateTime.UtcNow;
            contract.Status = BountyStatus.Completed;
            contract.Outcome = outcome;
            contract.FinishedUtcTicks = now.Ticks;
            contract.WinnerPlayerId = winnerPlayerId;
            contract.WinnerName = winnerName;
            // Both claims start open, except that a 0-coin bond counts as claimed, so
            // RemoveContractIfFullySettled then waits only for the reward claim.
            contract.RewardClaimed = false;
            contract.BondClaimed = contract.BondCoins <= 0;
            LastHits.Remove(contract.ContractId);

            GlobalStats.TotalContractsCompleted++;
            if (outcome == BountyOutcome.HunterVictory)
            {
                GlobalStats.HunterVictories++;
                GetOrCreateStats(winnerPlayerId, winnerName).HunterVictories++;
                GetOrCreateStats(contract.TargetPlayerId, contract.TargetName).TargetDeaths++;
            }
            else if (outcome == BountyOutcome.TargetVictory)
            {
                GlobalStats.TargetVictories++;
                GetOrCreateStats(contract.TargetPlayerId, contract.TargetName).TargetVictories++;
            }

            // The history entry is written at completion, before any claim, and later claims do
            // not change it.
            RecordHistory(contract);
            Save();
            BroadcastState();

            BountyDiagnostics.Info("CONTRACT", "Completed contract pending board claim id=" + contract.ContractId + " outcome=" + outcome + " winner=" + winnerName + "#" + winnerPlayerId + " target=" + contract.TargetName + " reward='" + BountyItemCodec.Describe(contract.Reward, false) + "' " + evidence + ".");
            BountyDiscordWebhook.NotifyCompleted(contract, evidence);
            if (outcome == BountyOutcome.HunterVictory)
            {
                SendPersonalAnnouncement(winnerPlayerId, "<color=#66ff66><b>¡CONTRATO CUMPLIDO!</b></color>",
                    "Eliminaste a " + contract.TargetName + ". Vuelve al tablón para cobrar " + BountyItemCodec.Describe(contract.Reward, true) + ".",
                    contract.ContractId);
                SendPersonalAnnouncement(contract.TargetPlayerId, "<color=#ff3b30><b>OBJETIVO ELIMINADO</b></color>",
                    winnerName + " cumplió el contrato contra ti.",
                    contract.ContractId);
                BroadcastCompletionAnnouncement("¡CONTRATO CUMPLIDO!", winnerName + " eliminó a " + contract.TargetName + ".\nRecompensa: " + BountyItemCodec.Describe(contract.Reward, true));
            }
            else
            {
                SendPersonalAnnouncement(contract.TargetPlayerId, "<color=#66ff66><b>¡SOBREVIVISTE AL CONTRATO!</b></color>",
                    "La recompensa ahora es tuya. Vuelve al tablón para cobrar " + BountyItemCodec.Describe(contract.Reward, true) + ".",
                    contract.ContractId);
                foreach (BountyHunterInfo hunter in contract.Hunters)
                {
                    SendPersonalAnnouncement(hunter.PlayerId, "<color=#ff3b30><b>EL OBJETIVO SOBREVIVIÓ</b></color>",
                        contract.TargetName + " ganó el contrato y podrá cobrar la recompensa.",
                        contract.ContractId);
                }
                BroadcastCompletionAnnouncement("¡EL OBJETIVO SOBREVIVIÓ!", contract.TargetName + " derrotó a sus cazadores o resistió hasta el final.\nRecompensa: " + BountyItemCodec.Describe(contract.Reward, true));
            }
            // The creator's coin bond is independent of the reward winner and
            // can be claimed by the creator once the contract is completed.
            if (contract.BondCoins > 0)
            {
                SendPersonalAnnouncement(contract.CreatorPlayerId, "<color=#ffcc33><b>FIANZA DISPONIBLE</b></color>",
                    "El contrato contra " + contract.TargetName + " terminó normalmente. Vuelve al tablón para recuperar " + contract.BondCoins + " Coins de fianza.",
                    contract.ContractId);
            }
        }

        // -----------------------------------------------------------------
        // Players, requests, cleanup and rewards
        // -----------------------------------------------------------------

        private static bool RegisterOrRefreshPlayer(long sender, long playerId, string playerName, out BountyPlayerInfo player, out bool stateChanged)
        {
            // Binds a peer to a player id once PeerOwnsPlayerId confirms that the peer's character
            // carries that id, and keeps PlayersByPeer and PlayersById pointing at the same info
            // object. A peer switching character drops its old id entry; a player reconnecting on
            // a new peer drops the old peer entry. stateChanged reports anything the board shows:
            // a new player, a new peer, a changed name or a return online.
            player = null;
            stateChanged = false;
            // A zero id or a blank name is rejected before any lookup, leaving player null and
            // returning false.
            if (playerId == 0L || string.IsNullOrWhiteSpace(playerName)) return false;
            if (!PeerOwnsPlayerId(sender, playerId))
            {
                BountyDiagnostics.Warning("PLAYER", "Rejected player identity peer=" + sender + " claimedPlayer=" + playerId + ": it does not match the peer's character.");
                return false;
            }

            BountyPlayerInfo bySender;
            if (PlayersByPeer.TryGetValue(sender, out bySender))
            {
                player = bySender;
                if (player.PlayerId != playerId)
                {
                    PlayersById.Remove(player.PlayerId);
                    stateChanged = true;
                }
            }
            else
            {
                BountyPlayerInfo byId;
                if (PlayersById.TryGetValue(playerId, out byId))
                {
                    player = byId;
                    if (player.PeerId != sender)
                    {
                        PlayersByPeer.Remove(player.PeerId);
                        stateChanged = true;
                    }
                }
                else
                {
                    player = new BountyPlayerInfo();
                    stateChanged = true;
                }
            }

            if (player.Name != playerName || !player.Connected || player.PeerId != sender)
            {
                stateChanged = true;
            }

            player.PeerId = sender;
            player.Name = playerName.Trim();
            player.PlayerId = playerId;
            player.Connected = true;
            player.LastSeenUtc = DateTime.UtcNow;
            PlayersByPeer[sender] = player;
            PlayersById[playerId] = player;
            // Gives every registered player a stats row, so they appear in the board's stats list.
            GetOrCreateStats(playerId, player.Name);
            if (stateChanged)
            {
                BountyDiagnostics.Info("PLAYER", "Registered/refreshed player " + player.Name + "#" + player.PlayerId + " peer=" + sender + " connected=" + player.Connected + ".");
            }

            return true;
        }

        /// <summary>
        /// Checks that the peer's character object (ZDO) stores the claimed id under the "playerID"
        /// key. Sender 0 and the server's own peer pass without this check. A missing peer, ZDO
        /// manager or ZDO, or any exception, fails it. DeliverPendingRewards also uses it to notice
        /// a peer that is gone.
        /// </summary>
        private static bool PeerOwnsPlayerId(long sender, long playerId)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            if (sender == 0L || sender == ZRoutedRpc.instance.GetServerPeerID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || ZDOMan.instance == null) return false;
            try
            {
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                return zdo != null && zdo.GetLong("playerID", 0L) == playerId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Derives Connected from how recently the player was heard from: 45 s or more without a
        /// registering RPC marks them offline. Players are only flagged, never removed, so their
        /// names and ids stay resolvable. A player last seen 44 s ago stays connected, one at 45 s
        /// flips to offline, and one broadcast covers the whole pass.
        /// </summary>
        private static void MaintainPlayers()
        {
            DateTime now = DateTime.UtcNow;
            bool changed = false;
            foreach (BountyPlayerInfo player in PlayersByPeer.Values)
            {
                bool connected = (now - player.LastSeenUtc).TotalSeconds < 45d;
                if (player.Connected != connected)
                {
                    player.Connected = connected;
                    changed = true;
                    BountyDiagnostics.Info("PLAYER", "Player connection state changed " + player.Name + "#" + player.PlayerId + " connected=" + connected + ".");
                }
            }
            if (changed) BroadcastState();
        }

        /// <summary>
        /// Normalises the countdowns of Active contracts after a load. Permanent contracts (0
        /// minutes) carry no countdown. A contract stored with an absolute ExpiresUtcTicks but no
        /// remaining ticks gets the time left until that deadline: 10 minutes ahead becomes 10
        /// minutes, and a past deadline becomes 0. One with neither value gets its full duration in
        /// real minutes, even in test mode.
        /// </summary>
        private static void PrepareLoadedContractTimers()
        {
            long now = DateTime.UtcNow.Ticks;
            foreach (BountyContract contract in Contracts.Where(item => item.Status == BountyStatus.Active))
            {
                if (contract.DurationMinutes <= 0)
                {
                    contract.RemainingDurationTicks = 0L;
                    contract.DurationTimerRunning = false;
                }
                else if (contract.RemainingDurationTicks <= 0L && contract.ExpiresUtcTicks > 0L)
                {
                    contract.RemainingDurationTicks = Math.Max(0L, contract.ExpiresUtcTicks - now);
                }
                else if (contract.RemainingDurationTicks <= 0L && contract.LastDurationUpdateUtcTicks <= 0L)
                {
                    contract.RemainingDurationTicks = TimeSpan.FromMinutes(contract.DurationMinutes).Ticks;
                }

                // Real-time across a restart is intentionally not counted: the
                // timer always resumes in a frozen state until the next
                // gameplay tick sees the target online.
                contract.LastDurationUpdateUtcTicks = now;
                contract.DurationTimerRunning = false;
                contract.ExpiresUtcTicks = 0L;
                BountyDiagnostics.Info("TIMER", "Prepared loaded contract=" + contract.ContractId + " target=" + contract.TargetName + " remaining=" + FormatRemainingTicks(contract.RemainingDurationTicks) + " state=PAUSED until target connects.");
            }
        }

        /// <summary>
        /// Counts only the time during which the target is online. In the
        /// five-second test mode the timer also stays frozen until at least
        /// one hunter has accepted the contract. Changes mark the timers as
        /// dirty so they are saved periodically.
        /// </summary>
        private static void UpdateContractTimers()
        {
            // Elapsed time is measured from the previous maintenance pass, about 2 s earlier. A
            // stamp of 0 or one in the future is first reset to now, so a backwards clock jump
            // costs no time instead of producing a negative interval.
            long now = DateTime.UtcNow.Ticks;
            bool anyStateChanged = false;

            foreach (BountyContract contract in Contracts.Where(item =>
                item.Status == BountyStatus.Active && item.DurationMinutes > 0))
            {
                if (contract.LastDurationUpdateUtcTicks <= 0L || contract.LastDurationUpdateUtcTicks > now)
                {
                    contract.LastDurationUpdateUtcTicks = now;
                }

                long elapsedTicks = Math.Max(0L, now - contract.LastDurationUpdateUtcTicks);
                BountyPlayerInfo target;
                bool targetOnline = PlayersById.TryGetValue(contract.TargetPlayerId, out target) && target.Connected;
                // In test mode a contract with no hunter record stays paused even while the target
                // is online.
                bool fiveSecondTestWaitingForHunter = IsFiveSecondTestMode() && contract.Hunters.Count == 0;
                bool shouldRunTimer = targetOnline && !fiveSecondTestWaitingForHunter;
                bool stateChanged = contract.DurationTimerRunning != shouldRunTimer;
                contract.DurationTimerRunning = shouldRunTimer;
                // The stamp advances on every pass, running or paused, so a paused period is never
                // charged later. At most the last pass before a resume counts.
                contract.LastDurationUpdateUtcTicks = now;

                // Example: 300 s remaining, the next pass 2 s later with the target online, gives
                // 298 s. The value never drops below 0.
                if (shouldRunTimer && elapsedTicks > 0L && contract.RemainingDurationTicks > 0L)
                {
                    contract.RemainingDurationTicks = Math.Max(0L, contract.RemainingDurationTicks - elapsedTicks);
                    _contractTimerDirty = true;
                }

                if (stateChanged)
                {
                    anyStateChanged = true;
                    _contractTimerDirty = true;
                    BountyDiagnostics.Info("TIMER", "Contract=" + contract.ContractId + " target=" + contract.TargetName + " timer=" + (shouldRunTimer ? "RUNNING" : "PAUSED") + " remaining=" + FormatRemainingTicks(contract.RemainingDurationTicks) + ".");
                }
            }

            if (anyStateChanged) BroadcastState();
        }

        /// <summary>
        /// Completed contracts still waiting for claims count as open. An unclaimed reward or bond
        /// keeps using one of the creator's slots until RemoveContractIfFullySettled drops the
        /// contract.
        /// </summary>
        private static int CountOpenContractsForCreator(long creatorPlayerId, bool includePending)
        {
            int count = Contracts.Count(contract => contract.CreatorPlayerId == creatorPlayerId &&
                (contract.Status == BountyStatus.Active || contract.Status == BountyStatus.Completed));
            if (includePending)
                count += PendingCreations.Values.Count(creation => creation.CreatorPlayerId == creatorPlayerId);
            return count;
        }

        /// <summary>
        /// Drops reservations older than 30 s; a confirmation that arrives later is answered as
        /// expired. Tokens are collected first because the dictionary cannot change while it is
        /// being enumerated.
        /// </summary>
        private static void ExpirePendingCreations()
        {
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-30.0);
            List<string> expired = PendingCreations.Values.Where(creation => creation.CreatedUtc < cutoff)
                .Select(creation => creation.Token).ToList();
            foreach (string token in expired)
            {
                PendingCreations.Remove(token);
                BountyDiagnostics.Warning("CONTRACT", "Expired pending creation token=" + token + ".");
            }
        }

        /// <summary>
        /// Ends Active contracts whose IsExpired reports true. With at least one hunter record
        /// (eliminated ones included) and TargetWinsOnExpiration on, the target wins through
        /// CompleteContract. Otherwise the contract closes as expired and the creator gets the
        /// reward and bond back, even when hunters had accepted but the setting is off.
        /// </summary>
        private static void ExpireContracts()
        {
            DateTime now = DateTime.UtcNow;
            // Collected into a list because the loop removes contracts from Contracts.
            List<BountyContract> expired = Contracts.Where(contract => contract.Status == BountyStatus.Active && contract.IsExpired(now)).ToList();
            if (expired.Count == 0) return;

            foreach (BountyContract contract in expired)
            {
                bool targetWinsOnExpiration = contract.Hunters.Count > 0 &&
                    BountyHuntercontractPlugin.TargetWinsOnExpiration.Value == BountyHuntercontractPlugin.Toggle.On;

                if (targetWinsOnExpiration)
                {
                    // The countdown reached zero while at least one hunter had
                    // accepted the contract. The target survives and receives
                    // the reward instead of simply having the contract time
                    // disappear.
                    GlobalStats.TotalContractsExpired++;
                    BountyDiagnostics.Info("TIMER", "Contract duration reached zero. Awarding survival victory contract=" + contract.ContractId + " target=" + contract.TargetName + " acceptedHunters=" + contract.Hunters.Count + " bondCoins=" + contract.BondCoins + ".");
                    CompleteContract(contract, BountyOutcome.TargetVictory, contract.TargetPlayerId, contract.TargetName, "contract duration expired");
                    continue;
                }

                contract.Status = BountyStatus.Expired;
                contract.Outcome = BountyOutcome.ExpiredWithoutHunters;
                contract.FinishedUtcTicks = now.Ticks;
                contract.RewardClaimed = true;
                contract.BondClaimed = true;
                Contracts.Remove(contract);
                GlobalStats.TotalContractsExpired++;
                RecordHistory(contract);
                AddPendingReward(contract.CreatorPlayerId, contract.CreatorName, contract.Reward,
                    "Devolución por contrato expirado sin cazadores");
                AddPendingCoins(contract.CreatorPlayerId, contract.CreatorName, contract.BondCoins,
                    "Devolución de fianza por contrato expirado sin cazadores");
                SendPersonalAnnouncement(contract.CreatorPlayerId, "<color=#ffcc33><b>CONTRATO EXPIRADO</b></color>",
                    "Nadie aceptó el contrato contra " + contract.TargetName + ". Recuperarás la recompensa y la fianza.",
                    contract.ContractId);
                BountyDiagnostics.Info("CONTRACT", "Expired contract=" + contract.ContractId + " target=" + contract.TargetName + " rewardRefund='" + BountyItemCodec.Describe(contract.Reward, false) + "' bondRefund=" + contract.BondCoins + " Coins.");
                BountyDiscordWebhook.NotifyExpiredWithoutHunters(contract);
            }

            // One save, broadcast and delivery round covers every contract that expired in this
            // pass.
            Save();
            BroadcastState();
            DeliverPendingRewards();
        }

        /// <summary>
        /// Single path for every payout and refund. Entries for player id 0, a null item or an item
        /// failing IsValid are dropped without notice. The queue is persisted by the caller's next
        /// Save.
        /// </summary>
        private static void AddPendingReward(long playerId, string playerName, BountyRewardItem item, string reason)
        {
            if (playerId == 0L || item == null || !item.IsValid()) return;
            PendingReward reward = new PendingReward
            {
                PlayerId = playerId,
                PlayerName = playerName ?? string.Empty,
                Reward = item.Clone(),
                Reason = reason ?? string.Empty
            };
            PendingRewards.Add(reward);
            BountyDiagnostics.Info("REWARD", "Queued reward id=" + reward.RewardId + " player=" + reward.PlayerName + "#" + reward.PlayerId + " item='" + BountyItemCodec.Describe(reward.Reward, false) + "' reason='" + reward.Reason + "'.");
        }

        /// <summary>
        /// Wraps a coin amount as a reward item. Zero or negative amounts queue nothing, which is
        /// how a contract without a bond skips its refund.
        /// </summary>
        private static void AddPendingCoins(long playerId, string playerName, int amount, string reason)
        {
            if (amount <= 0) return;
            AddPendingReward(playerId, playerName, BountyRewardItem.Coins(amount), reason);
        }

        /// <summary>
        /// Splits the forfeited bond among hunters who had already accepted
        /// the contract. The bond may not divide evenly; any remainder is
        /// assigned one coin at a time following the acceptance order.
        /// </summary>
        private static void DistributeCancellationBond(BountyContract contract)
        {
            // Example: 10 coins among 3 hunters gives a share of 3 and a remainder of 1, paid as
            // 4, 3, 3. 2 coins among 3 gives 1, 1 and nothing for the third, who also gets no
            // announcement. Eliminated hunter records receive a share like any other.
            int bond = Math.Max(0, contract.BondCoins);
            if (bond <= 0 || contract.Hunters.Count == 0) return;

            int hunterCount = contract.Hunters.Count;
            int share = bond / hunterCount;
            int remainder = bond % hunterCount;

            for (int i = 0; i < hunterCount; i++)
            {
                BountyHunterInfo hunter = contract.Hunters[i];
                int amount = share + (i < remainder ? 1 : 0);
                if (amount <= 0) continue;

                AddPendingCoins(hunter.PlayerId, hunter.Name, amount,
                    "Compensación por cancelación del contrato contra " + contract.TargetName);
                SendPersonalAnnouncement(hunter.PlayerId,
                    "<color=#ffcc33><b>CONTRATO CANCELADO</b></color>",
                    contract.CreatorName + " canceló el contrato. Recibirás " + amount +
                    " Coins de la fianza como compensación.",
                    contract.ContractId);
                BountyDiagnostics.Info("BOND", "Cancellation compensation queued contract=" + contract.ContractId +
                    " hunter=" + hunter.Name + "#" + hunter.PlayerId + " share=" + amount + "/" + bond + ".");
            }
        }


        /// <summary>
        /// Drops only Completed contracts, and only once the reward is claimed and the bond is
        /// claimed or 0. The history entry written at completion remains.
        /// </summary>
        private static void RemoveContractIfFullySettled(BountyContract contract)
        {
            if (contract == null || contract.Status != BountyStatus.Completed) return;
            bool rewardSettled = contract.RewardClaimed;
            bool bondSettled = contract.BondCoins <= 0 || contract.BondClaimed;
            if (!rewardSettled || !bondSettled) return;

            Contracts.Remove(contract);
            LastHits.Remove(contract.ContractId);
            BountyDiagnostics.Info("CONTRACT", "Removed fully settled contract=" + contract.ContractId + " rewardClaimed=" + contract.RewardClaimed + " bondClaimed=" + contract.BondClaimed + ".");
        }

        /// <summary>
        /// Runs the per-player delivery for everyone currently flagged connected.
        /// </summary>
        private static void DeliverPendingRewards()
        {
            foreach (BountyPlayerInfo player in PlayersById.Values.Where(item => item.Connected).ToList())
            {
                DeliverPendingRewards(player.PlayerId);
            }
        }

        /// <summary>
        /// Sends each queued item for one player as its own RpcGrantReward packet and removes it
        /// from the queue right after sending it; the queue is saved once at the end. Nothing is
        /// sent when the player is unknown, flagged offline or no longer owns the peer.
        /// </summary>
        private static void DeliverPendingRewards(long playerId)
        {
            BountyPlayerInfo player;
            if (!PlayersById.TryGetValue(playerId, out player) || !player.Connected) return;

            // Copied to a list because entries are removed from PendingRewards inside the loop.
            List<PendingReward> rewards = PendingRewards.Where(reward => reward.PlayerId == playerId).ToList();
            // A player who left keeps the connected flag for up to 45 seconds; their peer is gone at once.
            if (rewards.Count == 0 || !PeerOwnsPlayerId(player.PeerId, playerId)) return;

            foreach (PendingReward reward in rewards)
            {
                ZPackage package = new ZPackage();
                BountySerialization.WriteReward(package, reward);
                BountyDiagnostics.Info("REWARD", "Sending reward id=" + reward.RewardId + " to peer=" + player.PeerId + " player=" + player.Name + " item='" + BountyItemCodec.Describe(reward.Reward, false) + "'.");
                BountyNetwork.SendToPeer(player.PeerId, BountyNetwork.RpcGrantReward, package);
                PendingRewards.Remove(reward);
            }
            Save();
        }

        /// <summary>
        /// Handles every Active contract with active hunters and a connected target. Each connected
        /// active hunter gets the target's position, and the target gets one packet listing all
        /// those hunters. Packet layout: contract id, entry count, then id, name, position and role
        /// label per entry. Positions are whatever RpcPosition last stored.
        /// </summary>
        private static void SendTrackingUpdates()
        {
            foreach (BountyContract contract in Contracts.Where(item => item.Status == BountyStatus.Active && item.ActiveHunterCount > 0).ToList())
            {
                BountyPlayerInfo target;
                if (!PlayersById.TryGetValue(contract.TargetPlayerId, out target) || !target.Connected) continue;

                // Hunter records are mapped to live player info; records without a known,
                // connected player are skipped.
                List<BountyPlayerInfo> connectedHunters = contract.Hunters.Where(hunter => !hunter.Eliminated)
                    .Select(hunter => { BountyPlayerInfo info; return PlayersById.TryGetValue(hunter.PlayerId, out info) ? info : null; })
                    .Where(info => info != null && info.Connected).ToList();
                BountyDiagnostics.Tracking("TRACK", "Preparing tracking contract=" + contract.ContractId + " target=" + target.Name + " huntersConnected=" + connectedHunters.Count + "/" + contract.ActiveHunterCount + ".");

                foreach (BountyPlayerInfo hunter in connectedHunters)
                {
                    ZPackage package = new ZPackage();
                    package.Write(contract.ContractId);
                    package.Write(1);
                    package.Write(target.PlayerId);
                    package.Write(target.Name);
                    package.Write(target.Position);
                    package.Write("Objetivo");
                    BountyNetwork.SendToPeer(hunter.PeerId, BountyNetwork.RpcTracking, package);
                }

                // The target's packet is sent even when no hunter is connected, with a count of 0.
                ZPackage targetPackage = new ZPackage();
                targetPackage.Write(contract.ContractId);
                targetPackage.Write(connectedHunters.Count);
                foreach (BountyPlayerInfo hunter in connectedHunters)
                {
                    targetPackage.Write(hunter.PlayerId);
                    targetPackage.Write(hunter.Name);
                    targetPackage.Write(hunter.Position);
                    targetPackage.Write("Cazador");
                }
                BountyNetwork.SendToPeer(target.PeerId, BountyNetwork.RpcTracking, targetPackage);
            }
        }

        /// <summary>
        /// Sends the board to one peer, built the same way as the broadcast.
        /// </summary>
        private static void SendState(long peerId)
        {
            if (!_loaded) return;
            ZPackage package = BuildStatePackage();
            BountyDiagnostics.Detailed("STATE", "Sending lightweight state to peer=" + peerId + " players=" + PlayersById.Values.Count(player => player.Connected) + " visibleContracts=" + VisibleContracts().Count() + " stats=" + PlayerStatsById.Count + " history=on-demand.");
            BountyNetwork.SendToPeer(peerId, BountyNetwork.RpcState, package);
        }

        private static void BroadcastState()
        {
            if (!_loaded) return;
            ZPackage package = BuildStatePackage();
            BountyDiagnostics.Detailed("STATE", "Broadcasting lightweight state players=" + PlayersById.Values.Count(player => player.Connected) + " visibleContracts=" + VisibleContracts().Count() + " stats=" + PlayerStatsById.Count + " history=on-demand.");
            BountyNetwork.SendToEverybody(BountyNetwork.RpcState, package);
        }

        /// <summary>
        /// Board contents: connected players, Active and Completed contracts, all stats ordered by
        /// TotalVictories descending and then by name, and the global counters. History is sent
        /// empty; clients fetch it through RpcRequestHistory.
        /// </summary>
        private static ZPackage BuildStatePackage()
        {
            return BountySerialization.BuildStatePackage(
                PlayersById.Values.Where(player => player.Connected),
                VisibleContracts(),
                PlayerStatsById.Values.OrderByDescending(stats => stats.TotalVictories).ThenBy(stats => stats.LastKnownName),
                GlobalStats,
                Enumerable.Empty<BountyHistoryEntry>());
        }

        /// <summary>
        /// Sends the newest entries first by FinishedUtcTicks. The count is limited by the
        /// configured maximum (at least 10) and then by HistoryTransferLimit: a setting of 200
        /// sends 75, and a setting of 5 sends up to 10. Package layout: data version, count,
        /// entries.
        /// </summary>
        private static void SendHistory(long peerId)
        {
            if (!_loaded) return;
            int maximum = Math.Max(10, BountyHuntercontractPlugin.MaximumHistoryEntries.Value);
            List<BountyHistoryEntry> entries = History.OrderByDescending(entry => entry.FinishedUtcTicks)
                .Take(Math.Min(maximum, HistoryTransferLimit)).ToList();
            ZPackage package = new ZPackage();
            package.Write(BountySerialization.DataVersion);
            package.Write(entries.Count);
            foreach (BountyHistoryEntry entry in entries)
            {
                BountySerialization.WriteHistory(package, entry);
            }

            BountyDiagnostics.Detailed("STATE", "Sending history on demand peer=" + peerId + " entries=" + entries.Count + ".");
            BountyNetwork.SendToPeer(peerId, BountyNetwork.RpcHistory, package);
        }

        /// <summary>
        /// Cancelled and expired contracts are removed when they end. This filter keeps the board
        /// to the two statuses it lists.
        /// </summary>
        private static IEnumerable<BountyContract> VisibleContracts()
        {
            return Contracts.Where(contract => contract.Status == BountyStatus.Active || contract.Status == BountyStatus.Completed);
        }

        /// <summary>
        /// Package layout: success flag, then message, with a null message sent as empty.
        /// </summary>
        private static void SendStatus(long peerId, bool success, string message)
        {
            ZPackage package = new ZPackage();
            package.Write(success);
            package.Write(message ?? string.Empty);
            BountyDiagnostics.Info("STATUS", "Sending status peer=" + peerId + " success=" + success + " message='" + message + "'.");
            BountyNetwork.SendToPeer(peerId, BountyNetwork.RpcStatus, package);
        }

        /// <summary>
        /// Same packet as SendStatus with success fixed to true, sent to every peer.
        /// </summary>
        private static void BroadcastStatus(string message)
        {
            ZPackage package = new ZPackage();
            package.Write(true);
            package.Write(message ?? string.Empty);
            BountyDiagnostics.Info("STATUS", "Broadcasting status message='" + message + "'.");
            BountyNetwork.SendToEverybody(BountyNetwork.RpcStatus, package);
        }

        /// <summary>
        /// Sent only when GlobalContractAnnouncements is on. The text shows the effective duration,
        /// which in test mode is the test length in seconds.
        /// </summary>
        private static void BroadcastContractAnnouncement(BountyContract contract)
        {
            if (BountyHuntercontractPlugin.GlobalContractAnnouncements.Value != BountyHuntercontractPlugin.Toggle.On) return;

            string title = "<color=#ff3b30><b>¡NUEVO CONTRATO DE ASESINATO!</b></color>";
            string message = "Objetivo: <color=#ffcc33><b>" + contract.TargetName + "</b></color>" +
                "\nRecompensa: <color=#ffd700><b>" + BountyItemCodec.Describe(contract.Reward, true) + "</b></color>" +
                "\nCazadores: " + contract.MaximumHunters +
                " | Tiempo activo: " + FormatEffectiveDuration(contract) +
                " (solo con el objetivo conectado)";
            BroadcastAnnouncement(title, message);
            BountyDiagnostics.Info("ANNOUNCEMENT", "Broadcasting published-contract announcement contract=" + contract.ContractId + " target=" + contract.TargetName + " reward='" + BountyItemCodec.Describe(contract.Reward, false) + "' maxHunters=" + contract.MaximumHunters + " durationMinutes=" + contract.DurationMinutes + ".");
        }

        /// <summary>
        /// Gated by GlobalCompletionAnnouncements; every outcome uses the same title colour.
        /// </summary>
        private static void BroadcastCompletionAnnouncement(string title, string message)
        {
            if (BountyHuntercontractPlugin.GlobalCompletionAnnouncements.Value != BountyHuntercontractPlugin.Toggle.On) return;
            BroadcastAnnouncement("<color=#ffcc33><b>" + title + "</b></color>", message);
        }

        /// <summary>
        /// Package layout: title, then message.
        /// </summary>
        private static void BroadcastAnnouncement(string title, string message)
        {
            ZPackage package = new ZPackage();
            package.Write(title ?? string.Empty);
            package.Write(message ?? string.Empty);
            BountyNetwork.SendToEverybody(BountyNetwork.RpcAnnouncement, package);
        }

        /// <summary>
        /// Goes only to a connected player's current peer. An offline recipient misses the
        /// announcement, because it is not queued. Package layout: player id, contract id, title,
        /// message.
        /// </summary>
        private static void SendPersonalAnnouncement(long playerId, string title, string message, string contractId = "")
        {
            BountyPlayerInfo player;
            if (!PlayersById.TryGetValue(playerId, out player) || !player.Connected)
            {
                BountyDiagnostics.Warning("ANNOUNCEMENT", "Personal announcement could not be sent because player=" + playerId + " is not connected. contract=" + contractId + ".");
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(playerId);
            package.Write(contractId ?? string.Empty);
            package.Write(title ?? string.Empty);
            package.Write(message ?? string.Empty);
            BountyNetwork.SendToPeer(player.PeerId, BountyNetwork.RpcPersonalAnnouncement, package);
            BountyDiagnostics.Info("ANNOUNCEMENT", "Personal announcement sent player=" + player.Name + "#" + player.PlayerId + " contract=" + contractId + " title='" + title + "'.");
        }

        /// <summary>
        /// Creates the stats row on first use. After that, only a non-blank name overwrites
        /// LastKnownName, so callers passing an empty name keep the stored one.
        /// </summary>
        private static BountyPlayerStats GetOrCreateStats(long playerId, string playerName)
        {
            BountyPlayerStats stats;
            if (!PlayerStatsById.TryGetValue(playerId, out stats))
            {
                stats = new BountyPlayerStats { PlayerId = playerId, LastKnownName = playerName ?? string.Empty };
                PlayerStatsById[playerId] = stats;
            }
            else if (!string.IsNullOrWhiteSpace(playerName))
            {
                stats.LastKnownName = playerName;
            }
            return stats;
        }

        /// <summary>
        /// Adds at most one entry per contract id, copying the contract's final state, then trims
        /// the list to the configured maximum (at least 10), keeping the latest FinishedUtcTicks.
        /// With a maximum of 10, adding an 11th entry removes the one that finished earliest.
        /// </summary>
        private static void RecordHistory(BountyContract contract)
        {
            if (History.Any(entry => entry.ContractId == contract.ContractId)) return;
            History.Add(new BountyHistoryEntry
            {
                ContractId = contract.ContractId,
                CreatorPlayerId = contract.CreatorPlayerId,
                CreatorName = contract.CreatorName,
                TargetPlayerId = contract.TargetPlayerId,
                TargetName = contract.TargetName,
                WinnerPlayerId = contract.WinnerPlayerId,
                WinnerName = contract.WinnerName,
                Outcome = contract.Outcome,
                Reward = contract.Reward.Clone(),
                BondCoins = contract.BondCoins,
                MaximumHunters = contract.MaximumHunters,
                AcceptedHunters = contract.Hunters.Count,
                EliminatedHunters = contract.EliminatedHunterCount,
                DurationMinutes = contract.DurationMinutes,
                CreatedUtcTicks = contract.CreatedUtcTicks,
                FinishedUtcTicks = contract.FinishedUtcTicks
            });

            int max = Math.Max(10, BountyHuntercontractPlugin.MaximumHistoryEntries.Value);
            if (History.Count > max)
            {
                List<BountyHistoryEntry> remove = History.OrderByDescending(entry => entry.FinishedUtcTicks).Skip(max).ToList();
                foreach (BountyHistoryEntry entry in remove) History.Remove(entry);
            }
        }


        /// <summary>
        /// Test mode replaces real minutes with TestContractDurationSeconds and holds the countdown
        /// until a hunter accepts.
        /// </summary>
        private static bool IsFiveSecondTestMode()
        {
            return BountyHuntercontractPlugin.EnableFiveSecondTestContracts.Value == BountyHuntercontractPlugin.Toggle.On;
        }

        /// <summary>
        /// Starting countdown in ticks (10,000,000 per second). It is 0 for permanent contracts and
        /// the test length whenever test mode is on, whatever minutes were requested. Otherwise the
        /// minutes are converted, so 60 minutes gives 36,000,000,000 ticks.
        /// </summary>
        private static long GetInitialDurationTicks(int durationMinutes)
        {
            if (durationMinutes <= 0) return 0L;
            if (IsFiveSecondTestMode())
            {
                int effectiveSeconds = Math.Max(1, BountyHuntercontractPlugin.TestContractDurationSeconds.Value);
                return TimeSpan.FromSeconds(effectiveSeconds).Ticks;
            }
            return TimeSpan.FromMinutes(durationMinutes).Ticks;
        }

        /// <summary>
        /// Mirrors GetInitialDurationTicks for display, so messages show the length the countdown
        /// actually uses.
        /// </summary>
        private static string FormatEffectiveDuration(BountyContract contract)
        {
            if (contract.DurationMinutes <= 0) return "sin expiración";
            if (IsFiveSecondTestMode())
            {
                return Math.Max(1, BountyHuntercontractPlugin.TestContractDurationSeconds.Value) + "s (modo de prueba)";
            }
            return FormatDuration(contract.DurationMinutes);
        }

        /// <summary>
        /// 0 minutes means a permanent contract and passes only when AllowPermanentContracts is on;
        /// otherwise 0 fails the minimum check. The minimum is clamped to at least 1 and the
        /// maximum to at least the minimum, so configured values of 10 and 5 allow exactly 10
        /// minutes.
        /// </summary>
        private static bool ValidateDuration(int durationMinutes, out string error)
        {
            error = string.Empty;
            if (durationMinutes == 0 && BountyHuntercontractPlugin.AllowPermanentContracts.Value == BountyHuntercontractPlugin.Toggle.On) return true;
            int minimum = Math.Max(1, BountyHuntercontractPlugin.MinimumContractDurationMinutes.Value);
            int maximum = Math.Max(minimum, BountyHuntercontractPlugin.MaximumContractDurationMinutes.Value);
            if (durationMinutes < minimum || durationMinutes > maximum)
            {
                error = "La duración debe estar entre " + minimum + " y " + maximum + " minutos.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the target can win the reward, eliminated hunters keep their slot, which matches
        /// EliminateHunter's rule that every slot must be filled. Otherwise only active hunters
        /// count, so an elimination reopens a slot. With 2 slots, one hunter eliminated and one
        /// active, 2 slots are occupied with the setting on and 1 with it off.
        /// </summary>
        private static int OccupiedHunterSlots(BountyContract contract)
        {
            return BountyHuntercontractPlugin.TargetCanWinReward.Value == BountyHuntercontractPlugin.Toggle.On ? contract.Hunters.Count : contract.ActiveHunterCount;
        }

        /// <summary>
        /// Lookup order: live player info, then the stats row's last known name, then the fallback.
        /// </summary>
        private static string GetKnownName(long playerId, string fallback)
        {
            BountyPlayerInfo player;
            if (PlayersById.TryGetValue(playerId, out player) && !string.IsNullOrWhiteSpace(player.Name)) return player.Name;
            BountyPlayerStats stats;
            if (PlayerStatsById.TryGetValue(playerId, out stats) && !string.IsNullOrWhiteSpace(stats.LastKnownName)) return stats.LastKnownName;
            return fallback;
        }

        /// <summary>
        /// Shows the two or three largest units: 25 h 10 min gives "1d 1h 10m" and 90 s gives "1m
        /// 30s". Under a minute the seconds are rounded up, so 0.4 s shows "1s" and 0 shows "0s".
        /// Negative input is treated as 0.
        /// </summary>
        private static string FormatRemainingTicks(long ticks)
        {
            TimeSpan span = TimeSpan.FromTicks(Math.Max(0L, ticks));
            if (span.TotalDays >= 1d) return ((int)span.TotalDays) + "d " + span.Hours + "h " + span.Minutes + "m";
            if (span.TotalHours >= 1d) return ((int)span.TotalHours) + "h " + span.Minutes + "m";
            if (span.TotalMinutes >= 1d) return ((int)span.TotalMinutes) + "m " + span.Seconds + "s";
            return Math.Max(0, (int)Math.Ceiling(span.TotalSeconds)) + "s";
        }

        /// <summary>
        /// Minute-based variant without seconds: 1500 gives "1d 1h", 90 gives "1h 30m" and 45 gives
        /// "45m".
        /// </summary>
        private static string FormatDuration(int minutes)
        {
            if (minutes <= 0) return "sin expiración";
            TimeSpan span = TimeSpan.FromMinutes(minutes);
            if (span.TotalDays >= 1d) return ((int)span.TotalDays) + "d " + span.Hours + "h";
            if (span.TotalHours >= 1d) return ((int)span.TotalHours) + "h " + span.Minutes + "m";
            return minutes + "m";
        }

        /// <summary>
        /// Counters are reset in place because GlobalStats is a readonly field that
        /// BountyPersistence.Load fills.
        /// </summary>
        private static void ResetGlobalStats()
        {
            GlobalStats.TotalContractsCreated = 0;
            GlobalStats.TotalContractsCompleted = 0;
            GlobalStats.TotalContractsCancelled = 0;
            GlobalStats.TotalContractsExpired = 0;
            GlobalStats.HunterVictories = 0;
            GlobalStats.TargetVictories = 0;
            GlobalStats.HuntersEliminated = 0;
            GlobalStats.RewardsClaimed = 0;
        }

        /// <summary>
        /// Passes the complete state of the current world to BountyPersistence on every call.
        /// </summary>
        private static void Save()
        {
            BountyDiagnostics.Detailed("SAVE", "Saving world=" + _worldId + " contracts=" + Contracts.Count + " pendingRewards=" + PendingRewards.Count + " stats=" + PlayerStatsById.Count + " history=" + History.Count + ".");
            BountyPersistence.Save(_worldId, Contracts, PendingRewards, PlayerStatsById.Values, GlobalStats, History);
        }

        /// <summary>
        /// Both player maps share the same BountyPlayerInfo objects and are kept in step by
        /// RegisterOrRefreshPlayer. Going offline only clears the Connected flag; no entry is
        /// removed.
        /// </summary>
        private static readonly Dictionary<long, BountyPlayerInfo> PlayersByPeer = new Dictionary<long, BountyPlayerInfo>();
        private static readonly Dictionary<long, BountyPlayerInfo> PlayersById = new Dictionary<long, BountyPlayerInfo>();
        /// <summary>
        /// Holds Active contracts plus Completed ones waiting for claims. Cancelled, expired and
        /// fully settled contracts are removed.
        /// </summary>
        private static readonly List<BountyContract> Contracts = new List<BountyContract>();
        /// <summary>
        /// Publishing reservations keyed by token. They are not saved and are dropped after 30 s.
        /// </summary>
        private static readonly Dictionary<string, PendingCreation> PendingCreations = new Dictionary<string, PendingCreation>();
        /// <summary>
        /// Queued payouts and refunds; saved with the world and drained by DeliverPendingRewards.
        /// </summary>
        private static readonly List<PendingReward> PendingRewards = new List<PendingReward>();
        /// <summary>
        /// Latest valid hit per contract id. Not saved; cleared when the contract ends or when a
        /// hunter leaves or is eliminated.
        /// </summary>
        private static readonly Dictionary<string, LastValidHit> LastHits = new Dictionary<string, LastValidHit>();
        /// <summary>
        /// Per-player stats keyed by player id, created on first registration or first stat change.
        /// </summary>
        private static readonly Dictionary<long, BountyPlayerStats> PlayerStatsById = new Dictionary<long, BountyPlayerStats>();
        private static readonly BountyGlobalStats GlobalStats = new BountyGlobalStats();
        /// <summary>
        /// Finished-contract entries, trimmed by RecordHistory and sent only on request.
        /// </summary>
        private static readonly List<BountyHistoryEntry> History = new List<BountyHistoryEntry>();
    }
}
