/*
 * Names the routed RPCs of the bounty system and wraps Valheim's ZRoutedRpc for registering and
 * sending them. EnsureRegistered binds all 23 names to BountyServer or BountyClient handlers once
 * per ZRoutedRpc instance. Each handler is wrapped so its receipt is recorded for diagnostics
 * before it runs. The Send methods choose the destination peer (the server's id, a given peer, or
 * 0 for everyone) and log every send. IsFromServer lets handlers refuse packets that did not come
 * from the server.
 */
using System;

namespace BountyHuntercontract
{
    internal static class BountyNetwork
    {
        internal const string RpcHello = "BHC_Hello";
        internal const string RpcRequestState = "BHC_RequestState";
        internal const string RpcRequestHistory = "BHC_RequestHistory";
        internal const string RpcState = "BHC_State";
        internal const string RpcHistory = "BHC_History";
        internal const string RpcCreateIntent = "BHC_CreateIntent";
        internal const string RpcReserveReward = "BHC_ReserveReward";
        internal const string RpcReserveConfirmed = "BHC_ReserveConfirmed";
        internal const string RpcAcceptContract = "BHC_AcceptContract";
        internal const string RpcLeaveContract = "BHC_LeaveContract";
        internal const string RpcCancelContract = "BHC_CancelContract";
        internal const string RpcPosition = "BHC_Position";
        internal const string RpcTracking = "BHC_Tracking";
        internal const string RpcCombatHit = "BHC_CombatHit";
        internal const string RpcDeath = "BHC_Death";
        internal const string RpcClaimReward = "BHC_ClaimReward";
        internal const string RpcClaimBond = "BHC_ClaimBond";
        internal const string RpcGrantReward = "BHC_GrantReward";
        internal const string RpcStatus = "BHC_Status";
        internal const string RpcAnnouncement = "BHC_Announcement";
        internal const string RpcPersonalAnnouncement = "BHC_PersonalAnnouncement";
        internal const string RpcAdminCommand = "BHC_AdminCommand";
        internal const string RpcAdminResult = "BHC_AdminResult";

        /// <summary>
        /// The ZRoutedRpc instance handlers were last bound to. It is compared by reference, so a
        /// replaced instance triggers registration again.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        /// <summary>
        /// Goes up by one on each fresh registration, so callers can tell that handlers were bound
        /// to a new instance.
        /// </summary>
        private static int _registrationGeneration;
        internal static int RegistrationGeneration => _registrationGeneration;

        /// <summary>
        /// Returns false while no ZRoutedRpc exists, so callers must retry later, and returns true
        /// with no work when the current instance is already registered. Both the server and the
        /// client handler sets are bound on every peer that calls this, with no role check.
        /// </summary>
        internal static bool EnsureRegistered()
        {
            if (ZRoutedRpc.instance == null) return false;
            if (_registeredInstance == ZRoutedRpc.instance) return true;

            _registeredInstance = ZRoutedRpc.instance;
            _registrationGeneration++;

            Register(RpcHello, BountyServer.RpcHello);
            Register(RpcRequestState, BountyServer.RpcRequestState);
            Register(RpcRequestHistory, BountyServer.RpcRequestHistory);
            Register(RpcCreateIntent, BountyServer.RpcCreateIntent);
            Register(RpcReserveConfirmed, BountyServer.RpcReserveConfirmed);
            Register(RpcAcceptContract, BountyServer.RpcAcceptContract);
            Register(RpcLeaveContract, BountyServer.RpcLeaveContract);
            Register(RpcCancelContract, BountyServer.RpcCancelContract);
            Register(RpcPosition, BountyServer.RpcPosition);
            Register(RpcCombatHit, BountyServer.RpcCombatHit);
            Register(RpcDeath, BountyServer.RpcDeath);
            Register(RpcClaimReward, BountyServer.RpcClaimReward);
            Register(RpcClaimBond, BountyServer.RpcClaimBond);
            Register(RpcAdminCommand, BountyServer.RpcAdminCommand);
            Register(RpcState, BountyClient.RpcState);
            Register(RpcHistory, BountyClient.RpcHistory);
            Register(RpcReserveReward, BountyClient.RpcReserveReward);
            Register(RpcTracking, BountyClient.RpcTracking);
            Register(RpcGrantReward, BountyClient.RpcGrantReward);
            Register(RpcStatus, BountyClient.RpcStatus);
            Register(RpcAnnouncement, BountyClient.RpcAnnouncement);
            Register(RpcPersonalAnnouncement, BountyClient.RpcPersonalAnnouncement);
            Register(RpcAdminResult, BountyClient.RpcAdminResult);

            // The count in this message is a literal and must be kept in step with the Register
            // calls above.
            BountyDiagnostics.Info(
                "RPC",
                "Registered 23 routed RPC handlers. generation=" + _registrationGeneration +
                " role=" + BountyDiagnostics.Role() +
                " serverPeer=" + ZRoutedRpc.instance.GetServerPeerID() + ".");
            return true;
        }

        private static void Register(string name, Action<long, ZPackage> action)
        {
            // The diagnostics record is taken before the handler runs, so a packet is recorded
            // even if the handler then throws.
            Action<long, ZPackage> wrapper = (long sender, ZPackage package) =>
            {
                BountyCompatibilityDiagnostics.RecordRpcReceive(name, sender, package);
                action(sender, package);
            };

            ZRoutedRpc.instance.Register(name, wrapper);
            // The handler's declaring type and method name come from the delegate's reflected
            // Method.
            BountyDiagnostics.Detailed(
                "RPC",
                "Handler registered: " + name + " -> " +
                action.Method.DeclaringType?.Name + "." + action.Method.Name + ".");
        }

        /// <summary>
        /// Targets ZRoutedRpc's server peer id. With no instance, the packet is dropped with a
        /// warning.
        /// </summary>
        internal static void SendToServer(string method, ZPackage package)
        {
            if (ZRoutedRpc.instance == null)
            {
                BountyDiagnostics.Warning("RPC", "Cannot send " + method + " to server: ZRoutedRpc.instance is null.");
                return;
            }

            LogSend("client->server", method, ZRoutedRpc.instance.GetServerPeerID(), package);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.instance.GetServerPeerID(),
                method,
                package);
        }

        internal static void SendToEverybody(string method, ZPackage package)
        {
            if (ZRoutedRpc.instance == null)
            {
                BountyDiagnostics.Warning("RPC", "Cannot broadcast " + method + ": ZRoutedRpc.instance is null.");
                return;
            }

            // 0L is the routed-RPC target for all peers, and it is logged as peer 0.
            LogSend("server->everybody", method, 0L, package);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, method, package);
        }

        /// <summary>
        /// On the server every sender passes. On a client, only a sender equal to the server peer
        /// id passes. Example: with server peer 1234, a packet from 5678 is rejected with a
        /// warning. Returns false without a warning when ZNet or ZRoutedRpc is not up.
        /// </summary>
        internal static bool IsFromServer(long sender)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;

            bool ok = ZNet.instance.IsServer() || sender == ZRoutedRpc.instance.GetServerPeerID();

            if (!ok)
            {
                BountyDiagnostics.Warning(
                    "RPC",
                    "Rejected packet from non-server sender=" + sender +
                    " expected=" + ZRoutedRpc.instance.GetServerPeerID() + ".");
            }

            return ok;
        }

        internal static void SendToPeer(long peerId, string method, ZPackage package)
        {
            if (ZRoutedRpc.instance == null)
            {
                BountyDiagnostics.Warning(
                    "RPC",
                    "Cannot send " + method + " to peer " + peerId + ": ZRoutedRpc.instance is null.");
                return;
            }

            LogSend("server->peer", method, peerId, package);
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, method, package);
        }

        /// <summary>
        /// Records the send first, then logs it. Position and Tracking messages go to the Tracking
        /// category and all others to Detailed, so the two can be filtered separately.
        /// </summary>
        private static void LogSend(string direction, string method, long peer, ZPackage package)
        {
            BountyCompatibilityDiagnostics.RecordRpcSend(direction, method, peer, package);

            string message =
                direction + " method=" + method +
                " peer=" + peer + ".";

            if (method == RpcPosition || method == RpcTracking)
            {
                BountyDiagnostics.Tracking("RPC", message);
            }
            else
            {
                BountyDiagnostics.Detailed("RPC", message);
            }
        }
    }
}
