/*
 * Handles the mimic's time as a valuable. SpawnItem picks and creates a disguise, ItemTick waits
 * for a grab, ItemStrike shakes, breaks free and throws the item at the grabber, and Flee hops it
 * away to re-hide as another valuable. These share item, itemGrab, itemRb, busy, fleeing and
 * itemCooldown with the main file, and hand over to Reveal when the grabber dies or the no-kill
 * option is on. The item must always be removed through DestroyItem: ItemTick reads a missing item
 * without destroyingItem set as the mimic being killed.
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
    // ===== Item form ==============================================================

    /// <summary>
    /// Picks a valuable of the right size that this level uses and puts it at the spot.
    /// </summary>
    private void SpawnItem(Spots.ItemSpot spot)
    {
        // The level's valuable director supplies the prefab lists for each size.
        ValuableDirector lib = ValuableDirector.instance;

        // The spot's size decides which list of valuables it is taken from. A spot with no
        // size, or a bigger one, takes from all the small, medium and tiny ones.
        System.Collections.Generic.List<PrefabRef> wanted = spot.size switch
        {
            ValuableVolume.Type.Tiny => lib.tinyValuables,
            ValuableVolume.Type.Small => lib.smallValuables,
            ValuableVolume.Type.Medium => lib.mediumValuables,
            _ => null,
        };

        // Null lists and invalid references are dropped. An empty size list falls back to the
        // small, medium and tiny lists, and then to the big ones.
        var pool = (wanted != null ? new[] { wanted } : new[] { lib.smallValuables, lib.mediumValuables, lib.tinyValuables })
            .Where(l => l != null)
            .SelectMany(l => l)
            .Where(r => r != null && r.IsValid())
            .ToList();
        if (pool.Count == 0)
        {
            pool = new[] { lib.smallValuables, lib.mediumValuables, lib.tinyValuables }
                .Where(l => l != null)
                .SelectMany(l => l)
                .Where(r => r != null && r.IsValid())
                .ToList();
        }
        if (pool.Count == 0)
        {
            pool = new[] { lib.bigValuables }.Where(l => l != null).SelectMany(l => l).Where(r => r != null && r.IsValid()).ToList();
        }
        if (pool.Count == 0)
        {
            Plugin.Log.LogWarning("Mimic: no valuable prefabs in this level.");
            // Without a prefab nothing is spawned and the phase is left as it was.
            return;
        }

        // Not the same look twice in a row, when there is anything else to pick.
        var spare = pool.Where(r => r.PrefabName != lastLook).ToList();
        // For example, a pool of three where one matches lastLook leaves two to choose from, while
        // a pool of one gives that one again.
        PrefabRef pick = (spare.Count > 0 ? spare : pool)[Random.Range(0, (spare.Count > 0 ? spare : pool).Count)];
        lastLook = pick.PrefabName;

        Vector3 position = spot.pos;
        Quaternion rotation = spot.rot;

        // In a multiplayer game it is made through the networked route as a room object;
        // otherwise it is a plain Instantiate.
        GameObject spawned = GameManager.Multiplayer()
            ? PhotonNetwork.InstantiateRoomObject(pick.ResourcePath, position, rotation)
            : Instantiate(pick.Prefab, position, rotation);
        if (!spawned)
        {
            Plugin.Log.LogWarning($"Mimic: could not spawn {pick.ResourcePath}.");
            return;
        }

        item = spawned;
        itemGrab = spawned.GetComponent<PhysGrabObject>();
        itemRb = spawned.GetComponent<Rigidbody>();
        destroyingItem = false;
        fleeing = false;
        // A fresh item ignores grabs for 4 s.
        itemCooldown = 4f;
        phase = Phase.Item;
        // Runs beside the item phase to take this item's value back off the haul goal.
        StartCoroutine(KeepOutOfHaulGoal(spawned.GetComponent<ValuableObject>()));

        Plugin.Log.LogInfo($"Mimic is hiding as {pick.PrefabName} at {position} ({spot.size?.ToString() ?? "floor"} spot).");
    }

    /// <summary>
    /// A mimic that turns out to be worth something must not change how much the round wants
    /// extracted. The value is decided when the object wakes up, so this waits for it and takes
    /// the amount back off what the round was expecting.
    /// </summary>
    private static IEnumerator KeepOutOfHaulGoal(ValuableObject v)
    {
        float waited = 0f;
        // Waits at most 10 s; if no value is ever set the goal is left unchanged.
        while (v && !v.dollarValueSet && waited < 10f)
        {
            waited += Time.deltaTime;
            yield return null;
        }
        // One frame more, so the round has counted the value in first.
        yield return null;
        if (v && v.dollarValueSet && RoundDirector.instance)
        {
            // For example, a goal of 10000 and a mimic worth 800 give 9200; the value is truncated
            // to an int and the goal never drops below 0.
            RoundDirector.instance.haulGoalMax = Mathf.Max(0, RoundDirector.instance.haulGoalMax - (int)v.dollarValueCurrent);
        }
    }

    /// <summary>Removes the item copy through the game's own path, so anything holding it lets go first.</summary>
    private void DestroyItem()
    {
        if (!item) return;

        // Set before the item is removed and left set until the next SpawnItem, so ItemTick never
        // calls Died for this removal.
        destroyingItem = true;
        if (itemGrab) itemGrab.DestroyPhysGrabObject();
        else UnityEngine.Object.Destroy(item);

        item = null;
    }

    // ===== What it does while it is hiding ==========================================

    private Vector3 ItemCenter => itemRb ? itemRb.worldCenterOfMass : item.transform.position;

    /// <summary>
    /// Host per-frame logic in the item phase: it detects the mimic's death, waits out the cooldown
    /// and starts a strike on a grab.
    /// </summary>
    private void ItemTick()
    {
        // Gone without it having removed it itself: it has been destroyed.
        if (!item)
        {
            // An item that vanished without DestroyItem counts as the mimic being killed.
            if (!destroyingItem)
            {
                Died("its item form was destroyed");
            }
            return;
        }

        // No new strike while one is running or the item is fleeing.
        if (busy || fleeing) return;

        itemCooldown -= Time.deltaTime;
        if (itemCooldown > 0f) return;

        // Somebody living holding it once the cooldown has run out: it strikes at them.
        var grabbing = itemGrab
            ? itemGrab.playerGrabbing.Where(g => g && g.playerAvatar && !g.playerAvatar.deadSet)
              .Select(g => g.playerAvatar)
            : null;
        // Only the first living grabber is struck, even when several hold it.
        PlayerAvatar caught = grabbing != null ? grabbing.FirstOrDefault() : null;
        if (caught)
        {
            StartCoroutine(ItemStrike(caught));
        }

    }

    /// <summary>
    /// Shakes in the grabber's hands for a while, breaks free and flies at their head.
    /// If that kills them (or it is set to transform without killing) it takes their form;
    /// otherwise it moves away or waits to try again.
    /// </summary>
    private IEnumerator ItemStrike(PlayerAvatar victim)
    {
        busy = true;

        // How long it shakes, getting harder as it goes.
        float shake = Mathf.Max(0f, Plugin.ShakeTime.Value);
        // For example, a shake time of 2 s kicks every 0.03 s, with the strength rising from 0.6
        // at the start to 1 at the end. A shake time of 0 goes straight to breaking free.
        float t = 0f;
        float nudge = 0f;
        while (t < shake && item)
        {
            t += Time.deltaTime;
            nudge -= Time.deltaTime;
            if (nudge <= 0f && itemRb)
            {
                nudge = 0.03f;
                float strength = Mathf.Lerp(0.6f, 1f, shake > 0f ? t / shake : 1f);
                itemGrab.impactDetector?.ImpactDisable(0.2f);
                // Half the current velocity is taken off before each random kick, so the jitter
                // does not build up into drift.
                Vector3 kick = Random.insideUnitSphere * 3.5f - itemRb.linearVelocity * 0.5f;
                itemRb.AddForce(kick * strength, ForceMode.VelocityChange);
                itemRb.AddTorque(Random.insideUnitSphere * 30f * strength, ForceMode.VelocityChange);
            }
            yield return null;
        }
        if (!item)
        {
            busy = false;
            yield break;
        }

        // Make whoever is holding it let go.
        yield return BreakFree(1.5f, 1f);
        // The item can be destroyed during any yield; each of these checks frees busy and stops.
        if (!item)
        {
            busy = false;
            yield break;
        }

        // Thrown at the head, and it ends early if it actually lands.
        bool hit = false;
        // Grabs are refused for 1.5 s and the release is retried for up to 1 s before the throw.
        if (victim && itemRb)
        {
            itemGrab.impactDetector?.ImpactDisable(1.2f);
            // Velocity to cover the gap in 0.3 s, plus half the upward speed that gravity removes
            // in that time. For example, 3 units away with gravity 9.81 gives 10 across and about
            // 1.47 up, clamped to 14 in all.
            Vector3 velocity = (victim.PlayerVisionTarget.VisionTransform.position - ItemCenter) / 0.3f;
            velocity.y += 0.5f * -Physics.gravity.y * 0.3f;
            itemRb.linearVelocity = Vector3.ClampMagnitude(velocity, 14f);
            itemRb.AddTorque(Random.insideUnitSphere * 8f, ForceMode.VelocityChange);

            float flight = 0f;
            while (flight < 0.7f && item && victim && !victim.deadSet)
            {
                flight += Time.deltaTime;
                // Anyone who grabs it in flight is released straight away.
                if (ItemHeld) BreakGrabs(1.5f);

                Vector3 at = ItemCenter;
                // A hit is within 1.1 of the head point, or within 1 of a point 0.8 above the
                // feet.
                if (Vector3.Distance(at, victim.PlayerVisionTarget.VisionTransform.position) < 1.1f ||
                    Vector3.Distance(at, victim.transform.position + Vector3.up * 0.8f) < 1f)
                {
                    hit = true;
                    break;
                }
                yield return null;
            }
        }

        bool noKill = Plugin.TransformWithoutKill.Value;
        // A miss, Harmless or TransformWithoutKill all give 0 damage.
        int damage = hit && !Plugin.Harmless.Value && !noKill ? Plugin.DisguiseDamage.Value : 0;
        if (noKill)
        {
            Plugin.Log.LogInfo($"TransformWithoutKill: the mimic takes {victim.playerName}'s form without biting.");
        }
        else if (hit)
        {
            Plugin.Log.LogInfo($"Mimic bit {victim.playerName} for {damage}.");
        }
        else
        {
            Plugin.Log.LogInfo("Mimic's bite missed.");
        }
        yield return Hurt(victim, damage);

        if (!item)
        {
            busy = false;
            yield break;
        }

        // A dead victim, or the no-kill option, lets the body take the victim's form.
        if (victim && (victim.deadSet || noKill))
        {
            // The floor under wherever the item ended up.
            Vector3 where = item.transform.position;
            // The floor under wherever the item ended up, within 3 of it.
            Spots.OnNav(where, 3f, out Vector3 floor);

            DestroyItem();
            // One frame for the removal to finish before the body appears.
            yield return null;
            Reveal(floor, victim);
        }
        else
        {
            // After a miss it either hops away to re-hide or stays put and may strike again after
            // 5 s.
            if (Plugin.RelocateAfterMiss.Value)
            {
                busy = false;
                StartCoroutine(Flee());
            }
            else
            {
                itemCooldown = 5f;
                busy = false;
            }
        }
    }

    /// <summary>Releases the object from every hand and refuses new grabs for a while.</summary>
    private void BreakGrabs(float noRegrab)
    {
        if (!itemGrab) return;

        // A timed refusal to be grabbed again.
        itemGrab.OverrideGrabDisable(noRegrab);

        // Walks a copy, so releases that change playerGrabbing cannot disturb the loop.
        var grabbers = itemGrab.playerGrabbing.ToList();
        foreach (var g in grabbers)
        {
            if (!g) continue;
            g.OverrideGrabRelease(-1, noRegrab);
        }
    }

    private bool ItemHeld
    {
        get
        {
            if (!itemGrab) return false;
            // Counts only grabbers that have a player avatar.
            return itemGrab.playerGrabbing.Any(g => g && g.playerAvatar);
        }
    }

    /// <summary>
    /// Releases it and waits for everybody to have let go, retrying the release every
    /// tenth of a second until it takes or time runs out.
    /// </summary>
    private IEnumerator BreakFree(float noRegrab, float maxTime)
    {
        float t = 0f;
        float retry = 0f;
        int tries = 0;
        while (item && ItemHeld && t < maxTime)
        {
            // The release is repeated every 0.1 s until nobody holds the item or maxTime passes;
            // tries is kept only for the log.
            if ((retry -= Time.deltaTime) <= 0f)
            {
                retry = 0.1f;
                tries++;
                BreakGrabs(noRegrab);
            }
            t += Time.deltaTime;
            yield return null;
        }
        if (item && ItemHeld)
        {
            Plugin.Log.LogWarning($"Mimic could not break free after {tries} release attempts.");
        }
        else if (tries > 0)
        {
            Plugin.Log.LogInfo($"Mimic broke free ({tries} release attempt(s)).");
        }
    }

    /// <summary>
    /// Hops away towards a spot out of sight while refusing grabs. Once nobody has seen it
    /// for a second it turns into a different valuable at a new hiding place.
    /// </summary>
    private IEnumerator Flee()
    {
        fleeing = true;
        // Picked once; FleeDirection falls back to running from the nearest player when there is
        // no spot or no path to it.
        Vector3? target = Spots.FindSpot(false, true);
        float t = 0f;
        float unseen = 0f;
        float hop = 0.1f;
        float look = 0f;

        BreakGrabs(1.5f);

        while (item)
        {
            float dt = Time.deltaTime;

            if (ItemHeld) BreakGrabs(1f);

            t += dt;
            hop -= dt;
            look -= dt;

            // One hop at a time, and only once the last one has landed.
            bool landed = itemRb && Mathf.Abs(itemRb.linearVelocity.y) < 1.5f;
            // Hops only when vertical speed is under 1.5, so it never hops again in mid-air.
            if (hop <= 0f && itemRb && landed)
            {
                // At least 0.45 to 0.7 s between hops.
                hop = Random.Range(0.45f, 0.7f);

                Vector3 dir = FleeDirection(target);

                if (itemGrab) itemGrab.impactDetector?.ImpactDisable(0.9f);

                // Each hop adds 3.4 along the chosen way and 3.2 upward as an instant velocity
                // change.
                itemRb.AddForce(dir * 3.4f + Vector3.up * 3.2f, ForceMode.VelocityChange);
                itemRb.AddTorque(Random.insideUnitSphere * 4f, ForceMode.VelocityChange);
            }

            // Counts how long nobody has seen it.
            if (look <= 0f)
            {
                look = 0.2f;
                // Checked every 0.2 s, and any sighting resets the count, so it needs five unseen
                // checks in a row.
                unseen = Spots.SeenByAnyone(ItemCenter) ? 0f : unseen + 0.2f;
            }
            // It also needs at least 1 s of fleeing since the last attempt.
            if (unseen >= 1f && t >= 1f)
            {
                Spots.ItemSpot? spot = Spots.FindItemSpot(false, true);
                if (spot != null)
                {
                    Plugin.Log.LogInfo("Mimic escaped and is hiding as something else.");
                    DestroyItem();
                    yield return null;
                    SpawnItem(spot.Value);
                    yield break;
                }
                // With no new hiding spot the clock restarts, so it tries again a second later
                // while still hopping.
                t = 0f;
            }

            yield return null;
        }

        // Reached only when the item vanishes mid-flight; ItemTick then treats that as a death
        // unless DestroyItem did it.
        fleeing = false;
    }

    /// <summary>
    /// The way towards the target along the nav mesh, or else away from the nearest player.
    /// </summary>
    private Vector3 FleeDirection(Vector3? target)
    {
        Vector3 from = item.transform.position;

        if (target != null && Spots.OnNav(from, 2f, out Vector3 here))
        {
            var path = new NavMeshPath();
            if (NavMesh.CalculatePath(here, target.Value, Spots.Filter(), path) && path.corners.Length > 1)
            {
                // corners[1] is the first bend after the start, so each hop follows the path's
                // first leg, measured from the item and flattened.
                Vector3 toward = path.corners[1] - from;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) return toward.normalized;
            }
        }

        // No way through from here: run from the nearest of them, or anywhere if there is nobody left.
        PlayerAvatar nearest = Spots.Living()
            .OrderBy(p => Vector3.Distance(p.transform.position, from))
            .FirstOrDefault();
        // With nobody alive it hops in a random flat direction.
        Vector3 away = nearest ? from - nearest.transform.position : Random.insideUnitSphere;
        away.y = 0f;
        // A zero-length direction falls back to world forward.
        return away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
    }
}
