/*
 * Drives compatibility diagnostics once per frame with real elapsed time.
 */
using UnityEngine;

namespace BountyHuntercontract
{
    internal sealed class BountyCompatibilityMonitor : MonoBehaviour
    {
        private void Update()
        {
            // Unscaled time, so setting Time.timeScale to zero doesn't stall it.
            BountyCompatibilityDiagnostics.Update(Time.unscaledDeltaTime);
        }
    }
}
