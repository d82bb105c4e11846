/*
 * Runs the plug-in inside a small built world in one of three modes, picked by the first argument.
 * The single-player session spawns creatures and bosses and prints what the HUD, the level effects
 * and the damage show. The server handles network traffic until it is killed. The client connects,
 * stays a few seconds and then disconnects. Every mode loads the plug-in before building the world
 * and prints the two settings at each stage, so the client's output shows them before, during and
 * after the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BuffedMonsters;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
	/// <summary>
	/// Plays the game's part: a short single-player session (no arguments), a dedicated server
	/// (server PORT) or a client that connects to one (client HOST PORT).
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			// Any other first argument, or none, starts the session; the port and host are read
			// unchecked, so a missing or non-numeric one throws.
			switch (args.FirstOrDefault())
			{
				case "server":
					Server(int.Parse(args[1]));
					break;
				case "client":
					Client(args[1], int.Parse(args[2]));
					break;
				default:
					Session();
					break;
			}
		}

		private static void Session()
		{
			GameObject plugin = World.LoadPlugin();
			World.Build(localPlayer: true);
			PrintSettings();
			Player player = Player.m_localPlayer;
			foreach (string name in World.Creatures)
				Print(World.Spawn(name, new Vector3(5, 0, 5)));
			foreach (string name in World.Bosses)
			{
				Character boss = World.Spawn(name, new Vector3(20, 0, 0));
				Print(boss);
				// m_instances keeps creation order, so every instance past this count was made
				// while the boss was being hit.
				int before = ZNetScene.instance.m_instances.Count;
				while (boss.GetHealth() > 0)
					boss.RPC_Damage(player.GetZDOID().m_userID, new HitData { m_damage = boss.GetMaxHealth() * 0.002f, m_attacker = player });
				Console.WriteLine("  hit down to 0: summoned " + Counts(ZNetScene.instance.m_instances.Skip(before).Select(view => view.gameObject.name))
					+ "; triggers " + Counts(boss.GetComponent<ZSyncAnimation>().m_triggers));
			}
			Character eikthyr = World.Spawn("Eikthyr", new Vector3(2, 0, 0));
			float health = player.GetHealth();
			player.RPC_Damage(eikthyr.GetZDOID().m_userID, new HitData { m_damage = 10, m_attacker = eikthyr });
			Console.WriteLine($"Eikthyr hits the player for 10: the player loses {health - player.GetHealth():F2} health");
			string configPath = plugin.GetComponent<Plugin>().Config.ConfigFilePath;
			Object.Destroy(plugin);
			Console.WriteLine("Config saved to " + configPath);
		}

		private static void Server(int port)
		{
			World.LoadPlugin();
			ZNet znet = World.Build(localPlayer: false);
			PrintSettings();
			Console.WriteLine($"Listening on 127.0.0.1:{znet.Host(port)}");
			while (true)
			{
				znet.Update();
				Thread.Sleep(10);
			}
		}

		private static void Client(string host, int port)
		{
			GameObject plugin = World.LoadPlugin();
			ZNet znet = World.Build(localPlayer: false);
			FejdStartup menu = new GameObject("Menu").AddComponent<FejdStartup>();
			PrintSettings();
			znet.Connect(host, port);
			// If Connect failed, no peer was added and Run returns at once; the status becomes
			// Connected only when the server's PeerInfo answer arrives during Run.
			Run(znet, 1000);
			if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
			{
				menu.ShowConnectError();
				Console.WriteLine("Connection failed:\n" + menu.m_connectionFailedError.text);
				return;
			}
			Console.WriteLine("Connected; running with:");
			PrintSettings();
			Run(znet, 3000);
			Console.WriteLine("Still connected; running with:");
			PrintSettings();
			znet.Disconnect(znet.GetPeers()[0]);
			Console.WriteLine("Disconnected; running with:");
			PrintSettings();
			Object.Destroy(plugin);
		}

		private static void Run(ZNet znet, int milliseconds)
		{
			for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end && znet.GetPeers().Count > 0;)
			{
				znet.Update();
				Thread.Sleep(10);
			}
		}

		private static void PrintSettings() =>
			Console.WriteLine($"Buff Difficulty = {Plugin._buffedDifficulty.Value}, Overall Damage Multiplier = {Plugin._baseDamageMultiplier.Value}");

		/// <summary>What the HUD and the level effects show for the character.</summary>
		private static void Print(Character character)
		{
			// This creates a hud for any creature that has none and sets its stars, so the lookup
			// below finds this character.
			EnemyHud.instance.UpdateHuds(Player.m_localPlayer, null, 0.1f);
			EnemyHud.HudData hud = EnemyHud.instance.m_huds[character];
			int stars = hud.m_level3.gameObject.activeSelf ? 2 : hud.m_level2.gameObject.activeSelf ? 1 : 0;
			float size = character.transform.localScale.x;
			// FindIndex gives -1 where the size matches no setup, as at level 1, so the tier is 1;
			// size 1.2 matches index 1, giving tier 3.
			int tier = character.GetComponent<LevelEffects>().m_levelSetups.FindIndex(setup => setup.m_scale == size) + 2;
			Console.WriteLine($"{character.gameObject.name}: level {character.GetLevel()}, max health {character.GetMaxHealth():F0}, " +
				$"HUD stars {stars}, visual tier {Math.Max(tier, 1)} (size {size:F1})");
		}

		private static string Counts(IEnumerable<string> names) =>
			string.Join(", ", names.GroupBy(name => name).Select(group => $"{group.Count()} {group.Key}"));
	}
}
