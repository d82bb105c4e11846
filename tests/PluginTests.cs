/*
 * Checks the plugin through its config file and Harmony patches: startup writes the expected
 * settings and patches a fixed method set, destroying the plugin saves changes and removes all
 * patches, and live file edits reach the static settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BuffedMonsters;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
	public class PluginTests : GameTest
	{
		/// <summary>
		/// Names are sorted so the comparison ignores patch order, and the list is empty once all
		/// patches are removed.
		/// </summary>
		private static string[] PatchedMethods() =>
			new Harmony("seltetor.BuffedMonsters").GetPatchedMethods().Select(method => method.DeclaringType!.Name + "." + method.Name).OrderBy(name => name).ToArray();

		[Fact]
		public void Start_BindsSyncedSettings_AppliesEveryPatch_AndDestroySavesAndUnpatches()
		{
			string text = File.ReadAllText(ConfigPath);
			Assert.Contains("Lock Configuration = On", text);
			Assert.Contains("Buff Difficulty = Normal", text);
			Assert.Contains("Overall Damage Multiplier = 0.0999", text);
			Assert.Equal(3, Regex.Matches(text, @"\[Synced with Server\]\r?\n").Count);
			Assert.Equal(new[]
			{
				"Character.Awake", "Character.RPC_Damage", "Character.SetupMaxHealth", "EnemyHud.UpdateHuds",
				"FejdStartup.ShowConnectError", "LevelEffects.GetColorChanges", "LevelEffects.SetupLevelVisualization",
				"MonsterAI.OnDamaged", "ZNet.Awake", "ZNet.Disconnect", "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo"
			}, PatchedMethods());

			// A non-default value set first lets the file check below prove that destroying the
			// plugin saved it.
			Plugin._buffedDifficulty.Value = BuffedDifficulty.Nightmare;
			Object.Destroy(plugin);
			Assert.Contains("Buff Difficulty = Nightmare", File.ReadAllText(ConfigPath));
			Assert.Empty(PatchedMethods());
		}

		[Fact]
		public void EditedConfigFile_ReachesTheNextSpawn_AndTheMultiplierIsClamped()
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
			EditConfig(ConfigPath, "Buff Difficulty = Normal", "Buff Difficulty = Psychotic");
			EditConfig(ConfigPath, "Overall Damage Multiplier = 0.0999", "Overall Damage Multiplier = 5");
			// Writing 5 must read back as 1, so the multiplier is capped at 1.
			WaitFor(() => Plugin._buffedDifficulty.Value == BuffedDifficulty.Psychotic && Plugin._baseDamageMultiplier.Value == 1f);
			Assert.Equal(500 * 72, World.Spawn("Eikthyr", default).GetMaxHealth());
		}

		[Fact]
		public void ConfigValueThatDoesNotParse_IsSkipped()
		{
			EditConfig(ConfigPath, "Buff Difficulty = Normal", "Buff Difficulty = Hard");
			EditConfig(ConfigPath, "Overall Damage Multiplier = 0.0999", "Overall Damage Multiplier = 0.5");
			// Waiting on the multiplier proves the file was reloaded before checking that the
			// unparsable difficulty left Normal.
			WaitFor(() => Plugin._baseDamageMultiplier.Value == 0.5f);
			Assert.Equal(BuffedDifficulty.Normal, Plugin._buffedDifficulty.Value);
		}
	}
}
