/*
 * Harmony patches on Character that scale non-player creatures by a difficulty taken from the
 * BuffedMonsters settings or from around the local player. On Awake, a boss whose ZDO carries the
 * berserk flag gets faster. Any other creature not yet marked gets a weighted random level and
 * recomputed health, then is marked so the roll happens once. On the server, ApplyDamage sets the
 * berserk flag once a boss drops to half health, and RPC_Damage scales hits dealt by bosses. Awake
 * and SetupMaxHealth both write BuffedMonsters.currentDifficulty, which RPC_Damage reads, so the
 * damage scale follows whichever of them ran last.
 */
#region

using System;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

#endregion

namespace BuffedMonsters.BuffedMobs.Patches;

[HarmonyPatch]
internal class Character_Patch
{
    [HarmonyPatch(typeof(Character), "Awake")]
    public class CharacterAwake_Patch
    {
        // One generator for every roll: generators made in the same tick share a time seed on .NET Framework.
        private static readonly Random _random = new Random();

        /// <summary>
        /// Runs after the game's own Awake, so the base speeds and the network view already exist
        /// when they are read or scaled.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            // When no local player exists, no creature is changed here.
            if (__instance == null || Player.m_localPlayer == null || __instance.IsPlayer()) return;
            var difficulty = BuffedMonsters.forceBuffed
                ? BuffedMonsters.buffDifficultyScale.Value
                : Game.instance.GetPlayerDifficulty(Player.m_localPlayer.transform.position);
            // Any difficulty of 1 or less is raised to 2, so the lowest value the formulas below
            // see is 2.
            BuffedMonsters.currentDifficulty = difficulty <= 1 ? 2 : difficulty;
            // Example: currentDifficulty 3 and scale 2 give 1 + (3-1)*(2-1) = 3. A scale of 1
            // leaves every speed below as it was.
            var difficultyMultiplier = 1 + (BuffedMonsters.currentDifficulty - 1) *
                                       (BuffedMonsters.buffDifficultyScale.Value - 1);
            // Buffed Bosses
            if (__instance.IsBoss() && BuffedMonsters.berserkMode.Value == BuffedMonsters.Toggle.On &&
                __instance.m_nview.GetZDO().GetBool(BuffedMonsters.berserkOn))
            {
                // These fields are multiplied in place, so each Awake of a flagged boss compounds
                // onto that instance's current speeds.
                __instance.m_speed *= difficultyMultiplier;
                __instance.m_runSpeed *= difficultyMultiplier;
                __instance.m_turnSpeed *= difficultyMultiplier;
                __instance.m_runTurnSpeed *= difficultyMultiplier;
                __instance.m_flySlowSpeed *= difficultyMultiplier;
                __instance.m_flyFastSpeed *= difficultyMultiplier;
                __instance.m_flyTurnSpeed *= difficultyMultiplier;

                // adjust for grossly overpowered Bonemass
                if (__instance.m_name == "$enemy_bonemass" && BuffedMonsters.currentDifficulty > 1)
                {
                    // Both factors apply together: with a multiplier of 3, Bonemass walks at 3 ×
                    // 0.45 = 1.35 times its base speed.
                    __instance.m_speed *= 0.45f;
                    __instance.m_runSpeed *= 0.45f;
                    __instance.m_turnSpeed *= 0.45f;
                    __instance.m_runTurnSpeed *= 0.45f;
                }

                // These lines only write to the Unity log.
                MonoBehaviour.print("Boss name: " + __instance.m_name);
                MonoBehaviour.print($"{__instance.m_name} Health: {__instance.GetMaxHealth()}");
                MonoBehaviour.print($"{__instance.m_name} Speed: {__instance.m_speed}");
            }
            else if (!__instance.m_nview.GetZDO().GetBool(BuffedMonsters.buffedMobs))
            {
                // Buff Mobs Chance
                var highChance = BuffedMonsters.highChance;
                var midChance = BuffedMonsters.midChance;
                var lowChance = BuffedMonsters.lowChance;
                var nextBuff = highChance + midChance + lowChance;
                // Random.Next excludes its upper bound. If all three weights are 0, the roll is 0,
                // no bucket matches, and newBuff stays 0.
                var buffChance = _random.Next(0, nextBuff);
                var newBuff = 0;

                // Bucket pick: buffChance runs 0..nextBuff-1; subtracting each weight in turn lands
                // it in the first bucket that drives it below zero. With weights 5/3/2, a roll of
                // 0..4 goes high, 5..7 mid, 8..9 low.
                if ((buffChance -= highChance) < 0)
                    newBuff = _random.Next(BuffedMonsters.highBuffed, BuffedMonsters.highestBuffed + 1);
                else if ((buffChance -= midChance) < 0)
                    newBuff = _random.Next(BuffedMonsters.midBuffed, BuffedMonsters.highBuffed);
                else if ((buffChance -= lowChance) < 0)
                    newBuff = _random.Next(BuffedMonsters.lowBuffed, BuffedMonsters.midBuffed);

                // The tiers do not overlap: high takes highBuffed through highestBuffed inclusive,
                // mid takes midBuffed through highBuffed-1, and low takes lowBuffed through
                // midBuffed-1. SetupMaxHealth runs after the level is set, and it goes through the
                // SetupMaxHealth prefix below.
                __instance.SetLevel(newBuff);
                __instance.SetupMaxHealth();
                // The flag lives in the ZDO, so a later Awake for the same creature skips this
                // branch instead of rolling again.
                __instance.m_nview.GetZDO().Set(BuffedMonsters.buffedMobs, true);
                // Pushes the updated ZDO to all peers now, so they see the new level and flag.
                __instance.m_nview.m_zdo.m_zdoMan.ForceSendZDO(ZNetView.Everybody, __instance.GetZDOID());
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public class CharacterApplyDamage_Patch
    {
        /// <summary>
        /// Acts only on the server and only for bosses, after the original has applied the damage.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit, bool showDamageText, bool triggerEffects,
            HitData.DamageModifier mod = HitData.DamageModifier.Normal)
        {
            if (__instance == null || hit == null || !__instance.IsBoss() || __instance.IsPlayer() ||
                !ZNet.instance.IsServer()) return;
            if (BuffedMonsters.berserkMode.Value == BuffedMonsters.Toggle.On)
            {
                var monsterAI = __instance.GetComponent<MonsterAI>();
                // Fires once per boss: the ZDO flag blocks repeats, and health must be at or below
                // half its maximum.
                if (__instance.GetHealth() <= __instance.GetMaxHealth() / 2f &&
                    !__instance.m_nview.GetZDO().GetBool(BuffedMonsters.berserkOn))
                {
                    // Halves this AI's attack interval, for example from 2s to 1s. Other peers get
                    // the berserk state only through the ZDO flag, which Awake reads.
                    monsterAI.m_minAttackInterval /= 2f;
                    __instance.m_nview.GetZDO().Set(BuffedMonsters.berserkOn, true);
                    __instance.m_nview.m_zdo.m_zdoMan.ForceSendZDO(ZNetView.Everybody, __instance.GetZDOID());
                    // The null check on MessageHud.instance skips the message where no HUD exists.
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        $"<size=34>{__instance.m_name} Berserk Blood Has Awakened!!!</size>");
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public class RPCDamage_Patch
    {
        private static bool Prefix(Character __instance, long sender, ref HitData hit)
        {
            var attacker = hit.GetAttacker();

            if (attacker != null && attacker.IsBoss())
            {
                var increasedDifficulty = BuffedMonsters.buffDifficultyScale.Value * .666f;
                // Log(Exp(x)) returns x, so the factor is 1 + (currentDifficulty-1) × scale ×
                // 0.666. With currentDifficulty 3 and scale 2, that is 1 + 2 × 1.332 = 3.664.
                var damageByDifficulty =
                    Mathf.Log(
                        (float)Math.Exp(1 + (BuffedMonsters.currentDifficulty - 1) * increasedDifficulty));
                hit.ApplyModifier(damageByDifficulty);
            }

            // Returning true lets the original RPC_Damage run with the modified hit passed by ref.
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    public class SetupMaxHealth_Patch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning true here lets the game's own health setup run for players, and for every
            // creature when there is no local player.
            if (__instance == null || __instance.IsPlayer() || Player.m_localPlayer == null) return true;
            var difficulty = BuffedMonsters.forceBuffed
                ? BuffedMonsters.buffDifficultyScale.Value
                : Game.instance.GetPlayerDifficulty(Player.m_localPlayer.transform.position);
            BuffedMonsters.currentDifficulty = difficulty <= 1 ? 2 : difficulty;
            // This differs from the Awake multiplier: currentDifficulty 3 and scale 2 give (3-1) ×
            // 2 = 4 here, against 3 in Awake.
            var difficultyMultiplier = (BuffedMonsters.currentDifficulty - 1) *
                                       BuffedMonsters.buffDifficultyScale.Value;
            // Scaling Max Health
            var maxHealth = BuffedMonsters.ChangeHealth(__instance, __instance.m_health, difficultyMultiplier);
            // Health is never set below the creature's base m_health.
            maxHealth = maxHealth > __instance.m_health ? maxHealth : __instance.m_health;
            __instance.SetMaxHealth(maxHealth);
            // Returning false skips the original SetupMaxHealth.
            return false;
        }
    }
}
