/*
 * Once networking is registered, this Unity component advances the server and then the client
 * bounty logic each frame, using unscaled delta time. In diagnostic mode it also reruns board
 * registration every five seconds.
 */
using UnityEngine;

namespace BountyHuntercontract
{
    internal sealed class BountyRuntime : MonoBehaviour
    {
        private float _boardDiagnosticTimer;

        private void Update()
        {
            if (!BountyNetwork.EnsureRegistered())
                return;

            BountyServer.Update(Time.unscaledDeltaTime);
            BountyClient.Update(Time.unscaledDeltaTime);

            if (BountyDiagnostics.DiagnosticModeEnabled)
            {
                _boardDiagnosticTimer += Time.unscaledDeltaTime;
                if (_boardDiagnosticTimer >= 5f)
                {
                    _boardDiagnosticTimer = 0f;
                    BountyBoardRegistrar.OnObjectDbReady();
                }
            }
            else
            {
                // The timer restarts from zero whenever diagnostics are switched back on.
                _boardDiagnosticTimer = 0f;
            }
        }
    }
}
