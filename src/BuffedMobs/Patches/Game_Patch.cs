/*
 * Rescales the game's difficulty damage multipliers. The part above 1 is divided by a base and
 * scaled by a percentage setting.
 */
using HarmonyLib;
using static BuffedMonsters.BuffedMonsters;
#region
#endregion

namespace BuffedMonsters.BuffedMobs.Patches;

[HarmonyPatch]
internal class Game_Patch
{
    [HarmonyPatch(typeof(Game), "GetDifficultyDamageScalePlayer")]
    public class GetDifficultyDamageScalePlayer_Patch
    {
        private static void Postfix(ref float __result)
        {
            // Example: a result of 1.4, with baseDamageScale 0.4 and a setting of 150, gives (0.4
            // / 0.4) × 150 / 100 + 1 = 2.5.
            __result = (__result - 1) / baseDamageScale * mobDamageScale.Value / 100f + 1;
        }
    }

    [HarmonyPatch(typeof(Game), "GetDifficultyDamageScaleEnemy")]
    public class GetDifficultyDamageScaleEnemy_Patch
    {
        private static void Postfix(ref float __result)
        {
            // The enemy-side scale uses the health base and the health setting, not the damage
            // ones.
            __result = (__result - 1) / baseHealthScale * mobHealthScale.Value / 100f + 1;
        }
    }
}
