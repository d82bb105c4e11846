using System.Collections.Generic;
using BuffedMonsters;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// The game's part: loads the plug-in as the mod loader does and builds a small world whose
	/// prefabs are blank but for what the plug-in reads.
	/// </summary>
	public static class World
	{
		public static readonly string[] Creatures = { "Greydwarf", "Boar", "Neck", "Troll", "Hatchling" };
		public static readonly string[] Bosses = { "Eikthyr", "gd_king", "Dragon", "GoblinKing" };

		/// <summary>As BepInEx does: a GameObject with the Plugin component, whose Awake runs at once.</summary>
		public static GameObject LoadPlugin()
		{
			GameObject manager = new("BepInEx_Manager");
			manager.AddComponent<Plugin>();
			return manager;
		}

		/// <summary>The scene with its prefabs, the zone system, the HUD and the network, and a local player unless it is a dedicated server.</summary>
		public static ZNet Build(bool localPlayer)
		{
			GameObject main = new("_GameMain");
			ZNet znet = main.AddComponent<ZNet>();
			ZNetScene scene = main.AddComponent<ZNetScene>();
			main.AddComponent<ZoneSystem>();
			main.AddComponent<EnemyHud>();
			scene.m_prefabs.Add(Creature<Character>("Greydwarf", "$enemy_greydwarf", 40));
			scene.m_prefabs.Add(Creature<Character>("Boar", "$enemy_boar", 10));
			scene.m_prefabs.Add(Creature<Character>("Neck", "$enemy_neck", 5));
			scene.m_prefabs.Add(Creature<Character>("Troll", "$enemy_troll", 600));
			scene.m_prefabs.Add(Creature<Character>("Hatchling", "$enemy_drake", 100));
			scene.m_prefabs.Add(Creature<Character>("Eikthyr", "$enemy_eikthyr", 500, true));
			scene.m_prefabs.Add(Creature<Character>("gd_king", "$enemy_gdking", 2500, true));
			scene.m_prefabs.Add(Creature<Character>("Bonemass", "$enemy_bonemass", 5000, true));
			scene.m_prefabs.Add(Creature<Character>("Dragon", "$enemy_dragon", 7500, true));
			scene.m_prefabs.Add(Creature<Character>("GoblinKing", "$enemy_goblinking", 10000, true));
			scene.m_prefabs.Add(Creature<Player>("Player", "", 100));
			foreach (string name in new[] { "fx_summon_skeleton", "fx_bossstone_activate_Eikthyr", "Spawner_GreydwarfNest", "BonePileSpawner" })
				scene.m_prefabs.Add(Prefab(name));
			if (localPlayer)
				Player.m_localPlayer = (Player)Spawn("Player", new Vector3(0, 0, 0));
			return znet;
		}

		public static Character Spawn(string name, Vector3 position) =>
			Object.Instantiate(ZNetScene.instance.GetPrefab(name), position, Quaternion.identity).GetComponent<Character>();

		private static GameObject Prefab(string name)
		{
			GameObject prefab = new(name);
			prefab.SetActive(false);
			prefab.AddComponent<ZNetView>();
			return prefab;
		}

		/// <summary>A creature with two level setups, one for each tier above the first.</summary>
		private static GameObject Creature<T>(string name, string token, float health, bool boss = false) where T : Character, new()
		{
			GameObject prefab = Prefab(name);
			T character = prefab.AddComponent<T>();
			character.m_name = token;
			character.m_health = health;
			character.m_boss = boss;
			if (character.IsPlayer())
				return prefab;
			prefab.AddComponent<MonsterAI>();
			prefab.AddComponent<ZSyncAnimation>();
			LevelEffects levelEffects = prefab.AddComponent<LevelEffects>();
			levelEffects.m_mainRender = prefab.AddComponent<Renderer>();
			levelEffects.m_levelSetups = new List<LevelEffects.LevelSetup>
			{
				new() { m_scale = 1.1f, m_hue = 0.1f, m_saturation = 0.2f, m_value = 0.3f, m_enableObject = Inactive(name + "_tier2") },
				new() { m_scale = 1.2f, m_hue = -0.1f, m_saturation = 0.4f, m_value = 0.5f, m_enableObject = Inactive(name + "_tier3") }
			};
			return prefab;
		}

		private static GameObject Inactive(string name)
		{
			GameObject gameObject = new(name);
			gameObject.SetActive(false);
			return gameObject;
		}
	}
}
