/*
 * Holds the body's hit counting, noise handling, flight and the worn player's numbers. Hear turns
 * a game noise into a search. BodyFlee runs the body to a hiding place and calls Hide, then
 * SpawnItem, to go back to the item phase. MaxHealthOf and SprintSpeedOf feed Reveal and
 * BodyStrike, while BodyTick in the main file starts BodyFlee and reads the counters kept here.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Mimic;

public partial class MimicEnemy
{
    /// <summary>
    /// The body's health at the last reading, or -1 when the next reading is not to be counted.
    /// </summary>
    private int lastHealth = -1;

    /// <summary>Counting the hits against this body.</summary>
    private int hitsTaken;
    /// <summary>
    /// Set by BodyFlee. While it is set, BodyTick stops stalking and Hear ignores noises.
    /// </summary>
    private bool bodyFleeing;
    /// <summary>
    /// False from Reveal until WakeBody has set health, so the waking health is never read as a
    /// hit.
    /// </summary>
    private bool bodyAwake;

    /// <summary>
    /// A noise the game wants it to look into. Only heard while it is walking about in its body
    /// with nobody to follow, and a noise close to where it is already searching is ignored.
    /// </summary>
    private void Hear(Vector3 pos)
    {
        // Heard only in the body phase, while not fleeing, with no target and with the body
        // spawned.
        if (phase != Phase.Body || bodyFleeing || target || !enemyParent.Spawned) return;
        // A noise within 4 of the current search centre does not restart the search.
        if (mode == Mode.Investigate && Vector3.Distance(pos, investigatePos) <= SearchRadius) return;

        Plugin.Log.LogInfo("Mimic heard something and goes to look.");
        Investigate(pos);
    }

    /// <summary>
    /// Runs for a hiding place, and once nobody has seen it for a second, puts the body away
    /// and hides as a valuable again.
    /// </summary>
    private IEnumerator BodyFlee()
    {
        bodyFleeing = true;
        // Dropping the target keeps UpdateReach and the bite check from acting on anyone while it
        // runs.
        target = null;
        Plugin.Log.LogInfo("Mimic was found out and runs.");

        Vector3? dest = Spots.FindSpot(false, true);
        float t = 0f;
        float unseen = 0f;
        float look = 0f;
        float repath = 0f;

        while (phase == Phase.Body)
        {
            float dt = Time.deltaTime;
            t += dt;
            look -= dt;
            repath -= dt;

            EnemyNavMeshAgent nav = enemy.NavMeshAgent;
            // Steering is skipped while stunned, grabbed or despawned, but the unseen count below
            // still runs.
            if (nav && enemyParent.Spawned && !enemy.IsStunned() && !enemy.Rigidbody.grabbed)
            {
                nav.OverrideAgent(Plugin.FleeSpeed.Value, 20f, 0.2f);
                if (repath <= 0f)
                {
                    repath = 0.5f;
                    // A new hiding place once it has reached the last one, or had none.
                    if (!dest.HasValue || Vector3.Distance(BodyPos, dest.Value) < 2f)
                    {
                        // A new hiding place is chosen once it is within 2 of the last one, or
                        // when it had none.
                        dest = Spots.FindSpot(false, true);
                    }
                    if (dest.HasValue)
                    {
                        nav.SetDestination(dest.Value);
                    }
                }

                Vector3 velocity = nav.AgentVelocity;
                velocity.y = 0f;
                if (velocity.sqrMagnitude > 0.05f)
                {
                    Face(BodyPos + velocity);
                }
            }

            if (look <= 0f)
            {
                look = 0.2f;
                // Whether anyone sees a point 1 above the body, checked every 0.2 s; five unseen
                // checks in a row and 1 s of running are needed.
                unseen = Spots.SeenByAnyone(BodyPos + Vector3.up * 1f) ? 0f : unseen + 0.2f;
            }
            if (unseen >= 1f && t >= 1f)
            {
                Spots.ItemSpot? spot = Spots.FindItemSpot(false, true);
                if (spot.HasValue)
                {
                    Plugin.Log.LogInfo("Mimic shed its disguise and is hiding as an item again.");
                    // Hide stores the health share, despawns and sets Waiting; the one-frame wait
                    // lets the despawn finish before the item appears.
                    Hide();
                    yield return null;
                    SpawnItem(spot.Value);
                    yield break;
                }
                // With no spot to hide in, the clock restarts and it keeps running.
                t = 0f;
            }

            yield return null;
        }

        // Reached only if the phase leaves the body while the loop runs.
        bodyFleeing = false;
    }

    /// <summary>The maximum health of a player, or 100 when it cannot be read.</summary>
    private static int MaxHealthOf(PlayerAvatar p)
    {
        if (!p || !p.playerHealth) return 100;
        // Floored at 1, so a health share multiplied by it always gives a usable maximum.
        return Mathf.Max(1, p.playerHealth.maxHealth);
    }

    /// <summary>
    /// How fast a player sprints: the base sprint speed without upgrades, plus that player's
    /// own speed upgrades.
    /// </summary>
    private static float SprintSpeedOf(PlayerAvatar p)
    {
        PlayerController controller = PlayerController.instance;
        // The base is the local controller's original sprint speed minus its upgrades. For
        // example, 7 with 2 local upgrades gives 5, and a worn player with 3 speed upgrades then
        // charges at 8.
        float speed = controller ? controller.playerOriginalSprintSpeed - controller.SprintSpeedUpgrades : 0f;
        // A missing controller, or a base of 0.5 or less, falls back to 5.
        if (speed <= 0.5f)
        {
            speed = 5f;
        }

        int upgrades = 0;
        if (p && StatsManager.instance && p.steamID != null)
        {
            // A player with no entry keeps 0 upgrades.
            StatsManager.instance.playerUpgradeSpeed.TryGetValue(p.steamID, out upgrades);
        }
        return speed + upgrades;
    }
}
