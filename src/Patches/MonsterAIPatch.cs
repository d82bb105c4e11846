/*
 * Adds extra summons to four bosses. A Harmony postfix runs after the game's MonsterAI.OnDamaged,
 * picks the damaged boss by its name token, and checks whether its health fraction sits in one of
 * a few narrow bands. On a match it spawns creatures or spawner objects near the boss, puts an
 * effect at each spot, and plays one of the boss's animation triggers. The bands are checked on
 * every hit, so a hit that leaves health inside a band triggers it, a hit that jumps past a band
 * does not, and several hits inside the same band each trigger it again. The Eikthyr branch sets a
 * hunt-player flag on shared prefabs before copying them and clears it after every hit.
 */
using BuffedMonsters.Utils;
using HarmonyLib;
using UnityEngine;

namespace BuffedMonsters.Patches;

/// <summary>
/// [HarmonyPatch] on the class lets Harmony's attribute scanning find the method-level patch below.
/// </summary>
[HarmonyPatch]
public class MonsterAIPatch
{
    /// <summary>
    /// Postfix on MonsterAI.OnDamaged, so it runs after the game's own handler on each hit.
    /// __instance is the AI of the monster that took the damage, and the method leaves the
    /// original's effects in place.
    /// </summary>
    [HarmonyPatch(typeof (MonsterAI), "OnDamaged")]
    [HarmonyPostfix]
    private static void OnDamaged_Postfix(ref MonsterAI __instance)
    {
        // The Character and its ZSyncAnimation are fetched from the same GameObject as the
        // MonsterAI. The animator is used at the end of each band to play the boss's trigger.
        var character = __instance.GetComponent<Character>();
        var animator = character.GetComponent<ZSyncAnimation>();
        if (character == null) return;
        // Only bosses go on; any other damaged monster leaves here with no effect.
        if (!character.IsBoss()) return;

        // Bosses are matched on their m_name token. A boss whose token is not one of the four
        // cases falls through the switch and nothing happens.
        switch (character.m_name)
        {
            case "$enemy_eikthyr":
            {
                // Prefabs are looked up by name on every hit. A missing Neck or Boar prefab skips
                // that creature's spawn.
                var neckPrefab = ZNetScene.instance.GetPrefab("Neck");
                var boarPrefab = ZNetScene.instance.GetPrefab("Boar");
                var skeleton = ZNetScene.instance.GetPrefab("fx_summon_skeleton");

                // The cases are tried in order. At 0.845 the first pattern (<= 0.85) and its guard
                // (>= 0.84) both hold, so it spawns. At 0.7 the first pattern holds but its guard
                // fails and the other two patterns fail, so nothing spawns.
                switch ((double)character.GetHealthPercentage())
                {
                    // Band 0.84 to 0.85, both ends included: one Neck and one Boar, each with the
                    // skeleton summon effect at its spot, then the Jump trigger.
                    case <= 0.85 when character.GetHealthPercentage() >= 0.84:
                    {
                        // The loop body runs once (only i = 0), so one Neck appears per triggering
                        // hit.
                        if (neckPrefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                // The flag goes on the shared prefab before the copy is made, so
                                // the copy hunts the player; the reset below clears it.
                                neckPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = true;
                                // Each spawn gets its own location from the helper, within a
                                // 6-unit radius around the boss, and the effect is placed at that
                                // same spot.
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(neckPrefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        if (boarPrefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                // The same hunt-player flag as for Neck, set on the Boar prefab
                                // before it is copied.
                                boarPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = true;
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(boarPrefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        // Jump plays whether or not either prefab was found.
                        animator.SetTrigger("Jump");
                        break;
                    }
                    // Second band, 0.59 to 0.6 inclusive, with the same spawns as the first.
                    case <= 0.6 when character.GetHealthPercentage() >= 0.59:
                    {
                        if (neckPrefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                neckPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = true;
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(neckPrefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        if (boarPrefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                boarPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = true;
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(boarPrefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        animator.SetTrigger("Jump");
                        break;
                    }
                    // Third band, 0.29 to 0.3 inclusive, with the same spawns again.
                    case <= 0.3 when character.GetHealthPercentage() >= 0.29:
                    {
                        if (neckPrefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                neckPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = true;
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(neckPrefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        if (boarPrefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                boarPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = true;
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(boarPrefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        animator.SetTrigger("Jump");
                        break;
                    }
                }

                // Runs after every Eikthyr hit, whether or not a band matched, so the shared
                // prefabs are left with the hunt flag off.
                neckPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = false;
                boarPrefab.GetComponent<MonsterAI>().m_enableHuntPlayer = false;

                break;
            }
            // This branch places Spawner_GreydwarfNest objects rather than creatures, with an
            // activation effect at each one.
            case "$enemy_gdking":
            {
                var prefab = ZNetScene.instance.GetPrefab("Spawner_GreydwarfNest");
                var effect = ZNetScene.instance.GetPrefab("fx_bossstone_activate_Eikthyr");

                switch ((double)character.GetHealthPercentage())
                {
                    // Bands here leave out the upper bound: [0.742, 0.75) and [0.292, 0.3). For
                    // example, 0.745 matches the first band and 0.5 matches neither.
                    case < 0.75 when character.GetHealthPercentage() >= 0.742:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                // Next(20, 30) returns an integer from 20 to 29, which sets the
                                // radius for this spawn's location instead of the fixed 6 used for
                                // creature summons.
                                var additionalRadius = new System.Random().Next(20, 30);
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position,
                                    additionalRadius);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(effect, location, Quaternion.identity);
                            }

                        // The scream trigger plays after the spawns, even when the prefab was not
                        // found.
                        animator.SetTrigger("scream");
                        break;
                    }
                    // The lower band runs from 0.292 up to but not including 0.3 and repeats the
                    // same placement.
                    case < 0.3 when character.GetHealthPercentage() >= 0.292:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var additionalRadius = new System.Random().Next(20, 30);
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position,
                                    additionalRadius);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(effect, location, Quaternion.identity);
                            }

                        animator.SetTrigger("scream");
                        break;
                    }
                }

                break;
            }
            // This branch spawns one Hatchling per band with the skeleton summon effect, within a
            // 6-unit radius. It changes no AI flags on the prefab.
            case "$enemy_dragon":
            {
                var prefab = ZNetScene.instance.GetPrefab("Hatchling");
                var skeleton = ZNetScene.instance.GetPrefab("fx_summon_skeleton");

                switch ((double)character.GetHealthPercentage())
                {
                    // Three bands, each 0.006 wide with the top excluded: [0.794, 0.8), [0.494,
                    // 0.5) and [0.194, 0.2).
                    case < 0.8 when character.GetHealthPercentage() >= 0.794:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        animator.SetTrigger("taunt");
                        break;
                    }
                    case < 0.5 when character.GetHealthPercentage() >= 0.494:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        animator.SetTrigger("taunt");
                        break;
                    }
                    case < 0.2 when character.GetHealthPercentage() >= 0.194:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position, 6.0f);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(skeleton, location, Quaternion.identity);
                            }

                        animator.SetTrigger("taunt");
                        break;
                    }
                }

                break;
            }
            // This branch follows the same shape as gdking: a BonePileSpawner placed with a radius
            // of 20 to 29, the activation effect at its spot, then the Taunt trigger (capital T,
            // unlike the dragon's taunt).
            case "$enemy_goblinking":
            {
                var prefab = ZNetScene.instance.GetPrefab("BonePileSpawner");
                var effect = ZNetScene.instance.GetPrefab("fx_bossstone_activate_Eikthyr");

                switch ((double)character.GetHealthPercentage())
                {
                    // Bands are [0.846, 0.85), [0.596, 0.6) and [0.296, 0.3). A hit that leaves
                    // health at 0.848 places one spawner.
                    case < 0.85 when character.GetHealthPercentage() >= 0.846:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var additionalRadius = new System.Random().Next(20, 30);
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position,
                                    additionalRadius);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(effect, location, Quaternion.identity);
                            }

                        animator.SetTrigger("Taunt");
                        break;
                    }
                    case < 0.6 when character.GetHealthPercentage() >= 0.596:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var additionalRadius = new System.Random().Next(20, 30);
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position,
                                    additionalRadius);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(effect, location, Quaternion.identity);
                            }

                        animator.SetTrigger("Taunt");
                        break;
                    }
                    case < 0.3 when character.GetHealthPercentage() >= 0.296:
                    {
                        if (prefab != null)
                            for (var i = 0; i <= 0; i++)
                            {
                                var additionalRadius = new System.Random().Next(20, 30);
                                var location = Helper.GetRandomLocationWithinRadius(character.transform.position,
                                    additionalRadius);
                                Object.Instantiate(prefab, location, Quaternion.identity);
                                Object.Instantiate(effect, location, Quaternion.identity);
                            }

                        animator.SetTrigger("Taunt");
                        break;
                    }
                }

                break;
            }
        }
    }
}
