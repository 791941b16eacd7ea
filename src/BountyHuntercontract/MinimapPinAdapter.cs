using System;
using UnityEngine;

namespace BountyHuntercontract
{
    /// <summary>
    /// Pins are handed out as plain objects, so the callers hold them without depending on the
    /// minimap's pin type.
    /// </summary>
    internal static class MinimapPinAdapter
    {
        internal static object AddPin(Vector3 position, string label)
        {
            if (Minimap.instance == null) return null;
            try
            {
                return Minimap.instance.AddPin(position, Minimap.PinType.Player, label, false, false);
            }
            catch (Exception exception)
            {
                BountyDiagnostics.Warning("TRACK", "Could not add map pin: " + exception.Message);
                return null;
            }
        }

        internal static void RemovePin(object pin)
        {
            if (Minimap.instance != null && pin is Minimap.PinData data) Minimap.instance.RemovePin(data);
        }
    }
}
