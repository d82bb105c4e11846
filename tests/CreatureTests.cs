/*
 * Checks the plug-in's changes to creatures in the example world. Each test spawns prefabs with
 * World.Spawn, then acts on a Character, its LevelEffects, the EnemyHud or a boss, and asserts
 * what the plug-in produced. Hit and HitDown deal damage through RPC_Damage and read health back.
 * DifficultyHandlers counts the subscribers to the difficulty setting's SettingChanged event, so a
 * test can show that spawning or hitting adds none. Tests that need the game's own values clear
 * Player.m_localPlayer before spawning, since the base constructor is called with localPlayer left
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BuffedMonsters;
using BuffedMonsters.Utils;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class CreatureTests : GameTest
	{
		/// <summary>
		/// Returns how much health the target lost from one hit of 10 by the attacker, taken as
		/// health before minus health after.
		/// </summary>
		private static float Hit(Character target, Character attacker)
		{
			float health = target.GetHealth();
			target.RPC_Damage(0, new HitData { m_damage = 10, m_attacker = attacker });
			return health - target.GetHealth();
		}

		/// <summary>
		/// Reads the private delegate behind ConfigEntry's SettingChanged event and counts its
		/// invocation list; with no subscriber the field is null and this call throws.
		/// </summary>
		private static int DifficultyHandlers() =>
			((Delegate)typeof(ConfigEntry<BuffedDifficulty>).GetField("SettingChanged", BindingFlags.NonPublic | BindingFlags.Instance)
				.GetValue(Plugin._buffedDifficulty)).GetInvocationList().Length;

		/// <summary>Hits the boss from full health to none in steps of 0.2% and gives its health at each trigger.</summary>
		private static List<float> HitDown(Character boss)
		{
			// Records the health percentage after each hit that added an animation trigger, so
			// each entry is the health just past a threshold.
			List<float> atTrigger = new();
			List<string> triggers = boss.GetComponent<ZSyncAnimation>().m_triggers;
			while (boss.GetHealth() > 0)
			{
				int count = triggers.Count;
				// Each hit is 0.2% of the boss's maximum health, which sets how finely a trigger's
				// health can be located.
				boss.RPC_Damage(0, new HitData { m_damage = boss.GetMaxHealth() * 0.002f, m_attacker = Player.m_localPlayer });
				if (triggers.Count > count)
					atTrigger.Add(boss.GetHealthPercentage());
			}
			return atTrigger;
		}

		[Fact]
		public void Spawns_RollALevelByWeightOnce_AndSendTheirZdoToAll()
		{
			// The ranges of 100 to 200 at levels 8 to 10 and 380 to 520 at levels 5 to 7 in 1000
			// spawns centre on about 15% and 45% of spawns.
			int[] levels = Enumerable.Range(0, 1000).Select(_ => World.Spawn("Boar", default).GetLevel()).ToArray();
			Assert.All(levels, level => Assert.InRange(level, 1, 10));
			Assert.InRange(levels.Count(level => level >= 8), 100, 200);
			Assert.InRange(levels.Count(level => level is >= 5 and <= 7), 380, 520);

			Character boar = World.Spawn("Boar", default);
			// The new boar's ZDO must be queued for forced sending to ZNetView.Everybody.
			Assert.Contains(new KeyValuePair<long, ZDOID>(ZNetView.Everybody, boar.GetZDOID()), ZDOMan.instance.m_forceSent);
			boar.SetLevel(3);
			// Running Awake again after SetLevel(3) must keep level 3, so the level is not rolled
			// a second time.
			boar.Awake();
			Assert.Equal(3, boar.GetLevel());
		}

		[Fact]
		public void WithoutALocalPlayer_LevelAndHealthAreTheGames()
		{
			Player.m_localPlayer = null;
			Character troll = World.Spawn("Troll", default);
			// These are the game's own troll values that the difficulty test scales.
			Assert.Equal(1, troll.GetLevel());
			Assert.Equal(600, troll.GetMaxHealth());
		}

		[Theory]
		[InlineData(BuffedDifficulty.Normal, 2)]
		[InlineData(BuffedDifficulty.Average, 6)]
		[InlineData(BuffedDifficulty.Extreme, 12)]
		[InlineData(BuffedDifficulty.Nightmare, 30)]
		[InlineData(BuffedDifficulty.Psychotic, 72)]
		public void MaxHealth_ScalesByDifficulty_NonBossesByLevel_BonemassAt65Percent(BuffedDifficulty difficulty, float scale)
		{
			Plugin._buffedDifficulty.Value = difficulty;
			Character troll = World.Spawn("Troll", default);
			// A troll's health is 600 × scale × level / 2; at Average (scale 6) and level 4 that
			// is 600 × 6 × 4 / 2 = 7200. Bosses ignore level: Eikthyr is 500 × scale, and Bonemass
			// at Normal is 5000 × 2 × 0.65 = 6500.
			Assert.Equal(600 * scale * troll.GetLevel() / 2, troll.GetMaxHealth(), 0.01f);
			Assert.Equal(500 * scale, World.Spawn("Eikthyr", default).GetMaxHealth(), 0.01f);
			Assert.Equal(5000 * scale * 0.65f, World.Spawn("Bonemass", default).GetMaxHealth(), 0.1f);

			int handlers = DifficultyHandlers();
			World.Spawn("Troll", default);
			Assert.Equal(handlers, DifficultyHandlers());
		}

		[Fact]
		public void BossHits_AreMultiplied_OtherHitsAreNot()
		{
			Plugin._buffedDifficulty.Value = BuffedDifficulty.Average;
			Player player = Player.m_localPlayer;
			Character eikthyr = World.Spawn("Eikthyr", default);
			// At Average, Eikthyr's hit of 10 becomes 10 × 2 × 2 × 3 × 0.0999 ≈ 11.99, where
			// 0.0999 is the client's default Overall Damage Multiplier.
			Assert.Equal(10 * 2 * 2 * 3 * 0.0999f, Hit(player, eikthyr), 0.001f);
			int handlers = DifficultyHandlers();
			Hit(player, eikthyr);
			Assert.Equal(handlers, DifficultyHandlers());
			Assert.Equal(10, Hit(player, World.Spawn("Troll", default)), 0.001f);
			// With m_name set to "Eikthyr", the same character's hit is no longer scaled, so the
			// multiplier depends on m_name's value.
			eikthyr.m_name = "Eikthyr";
			Assert.Equal(10, Hit(player, eikthyr), 0.001f);
		}

		[Theory]
		[InlineData(4, 1f)]
		[InlineData(5, 1.1f)]
		[InlineData(7, 1.1f)]
		[InlineData(8, 1.2f)]
		[InlineData(10, 1.2f)]
		[InlineData(11, 1f)]
		public void LevelVisuals_ShowTheTier(int level, float size)
		{
			Player.m_localPlayer = null;
			Character boar = World.Spawn("Boar", default);
			boar.SetLevel(level);
			LevelEffects levelEffects = boar.GetComponent<LevelEffects>();
			levelEffects.SetupLevelVisualization(level);
			// Levels 5 to 7 scale by 1.1 and levels 8 to 10 by 1.2; level 4 and level 11 stay at
			// 1.
			Assert.Equal(size, boar.transform.localScale.x);
		}

		[Fact]
		public void LevelVisuals_TintAMaterialSharedPerNameAndTier_AndTheTiersColoursStay()
		{
			Player.m_localPlayer = null;
			LevelEffects[] boars = { World.Spawn("Boar", default).GetComponent<LevelEffects>(), World.Spawn("Boar", default).GetComponent<LevelEffects>() };
			foreach (LevelEffects levelEffects in boars)
			{
				levelEffects.m_character.SetLevel(6);
				levelEffects.SetupLevelVisualization(6);
			}
			Material material = boars[0].m_mainRender.sharedMaterials[0];
			// Both level-6 boars must hold the same tinted material instance, while the prefab's
			// material keeps hue 0, so the tint goes on a new material.
			Assert.Same(material, boars[1].m_mainRender.sharedMaterials[0]);
			Assert.Equal(0.1f, material.GetFloat("_Hue"));
			Assert.Equal(0f, ZNetScene.instance.GetPrefab("Boar").GetComponent<Renderer>().sharedMaterials[0].GetFloat("_Hue"));
			Assert.True(boars[0].m_levelSetups[0].m_enableObject.activeSelf);

			boars[0].GetColorChanges(out float hue, out float saturation, out float value);
			// The tier's colour changes must still read 0.1, 0.2 and 0.3 after setup.
			Assert.Equal((0.1f, 0.2f, 0.3f), (hue, saturation, value));
		}

		[Fact]
		public void TooFewLevelSetups_LeaveTheGamesOwnVisuals()
		{
			Player.m_localPlayer = null;
			// Spawned copies share this list object, because Instantiate copies the field's
			// reference.
			ZNetScene.instance.GetPrefab("Boar").GetComponent<LevelEffects>().m_levelSetups.RemoveAt(1);
			LevelEffects levelEffects = World.Spawn("Boar", default).GetComponent<LevelEffects>();
			levelEffects.m_character.SetLevel(9);
			levelEffects.SetupLevelVisualization(9);
			// With one level setup removed, a level-9 boar keeps scale 1 and hue 0.
			Assert.Equal(1f, levelEffects.transform.localScale.x);
			levelEffects.GetColorChanges(out float hue, out _, out _);
			Assert.Equal(0f, hue);
		}

		[Fact]
		public void HudStars_SecondFromLevel5_ThirdFromLevel8()
		{
			Dictionary<int, Character> boars = new[] { 4, 5, 7, 8 }.ToDictionary(level => level, _ => World.Spawn("Boar", default));
			foreach (KeyValuePair<int, Character> boar in boars)
				boar.Value.SetLevel(boar.Key);
			EnemyHud.instance.UpdateHuds(Player.m_localPlayer, null, 0.1f);
			// Levels 4, 5, 7 and 8 expect no stars, the second star, the second star, and both
			// stars.
			Assert.Equal(new[] { (false, false), (true, false), (true, false), (true, true) },
				boars.Values.Select(boar => EnemyHud.instance.m_huds[boar]).Select(hud => (hud.m_level2.gameObject.activeSelf, hud.m_level3.gameObject.activeSelf)));
		}

		[Theory]
		[InlineData("Eikthyr", "Neck", "fx_summon_skeleton", "Jump", new[] { 0.84f, 0.85f, 0.59f, 0.6f, 0.29f, 0.3f })]
		[InlineData("gd_king", "Spawner_GreydwarfNest", "fx_bossstone_activate_Eikthyr", "scream", new[] { 0.742f, 0.75f, 0.292f, 0.3f })]
		[InlineData("Dragon", "Hatchling", "fx_summon_skeleton", "taunt", new[] { 0.794f, 0.8f, 0.494f, 0.5f, 0.194f, 0.2f })]
		[InlineData("GoblinKing", "BonePileSpawner", "fx_bossstone_activate_Eikthyr", "Taunt", new[] { 0.846f, 0.85f, 0.596f, 0.6f, 0.296f, 0.3f })]
		public void Bosses_SummonHelpWithItsEffect_InEachHealthBand(string boss, string summon, string effect, string trigger, float[] bands)
		{
			Character character = World.Spawn(boss, new Vector3(100, 0, 100));
			int before = ZNetScene.instance.m_instances.Count;
			List<float> atTrigger = HitDown(character);

			(float low, float high)[] ranges = Enumerable.Range(0, bands.Length / 2).Select(i => (bands[2 * i], bands[2 * i + 1])).ToArray();
			// Every trigger must fall inside some band within 1e-4, and every band must catch at
			// least one trigger.
			Assert.All(atTrigger, health => Assert.Contains(ranges, range => health >= range.low - 1e-4 && health <= range.high + 1e-4));
			Assert.All(ranges, range => Assert.Contains(atTrigger, health => health >= range.low && health <= range.high));
			Assert.All(character.GetComponent<ZSyncAnimation>().m_triggers, name => Assert.Equal(trigger, name));
			// Only instances created during the hits are kept; Instantiate copies the prefab's
			// name, so the names match prefab names.
			string[] summoned = ZNetScene.instance.m_instances.Skip(before).Select(view => view.gameObject.name).ToArray();
			Assert.Equal(atTrigger.Count, summoned.Count(name => name == summon));
			// Eikthyr plays its effect twice per summon and the other bosses play it once.
			Assert.Equal(summoned.Count(name => name == summon), summoned.Count(name => name == effect) / (boss == "Eikthyr" ? 2 : 1));
		}

		[Fact]
		public void EikthyrsNecksAndBoars_HuntThePlayer()
		{
			Character eikthyr = World.Spawn("Eikthyr", default);
			int before = ZNetScene.instance.m_instances.Count;
			HitDown(eikthyr);
			ZNetView[] summoned = ZNetScene.instance.m_instances.Skip(before).Where(view => view.gameObject.name is "Neck" or "Boar").ToArray();
			// Each trigger must add two creatures, Necks and Boars taken together.
			Assert.Equal(2 * eikthyr.GetComponent<ZSyncAnimation>().m_triggers.Count, summoned.Length);
			Assert.All(summoned, view => Assert.True(view.GetComponent<MonsterAI>().m_enableHuntPlayer));
			// The Neck prefab keeps the flag off, so hunting is turned on only on the copies.
			Assert.False(ZNetScene.instance.GetPrefab("Neck").GetComponent<MonsterAI>().m_enableHuntPlayer);
		}

		[Fact]
		public void ElderNests_LandOnTheGroundWithin29Units()
		{
			Character elder = World.Spawn("gd_king", new Vector3(100, 7, 100));
			int before = ZNetScene.instance.m_instances.Count;
			HitDown(elder);
			Assert.All(ZNetScene.instance.m_instances.Skip(before).Where(view => view.gameObject.name == "Spawner_GreydwarfNest").Select(view => view.transform.position), position =>
			{
				Assert.Equal(0f, position.y);
				// Nests spawned from y = 7 must sit at y = 0 and within 29 units horizontally, a
				// squared distance of at most 841.
				Assert.InRange((position.x - 100) * (position.x - 100) + (position.z - 100) * (position.z - 100), 0, 29 * 29);
			});
		}

		[Fact]
		public void PlayersInRange_AreCounted_NeverFewerThanOne()
		{
			World.Spawn("Player", new Vector3(3, 50, 4));
			// The player at (3, 50, 4) is 5 units from the origin horizontally and about 50.2 in
			// 3D. It is counted at radius 5.5 but not at 4.5, so height is ignored; at an empty
			// spot the count is still 1.
			Assert.Equal(2, Helper.GetPlayersInRange(default, 5.5f));
			Assert.Equal(1, Helper.GetPlayersInRange(default, 4.5f));
			Assert.Equal(1, Helper.GetPlayersInRange(new Vector3(100, 0, 100), 5));
		}
	}
}
