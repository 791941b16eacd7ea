/*
 * Harmony patches that tie the bounty system into Valheim's player, character, camera and scene
 * code. Damage is checked on both sides. On the attacker's side, Character.Damage is skipped for
 * player pairs that BountyClient rejects. On the victim's client, RPC_Damage reports accepted hits
 * as valid bounty hits, and a death postfix reports deaths. While BountyUI is visible, player
 * input, attack input and camera updates are skipped. Other patches keep PvP forced for bounty
 * participants, and the last three notify BountyBoardRegistrar when ZNetScene and ObjectDB wake.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BountyHuntercontract
{
    [HarmonyPatch]
    internal static class PlayerSetPvpPatch
    {
        private static MethodBase TargetMethod()
        {
            // Resolves Player.SetPVP by name, so the patch applies whatever the method's
            // visibility.
            return AccessTools.Method(typeof(Player), "SetPVP");
        }

        /// <summary>
        /// Priority.First and HarmonyBefore order this prefix ahead of the patches from the Harmony
        /// id named there.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("Turbero.PvPBiomeDominions")]
        private static bool Prefix(Player __instance, object[] __args)
        {
            // __args passes the original arguments on whole. Returning false makes Harmony skip
            // SetPVP, so the PvP flag stays as it was.
            bool blocked = BountyClient.ShouldBlockPvpDisable(__instance, __args);

            if (blocked)
            {
                BountyClient.LogBlockedPvpDisable();
            }

            return !blocked;
        }
    }

    [HarmonyPatch]
    internal static class CharacterDamagePatch
    {
        // This runs on whoever creates the outgoing hit.
        private static MethodBase TargetMethod()
        {
            // Only the Damage overload taking a single HitData is patched.
            return AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            Player victim = __instance as Player;

            // Non-player victims and null hits pass straight through, so creature combat is
            // untouched.
            if (victim == null || hit == null) return true;

            Character attackerCharacter = null;

            try
            {
                // GetAttacker is looked up by reflection on every hit. Any exception lets the
                // damage proceed rather than block it.
                MethodInfo getAttacker = AccessTools.Method(typeof(HitData), "GetAttacker");
                attackerCharacter = getAttacker?.Invoke(hit, null) as Character;
            }
            catch
            {
                return true;
            }

            Player attacker = attackerCharacter as Player;

            // Hits from creatures, hits with no attacker, and self-damage are not bounty matters
            // and pass.
            if (attacker == null || attacker == victim)
            {
                return true;
            }

            long attackerId = attacker.GetPlayerID();
            long victimId = victim.GetPlayerID();

            string contractId;
            // Three-way answer: false skips Character.Damage so the hit never lands; true lets it
            // through with a log line naming the contract; null lets it through silently.
            bool? allowed = BountyClient.EvaluatePlayerDamage(attackerId, victimId, out contractId);

            if (allowed == false)
            {
                BountyDiagnostics.Detailed(
                    "COMBAT",
                    "Blocked player damage attacker=" + attackerId +
                    " victim=" + victimId + " because they are not an opposing bounty pair.");
                return false;
            }

            if (allowed == true)
            {
                BountyDiagnostics.Detailed(
                    "COMBAT",
                    "Allowed outgoing bounty damage contract=" + contractId +
                    " attacker=" + attackerId + " victim=" + victimId + ".");
            }

            return true;
        }
    }

    [HarmonyPatch]
    internal static class CharacterRpcDamagePatch
    {
        private static MethodBase _targetMethod;

        /// <summary>
        /// Harmony calls Prepare before TargetMethod, and returning false skips this patch
        /// entirely. That is why the method found here is cached for TargetMethod.
        /// </summary>
        private static bool Prepare()
        {
            // Different Valheim builds use different RPC_Damage delegate signatures.
            // Patch the HitData payload generically instead of assuming one exact prefix.
            _targetMethod = typeof(Character)
                .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(candidate =>
                    candidate.Name == "RPC_Damage" &&
                    candidate.GetParameters().Any(parameter => parameter.ParameterType == typeof(HitData)));

            if (_targetMethod == null)
            {
                BountyDiagnostics.Error(
                    "COMBAT",
                    "Could not resolve Character.RPC_Damage(HitData). The update-loop death fallback remains active, but hunter kill credit may be unavailable on this Valheim version.");
                return false;
            }

            BountyDiagnostics.Info("COMBAT", "Resolved victim damage hook: " + _targetMethod + ".");
            return true;
        }

        private static MethodBase TargetMethod()
        {
            return _targetMethod;
        }

        /// <summary>
        /// A void prefix never changes or blocks the hit; it only reports it. Only the client whose
        /// local player is the victim reports.
        /// </summary>
        private static void Prefix(Character __instance, object[] __args)
        {
            Player victim = __instance as Player;
            if (victim == null || victim != Player.m_localPlayer) return;

            // The HitData is taken from __args by type, because its position differs between the
            // signatures Prepare accepts.
            HitData hit = __args.OfType<HitData>().FirstOrDefault();
            if (hit == null) return;

            Character attackerCharacter = null;
            try
            {
                attackerCharacter = AccessTools.Method(typeof(HitData), "GetAttacker")?.Invoke(hit, null) as Character;
            }
            catch (Exception ex)
            {
                // Unlike the outgoing patch, a lookup failure is logged here, and the hit simply
                // goes unreported.
                BountyDiagnostics.Warning("COMBAT", "Could not resolve attacker from RPC_Damage: " + ex.Message);
                return;
            }

            Player attacker = attackerCharacter as Player;
            if (attacker == null || attacker == victim) return;

            long attackerId = attacker.GetPlayerID();
            long victimId = victim.GetPlayerID();
            string contractId;
            bool? allowed = BountyClient.EvaluatePlayerDamage(attackerId, victimId, out contractId);

            // Only an accepted opposing pair is reported with its contract id. False and null from
            // EvaluatePlayerDamage report nothing.
            if (allowed == true)
            {
                BountyDiagnostics.Info(
                    "COMBAT",
                    "Victim received bounty hit through RPC_Damage contract=" + contractId +
                    " attacker=" + attacker.GetPlayerName() + "#" + attackerId +
                    " victim=" + victim.GetPlayerName() + "#" + victimId + ".");
                BountyClient.ReportValidHit(contractId, attackerId, victimId);
            }
        }
    }


    [HarmonyPatch]
    internal static class PlayerDeathPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "OnDeath");
        }

        /// <summary>
        /// Runs after OnDeath. The log line is for the local player only, but ReportLocalDeath is
        /// called for every Player whose OnDeath runs.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                BountyDiagnostics.Info("DEATH", "Local Player.OnDeath fired for " + BountyDiagnostics.LocalIdentity() + ".");
            }

            BountyClient.ReportLocalDeath(__instance);
        }
    }

    [HarmonyPatch]
    internal static class PlayerTakeInputPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "TakeInput");
        }

        /// <summary>
        /// While the board is visible, TakeInput is skipped and reports false to its caller. When
        /// the board is hidden, the original runs unchanged.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!BountyUI.IsVisible)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    internal static class BountyBoardAttackInputPatch
    {
        /// <summary>
        /// Skips attack input handling while the board is open.
        /// </summary>
        private static bool Prefix()
        {
            return !BountyUI.IsVisible;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class BountyBoardCameraInputPatch
    {
        /// <summary>
        /// Skips the camera update while the board is open, so the view stays put.
        /// </summary>
        private static bool Prefix()
        {
            return !BountyUI.IsVisible;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    [HarmonyAfter("Turbero.PvPBiomeDominions")]
    internal static class BountyAbsolutePvpPlayerUpdatePatch
    {
        /// <summary>
        /// Priority.Last together with HarmonyAfter makes this postfix run after the other Harmony
        /// id's Update patch. Forced PvP is therefore reasserted last on each local player update.
        /// The string only labels the log.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                BountyClient.ReassertForcedPvp("Player.Update postfix");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
    [HarmonyAfter("Turbero.PvPBiomeDominions")]
    internal static class BountyAbsolutePvpInventoryGuiPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            BountyClient.ReassertForcedPvp("InventoryGui.UpdateCharacterStats postfix");
        }
    }

    [HarmonyPatch]
    internal static class PvPBiomeDominionsBountyOverridePatch
    {
        private static Type _targetType;
        private static MethodBase _targetMethod;

        /// <summary>
        /// Looks up the other mod's type by full name across all loaded assemblies, passing false
        /// so a missing type yields null instead of throwing. Without SetupPvP, returning false
        /// skips the patch.
        /// </summary>
        private static bool Prepare()
        {
            _targetType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("PvPBiomeDominions.PvPManagement.PlayerUpdatePatch", false))
                .FirstOrDefault(type => type != null);

            _targetMethod = _targetType == null ? null : AccessTools.Method(_targetType, "SetupPvP");

            if (_targetMethod == null)
            {
                BountyDiagnostics.Detailed(
                    "PVE-OVERRIDE",
                    "PvP Biome Dominions SetupPvP was not found; generic absolute PvP enforcement remains active.");
                return false;
            }

            BountyDiagnostics.Info(
                "PVE-OVERRIDE",
                "PvP Biome Dominions detected; biome/ward PvE requests will be converted to PvP for active bounty participants.");
            return true;
        }

        private static MethodBase TargetMethod() => _targetMethod;

        [HarmonyPriority(Priority.First)]
        private static void Prefix(ref bool isPvPOn)
        {
            if (isPvPOn || !BountyClient.IsLocalParticipantInActiveCombat()) return;

            isPvPOn = true;
            BountyClient.LogPveRuleConvertedToPvp("PvPBiomeDominions.SetupPvP");
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneBountyBoardPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            BountyBoardRegistrar.OnZNetSceneReady(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDbBountyBoardPatch
    {
        private static void Postfix()
        {
            BountyBoardRegistrar.OnObjectDbReady();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDbCopyBountyBoardPatch
    {
        /// <summary>
        /// CopyOtherDB also triggers OnObjectDbReady, so the registrar can be notified more than
        /// once and by either ObjectDB path.
        /// </summary>
        private static void Postfix()
        {
            BountyBoardRegistrar.OnObjectDbReady();
        }
    }
}
