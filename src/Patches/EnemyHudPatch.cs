/*
 * After the game updates its enemy HUDs, sets which level markers each tracked character shows,
 * using the plugin's level bands instead of the game's level numbers.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BuffedMonsters.Patches
{
	[HarmonyPatch]
	public class EnemyHudPatch
	{
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        public static void UpdateHuds_Postfix(ref EnemyHud __instance, ref Player player, ref float dt)
        {
            foreach(KeyValuePair<Character, EnemyHud.HudData> keyValuePair in __instance.m_huds)
            {
                EnemyHud.HudData hudData = keyValuePair.Value;
                int level = hudData.m_character.GetLevel();
                // With midLevel 5 and highLevel 8, the first marker shows from level 5 and the
                // second from level 8, so levels 8 and up show both.
                if (hudData.m_level2)
                    hudData.m_level2.gameObject.SetActive(level > (Plugin.midLevel - 1));
                if (hudData.m_level3)
                    hudData.m_level3.gameObject.SetActive(level > (Plugin.highLevel - 1));
            }
        }
    }
}
