using System;
using BepInEx.Configuration;
using BuffedMonsters.Utils;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

namespace BuffedMonsters.Patches
{
    [HarmonyPatch]
	public class CharacterPatch
	{
		// The entry whose SettingChanged already has the difficulty handler; both methods add the same one.
		private static ConfigEntry<BuffedDifficulty> _watchedDifficulty;
		// One generator for every roll: generators made in the same tick share a time seed on .NET Framework.
		private static readonly Random _random = new Random();

		[HarmonyPriority(Priority.Low)]
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character),nameof(Character.Awake))]
		private static void CharacterAwake_Postfix(Character __instance)
		{
			// Runs only where a local player exists, which excludes dedicated servers, and never
			// for players.
			if (__instance == null || Player.m_localPlayer == null || __instance.IsPlayer()) return;
			
			// The ZDO flag stops a monster from being re-rolled each time it is reloaded or seen
			// by another client.
			bool isBuffed = __instance.m_nview.GetZDO().GetBool(Plugin.buffedMobs);
			if (isBuffed)
				return;

			// Cumulative pivots with the default weights: high 15, mid 60, low 100.
			int highPivot = Plugin.highLevelChance;
			int midPivot = Plugin.midLevelChance + highPivot;
			int lowPivot = Plugin.lowLevelChance + midPivot;

			// The roll covers 0 to 99. Rolls 0 to 14 give a high level, 15 to 59 a mid level, and
			// 60 to 99 a low level.
			int rndRange = _random.Next(0, lowPivot);

			int rndLevel = 0;
			rndRange -= highPivot;
			//High level mobs - x% elites
			if (rndRange < 0)
			{
				rndLevel = _random.Next(Plugin.highLevel, Plugin.maxLevel + 1);
			}
			else
			{
				rndRange -= Plugin.midLevelChance;
				//mid level mobs - x% elites
				if (rndRange < 0)
				{
					rndLevel = _random.Next(Plugin.midLevel, Plugin.highLevel);
				}
				else
				{
					rndRange -= Plugin.lowLevelChance;
					//Low level mobs - default
					if (rndRange < 0)
					{
						rndLevel = _random.Next(Plugin.lowLevel, Plugin.midLevel);
					}
				}
			}
			
			//setup mob
			__instance.SetLevel(rndLevel);
			// Must run after SetLevel, because the max health patch reads GetLevel.
			__instance.SetupMaxHealth();

			__instance.m_nview.GetZDO().Set(Plugin.buffedMobs, true);
			// Pushes the new level and buffed flag to all peers right away.
			ZDOMan.instance.ForceSendZDO(ZNetView.Everybody, __instance.GetZDOID());
		}
		
		[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
		[HarmonyPrefix]
		private static bool RpcDamage_Prefix(ref HitData hit)
		{
			Character attacker = hit.GetAttacker();
			// Only boss attackers whose names start with "$enemy_" get their damage scaled.
			if (attacker == null || !attacker.IsBoss() || !attacker.m_name.StartsWith("$enemy_")) return true;

			// The handler is added once per settings entry, not again on every call.
			if (_watchedDifficulty != Plugin._buffedDifficulty)
			{
				_watchedDifficulty = Plugin._buffedDifficulty;
				Plugin._buffedDifficulty.SettingChanged += delegate 
				{
					var value = Plugin._buffedDifficulty.Value;
					int diff;
					switch (value)
					{
						case BuffedDifficulty.Normal:
							diff = 1;
							break;
						case BuffedDifficulty.Average:
							diff = 3;
							break;
						case BuffedDifficulty.Extreme:
							diff = 4;
							break;
						case BuffedDifficulty.Nightmare:
							diff = 6;
							break;
						case BuffedDifficulty.Psychotic:
							diff = 9;
							break;
						default:
							diff = Plugin.currentDifficulty;
							break;
					}

					Plugin.currentDifficulty = diff;
				};
			}
			switch (Plugin._buffedDifficulty.Value)
			{
				case BuffedDifficulty.Normal:
					Plugin.currentDifficulty = 1;
					break;
				case BuffedDifficulty.Average:
					Plugin.currentDifficulty = 3;
					break;
				case BuffedDifficulty.Extreme:
					Plugin.currentDifficulty = 4;
					break;
				case BuffedDifficulty.Nightmare:
					Plugin.currentDifficulty = 6;
					break;
				case BuffedDifficulty.Psychotic:
					Plugin.currentDifficulty = 9;
					break;
			}
			//Fix differences between buffs and configurations, without the fix Normal (x1) doesn't do any changes.
			Plugin.currentDifficulty = Plugin.currentDifficulty <= 1 ? 2 : Plugin.currentDifficulty;
			
			// Log(Exp(x)) equals x, so the modifier is (d-1)*(d-1)*d*multiplier. Psychotic with
			// the default multiplier: 8*9*0.0999 = 7.19, times 8 gives about 57.5. Normal raised
			// to 2 gives 1*2*0.0999, about 0.2.
			var baseModBuffed = (Plugin.currentDifficulty - 1f) * Plugin.currentDifficulty * Plugin._baseDamageMultiplier.Value;

			//Buffed damage multiplier
			var damageBuffed = UnityEngine.Mathf.Log((float)Math.Exp((Plugin.currentDifficulty-1)*baseModBuffed));
			
			hit.ApplyModifier(damageBuffed);
			return true;
		}

		[HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
		[HarmonyPrefix]
		public static bool SetupMaxHealth_Prefix(Character __instance)
		{
			if (__instance == null || __instance.IsPlayer() || Player.m_localPlayer == null) return true;

			// The handler is added once per settings entry, not again on every call.
			if (_watchedDifficulty != Plugin._buffedDifficulty)
			{
				_watchedDifficulty = Plugin._buffedDifficulty;
				Plugin._buffedDifficulty.SettingChanged += delegate
				{
					var value = Plugin._buffedDifficulty.Value;
					int diff;
					switch (value)
					{
						case BuffedDifficulty.Normal:
							diff = 1;
							break;
						case BuffedDifficulty.Average:
							diff = 3;
							break;
						case BuffedDifficulty.Extreme:
							diff = 4;
							break;
						case BuffedDifficulty.Nightmare:
							diff = 6;
							break;
						case BuffedDifficulty.Psychotic:
							diff = 9;
							break;
						default:
							diff = Plugin.currentDifficulty;
							break;
					}

					Plugin.currentDifficulty = diff;
				};
			}
			switch (Plugin._buffedDifficulty.Value)
			{
				case BuffedDifficulty.Normal:
					Plugin.currentDifficulty = 1;
					break;
				case BuffedDifficulty.Average:
					Plugin.currentDifficulty = 3;
					break;
				case BuffedDifficulty.Extreme:
					Plugin.currentDifficulty = 4;
					break;
				case BuffedDifficulty.Nightmare:
					Plugin.currentDifficulty = 6;
					break;
				case BuffedDifficulty.Psychotic:
					Plugin.currentDifficulty = 9;
					break;
			}
			//Fix differences between buffs and configurations, without the fix Normal (x1) doesn't do any changes.
			Plugin.currentDifficulty = Plugin.currentDifficulty <= 1 ? 2 : Plugin.currentDifficulty;
			
			// Health scale is (d-1)*d: 2 for Normal, 6 for Average, 72 for Psychotic.
			var scale = (Plugin.currentDifficulty - 1f) * Plugin.currentDifficulty;

			float maxHealth = Utils.Helper.ChangeHealth(__instance, __instance.m_health, scale);
			// Health is never set below the prefab's base health.
			maxHealth = maxHealth > __instance.m_health ? maxHealth : __instance.m_health;
			__instance.SetMaxHealth(maxHealth);
			// Returning false skips the game's own max health setup.
			return false;
		}
	}
}
