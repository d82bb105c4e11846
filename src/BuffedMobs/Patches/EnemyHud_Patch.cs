/*
 * Recomputes the star icons on each enemy HUD after the game's update. The second star shows from
 * level midBuffed and the third from highBuffed, so the stars track the buff tiers instead of the
 * raw level.
 */
#region

using HarmonyLib;
using UnityEngine.UI;
using static EnemyHud;

#endregion

namespace BuffedMonsters.BuffedMobs.Patches;

[HarmonyPatch]
internal class EnemyHud_Patch
{
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    public class UpdateHuds_Patch
    {
        private static void Postfix(ref EnemyHud __instance, ref Player player, ref float dt)
        {
            foreach (var keyValuePair in __instance.m_huds)
            {
                var hudData = keyValuePair.Value;
                var level = hudData.m_character.GetLevel();
                // For integer levels, level > midBuffed - 1 means level >= midBuffed. The Unity
                // object check skips missing icons.
                if (hudData.m_level2) hudData.m_level2.gameObject.SetActive(level > BuffedMonsters.midBuffed - 1);
                if (hudData.m_level3) hudData.m_level3.gameObject.SetActive(level > BuffedMonsters.highBuffed - 1);
            }
        }
    }
}
