/*
 * Replaces the game's level look so that the plugin's level bands, not raw levels, choose a
 * character's size and colours. Both prefixes map a level to tier 1, 2 or 3 and read entry tier
 * minus 2 of m_levelSetups. Tier 1, or too few setups, either keeps the default look or leaves the
 * work to the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace BuffedMonsters.Patches
{	
	[HarmonyPatch]
	public class LevelEffectsPatch
	{
		//Reworked - New method to setup visualization using a MAX limit instead of EXTRA MODS
		[HarmonyPrefix]
		[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
        private static bool SetupLevelVisualization_Prefix(ref LevelEffects __instance, int level)
        {
			// With midLevel 5, highLevel 8 and maxLevel 10, levels 1 to 4 become tier 1, 5 to 7
			// tier 2 and 8 to 10 tier 3, while a level above maxLevel keeps its raw value.
			if (level < Plugin.midLevel)
            {
				level = 1;
            }
            else if (level > (Plugin.midLevel - 1) && level < Plugin.highLevel)
			{
				level = 2;
			}
            else if(level > (Plugin.highLevel - 1) && level <= Plugin.maxLevel)
            {
				level = 3;
            }
			
            // Tier 1 skips the original method and leaves the default look.
            if (level <= 1)
            {
                return false;
            }
            // With too few setups for this tier, the original method runs with its own unmapped
            // level argument.
            if (__instance.m_levelSetups.Count < level - 1)
            {
				return true;
            }
            LevelEffects.LevelSetup levelSetup = __instance.m_levelSetups[level - 2];
            __instance.transform.localScale = new Vector3(levelSetup.m_scale, levelSetup.m_scale, levelSetup.m_scale);
            if (__instance.m_mainRender)
            {
                // Materials are cached per character name and tier, so every character with the
                // same name and tier shares one tinted material.
                string key = __instance.m_character.m_name + level;
                Material material;
                if (LevelEffects.m_materials.TryGetValue(key, out material))
                {
                    Material[] sharedMaterials = __instance.m_mainRender.sharedMaterials;
                    sharedMaterials[0] = material;
                    __instance.m_mainRender.sharedMaterials = sharedMaterials;
                }
                else
                {
                    Material[] sharedMaterials = __instance.m_mainRender.sharedMaterials;
                    // On first use of this key, the first material is copied, tinted with the
                    // setup's colours and stored for reuse.
                    sharedMaterials[0] = new Material(sharedMaterials[0]);
                    sharedMaterials[0].SetFloat("_Hue", levelSetup.m_hue);
                    sharedMaterials[0].SetFloat("_Saturation", levelSetup.m_saturation);
                    sharedMaterials[0].SetFloat("_Value", levelSetup.m_value);
                    __instance.m_mainRender.sharedMaterials = sharedMaterials;
                    LevelEffects.m_materials[key] = sharedMaterials[0];
                }
            }
            // Swaps the base object for the tier's own object, where each exists.
            if (__instance.m_baseEnableObject)
            {
                __instance.m_baseEnableObject.SetActive(false);
            }
            if (levelSetup.m_enableObject)
            {
                levelSetup.m_enableObject.SetActive(true);
            }

            return false;
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.GetColorChanges))]
		public static bool GetColorChanges_Prefix(ref LevelEffects __instance, out float hue, out float saturation, out float value)
		{
			// Out values must be assigned before any return, including the returns that let the
			// original method run.
			hue = 0f;
			saturation = 0f;
			value = 0f;
			int level = __instance.m_character.GetLevel();
			
			if (level < Plugin.midLevel)
			{
				level = 1;
			}
			else if (level > (Plugin.midLevel - 1) && level < Plugin.highLevel)
			{
				level = 2;
			}
			else if(level > (Plugin.highLevel - 1) && level <= Plugin.maxLevel)
			{
				level = 3;
			}
			
			// Tier 1 or too few setups leaves the colours to the original method.
			if (level <= 1 || __instance.m_levelSetups.Count < level - 1)
            {
                return true;
            }
            LevelEffects.LevelSetup levelSetup = __instance.m_levelSetups[level - 2];
            hue = levelSetup.m_hue;
            saturation = levelSetup.m_saturation;
            value = levelSetup.m_value;
            // The tier's colours stand; the original method would overwrite them by raw level.
            return false;
		}
    }
}
