/*
 * Declares a Harmony patch on CharacterDrop.GenerateDropList whose nested class defines no prefix
 * or postfix.
 */
#region

using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;
using Type = System.Type;

#endregion

namespace BuffedMonsters.BuffedMobs.Patches;

[HarmonyPatch]
internal class CharacterDrop_Patch
{
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public class GenerateDropList_Patch
    {
    }
}
