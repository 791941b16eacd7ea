/*
 * Writes the plug-in's messages to the BepInEx log as "[TAG] message" and decides for each level
 * whether a line is written. Info lines need the runtime debug switch, detailed logging or
 * compatibility diagnostics. Detailed lines need the switch or detailed logging. Tracking lines
 * depend only on the tracking toggle. Warnings and errors are always written. The remaining
 * helpers build the identity, role and position texts that callers put into messages.
 */
using System;
using UnityEngine;

namespace BountyHuntercontract
{
    /// <summary>
    /// Every log line goes through here as "[TAG] message", so the config toggles and the
    /// runtime debug switch decide in one place what reaches the BepInEx log.
    /// </summary>
    internal static class BountyDiagnostics
    {
        /// <summary>
        /// A process-wide switch that starts off and is not a config entry, so it is lost when the
        /// game restarts.
        /// </summary>
        private static bool _runtimeDebug;

        internal static bool RuntimeDebugEnabled => _runtimeDebug;

        // These are the three inputs that 'bhc debug status' reports.
        internal static bool DiagnosticModeEnabled =>
            _runtimeDebug ||
            BountyHuntercontractPlugin.DetailedLogging?.Value == BountyHuntercontractPlugin.Toggle.On ||
            BountyHuntercontractPlugin.CompatibilityDiagnostics?.Value == BountyHuntercontractPlugin.Toggle.On;

        /// <summary>
        /// Unlike DiagnosticModeEnabled, compatibility diagnostics alone does not let Detailed
        /// lines through.
        /// </summary>
        private static bool DetailedEnabled =>
            _runtimeDebug || BountyHuntercontractPlugin.DetailedLogging?.Value == BountyHuntercontractPlugin.Toggle.On;

        internal static void SetRuntimeDebug(bool enabled)
        {
            _runtimeDebug = enabled;
        }

        internal static void Info(string tag, string message)
        {
            if (DiagnosticModeEnabled) BountyHuntercontractPlugin.Log.LogInfo(Line(tag, message));
        }

        internal static void Detailed(string tag, string message)
        {
            if (DetailedEnabled) BountyHuntercontractPlugin.Log.LogInfo(Line(tag, message));
        }

        internal static void Tracking(string tag, string message)
        {
            // Tracking ignores the runtime debug switch; only its own toggle counts.
            if (BountyHuntercontractPlugin.TrackingLogging?.Value == BountyHuntercontractPlugin.Toggle.On) BountyHuntercontractPlugin.Log.LogInfo(Line(tag, message));
        }

        // Warnings and errors are never filtered, because they report something that went wrong.
        internal static void Warning(string tag, string message)
        {
            BountyHuntercontractPlugin.Log.LogWarning(Line(tag, message));
        }

        internal static void Error(string tag, string message)
        {
            BountyHuntercontractPlugin.Log.LogError(Line(tag, message));
        }

        internal static void Error(string tag, Exception exception, string message)
        {
            BountyHuntercontractPlugin.Log.LogError(Line(tag, message + " " + exception));
        }

        internal static string LocalIdentity()
        {
            Player player = Player.m_localPlayer;
            // A player named Alice with ID 1001 gives "Alice#1001".
            return player == null ? "no local player" : player.GetPlayerName() + "#" + player.GetPlayerID();
        }

        internal static string Role()
        {
            // With no ZNet instance yet, this reports "client".
            return ZNet.instance != null && ZNet.instance.IsServer() ? "server" : "client";
        }

        internal static string Format(Vector3 position)
        {
            // Each axis gets one decimal in the current culture's format, so (12.34, 0, -3.06)
            // gives "(12.3, 0.0, -3.1)".
            return "(" + position.x.ToString("0.0") + ", " + position.y.ToString("0.0") + ", " + position.z.ToString("0.0") + ")";
        }

        private static string Line(string tag, string message)
        {
            return "[" + tag + "] " + message;
        }
    }
}
