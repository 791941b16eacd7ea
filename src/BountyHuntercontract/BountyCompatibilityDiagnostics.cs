/*
 * Observes how other loaded plugins interact with the bounty system and writes what it sees to the
 * diagnostic log, without changing game behaviour. Initialize detects a fixed set of plugins once
 * by substring match, and IsInstalled answers from that result for the rest of the session.
 * Harmony patches on PvP toggling, damage application, inventory changes, death and spawn capture
 * state in prefixes and hand it to postfixes, which log outcomes. The RPC recorders and the
 * inventory transaction methods are called from elsewhere. Update, driven by a frame delta, runs a
 * one-time patch-owner scan and a periodic summary that reports and resets the per-interval
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BountyHuntercontract
{
    internal static class BountyCompatibilityDiagnostics
    {
        /// <summary>
        /// Result of matching one label against the loaded plugin list; Installed stays false and
        /// the strings stay empty when nothing matched.
        /// </summary>
        private sealed class DetectedMod
        {
            internal bool Installed;
            internal string Label = string.Empty;
            internal string Guid = string.Empty;
            internal string Name = string.Empty;
            internal string Version = string.Empty;
        }
        /// <summary>
        /// Per-RPC-key tally for one summary interval: number of calls and the summed payload size
        /// in bytes.
        /// </summary>
        private sealed class RpcCounter
        {
            internal long Count;
            internal long Bytes;
        }
        /// <summary>
        /// Snapshot taken when a reward delivery begins, so the end log can print before-to-after
        /// deltas of slots, units and coins for the local player's inventory.
        /// </summary>
        private sealed class InventoryTransaction
        {
            internal string Kind = string.Empty;
            internal string Reference = string.Empty;
            internal string Item = string.Empty;
            internal int RequestedAmount;
            internal int BeforeSlots;
            internal int BeforeUnits;
            internal int BeforeCoins;
            /// <summary>
            /// Counts inventory change notifications on the local inventory between begin and end.
            /// </summary>
            internal int ChangedEvents;
            internal DateTime StartedUtc;
        }
        /// <summary>
        /// Carries data from the ApplyDamage prefix to its postfix; Relevant is set only for a hit
        /// from one player on a different player while combat logging is on.
        /// </summary>
        private sealed class DamageTraceState
        {
            internal bool Relevant;
            internal Player Victim;
            internal Player Attacker;
            internal long VictimId;
            internal long AttackerId;
            /// <summary>
            /// Null when the bounty client could not decide whether the two players form a bounty
            /// pair; logged as "unknown".
            /// </summary>
            internal bool? BountyPair;
            internal float HealthBefore;
            internal float HitDamageBefore;
            internal Heightmap.Biome Biome;
            internal bool VictimProtectedBefore;
            internal bool AttackerProtectedBefore;
            internal string ContractId = string.Empty;
        }
        /// <summary>
        /// Carries the requested PvP flag and the flag before the call from the SetPVP prefix to
        /// its postfix.
        /// </summary>
        private sealed class PvpTraceState
        {
            internal bool Relevant;
            internal bool Requested;
            internal bool Before;
        }

        /// <summary>
        /// Guards only the two RPC dictionaries; other counters and maps are touched without it.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, RpcCounter> SentRpc = new Dictionary<string, RpcCounter>(StringComparer.Ordinal);
        private static readonly Dictionary<string, RpcCounter> ReceivedRpc = new Dictionary<string, RpcCounter>(StringComparer.Ordinal);
        /// <summary>
        /// Last observed PvP state per player id, used to tell a real state change from a routine
        /// refresh.
        /// </summary>
        private static readonly Dictionary<long, bool> LastPvpState = new Dictionary<long, bool>();
        /// <summary>
        /// Time of the last PvP log per player id, used to limit repeated unchanged logs to one
        /// every five seconds.
        /// </summary>
        private static readonly Dictionary<long, DateTime> LastPvpLogUtc = new Dictionary<long, DateTime>();
        /// <summary>
        /// Keyed by label with case-insensitive lookup, so IsInstalled ignores label casing.
        /// </summary>
        private static readonly Dictionary<string, DetectedMod> Mods = new Dictionary<string, DetectedMod>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// At most one open transaction at a time; a second Begin before End replaces the first.
        /// </summary>
        private static InventoryTransaction _inventoryTransaction;
        private static float _summaryTimer;
        private static float _patchScanTimer;
        private static bool _initialized;
        private static bool _patchOwnersScanned;
        /// <summary>
        /// The counters below are per summary interval and are reset to zero after each summary.
        /// </summary>
        private static long _pvpCalls;
        private static long _pvpMismatches;
        private static long _pvpLogsSuppressed;
        private static long _playerDamageCalls;
        private static long _playerDamageNoHealthLoss;
        private static long _inventoryTransactions;
        private static long _inventoryFailures;

        /// <summary>
        /// Master switch; false while the config entry is not bound yet, so patches fired before
        /// config loads log nothing.
        /// </summary>
        internal static bool Enabled => BountyHuntercontractPlugin.CompatibilityDiagnostics != null &&
            BountyHuntercontractPlugin.CompatibilityDiagnostics.Value == BountyHuntercontractPlugin.Toggle.On;
        /// <summary>
        /// Each sub-switch also requires the master switch, so turning the master off silences
        /// every category.
        /// </summary>
        internal static bool CombatEnabled => Enabled && BountyHuntercontractPlugin.CompatibilityCombatLogs != null &&
            BountyHuntercontractPlugin.CompatibilityCombatLogs.Value == BountyHuntercontractPlugin.Toggle.On;
        internal static bool RpcEnabled => Enabled && BountyHuntercontractPlugin.CompatibilityRpcSummary != null &&
            BountyHuntercontractPlugin.CompatibilityRpcSummary.Value == BountyHuntercontractPlugin.Toggle.On;
        internal static bool InventoryEnabled => Enabled && BountyHuntercontractPlugin.CompatibilityInventoryLogs != null &&
            BountyHuntercontractPlugin.CompatibilityInventoryLogs.Value == BountyHuntercontractPlugin.Toggle.On;
        internal static bool CallerEnabled => Enabled && BountyHuntercontractPlugin.CompatibilityCaptureExternalCaller != null &&
            BountyHuntercontractPlugin.CompatibilityCaptureExternalCaller.Value == BountyHuntercontractPlugin.Toggle.On;

        internal static void Initialize()
        {
            // Runs its body once per process; later calls return at once.
            if (_initialized) return;
            _initialized = true;
            // Detection runs even when diagnostics are off, so IsInstalled answers correctly for
            // any caller.
            DetectKnownMods();
            if (!Enabled)
            {
                BountyDiagnostics.Info("COMPAT", "Compatibility diagnostics are disabled.");
                return;
            }

            BountyDiagnostics.Info("COMPAT", "Compatibility diagnostics enabled. This mode only observes and logs; it does not change mod behavior.");
            foreach (DetectedMod mod in Mods.Values.OrderBy(mod => mod.Label, StringComparer.OrdinalIgnoreCase))
            {
                BountyDiagnostics.Info("COMPAT", mod.Label + "=" + (mod.Installed
                    ? "DETECTED guid='" + mod.Guid + "' name='" + mod.Name + "' version='" + mod.Version + "'"
                    : "not detected") + ".");
            }

            // Two networking plugins together get an error-level line because both alter core
            // network paths.
            if (IsInstalled("VBNetTweaks") && IsInstalled("VAGhettoNetworking"))
            {
                BountyDiagnostics.Error("COMPAT", "NETWORK CONFLICT WARNING: VBNetTweaks and VAGhettoNetworking are both installed. They modify overlapping core network paths; test with only one enabled.");
            }
            if (IsInstalled("AzuAntiCheat"))
            {
                BountyDiagnostics.Warning("COMPAT", "AzuAntiCheat detected. Ensure every client uses the exact same BountyHunterContract DLL/version/hash and watch reward-delivery diagnostics.");
            }
            if (IsInstalled("PvPBiomeDominions"))
            {
                BountyDiagnostics.Warning("COMPAT", "PvP Biome Dominions detected. Watch COMPAT-PVP and COMPAT-DAMAGE lines for SetPVP overrides, spawn protection and zero-health-loss hits.");
            }
        }

        internal static void Update(float deltaTime)
        {
            // While disabled neither timer advances, so the patch scan and the summary start
            // counting only once diagnostics are on.
            if (!Enabled) return;
            if (!_patchOwnersScanned)
            {
                _patchScanTimer += deltaTime;
                // Waits eight seconds of accumulated time so plugins that patch late are included;
                // the scan then never runs again.
                if (_patchScanTimer >= 8f)
                {
                    _patchOwnersScanned = true;
                    ScanPatchOwners();
                }
            }

            _summaryTimer += deltaTime;
            float interval = 60f;
            if (BountyHuntercontractPlugin.CompatibilitySummaryIntervalSeconds != null)
            {
                // Clamped to 10–600 seconds; for example a configured 5 becomes 10 and 900 becomes
                // 600.
                interval = Mathf.Clamp(BountyHuntercontractPlugin.CompatibilitySummaryIntervalSeconds.Value, 10f, 600f);
            }
            if (_summaryTimer < interval) return;
            // Reset to zero rather than reduced by the interval, so any overshoot of the last
            // frame is dropped.
            _summaryTimer = 0f;
            WriteSummary(interval);
        }

        internal static void RecordRpcSend(string direction, string method, long peer, ZPackage package)
        {
            if (!RpcEnabled) return;
            // Sent calls are keyed by direction and method, so the same method sent in two
            // directions is tallied separately.
            AddRpc(SentRpc, direction + ":" + method, PackageBytes(package));
        }

        internal static void RecordRpcReceive(string method, long sender, ZPackage package)
        {
            if (!RpcEnabled) return;
            // Received calls are keyed by method name only.
            AddRpc(ReceivedRpc, method, PackageBytes(package));
        }

        internal static void BeginInventoryTransaction(string kind, string reference, BountyRewardItem reward)
        {
            if (!InventoryEnabled) return;
            // With no local player the inventory is null and every before-count reads 0.
            Player player = Player.m_localPlayer;
            Inventory inventory = player?.GetInventory();
            // Overwrites any unfinished transaction without logging it.
            _inventoryTransaction = new InventoryTransaction
            {
                Kind = kind ?? string.Empty,
                Reference = reference ?? string.Empty,
                Item = reward == null ? "<null>" : BountyItemCodec.Describe(reward, false),
                RequestedAmount = reward != null ? reward.Stack : 0,
                BeforeSlots = CountSlots(inventory),
                BeforeUnits = CountUnits(inventory),
                BeforeCoins = CountCoins(inventory),
                StartedUtc = DateTime.UtcNow
            };
            BountyDiagnostics.Info("COMPAT-INVENTORY", "BEGIN kind=" + _inventoryTransaction.Kind +
                " ref=" + Short(reference) + " item='" + _inventoryTransaction.Item + "'" +
                " slots=" + _inventoryTransaction.BeforeSlots +
                " units=" + _inventoryTransaction.BeforeUnits +
                " coins=" + _inventoryTransaction.BeforeCoins +
                " ServerCharacters=" + IsInstalled("ServerCharacters") +
                " AzuAntiCheat=" + IsInstalled("AzuAntiCheat") + ".");
        }

        internal static void EndInventoryTransaction(bool success, string error)
        {
            // Does nothing without a matching Begin, so a stray End neither counts nor logs.
            if (!InventoryEnabled || _inventoryTransaction == null) return;
            InventoryTransaction transaction = _inventoryTransaction;
            // Cleared before logging so change events raised later are not attributed to this
            // finished transaction.
            _inventoryTransaction = null;
            _inventoryTransactions++;
            if (!success) _inventoryFailures++;
            Inventory inventory = Player.m_localPlayer?.GetInventory();
            int afterSlots = CountSlots(inventory);
            int afterUnits = CountUnits(inventory);
            int afterCoins = CountCoins(inventory);
            // Wall-clock milliseconds between Begin and End, rounded to a whole number in the log.
            double elapsed = (DateTime.UtcNow - transaction.StartedUtc).TotalMilliseconds;
            BountyDiagnostics.Info("COMPAT-INVENTORY", "END kind=" + transaction.Kind +
                " ref=" + Short(transaction.Reference) +
                " success=" + success +
                " changedEvents=" + transaction.ChangedEvents +
                " slots=" + transaction.BeforeSlots + "->" + afterSlots +
                " units=" + transaction.BeforeUnits + "->" + afterUnits +
                " coins=" + transaction.BeforeCoins + "->" + afterCoins +
                " elapsedMs=" + elapsed.ToString("0") +
                " error='" + (error ?? string.Empty) + "'.");
        }

        internal static void RecordInventoryChanged(Inventory inventory)
        {
            // Called from the Inventory.Changed postfix for every inventory; only events between
            // Begin and End are counted.
            if (!InventoryEnabled || _inventoryTransaction == null || inventory == null) return;
            // Only count player inventory events during a bounty transaction.
            Inventory local = Player.m_localPlayer?.GetInventory();
            // Compared by reference, so a container or another player's inventory with the same
            // items is ignored.
            if (!ReferenceEquals(local, inventory)) return;
            _inventoryTransaction.ChangedEvents++;
        }

        internal static void TraceDeath(Player player)
        {
            if (!Enabled || player == null) return;
            bool local = player == Player.m_localPlayer;
            // Bounty participation is only evaluated for the local player; remote deaths always
            // log false.
            bool bountyParticipant = local && BountyClient.IsLocalParticipantInActiveCombat();
            BountyDiagnostics.Info("COMPAT-DEATH", "Player.OnDeath player=" + SafePlayer(player) +
                " local=" + local +
                " bountyParticipant=" + bountyParticipant +
                " ServerCharacters=" + IsInstalled("ServerCharacters") +
                " PvPBiomeDominions=" + IsInstalled("PvPBiomeDominions") +
                " EpicMMOSystem=" + IsInstalled("EpicMMOSystem") +
                CallerSuffix() + ".");
        }

        internal static void TraceSpawn(Player player)
        {
            // Only the local player's spawn is logged; remote spawns are ignored.
            if (!Enabled || player == null || player != Player.m_localPlayer) return;
            BountyDiagnostics.Info("COMPAT-SPAWN", "Player.OnSpawned player=" + SafePlayer(player) +
                " pvp=" + SafePvp(player) +
                " pvpBiomeProtection=" + HasPvpBiomeProtection(player) +
                " bountyParticipant=" + BountyClient.IsLocalParticipantInActiveCombat() + ".");
        }

        internal static void TracePvp(Player player, bool requested, bool before)
        {
            if (!Enabled || player == null) return;
            // Counted before any suppression, so the summary reflects every SetPVP call, logged or
            // not.
            _pvpCalls++;
            bool after = SafePvp(player);
            if (requested != after) _pvpMismatches++;
            long id = SafeId(player);
            DateTime now = DateTime.UtcNow;
            // True on the first call seen for an id, or when the resulting state differs from the
            // last one recorded.
            bool stateChanged = !LastPvpState.TryGetValue(id, out bool lastState) || lastState != after;
            bool mismatch = requested != after;
            bool bountyParticipant = player == Player.m_localPlayer && BountyClient.IsLocalParticipantInActiveCombat();
            bool lastRateAllowsLog = !LastPvpLogUtc.TryGetValue(id, out DateTime lastLog) ||
                (now - lastLog).TotalSeconds >= 5.0;
            // Recorded before the suppression checks, so a suppressed call still updates the
            // baseline for the next one.
            LastPvpState[id] = after;

            // Normal routine refreshes are measured, but only state changes/mismatches/bounty participants are logged.
            if (!stateChanged && !mismatch && !bountyParticipant)
            {
                _pvpLogsSuppressed++;
                return;
            }
            // A mismatch or bounty participant with unchanged state logs at most once per five
            // seconds per player; an actual state change always logs.
            if (!stateChanged && !lastRateAllowsLog)
            {
                _pvpLogsSuppressed++;
                return;
            }
            // Updated only when a line is actually written, so the five-second window runs from
            // the last logged call.
            LastPvpLogUtc[id] = now;
            BountyDiagnostics.Info("COMPAT-PVP", "SetPVP player=" + SafePlayer(player) +
                " requested=" + requested +
                " before=" + before +
                " after=" + after +
                " mismatch=" + mismatch +
                " bountyParticipant=" + bountyParticipant +
                " biome=" + SafeBiome(player) +
                " pvpBiomeProtection=" + HasPvpBiomeProtection(player) +
                CallerSuffix() + ".");
        }

        [HarmonyPatch]
        private static class CompatibilitySetPvpPatch
        {
            /// <summary>
            /// Target is resolved by name at patch time, so no parameter list has to match.
            /// </summary>
            static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Player), "SetPVP");
            }

            [HarmonyPriority(Priority.First)]
            static void Prefix(Player __instance, object[] __args, out PvpTraceState __state)
            {
                __state = new PvpTraceState();
                // Reads the first argument through the raw argument array; a missing or non-bool
                // argument leaves the state irrelevant and the postfix skips it.
                if (!Enabled || __instance == null || __args == null || __args.Length == 0 || !(__args[0] is bool requested)) return;
                __state.Relevant = true;
                __state.Requested = requested;
                __state.Before = SafePvp(__instance);
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance, PvpTraceState __state)
            {
                if (__state == null || !__state.Relevant) return;
                TracePvp(__instance, __state.Requested, __state.Before);
            }
        }

        private static DamageTraceState CaptureDamageState(Character character, HitData hit)
        {
            var state = new DamageTraceState();
            if (!CombatEnabled || !(character is Player victim) || hit == null) return state;
            Character attackerCharacter = null;
            // Attacker lookup failures are swallowed and treated as no attacker, which makes the
            // hit irrelevant.
            try { attackerCharacter = hit.GetAttacker(); } catch { }
            // Only player-on-player hits between two different players are traced; self-damage and
            // creature hits are skipped.
            if (!(attackerCharacter is Player attacker) || victim == attacker) return state;
            long attackerId = SafeId(attacker);
            long victimId = SafeId(victim);
            // Asks the bounty client whether these two ids are paired in a contract and which
            // contract; the result only feeds the log.
            bool? bountyPair = BountyClient.EvaluatePlayerDamage(attackerId, victimId, out string contractId);

            state.Relevant = true;
            state.Victim = victim;
            state.Attacker = attacker;
            state.VictimId = victimId;
            state.AttackerId = attackerId;
            state.ContractId = contractId ?? string.Empty;
            state.BountyPair = bountyPair;
            // Health and total hit damage are captured here, before other prefixes run, so the
            // postfix can show how much they changed.
            state.HealthBefore = SafeHealth(victim);
            state.HitDamageBefore = SafeDamage(hit);
            state.Biome = SafeBiomeValue(victim);
            state.VictimProtectedBefore = HasPvpBiomeProtection(victim);
            state.AttackerProtectedBefore = HasPvpBiomeProtection(attacker);
            return state;
        }

        private static void TraceDamagePostfix(DamageTraceState state, HitData hit)
        {
            // Irrelevant states from CaptureDamageState are dropped here, so only player-on-player
            // hits are counted.
            if (!CombatEnabled || state == null || !state.Relevant || state.Victim == null || state.Attacker == null) return;
            _playerDamageCalls++;
            float healthAfter = SafeHealth(state.Victim);
            // Clamped at zero so healing during the hit reads as no loss; for example 100 before
            // and 100 after gives delta 0 and NO_HEALTH_LOSS, 100 to 82.5 gives 17.5.
            float delta = Mathf.Max(0f, state.HealthBefore - healthAfter);
            float hitDamageAfter = SafeDamage(hit);
            // A tolerance of 0.001 treats float noise as no health lost.
            bool noHealthLoss = delta <= 0.001f;
            if (noHealthLoss) _playerDamageNoHealthLoss++;

            bool victimProtectedAfter = HasPvpBiomeProtection(state.Victim);
            bool attackerProtectedAfter = HasPvpBiomeProtection(state.Attacker);
            string outcome = noHealthLoss ? "NO_HEALTH_LOSS" : "HEALTH_REDUCED";
            BountyDiagnostics.Info("COMPAT-DAMAGE", "PvP ApplyDamage outcome=" + outcome +
                " bountyPair=" + (state.BountyPair.HasValue ? state.BountyPair.Value.ToString() : "unknown") +
                " contract=" + Short(state.ContractId) +
                " attacker=" + SafePlayer(state.Attacker) +
                " victim=" + SafePlayer(state.Victim) +
                " hp=" + state.HealthBefore.ToString("0.0") + "->" + healthAfter.ToString("0.0") +
                " delta=" + delta.ToString("0.0") +
                " hitDamage=" + state.HitDamageBefore.ToString("0.0") + "->" + hitDamageAfter.ToString("0.0") +
                " biome=" + state.Biome +
                " protection(attacker/victim)=" + state.AttackerProtectedBefore + "/" + state.VictimProtectedBefore + "->" + attackerProtectedAfter + "/" + victimProtectedAfter +
                " mods=[ServerCharacters:" + IsInstalled("ServerCharacters") +
                ",EpicMMOSystem:" + IsInstalled("EpicMMOSystem") +
                ",PvPBiomeDominions:" + IsInstalled("PvPBiomeDominions") +
                ",AzuAntiCheat:" + IsInstalled("AzuAntiCheat") + "]" +
                CallerSuffix() + ".");
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class CompatibilityApplyDamagePatch
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit, out DamageTraceState __state)
            {
                __state = CaptureDamageState(__instance, hit);
            }

            // Do not change Valheim/mod damage.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(HitData hit, DamageTraceState __state)
            {
                TraceDamagePostfix(__state, hit);
            }
        }

        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class CompatibilityInventoryChangedPatch
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Inventory __instance)
            {
                RecordInventoryChanged(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class CompatibilityDeathPatch
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance)
            {
                TraceDeath(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class CompatibilitySpawnPatch
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance)
            {
                TraceSpawn(__instance);
            }
        }

        /// <summary>
        /// Logs one line of per-interval totals, then resets them so the next summary covers only
        /// the next interval.
        /// </summary>
        private static void WriteSummary(float interval)
        {
            if (!Enabled) return;
            long sentCount;
            long sentBytes;
            long receivedCount;
            long receivedBytes;
            string sent;
            string received;
            // Sums, ranks and clears under the lock so an RPC recorded meanwhile is either in this
            // summary or the next, not lost between reading and clearing.
            lock (Sync)
            {
                sentCount = SentRpc.Values.Sum(counter => counter.Count);
                sentBytes = SentRpc.Values.Sum(counter => counter.Bytes);
                receivedCount = ReceivedRpc.Values.Sum(counter => counter.Count);
                receivedBytes = ReceivedRpc.Values.Sum(counter => counter.Bytes);
                sent = TopRpc(SentRpc);
                received = TopRpc(ReceivedRpc);
                SentRpc.Clear();
                ReceivedRpc.Clear();
            }
            BountyDiagnostics.Info("COMPAT-SUMMARY", "interval=" + interval.ToString("0") + "s" +
                " rpcSent=" + sentCount + " bytes=" + sentBytes + " top=[" + sent + "]" +
                " rpcReceived=" + receivedCount + " bytes=" + receivedBytes + " top=[" + received + "]" +
                " pvpCalls=" + _pvpCalls +
                " pvpMismatches=" + _pvpMismatches +
                " pvpLogsSuppressed=" + _pvpLogsSuppressed +
                " playerDamageCalls=" + _playerDamageCalls +
                " zeroHealthLoss=" + _playerDamageNoHealthLoss +
                " inventoryTransactions=" + _inventoryTransactions +
                " inventoryFailures=" + _inventoryFailures + ".");
            // These counters are reset outside the lock.
            _pvpCalls = 0;
            _pvpMismatches = 0;
            _pvpLogsSuppressed = 0;
            _playerDamageCalls = 0;
            _playerDamageNoHealthLoss = 0;
            _inventoryTransactions = 0;
            _inventoryFailures = 0;
        }

        private static void DetectKnownMods()
        {
            // Cleared first so a repeated detection cannot keep stale entries.
            Mods.Clear();
            Detect("ServerCharacters", "org.bepinex.plugins.servercharacters", "Server Characters", "ServerCharacters");
            Detect("EpicMMOSystem", "WackyMole.EpicMMOSystem", "EpicMMOSystem", "WackyEpicMMOSystem");
            Detect("VBNetTweaks", "VitByr.VBNetTweaks", "VBNetTweaks");
            Detect("PvPBiomeDominions", "Turbero.PvPBiomeDominions", "PvP Biome Dominions", "PvPBiomeDominions");
            Detect("VAGhettoNetworking", "VAGhettoNetworking", "GhettoNetworking", "VA Ghetto Networking");
            Detect("AzuAntiCheat", "AzuAntiCheat", "Azu Anti Cheat", "AntiCheat");
        }

        private static void Detect(string label, params string[] terms)
        {
            // Every label gets an entry, found or not, so the startup listing includes undetected
            // plugins.
            DetectedMod mod = new DetectedMod { Label = label };
            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo info = pair.Value;
                string guid = info.Metadata.GUID ?? string.Empty;
                string name = info.Metadata.Name ?? string.Empty;
                string assembly = info.Instance?.GetType().Assembly.GetName().Name ?? string.Empty;
                // GUID, display name and assembly name are joined so any term matching any of them
                // counts as a hit.
                string haystack = guid + "|" + name + "|" + assembly;
                // Case-insensitive substring match; for example a term contained in a longer GUID
                // still matches, so a broad term can match an unrelated plugin.
                if (!terms.Any(term => haystack.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                mod.Installed = true;
                mod.Guid = guid;
                mod.Name = name;
                mod.Version = info.Metadata.Version?.ToString() ?? "unknown";
                // The first matching plugin in enumeration order wins; later matches are ignored.
                break;
            }
            Mods[label] = mod;
        }

        /// <summary>
        /// False for labels that were never detected or not registered at all.
        /// </summary>
        private static bool IsInstalled(string label)
        {
            return Mods.TryGetValue(label, out DetectedMod mod) && mod.Installed;
        }

        private static void ScanPatchOwners()
        {
            // Checked again because the scan is triggered from Update and diagnostics may be
            // switched off by then.
            if (!Enabled) return;
            BountyDiagnostics.Info("COMPAT-PATCHES", "Scanning Harmony owners on methods shared by the tested mods.");
            ReportPatches("Player.SetPVP", AccessTools.Method(typeof(Player), "SetPVP"));
            ReportPatches("Character.Damage", AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) }));
            // Found by scanning instance methods for a name and a HitData parameter instead of an
            // exact signature; FirstOrDefault takes the first such overload.
            ReportPatches("Character.RPC_Damage", typeof(Character).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method => method.Name == "RPC_Damage" && method.GetParameters().Any(parameter => parameter.ParameterType == typeof(HitData))));
            ReportPatches("Character.ApplyDamage", AccessTools.Method(typeof(Character), "ApplyDamage"));
            ReportPatches("Player.OnDeath", AccessTools.Method(typeof(Player), "OnDeath"));
            ReportPatches("Player.OnSpawned", AccessTools.Method(typeof(Player), "OnSpawned"));
            ReportPatches("Inventory.Changed", AccessTools.Method(typeof(Inventory), "Changed"));
            ReportPatches("ZRoutedRpc.InvokeRoutedRPC", AccessTools.Method(typeof(ZRoutedRpc), "InvokeRoutedRPC", new[] { typeof(long), typeof(string), typeof(object[]) }));
            ReportPatches("ZDOMan.SendZDOs", AccessTools.Method(typeof(ZDOMan), "SendZDOs"));
        }

        private static void ReportPatches(string label, MethodBase method)
        {
            // A null method means the name or signature did not resolve in the loaded game
            // assembly; a warning is logged instead of throwing.
            if (method == null)
            {
                BountyDiagnostics.Warning("COMPAT-PATCHES", label + " could not be resolved on this Valheim version.");
                return;
            }
            Patches patches = Harmony.GetPatchInfo(method);
            // Harmony returns null when nothing has patched the method.
            if (patches == null)
            {
                BountyDiagnostics.Info("COMPAT-PATCHES", label + " has no Harmony patches.");
                return;
            }
            string prefixes = Owners(patches.Prefixes);
            string postfixes = Owners(patches.Postfixes);
            string transpilers = Owners(patches.Transpilers);
            string finalizers = Owners(patches.Finalizers);
            BountyDiagnostics.Info("COMPAT-PATCHES", label + " prefixes=[" + prefixes + "] postfixes=[" + postfixes + "] transpilers=[" + transpilers + "] finalizers=[" + finalizers + "].");
        }

        private static string Owners(IEnumerable<Patch> patches)
        {
            // Owner ids are deduplicated and sorted case-insensitively so one plugin with several
            // patches appears once and output is stable between runs.
            string[] owners = patches.Select(patch => patch.owner)
                .Where(owner => !string.IsNullOrWhiteSpace(owner))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(owner => owner, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // "none" distinguishes an empty patch kind from a missing list in the log.
            return owners.Length == 0 ? "none" : string.Join(",", owners);
        }

        private static string CallerSuffix()
        {
            // Stack walking runs only when caller capture is switched on; otherwise the suffix is
            // empty.
            if (!CallerEnabled) return string.Empty;
            string caller = FindExternalCaller();
            return string.IsNullOrEmpty(caller) ? string.Empty : " externalCaller=" + caller;
        }

        private static string FindExternalCaller()
        {
            try
            {
                // Skips two frames, this method and CallerSuffix, and starts at the trace method
                // that asked for the caller.
                var frames = new System.Diagnostics.StackTrace(2, false).GetFrames();
                if (frames == null) return string.Empty;
                Assembly self = typeof(BountyCompatibilityDiagnostics).Assembly;
                foreach (var frame in frames)
                {
                    MethodBase method = frame.GetMethod();
                    Type declaring = method?.DeclaringType;
                    Assembly assembly = declaring?.Assembly;
                    // Frames from this plugin's own assembly are skipped, so the first remaining
                    // frame belongs to someone else.
                    if (assembly == null || assembly == self) continue;
                    string name = assembly.GetName().Name ?? string.Empty;
                    // Game, engine, runtime, Harmony and loader assemblies are skipped too,
                    // leaving the first other assembly, usually the plugin that triggered the
                    // call.
                    if (name == "Assembly-CSharp" || name == "assembly_valheim" || name.StartsWith("Unity", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("System", StringComparison.OrdinalIgnoreCase) || name == "mscorlib" ||
                        name == "0Harmony" || name == "BepInEx.Core") continue;
                    // Formatted as assembly:Type.Method; any exception during the walk returns an
                    // empty string and the suffix is omitted.
                    return name + ":" + declaring.FullName + "." + method.Name;
                }
            }
            catch { }
            return string.Empty;
        }

        private static bool HasPvpBiomeProtection(Player player)
        {
            // Returns false without reflection unless the matching plugin was detected.
            if (!IsInstalled("PvPBiomeDominions") || player == null) return false;
            try
            {
                // Searches every loaded assembly for the tracker type by full name on each call;
                // no result is cached.
                Type tracker = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("PvPBiomeDominions.PvPManagement.PvPSpawnProtectionTracker", false))
                    .FirstOrDefault(type => type != null);
                MethodInfo method = tracker == null ? null : AccessTools.Method(tracker, "HasProtection", new[] { typeof(Player) });
                // True only when the static method exists and returns boolean true; a missing
                // method, non-bool result or any exception yields false.
                return method != null && method.Invoke(null, new object[] { player }) is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        private static void AddRpc(Dictionary<string, RpcCounter> target, string key, int bytes)
        {
            lock (Sync)
            {
                // Creates the counter on first use of a key, so keys only exist for RPCs actually
                // seen this interval.
                if (!target.TryGetValue(key, out RpcCounter counter))
                {
                    counter = new RpcCounter();
                    target[key] = counter;
                }
                counter.Count++;
                // Zero or failed sizes still count the call but add no bytes.
                if (bytes > 0) counter.Bytes += bytes;
            }
        }

        /// <summary>
        /// Called under Sync from WriteSummary; reads the dictionary without locking itself.
        /// </summary>
        private static string TopRpc(Dictionary<string, RpcCounter> source)
        {
            // Ranks by bytes, breaks ties by count, keeps five; an entry prints as
            // key=count/bytesB, for example 7 calls of 840 bytes gives "=7/840B" after the key.
            return string.Join(", ", source
                .OrderByDescending(pair => pair.Value.Bytes)
                .ThenByDescending(pair => pair.Value.Count)
                .Take(5)
                .Select(pair => pair.Key + "=" + pair.Value.Count + "/" + pair.Value.Bytes + "B")
                .ToArray());
        }

        private static int PackageBytes(ZPackage package)
        {
            // Any null package, null array or exception reads as 0 bytes.
            try { return package?.GetArray()?.Length ?? 0; }
            catch { return 0; }
        }

        private static int CountSlots(Inventory inventory)
        {
            // Number of item entries, not grid capacity; null inventory gives 0, an exception
            // gives -1 so a failed read shows in the log.
            try { return inventory?.GetAllItems().Count ?? 0; } catch { return -1; }
        }

        private static int CountUnits(Inventory inventory)
        {
            // Sums stack sizes across items; null entries add 0 and any exception gives -1.
            try { return inventory == null ? 0 : inventory.GetAllItems().Sum(item => item == null ? 0 : item.m_stack); } catch { return -1; }
        }

        private static int CountCoins(Inventory inventory)
        {
            try
            {
                // Coins are found by drop prefab name, so only items spawned from that prefab are
                // summed.
                return inventory == null ? 0 : inventory.GetAllItems()
                    .Where(item => item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins")
                    .Sum(item => item.m_stack);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Each Safe helper returns a neutral default instead of throwing, so logging cannot break
        /// the patched game method.
        /// </summary>
        private static float SafeDamage(HitData hit)
        {
            try { return hit?.GetTotalDamage() ?? 0f; } catch { return 0f; }
        }

        private static float SafeHealth(Character character)
        {
            try { return character?.GetHealth() ?? 0f; } catch { return 0f; }
        }

        private static bool SafePvp(Player player)
        {
            try { return player != null && player.IsPVPEnabled(); } catch { return false; }
        }

        private static long SafeId(Player player)
        {
            try { return player?.GetPlayerID() ?? 0L; } catch { return 0L; }
        }

        private static string SafePlayer(Player player)
        {
            if (player == null) return "<null>";
            // Name and id joined with '#'; "<unknown>" if either call throws.
            try { return player.GetPlayerName() + "#" + player.GetPlayerID(); } catch { return "<unknown>"; }
        }

        private static string SafeBiome(Player player)
        {
            return SafeBiomeValue(player).ToString();
        }

        private static Heightmap.Biome SafeBiomeValue(Player player)
        {
            // Falls back to Biome.None for a null player or any exception.
            try { return player?.GetCurrentBiome() ?? Heightmap.Biome.None; } catch { return Heightmap.Biome.None; }
        }

        private static string Short(string value)
        {
            if (string.IsNullOrEmpty(value)) return "<none>";
            return value.Length <= 8 ? value : value.Substring(0, 8);
        }
    }
}
