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
            foreach (var KeyValuePair in __instance.m_huds)
            {
                // Markers follow the buff thresholds rather than the game's level numbers.
                var gameobjectsLOL = KeyValuePair.Value;
                var level = gameobjectsLOL.m_character.GetLevel();
                // The first marker shows from midBuffed, the second from highBuffed.
                if (gameobjectsLOL.m_level2) gameobjectsLOL.m_level2.gameObject.SetActive(level > BuffedMonsters.midBuffed - 1);
                if (gameobjectsLOL.m_level3) gameobjectsLOL.m_level3.gameObject.SetActive(level > BuffedMonsters.highBuffed - 1);
            }
        }
    }
}
