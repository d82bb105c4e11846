using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each test loads the plug-in with a new config file, as the example does, and builds the
	/// example's world; the plug-in's state is static, so tests run one at a time.
	/// </summary>
	public abstract class GameTest : IDisposable
	{
		protected static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, "seltetor.BuffedMonsters.cfg");
		protected readonly GameObject plugin;
		protected readonly ZNet znet;

		protected GameTest(bool localPlayer = true)
		{
			Directory.CreateDirectory(Paths.ConfigPath);
			File.Delete(ConfigPath);
			plugin = World.LoadPlugin();
			znet = World.Build(localPlayer);
		}

		public void Dispose()
		{
			foreach (ZNetPeer peer in znet.GetPeers().ToArray())
				znet.Disconnect(peer);
			foreach (Character character in Character.s_characters.ToArray())
				Object.Destroy(character.gameObject);
			Character.s_characters.Clear();
			Player.m_localPlayer = null;
			Object.Destroy(plugin);
		}

		protected static void WaitFor(Func<bool> condition, Action meanwhile = null)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < 10000)
			{
				meanwhile?.Invoke();
				Thread.Sleep(10);
			}
			Assert.True(condition());
		}

		protected static void EditConfig(string path, string from, string to) =>
			File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
	}
}
