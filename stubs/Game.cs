// Stand-in for the game's own classes, whose assembly can't be had here: a plain world with only the
// members that the plug-in, the example and the tests use, public as in the publicized game assembly
// that a plug-in compiles against. Each method the plug-in patches is kept from being inlined, so that
// no inlined copy bypasses a patch. The game's networking is in Network.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
	/// <summary>Every live character, players included.</summary>
	public static readonly List<Character> s_characters = new();

	public string m_name = "";
	public bool m_boss;
	public float m_health = 10f;
	public ZNetView m_nview;
	private int m_level = 1;
	private float m_maxHealth;
	private float m_currentHealth;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		s_characters.Add(this);
		SetupMaxHealth();
	}

	public void OnDestroy() => s_characters.Remove(this);

	public void SetLevel(int level) => m_level = level;

	public int GetLevel() => m_level;

	/// <summary>The game's own: base health times level.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetupMaxHealth() => SetMaxHealth(m_health * m_level);

	/// <summary>A character at full health stays at full health.</summary>
	public void SetMaxHealth(float health)
	{
		if (m_currentHealth >= m_maxHealth || m_currentHealth > health)
			m_currentHealth = health;
		m_maxHealth = health;
	}

	public float GetMaxHealth() => m_maxHealth;

	public float GetHealth() => m_currentHealth;

	public float GetHealthPercentage() => m_currentHealth / m_maxHealth;

	public bool IsBoss() => m_boss;

	public bool IsPlayer() => this is Player;

	public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RPC_Damage(long sender, HitData hit)
	{
		m_currentHealth -= hit.m_damage;
		MonsterAI monsterAI = GetComponent<MonsterAI>();
		if (monsterAI)
			monsterAI.OnDamaged(hit.m_damage, hit.GetAttacker());
	}
}

public class Player : Character
{
	public static Player m_localPlayer;

	/// <summary>The live players within range of the point, heights left aside.</summary>
	public static int GetPlayersInRangeXZ(Vector3 point, float range)
	{
		int count = 0;
		foreach (Character character in s_characters)
		{
			float dx = character.transform.position.x - point.x;
			float dz = character.transform.position.z - point.z;
			if (character.IsPlayer() && character.GetHealth() > 0 && dx * dx + dz * dz <= range * range)
				count++;
		}
		return count;
	}
}

public class HitData
{
	public float m_damage;
	public Character m_attacker;

	public void ApplyModifier(float multiplier) => m_damage *= multiplier;

	public Character GetAttacker() => m_attacker;
}

public class MonsterAI : MonoBehaviour
{
	public bool m_enableHuntPlayer;

	/// <summary>The game alerts the AI here; the stand-in has no AI to alert.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDamaged(float damage, Character attacker)
	{
	}
}

public class ZSyncAnimation : MonoBehaviour
{
	/// <summary>Every trigger set, in order.</summary>
	public readonly List<string> m_triggers = new();

	public void SetTrigger(string name) => m_triggers.Add(name);
}

public class Sadle : MonoBehaviour
{
}

public class ZNetView : MonoBehaviour
{
	public const long Everybody = 0L;
	private ZDO m_zdo;

	public void Awake()
	{
		m_zdo = ZDOMan.instance.CreateNewZDO();
		ZNetScene.instance.m_instances.Add(this);
	}

	public ZDO GetZDO() => m_zdo;
}

public struct ZDOID
{
	public long m_userID;
	public uint m_id;

	public ZDOID(long userID, uint id)
	{
		m_userID = userID;
		m_id = id;
	}
}

public class ZDO
{
	public ZDOID m_uid;
	private readonly Dictionary<int, bool> m_bools = new();

	public void Set(int hash, bool value) => m_bools[hash] = value;

	public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
}

public class ZDOMan
{
	public static ZDOMan instance;
	private readonly long m_sessionID;
	private uint m_nextUid = 1;
	/// <summary>Each ZDO sent by ForceSendZDO, with the peer it was sent to.</summary>
	public readonly List<KeyValuePair<long, ZDOID>> m_forceSent = new();

	public ZDOMan(long sessionID)
	{
		m_sessionID = sessionID;
		instance = this;
	}

	public ZDO CreateNewZDO() => new() { m_uid = new ZDOID(m_sessionID, m_nextUid++) };

	public void ForceSendZDO(long peerID, ZDOID id) => m_forceSent.Add(new KeyValuePair<long, ZDOID>(peerID, id));
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public readonly List<GameObject> m_prefabs = new();
	/// <summary>Every networked object made, in order.</summary>
	public readonly List<ZNetView> m_instances = new();

	public void Awake() => instance = this;

	public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
	public static ZoneSystem instance;

	public void Awake() => instance = this;

	/// <summary>Flat ground at height 0.</summary>
	public float GetSolidHeight(Vector3 p) => 0f;
}

public class EnemyHud : MonoBehaviour
{
	public class HudData
	{
		public Character m_character;
		public RectTransform m_level2;
		public RectTransform m_level3;
	}

	public static EnemyHud instance;
	public readonly Dictionary<Character, HudData> m_huds = new();

	public void Awake() => instance = this;

	/// <summary>A hud for each live creature; the game's own stars: one at level 2, two at level 3.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateHuds(Player player, Sadle sadle, float dt)
	{
		foreach (Character character in Character.s_characters)
			if (!character.IsPlayer() && !m_huds.ContainsKey(character))
				m_huds[character] = new HudData
				{
					m_character = character,
					m_level2 = new GameObject("level_2").AddComponent<RectTransform>(),
					m_level3 = new GameObject("level_3").AddComponent<RectTransform>()
				};
		foreach (HudData hud in m_huds.Values)
		{
			hud.m_level2.gameObject.SetActive(hud.m_character.GetLevel() == 2);
			hud.m_level3.gameObject.SetActive(hud.m_character.GetLevel() == 3);
		}
	}
}

public class LevelEffects : MonoBehaviour
{
	public class LevelSetup
	{
		public float m_scale = 1f;
		public float m_hue;
		public float m_saturation;
		public float m_value;
		public GameObject m_enableObject;
	}

	/// <summary>Tinted materials by creature name and level.</summary>
	public static readonly Dictionary<string, Material> m_materials = new();

	public Renderer m_mainRender;
	public GameObject m_baseEnableObject;
	public List<LevelSetup> m_levelSetups = new();
	public Character m_character;

	public void Start()
	{
		m_character = GetComponent<Character>();
		SetupLevelVisualization(m_character.GetLevel());
	}

	/// <summary>The game's own: level n takes level setup n-2, where there is one.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetupLevelVisualization(int level)
	{
		if (level <= 1 || m_levelSetups.Count < level - 1)
			return;
		LevelSetup levelSetup = m_levelSetups[level - 2];
		transform.localScale = new Vector3(levelSetup.m_scale, levelSetup.m_scale, levelSetup.m_scale);
		if (levelSetup.m_enableObject)
			levelSetup.m_enableObject.SetActive(true);
	}

	/// <summary>The game's own colours, by level number as SetupLevelVisualization; none below level 2.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GetColorChanges(out float hue, out float saturation, out float value)
	{
		int level = m_character.GetLevel();
		LevelSetup levelSetup = level > 1 && m_levelSetups.Count >= level - 1 ? m_levelSetups[level - 2] : new LevelSetup();
		hue = levelSetup.m_hue;
		saturation = levelSetup.m_saturation;
		value = levelSetup.m_value;
	}
}

public class FejdStartup : MonoBehaviour
{
	public GameObject m_connectionFailedPanel;
	public Text m_connectionFailedError;

	public void Awake()
	{
		m_connectionFailedPanel = new GameObject("ConnectionFailed");
		m_connectionFailedPanel.SetActive(false);
		m_connectionFailedError = m_connectionFailedPanel.AddComponent<Text>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ShowConnectError()
	{
		m_connectionFailedPanel.SetActive(true);
		m_connectionFailedError.text = ZNet.GetConnectionStatus().ToString();
	}
}

public static class StringExtensionMethods
{
	/// <summary>The same value for a string on every machine and run, unlike string.GetHashCode.</summary>
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			int hash = (int)2166136261;
			foreach (char c in str)
				hash = (hash ^ c) * 16777619;
			return hash;
		}
	}
}
