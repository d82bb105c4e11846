/*
 * Declares a Harmony patch class that holds no patches.
 */
using HarmonyLib;

namespace BuffedMonsters.Patches;

[HarmonyPatch]
public class CharacterDropPatch
{
}
