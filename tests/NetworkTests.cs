/*
 * Checks the plug-in's version check and config sync over loopback TCP. This process either
 * connects as a client to a Server, which is the example assembly run by dotnet in server mode
 * from a temporary folder, or hosts with znet.Host and drives a BarePeer that sends hand-built
 * RPCs. No game loop runs here, so WaitFor pumps znet.Update, and the bare peer's rpc.Update,
 * every 10 ms until the condition holds or 10 seconds pass. Validated peers, ConfigSync and each
 * entry's local base value are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BuffedMonsters;
using BuffedMonsters.Utils;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>
	/// This process is the client or the server; the other side is the example started as a
	/// server, or a bare ZRpc that plays a peer of another version. Loopback only.
	/// </summary>
	public class NetworkTests : GameTest
	{
		public NetworkTests() : base(localPlayer: false)
		{
		}

		/// <summary>
		/// Reads the static ValidatedPeers list from the plug-in's private nested RpcHandlers type.
		/// </summary>
		private static List<ZRpc> ValidatedPeers() => (List<ZRpc>)typeof(VersionCheck).GetNestedType("RpcHandlers", BindingFlags.NonPublic)!
			.GetField("ValidatedPeers")!.GetValue(null)!;

		/// <summary>A bare peer over a loopback connection that records the errors and peer info it gets.</summary>
		private sealed class BarePeer
		{
			public readonly ZRpc rpc;
			public readonly List<int> errors = new();
			public readonly List<long> peerInfos = new();

			public BarePeer(TcpClient client)
			{
				rpc = new ZRpc(new ZSocket(client));
				// Each Error reply adds its code, and each PeerInfo adds the first long of its
				// package.
				rpc.Register<int>("Error", (_, error) => errors.Add(error));
				rpc.Register<ZPackage>("PeerInfo", (_, pkg) => peerInfos.Add(pkg.ReadLong()));
			}

			public void SendVersion(string version)
			{
				ZPackage pkg = new();
				pkg.Write(version);
				// Sends the version string in a package under the RPC name the plug-in's version
				// check uses.
				rpc.Invoke("BuffedMonsters_VersionCheck", pkg);
			}

			public void SendPeerInfo(long uid)
			{
				ZPackage pkg = new();
				pkg.Write(uid);
				rpc.Invoke("PeerInfo", pkg);
			}
		}

		/// <summary>The example started as a dedicated server from a folder of its own.</summary>
		private sealed class Server : IDisposable
		{
			private readonly Process process;
			private readonly StringBuilder output = new();
			public readonly string ConfigPath;
			public readonly int Port;

			public Server(string config = null)
			{
				string folder = Path.Combine(Path.GetTempPath(), "BuffedMonstersServer" + Guid.NewGuid());
				ConfigPath = Path.Combine(folder, "BepInEx", "config", "seltetor.BuffedMonsters.cfg");
				Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
				// The config is written before the process starts so the server reads it from the
				// start.
				if (config != null)
					File.WriteAllText(ConfigPath, config);
				process = Process.Start(new ProcessStartInfo("dotnet", new[] { typeof(World).Assembly.Location, "server", "0" })
				{
					WorkingDirectory = folder,
					RedirectStandardOutput = true
				})!;
				// Output arrives on another thread, so the builder is locked both here and in
				// Output.
				process.OutputDataReceived += (_, line) =>
				{
					lock (output)
						output.AppendLine(line.Data);
				};
				process.BeginOutputReadLine();
				WaitFor(() => Regex.IsMatch(Output, @"Listening on 127\.0\.0\.1:\d+"));
				// The port is not known in advance; it is parsed from the server's listening line.
				Port = int.Parse(Regex.Match(Output, @"Listening on 127\.0\.0\.1:(\d+)").Groups[1].Value);
			}

			public string Output
			{
				get
				{
					lock (output)
						return output.ToString();
				}
			}

			public void Dispose()
			{
				process.Kill();
				// Waiting for exit makes sure the server is gone before the next test starts.
				process.WaitForExit();
			}
		}

		private static string ServerConfig(string locked) =>
			$"[1- ServerSync]\nLock Configuration = {locked}\n[2- General]\nBuff Difficulty = Psychotic\nOverall Damage Multiplier = 0.5\n";

		private static ServerSync.ConfigSync ConfigSync() =>
			(ServerSync.ConfigSync)typeof(Plugin).GetField("_configSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

		private static bool IsSourceOfTruth() => ConfigSync().IsSourceOfTruth;

		/// <summary>
		/// Returns the client's own value that ServerSync keeps for this entry while the server's
		/// value is in force.
		/// </summary>
		private static object LocalBaseValue(BepInEx.Configuration.ConfigEntryBase entry) =>
			((List<ServerSync.OwnConfigEntryBase>)typeof(ServerSync.ConfigSync).GetField("allConfigs", BindingFlags.NonPublic | BindingFlags.Instance)!
				.GetValue(ConfigSync())!).Find(config => config.BaseConfig == entry).LocalBaseValue;

		private void Connect(Server server)
		{
			znet.Connect("127.0.0.1", server.Port);
			WaitFor(() => ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected, znet.Update);
		}

		[Fact]
		public void ClientAndServerOfThisVersion_PassTheVersionCheck()
		{
			using Server server = new();
			Connect(server);
			// Success shows only as this line in the server's log.
			WaitFor(() => server.Output.Contains("Adding peer (127.0.0.1) to validated list.."));
		}

		[Fact]
		public void Server_RefusesAClientOfAnotherVersion_AndItsPeerInfo()
		{
			int port = znet.Host(0);
			BarePeer client = new(new TcpClient("127.0.0.1", port));
			client.SendVersion("1.0.9");
			client.SendPeerInfo(42);
			WaitFor(() => client.errors.Count == 2, () =>
			{
				znet.Update();
				client.rpc.Update();
			});
			// Both the version and the PeerInfo must get error 3, the code the failed-panel test
			// sends, and no peer with uid 42 may be added.
			Assert.Equal(new[] { 3, 3 }, client.errors);
			Assert.Empty(client.peerInfos);
			Assert.Null(znet.GetPeer(42));
		}

		[Fact]
		public void Server_ForgetsAValidatedPeerThatDisconnects()
		{
			int port = znet.Host(0);
			TcpClient connection = new("127.0.0.1", port);
			BarePeer client = new(connection);
			client.SendVersion(Plugin.modVersion);
			WaitFor(() => znet.GetPeers().Count == 1 && ValidatedPeers().Contains(znet.GetPeers()[0].m_rpc), znet.Update);
			ZRpc validated = znet.GetPeers()[0].m_rpc;
			connection.Close();
			WaitFor(() => znet.GetPeers().Count == 0, znet.Update);
			// Closing the socket must remove the validated ZRpc from the list as well as from the
			// peers.
			Assert.DoesNotContain(validated, ValidatedPeers());
		}

		[Fact]
		public void ClientMeetingAServerOfAnotherVersion_ShowsBothVersionsInTheFailedPanel()
		{
			TcpListener listener = new(IPAddress.Loopback, 0);
			listener.Start();
			znet.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			// Here the test plays the server: it accepts ZNet's connection, announces 2.0.0 and
			// sends error 3, after which ZNet drops the peer.
			BarePeer server = new(listener.AcceptTcpClient());
			server.SendVersion("2.0.0");
			server.rpc.Invoke("Error", 3);
			WaitFor(() => znet.GetPeers().Count == 0, znet.Update);
			listener.Stop();

			FejdStartup menu = new GameObject("Menu").AddComponent<FejdStartup>();
			menu.ShowConnectError();
			// The panel shows the installed version and the server's version, and the text's
			// maximum size is set to 25.
			Assert.Equal("ErrorVersion\nBuffedMonsters Installed: 1.1.0\n Needed: 2.0.0", menu.m_connectionFailedError.text);
			Assert.Equal(25, menu.m_connectionFailedError.resizeTextMaxSize);
		}

		[Fact]
		public void ALockedServersSettings_ReachItsClient_AndGiveWayToTheClientsOwnOnDisconnect()
		{
			using Server server = new(ServerConfig("On"));
			Connect(server);
			WaitFor(() => Plugin._buffedDifficulty.Value == BuffedDifficulty.Psychotic, znet.Update);
			Assert.Equal(0.5f, Plugin._baseDamageMultiplier.Value);
			Assert.False(IsSourceOfTruth());

			EditConfig(server.ConfigPath, "Buff Difficulty = Psychotic", "Buff Difficulty = Extreme");
			// An edit to the server's file on disk must reach the connected client.
			WaitFor(() => Plugin._buffedDifficulty.Value == BuffedDifficulty.Extreme, znet.Update);

			znet.Disconnect(znet.GetPeers()[0]);
			// Right after Disconnect, with no waiting, the client's own values must be back and it
			// must be the source of truth again.
			Assert.Equal((BuffedDifficulty.Normal, 0.0999f), (Plugin._buffedDifficulty.Value, Plugin._baseDamageMultiplier.Value));
			Assert.True(IsSourceOfTruth());
		}

		[Fact]
		public void ALockedClientsOwnEdit_WaitsUntilItDisconnects()
		{
			using Server server = new(ServerConfig("On"));
			Connect(server);
			WaitFor(() => Plugin._buffedDifficulty.Value == BuffedDifficulty.Psychotic, znet.Update);

			EditConfig(ConfigPath, "Buff Difficulty = Normal", "Buff Difficulty = Average");
			// The client's own edit must change only its local base value while the server's
			// Psychotic stays in force, and take effect as soon as it disconnects.
			WaitFor(() => Equals(LocalBaseValue(Plugin._buffedDifficulty), BuffedDifficulty.Average));
			Assert.Equal(BuffedDifficulty.Psychotic, Plugin._buffedDifficulty.Value);

			znet.Disconnect(znet.GetPeers()[0]);
			Assert.Equal(BuffedDifficulty.Average, Plugin._buffedDifficulty.Value);
		}

		[Fact]
		public void WithTheLockOff_AClientKeepsItsOwnSettings()
		{
			using Server server = new(ServerConfig("Off"));
			Connect(server);
			// With the lock off the client stops being the source of truth, yet keeps its own
			// values.
			WaitFor(() => !IsSourceOfTruth(), znet.Update);
			Assert.Equal((BuffedDifficulty.Normal, 0.0999f), (Plugin._buffedDifficulty.Value, Plugin._baseDamageMultiplier.Value));
		}
	}
}
