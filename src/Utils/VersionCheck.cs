/*
 * Runs a version handshake on each new connection, where both sides register a version RPC and
 * send their own version string. The receiver compares the strings exactly. A server adds matching
 * peers to ValidatedPeers and sends others an Error RPC, while a client stores the mismatch text
 * for the connect error screen. On the server, peer info from a peer missing from the list is
 * refused, and a disconnect removes the peer from the list.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BuffedMonsters.Utils
{
	[HarmonyPatch]
	internal class VersionCheck
	{
		[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
		[HarmonyPrefix]
		private static void OnNewConnection_Prefix(ZNetPeer peer, ref ZNet __instance)
		{
			Logging.LogDebug("Registering version RPC Handler..");
			// Registered before sending, so the remote side's own version message finds a handler
			// here.
			peer.m_rpc.Register<ZPackage>(@"BuffedMonsters_VersionCheck", RpcHandlers.RPC_BuffedMonsters_Version);
			Logging.LogDebug("Invoking version check..");
			ZPackage vpackage = new ZPackage();
			vpackage.Write(Plugin.modVersion);
			peer.m_rpc.Invoke(@"BuffedMonsters_VersionCheck", vpackage);
		}

		[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
		[HarmonyPostfix]
		private static void ShowConnectError_Postfix(FejdStartup __instance)
		{
			if (!__instance.m_connectionFailedPanel.activeSelf)
			{
				return;
			}
			__instance.m_connectionFailedError.resizeTextMaxSize = 25;
			__instance.m_connectionFailedError.resizeTextMinSize = 15;
			// Appends the stored mismatch text, which stays empty when versions matched.
			__instance.m_connectionFailedError.text += "\n" + Plugin.connectionError;
		}
        
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        [HarmonyPrefix]
        private static void Disconnect_Prefix(ZNetPeer peer, ref ZNet __instance)
        {
	        //After testing, still need to removed peer from validated Peers depending if there were already connected before as peer
	        if(!__instance.IsServer()) return;
	        Logging.LogInfo($"Peer ({peer.m_rpc.m_socket.GetHostName()}) disconnected, removing from validated list..");
	        RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static class RpcPeerInfoPatch
        {
	        private static bool Prefix(ZRpc rpc, ref ZNet __instance)
	        {
		        // Clients and validated peers pass, and a peer whose version message never arrived
		        // is refused here, before the game handles its peer info.
		        if (!__instance.IsServer() || RpcHandlers.ValidatedPeers.Contains(rpc)) return true;
		        Logging.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) never sent version or couldn't due to previous disconnect, disconnecting..");
		        // Returning false skips the game's peer info handling for this peer.
		        rpc.Invoke(@"Error", (int)ZNet.ConnectionStatus.ErrorVersion);
		        return false;
	        }
	        
	        private static void Postfix()
	        {
		        // After peer info is handled, asks the server peer for an admin sync over a routed
		        // RPC.
		        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), @"RequestAdminSync", new ZPackage());
	        }
        }
        
        private static class RpcHandlers
        {
	        /// <summary>
	        /// ZRpc objects of connections whose version matched, kept only on the server.
	        /// </summary>
	        public static readonly List<ZRpc> ValidatedPeers = [];

	        public static void RPC_BuffedMonsters_Version(ZRpc rpc, ZPackage pkg)
	        {
		        string remoteVersion = pkg.ReadString();
		        Logging.LogInfo($"Version check, local: {Plugin.modVersion}, remote: {remoteVersion}");
		        if (remoteVersion != Plugin.modVersion)
		        {
			        Plugin.connectionError = $"BuffedMonsters Installed: {Plugin.modVersion}\n Needed: {remoteVersion}";
			        // A client keeps the text for the error screen and leaves refusing the
			        // connection to the server.
			        if (!ZNet.instance.IsServer())
			        {
				        return;
			        }
			        Logging.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) has incompatible version, disconnecting..");
			        rpc.Invoke(@"Error", (int)ZNet.ConnectionStatus.ErrorVersion);
		        }
		        else
		        {

			        if (!ZNet.instance.IsServer())
			        {
				        Logging.LogInfo("Received same version from server.");
				        return;
			        }
			        Logging.LogInfo($"Adding peer ({rpc.m_socket.GetHostName()}) to validated list..");
			        ValidatedPeers.Add(rpc);
		        }
	        }
        }
	}
}
