/*
 * Maps a creature's level onto visual tiers 1 to 3 using the midBuffed, highBuffed and
 * highestBuffed thresholds. It then applies that tier's level setup in place of the game's
 * raw-level lookup: scale, a recoloured copy of the main material, and the tier's enable object.
 * Recoloured materials are cached in LevelEffects.m_materials under the creature name plus tier,
 * so creatures with the same name share one material per tier. GetColorChanges reports the same
 * tier's colour values, so both paths agree.
 */
#region

using System;
using HarmonyLib;
using UnityEngine;
using static LevelEffects;

#endregion

namespace BuffedMonsters.BuffedMobs.Patches;

[HarmonyPatch]
internal class LevelEffects_Patch
{
    [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
    public class SetupLevelVisualization_Patch
    {
        private static bool Prefix(ref LevelEffects __instance, int level)
        {
            // Example with thresholds 4, 7 and 10: level 3 becomes 1, 5 becomes 2, and 8 becomes
            // 3. A level of 10 or more stays as it is.
            if (level < BuffedMonsters.midBuffed) level = 1;
            else if (level > BuffedMonsters.midBuffed - 1 && level < BuffedMonsters.highBuffed) level = 2;
            else if (level > BuffedMonsters.highBuffed - 1 && level < BuffedMonsters.highestBuffed) level = 3;
            // Tier 1 skips the original entirely, so no size, colour or object change is applied.
            if (level <= 1) return false;
            // When setups are too few, the original runs. Because level is not a ref parameter,
            // the original gets its own unmapped level.
            if (__instance.m_levelSetups.Count < level - 1)
                return true;
            // Tier 2 uses setup index 0, and tier 3 uses index 1.
            var levelSetup = __instance.m_levelSetups[level - 2];
            // Size
            __instance.transform.localScale = new Vector3(levelSetup.m_scale, levelSetup.m_scale, levelSetup.m_scale);

            // Change Material and Skin
            if (__instance.m_mainRender)
            {
                var key = __instance.m_character.m_name + level;
                Material material;
                if (!LevelEffects.m_materials.TryGetValue(key, out material))
                {
                    var sharedMaterials = __instance.m_mainRender.sharedMaterials;
                    // Copies the first material before recolouring, so the material shared with
                    // other renderers is not altered.
                    sharedMaterials[0] = new Material(sharedMaterials[0]);
                    sharedMaterials[0].SetFloat("_Hue", levelSetup.m_hue);
                    sharedMaterials[0].SetFloat("_Saturation", levelSetup.m_saturation);
                    sharedMaterials[0].SetFloat("_Value", levelSetup.m_value);
                    __instance.m_mainRender.sharedMaterials = sharedMaterials;
                    LevelEffects.m_materials[key] = sharedMaterials[0];
                }
                else
                {
                    var sharedMaterials = __instance.m_mainRender.sharedMaterials;
                    sharedMaterials[0] = material;
                    __instance.m_mainRender.sharedMaterials = sharedMaterials;
                }
            }

            // Object to Enable / Disable
            if (__instance.m_baseEnableObject) __instance.m_baseEnableObject.SetActive(false);
            // The base object is turned off before the tier's object is turned on.
            if (levelSetup.m_enableObject) levelSetup.m_enableObject.SetActive(true);

            return false;
        }
    }

    [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
    public class GetColorChanges_Patch
    {
        private static bool Prefix(ref LevelEffects __instance, out float hue, out float saturation, out float value)
        {
            // These zeros reach the caller only when the prefix returns false with no setup found.
            // Otherwise they are overwritten.
            hue = 0f;
            saturation = 0f;
            value = 0f;
            var level = __instance.m_character.GetLevel();

            if (level < BuffedMonsters.midBuffed) level = 1;
            else if (level > BuffedMonsters.midBuffed - 1 && level < BuffedMonsters.highBuffed) level = 2;
            else if (level > BuffedMonsters.highBuffed - 1 && level < BuffedMonsters.highestBuffed) level = 3;
            // Unlike SetupLevelVisualization, tier 1 here lets the original method compute the
            // colours.
            if (level <= 1) return true;
            if (__instance.m_levelSetups.Count < level - 1)
                return true;
            var levelSetup = __instance.m_levelSetups[level - 2];
            hue = levelSetup.m_hue;
            saturation = levelSetup.m_saturation;
            value = levelSetup.m_value;
            // The tier's colours stand; the original method would overwrite them by raw level.
            return false;
        }
    }
}
