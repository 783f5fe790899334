/*
 * Runs the mimic on the host. Start calls Begin, which waits for the level and then either calls
 * Reveal at once or hands off to SpawnItem in the item file. After that, Update dispatches on
 * phase to ItemTick, BodyTick or keeping a dead body put away. Reveal and the chain-transform
 * branch of BodyStrike always set bodyMax, chargeSpeed and formViewID together, then buffer the
 * form to every client through Send. In the body phase, BodyTick handles death, keep-alive, grab
 * strength and hit counting before calling Stalk. Stalk runs Sense and UpdateReach, decides on a
 * charge, steers, turns, rolls speech and starts BodyStrike. The busy flag is shared by the strike
 * coroutines and gates both ticks, and Died stops every coroutine so none runs on into the Dead
 * phase.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Mimic;

/// <summary>
/// The monster. It pretends to be a valuable until somebody grabs it; then it bites them and,
/// if they die, it takes their form and wears their body.
///
/// The host runs it. The form it wears, its lunges, its sounds and its death are sent to
/// every player, so it looks and sounds the same for the whole group.
/// </summary>
public partial class MimicEnemy : MonoBehaviour
{
    /// <summary>
    /// Two GrabForce assets, created once in Begin. One needs a force of 100000, the other needs
    /// none. BodyTick swaps the body between them every frame according to how strongly it is being
    /// held.
    /// </summary>
    private GrabForce grabImpossible;
    private GrabForce grabFree;
    /// <summary>
    /// The body's last floor position, used as the teleport target when it wakes. BodyTick
    /// refreshes it from the live position whenever no teleport is in progress.
    /// </summary>
    private Vector3 bodyHome;
    /// <summary>
    /// True while Stalk is running at the target at chargeSpeed. UpdateReach clears it when the
    /// target goes out of reach, and Stalk clears it when a charging bite starts.
    /// </summary>
    private bool charging;
    /// <summary>
    /// Set when stamina reaches zero and cleared only once stamina is back to 60% of the charge
    /// time, so a nearly empty bar cannot restart a charge straight away.
    /// </summary>
    private bool exhausted;
    /// <summary>
    /// True only during the windup of a charging BodyStrike. It lets BodyTick leave the agent
    /// running instead of stopping it while busy is set.
    /// </summary>
    private bool strikeRunning;
    /// <summary>
    /// Seconds until it may bite again. It counts down in Stalk and is reset by Reveal and at the
    /// end of every BodyStrike.
    /// </summary>
    private float attackCooldown;
    private float speakTimer;
    private float repathTimer;
    /// <summary>
    /// How long a standing bite has been possible. It must reach 0.8 s, and any frame in which a
    /// condition fails resets it to zero.
    /// </summary>
    private float isolatedTimer;
    /// <summary>
    /// Throttles the spawn-timer pause in BodyTick to once a second.
    /// </summary>
    private float keepAliveTimer;
    /// <summary>
    /// Photon view ID of the player whose form the body wears; it is what SetFormRPC carries to the
    /// skin.
    /// </summary>
    private int formViewID;
    /// <summary>
    /// Flat bite distance while charging, used in place of the configured attack range.
    /// </summary>
    private const float ChargeStrikeRange = 1.6f;
    /// <summary>
    /// Picks Update's branch. It starts as Waiting, the enum's default, so nothing ticks until
    /// Begin moves it on.
    /// </summary>
    private Phase phase;
    /// <summary>
    /// Set while a strike coroutine owns the mimic. ItemTick, BodyTick and the flee trigger all
    /// stand back while it is set.
    /// </summary>
    private bool busy;

    private EnemyParent enemyParent;
    private Enemy enemy;
    private EnemyHealth enemyHealth;
    private PhotonView view;
    /// <summary>
    /// Does the look, lunge, speech and death on each client; every RPC below only forwards to it.
    /// </summary>
    private MimicSkin skin;

    // Items

    private GameObject item;
    /// <summary>
    /// Both are read from the spawned valuable in SpawnItem and can be null if it lacks the
    /// component, so each use checks them.
    /// </summary>
    private PhysGrabObject itemGrab;
    private Rigidbody itemRb;
    /// <summary>
    /// Set by DestroyItem so that ItemTick can tell its own removal from the item being destroyed
    /// by something else.
    /// </summary>
    private bool destroyingItem;
    /// <summary>
    /// True while the Flee coroutine is moving the item, which keeps ItemTick from starting a
    /// strike.
    /// </summary>
    private bool fleeing;
    /// <summary>
    /// Grace time before a grab is acted on: 4 s after each spawn, 5 s after a missed bite.
    /// </summary>
    private float itemCooldown;
    /// <summary>
    /// Prefab name of the last disguise, so SpawnItem can avoid picking the same look twice in a
    /// row.
    /// </summary>
    private string lastLook;

    /// <summary>
    /// Switches to the body phase. Every piece of body and pursuit state is reset here, because the
    /// same component may have stalked and hidden before. WakeBody then places and spawns the body.
    /// </summary>
    private void Reveal(Vector3 floor, PlayerAvatar form)
    {
        // Its maximum health is the maximum health of the person it is wearing, and it runs
        // as fast as they sprint.
        bodyMax = MaxHealthOf(form);
        if (enemyHealth)
        {
            // Only the maximum is set here. WakeBody sets healthCurrent from healthShare after the
            // game has respawned the body.
            enemyHealth.health = bodyMax;
        }

        formViewID = form.photonView.ViewID;
        chargeSpeed = SprintSpeedOf(form);
        Plugin.Log.LogInfo($"Mimic form: {form.playerName}, {bodyMax} max health, runs at {chargeSpeed:0.0} like them.");
        // AllBuffered means a player who joins later still receives the form.
        Send(nameof(SetFormRPC), RpcTarget.AllBuffered, formViewID);

        phase = Phase.Body;
        attackCooldown = Plugin.AttackCooldown.Value;
        // The first line of speech comes 3 to 6 seconds after waking.
        speakTimer = Random.Range(3f, 6f);
        lastHealth = -1;           // the first reading after waking is not counted as a hit
        hitsTaken = 0;
        bodyAwake = false;
        bodyFleeing = false;
        target = null;
        mode = Mode.Roam;
        noticing = null;
        StartCoroutine(WakeBody(floor));
    }

    /// <summary>
    /// Puts the real body at the given floor and waits for the game to spawn it before
    /// the brain is turned on.
    /// </summary>
    private IEnumerator WakeBody(Vector3 floor)
    {
        // Stored so that BodyTick's teleport and the log line use the floor the body was placed
        // on.
        bodyHome = floor;

        // Move the whole body there before it is spawned.
        enemy.transform.position = floor;
        if (enemy.Rigidbody)
        {
            enemy.Rigidbody.transform.position = floor + (enemy.Rigidbody.followTarget.position - enemy.transform.position);
        }

        // Shorten the despawn timer so the game spawns it, and wait until it has.
        float waited = 0f;
        // Gives up after 10 s. Clamping the despawn timer to 0.05 s every frame makes the spawn
        // come almost at once.
        while (!enemyParent.Spawned && waited < 10f)
        {
            enemyParent.DespawnedTimer = Mathf.Min(enemyParent.DespawnedTimer, 0.05f);
            waited += Time.deltaTime;
            yield return null;
        }
        // One more frame, so the game's own spawn setup has run before health is overwritten
        // below.
        yield return null;

        // Health is set again here, after the game has had its go at starting it again.
        if (enemyHealth)
        {
            // For example, a healthShare of 0.4 with bodyMax 150 wakes at 60. The floor of 1 keeps
            // a body that hid nearly dead from waking at zero, which BodyTick would read as a
            // death.
            enemyHealth.healthCurrent = Mathf.Max(1, Mathf.RoundToInt(healthShare * bodyMax));
        }

        // Reset again so the health just written is stored as the baseline rather than counted as
        // a hit.
        lastHealth = -1;
        bodyAwake = true;

        // If the spawn never came, bodyAwake is still true and BodyTick's keep-alive step keeps
        // asking for a respawn.
        if (enemyParent.Spawned)
        {
            // Teleports to the stored floor and starts roaming, so the game's own state machine
            // does not hold it elsewhere.
            enemy.EnemyTeleported(bodyHome);
            enemy.CurrentState = EnemyState.Roaming;
            Plugin.Log.LogInfo($"Mimic body awake at {bodyHome}.");
        }
        else
        {
            Plugin.Log.LogWarning("Mimic body did not spawn.");
        }
    }

    /// <summary>
    /// The host's per-frame body logic. Death comes first so nothing else runs on a dead body, and
    /// stalking comes last so hits, stuns and grabs can pre-empt it.
    /// </summary>
    private void BodyTick()
    {
        // Learns it is dead by reading its own health.
        if (enemyHealth && (enemyHealth.dead || (enemyParent.Spawned && enemyHealth.healthCurrent <= 0)))
        {
            Died("its body ran out of health");
            return;
        }

        // Keep the game from putting the body away on its own timer, and bring it back soon if it did.
        keepAliveTimer -= Time.deltaTime;
        if (keepAliveTimer <= 0f)
        {
            keepAliveTimer = 1f;
            // Pausing the spawned timer for 600 s every second keeps it from ever running out. If
            // the body was despawned anyway, clamping the despawn timer to 0.5 s brings it back
            // soon.
            enemyParent.SpawnedTimerPause(600f);
            if (!enemyParent.Spawned) enemyParent.DespawnedTimer = Mathf.Min(enemyParent.DespawnedTimer, 0.5f);
        }

        // Everything below needs a spawned body with a rigidbody.
        if (!enemyParent.Spawned || !enemy.Rigidbody) return;

        // Remember where it is while nothing has just teleported it.
        if (enemy.TeleportedTimer <= 0f)
        {
            // While a teleport timer is running the old home is kept, so a teleport in progress
            // does not overwrite it.
            bodyHome = enemy.transform.position;
        }

        // Never left in the despawn state.
        if (enemy.CurrentState == EnemyState.Despawn)
        {
            // Forced back to roaming every frame, so the game's own despawn state never sticks.
            enemy.CurrentState = EnemyState.Roaming;
        }

        // It can only be held when the grabbers together are at least as strong as the
        // configured body strength.
        PhysGrabObject body = enemy.Rigidbody.physGrabObject;
        // Null grabbers are skipped. For example, a body strength of 2 is met by two grabbers of
        // strength 1 each, which passes with the 0.01 tolerance and swaps in the zero-force asset;
        // one grabber alone keeps the 100000 one.
        float together = body
            ? body.playerGrabbing.Where(g => g).Sum(g => g.grabStrength)
            : 0f;
        enemy.Rigidbody.grabForceNeeded = together >= Plugin.BodyStrength.Value - 0.01f ? grabFree : grabImpossible;

        // Count the hits it takes and, past the limit, run until it is out of sight.
        if (enemyHealth && bodyAwake)
        {
            int health = enemyHealth.healthCurrent;
            // Only a drop counts, so healing or an unchanged reading is not a hit. With lastHealth
            // at -1, the first reading is only stored.
            if (lastHealth >= 0 && health < lastHealth)
            {
                hitsTaken++;
                Plugin.Log.LogInfo($"Mimic body hit ({health} HP left, hit {hitsTaken}).");
            }
            lastHealth = health;

            int limit = Plugin.FleeAfterHits.Value;
            // A limit of 0 turns fleeing off. The busy check keeps the flee from starting while a
            // strike still owns the body.
            if (limit > 0 && hitsTaken >= limit && !bodyFleeing && !busy)
            {
                StartCoroutine(BodyFlee());
            }
        }

        // BodyFlee steers the agent itself while it runs.
        if (bodyFleeing) return;

        // While it is in the middle of a charging bite it keeps its own control. Anything else
        // lets the hit and the freeze do their work.
        if (busy && strikeRunning && !enemy.IsStunned() && !enemy.Rigidbody.grabbed) return;
        if (busy || enemy.IsStunned() || enemy.Rigidbody.grabbed)
        {
            if (enemy.NavMeshAgent) enemy.NavMeshAgent.Stop(0.2f);
            return;
        }

        Stalk(Time.deltaTime);
    }

    /// <summary>
    /// Where the body is: the Rigidbody's position, or the enemy's own when there is none.
    /// Every distance the mimic cares about is measured from it.
    /// </summary>
    private Vector3 BodyPos => enemy.Rigidbody
        ? enemy.Rigidbody.transform.position
        : enemy.transform.position;

    /// <summary>
    /// Straight-line distance including height; FlatDist is the version that ignores height.
    /// </summary>
    private float Dist(PlayerAvatar p) => Vector3.Distance(p.transform.position, BodyPos);

    // The target can be standing somewhere the body cannot walk. Measure it along the path
    // across the nav mesh rather than straight through the wall.
    private NavMeshPath reachPathCache;
    /// <summary>
    /// Assumed true with no target. It is recomputed every 0.5 s, or at once when the target
    /// changes.
    /// </summary>
    private bool targetReachable = true;
    /// <summary>
    /// End of the last path found, or the body's own position when none was. Stalk walks here and
    /// waits while the target is out of reach.
    /// </summary>
    private Vector3 reachPoint;
    private float reachTimer;
    /// <summary>
    /// The target the cached answer belongs to; a different target forces a fresh check.
    /// </summary>
    private PlayerAvatar reachFor;
    /// <summary>
    /// Created on first use and reused for every check.
    /// </summary>
    private NavMeshPath reachPath => reachPathCache ?? (reachPathCache = new NavMeshPath());

    /// <summary>
    /// Decides whether the target can be reached on foot and where the nearest reachable point is.
    /// The result is cached in targetReachable and reachPoint for Stalk and the bite check.
    /// </summary>
    private void UpdateReach(float dt)
    {
        if (!target)
        {
            targetReachable = true;
            reachFor = null;
            return;
        }
        // The timer only counts down while the same target is held; a new target falls through and
        // is checked at once.
        if (target == reachFor && (reachTimer -= dt) > 0f) return;

        reachTimer = 0.5f;
        reachFor = target;
        Vector3 tp = target.transform.position;
        bool before = targetReachable;
        // Starts as unreachable, so failing to find the body's nav point or any path leaves it
        // false.
        targetReachable = false;

        reachPoint = BodyPos;
        if (Spots.OnNav(BodyPos, 2f, out Vector3 navHere))
        {
            // Measure it to the floor they are standing on, if there is one near them.
            bool overFloor = NavMesh.SamplePosition(tp, out NavMeshHit underFoot, 1.2f, Spots.Filter());
            Vector3 there = overFloor ? underFoot.position : tp;
            if (NavMesh.CalculatePath(navHere, there, Spots.Filter(), reachPath) && reachPath.corners.Length > 0)
            {
                Vector3 last = reachPath.corners[^1];
                reachPoint = last;
                // Reachable only if the path is complete and ends close to them, both across and up.
                Vector3 off = tp - last;
                float across = Mathf.Abs(off.y);
                off.y = 0f;
                // For example, a player 1.5 above the path's end fails the 1.3 height limit, and
                // one 1.0 across from the end of a complete path passes. Without a floor within
                // 1.2 of them they are never reachable.
                targetReachable = overFloor && reachPath.status == NavMeshPathStatus.PathComplete && off.magnitude < 1.2f && across < 1.3f;
            }
        }

        // Logged only on the change from reachable to unreachable, not every half second.
        if (before && !targetReachable) Plugin.Log.LogInfo($"Mimic can't reach {target.playerName} and waits below.");

        // Once somebody is out of reach it lets go of the charge and asks for a new route.
        if (!targetReachable && charging)
        {
            charging = false;
            // A zero repath timer makes Stalk route to reachPoint on the same frame.
            repathTimer = 0f;
        }
    }

    // Distance across the floor, ignoring height.
    private float FlatDist(PlayerAvatar p)
    {
        Vector3 flat = p.transform.position - BodyPos;
        flat.y = 0f;
        return flat.magnitude;
    }

    // How fast it charges, and how much of the charge it has left.
    private float chargeSpeed = 5f;
    /// <summary>
    /// Starts high and is clamped to the charge time on the first Stalk, so the first charge has a
    /// full bar.
    /// </summary>
    private float stamina = 999f;

    /// <summary>
    /// Runs every body frame on the host. Sense and UpdateReach must run before the charge
    /// decision, because it reads target, inSight and targetReachable from them.
    /// </summary>
    private void Stalk(float dt)
    {
        var living = Spots.Living();
        EnemyNavMeshAgent nav = enemy.NavMeshAgent;
        if (!nav) return;

        attackCooldown -= dt;
        repathTimer -= dt;
        speakTimer -= dt;

        Sense(living, dt);

        // Whether its target is alone: no other living player within the isolation radius of them.
        bool alone = target && living.All(o => o == target || Vector3.Distance(o.transform.position, target.transform.position) > Plugin.IsolationRadius.Value);

        // Alone means every other living player is beyond the isolation radius of the target. For
        // example, with a radius of 5 another player 4 away blocks the charge, and a target who is
        // the only one alive counts as alone.
        UpdateReach(dt);

        // Does not come on the instant somebody is seen: it has to have watched them for a while,
        // and the clock only runs while the sight holds.
        if (target && inSight) followTime += dt;
        // followTime is reset only when Sense picks a new target, so watching time already built
        // up survives a brief loss of sight. The Max stops a negative setting from removing the
        // wait.
        bool trusts = followTime >= Mathf.Max(0f, Plugin.TrustTime.Value);

        bool want = target && attackCooldown <= 0f && alone && inSight && targetReachable && trusts;

        // How long it can hold the charge before it has to walk and get its breath back.
        float chargeTime = Mathf.Max(0.5f, Plugin.ChargeStamina.Value);
        // For example, a charge stamina of 3 and a recovery of 6 refill at 0.5 per second, so an
        // empty bar takes 3.6 s to reach the 60% that lifts exhaustion.
        stamina = Mathf.Min(stamina, chargeTime);
        if (charging) stamina -= dt;
        else stamina = Mathf.Min(chargeTime, stamina + dt * chargeTime / Mathf.Max(0.5f, Plugin.StaminaRecovery.Value));
        if (stamina <= 0f && !exhausted)
        {
            exhausted = true;
            Plugin.Log.LogInfo("Mimic is out of breath.");
        }
        if (exhausted && stamina >= chargeTime * 0.6f) exhausted = false;

        bool charge = want && !exhausted;
        // Said only when a charge STARTS, so the route is asked for again once and not every
        // time sight flickers.
        if (charge && !charging)
        {
            Plugin.Log.LogInfo($"Mimic sees its chance and runs at {target.playerName}.");
            // A zero repath timer makes the route below be asked for on this same frame.
            repathTimer = 0f;
        }
        charging = charge;
        nav.OverrideAgent(charging ? chargeSpeed : Plugin.MoveSpeed.Value, charging ? 30f : 12f, 0.2f);
        if (charging)
        {
            // Let the body follow the agent fast enough to keep up with the charge.
            enemy.Rigidbody.OverrideFollowPosition(0.2f, enemy.Rigidbody.positionSpeedChase * 2f, -1f);
        }

        if (repathTimer <= 0f)
        {
            // The route is only asked for again now and then, more often while charging.
            repathTimer = charging ? 0.1f : 0.3f;
            // The destination is refreshed on the repath tick: every 0.1 s while charging and
            // every 0.3 s otherwise. New targets, charge starts and lost reach set the timer to
            // zero to force an immediate refresh.
            if ((bool)target)
            {
                // Where it last saw them once sight has been lost for a while, otherwise where they
                // are; it stops a little short unless it is charging.
                Vector3 at = lostSight > 0.5f ? lastSeenPos : target.transform.position;
                // After half a second out of sight it aims at the last seen point and stops 0.5
                // short. In sight, it stops the follow distance short unless it is charging.
                float stopShort = lostSight > 0.5f ? 0.5f : (charging ? 0f : Plugin.FollowDistance.Value);

                // Out of reach: go to the end of the path nearest them instead.
                if (!targetReachable && lostSight <= 0.5f)
                {
                    // Only while the target is still in sight; once sight has been lost the last
                    // seen point wins instead.
                    at = reachPoint;
                    stopShort = 0f;
                }

                Vector3 toIt = at - enemy.transform.position;
                toIt.y = 0f;
                if (charging)
                {
                    nav.SetDestination(at);
                }
                // Out of reach: walk to that point and settle there once within a step of it.
                else if (!targetReachable && lostSight <= 0.5f)
                {
                    // The 0.8 dead band stops it re-pathing to a spot it is already standing on.
                    if (toIt.magnitude > 0.8f) nav.SetDestination(at);
                    else nav.ResetPath();
                }
                else if (toIt.magnitude > stopShort + (nav.HasPath() ? 0f : 0.8f))
                {
                    // For example, with a follow distance of 2 it moves while farther than 2 with
                    // a path, or 2.8 without one, so a body that has stopped does not restart for
                    // a tiny step by the target. It aims stopShort back along the flat line from
                    // the body.
                    nav.SetDestination(at - toIt.normalized * stopShort);
                }
                else
                {
                    nav.ResetPath();
                }
            }
            else if (mode == Mode.Investigate)
            {
                // Given 0.3 because, with no target, this branch runs on the 0.3 s repath tick.
                SearchStep(nav, 0.3f);
            }
            else if (!nav.HasPath())
            {
                // Nothing to do at all, so it wanders to a random point of the level's path.
                var points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                // A new random path point is chosen only when it has no path, so it walks each one
                // out before choosing again.
                if (points != null && points.Count > 0)
                {
                    LevelPoint point = points[Random.Range(0, points.Count)];
                    if (point) nav.SetDestination(point.transform.position);
                }
            }
        }

        Vector3 velocity = nav.AgentVelocity;
        velocity.y = 0f;
        // Priority: the direction of travel, then the target, then whoever is being noticed, then
        // the search glance, then the way it already faces.
        Vector3 lookAt = velocity.sqrMagnitude > 0.05f
            ? BodyPos + velocity
            : target ? target.transform.position
            : noticing ? noticing.transform.position
            : mode == Mode.Investigate ? BodyPos + glanceDir
            : BodyPos + enemy.Rigidbody.followTarget.forward;
        // Standing still while searching, it turns slower, so it can be slipped past.
        bool caught = mode == Mode.Investigate && !target && !noticing && velocity.sqrMagnitude <= 0.05f;
        // At 140 degrees a second instead of 360.
        Face(lookAt, caught ? 140f : 360f);

        if (speakTimer <= 0f)
        {
            // Rolled and decided here, and only when somebody is near; the sound is picked
            // with the same number on every player.
            speakTimer = Random.Range(Plugin.SpeakIntervalMin.Value,
                Mathf.Max(Plugin.SpeakIntervalMin.Value, Plugin.SpeakIntervalMax.Value));

            // The interval is rerolled even when nobody is close. A maximum below the minimum
            // gives a fixed interval equal to the minimum.
            bool anyoneClose = living.Any(p => Dist(p) <= Plugin.SpeakRadius.Value);
            if (anyoneClose)
            {
                // The seed is rolled on the host and sent, so every client picks the same sound
                // from it.
                Send(nameof(SpeakRPC), RpcTarget.All, Random.Range(0, int.MaxValue));
            }
        }

        // A charge bites from its own range, measured across the floor.
        float reach = charging ? ChargeStrikeRange : Plugin.AttackRange.Value;
        // Repeats the charge conditions and adds a direct CanSee this frame, because inSight is
        // only refreshed five times a second.
        if (target && attackCooldown <= 0f && trusts && FlatDist(target) <= reach && targetReachable && alone && inSight && CanSee(target))
        {
            // Only counted while the bite could actually land.
            isolatedTimer += dt;
            // A charge bites straight away; otherwise it waits a moment first.
            if (charging || isolatedTimer >= 0.8f)
            {
                isolatedTimer = 0f;
                // Returns at once. BodyStrike sets busy before its first yield, and from then on
                // BodyTick holds stalking back until the strike ends.
                StartCoroutine(BodyStrike(target, charging));
                charging = false;
                return;
            }
        }
        else
        {
            isolatedTimer = 0f;
        }
    }

    /// <summary>
    /// Where its eyes are: the vision transform, or head height above the body.
    /// </summary>
    private Vector3 Eye => enemy.Vision && enemy.Vision.VisionTransform
        ? enemy.Vision.VisionTransform.position
        : BodyPos + Vector3.up * 1.3f;

    /// <summary>
    /// Whether one player can be seen: close enough, in its field of view, with nothing in between.
    /// Crouching or crawling players are seen from half as far.
    /// </summary>
    private bool CanSee(PlayerAvatar p)
    {
        if (!p) return false;

        // For example, a detection radius of 10 sees a standing player at 10 but a crouching or
        // crawling one only at 5.
        float range = Plugin.DetectionRadius.Value * (p.isCrouching || p.isCrawling ? 0.5f : 1f);
        // Measured from the player's vision point to the eye, so height counts.
        Vector3 beat = p.PlayerVisionTarget.VisionTransform.position - Eye;
        if (beat.magnitude > range) return false;

        // Outside close range it only sees within its field of view.
        Vector3 flat = new Vector3(beat.x, 0f, beat.z);
        var fwd = enemy.Rigidbody.followTarget ? enemy.Rigidbody.followTarget.forward : enemy.transform.forward;
        // Within 2.5 it sees all round; beyond that only within 65 degrees either side of the way
        // the body faces, measured flat.
        if (beat.magnitude > CloseRange && Vector3.Angle(fwd, flat) > FieldOfView / 2f) return false;

        // Last comes the game's own line-of-sight check from the eye.
        return SemiFunc.PlayerVisionCheck(Eye, range, p, false);
    }

    // How wide a cone it can see in, and how close somebody has to be for it to see them
    // whichever way it is facing.
    private const float CloseRange = 2.5f;
    private const float FieldOfView = 130f;

    /// <summary>
    /// Picks somebody up and keeps them, or goes on the search where it last saw them
    /// once they have been out of sight for too long.
    /// </summary>
    private void Sense(List<PlayerAvatar> living, float dt)
    {
        // A dead or disabled target is dropped at once, without a search.
        if (target && (target.deadSet || target.isDisabled))
        {
            target = null;
            mode = Mode.Roam;
        }

        // Checked five times a second rather than every frame; the result is held in between.
        if ((senseTimer -= dt) > 0f) return;
        // senseTimer overshoots below zero, and count adds that back. For example, a check that
        // lands at -0.05 counts as 0.25 s of watching or of lost sight.
        float count = 0.2f - senseTimer;
        senseTimer = 0.2f;

        if (target)
        {
            inSight = CanSee(target);
            if (inSight)
            {
                lostSight = 0f;
                lastSeenPos = target.transform.position;
                return;
            }

            lostSight += count;
            // Reached after 8 s of lost sight summed over the 0.2 s checks; a single sighting in
            // between resets it.
            if (lostSight >= GiveUpSearch)
            {
                Plugin.Log.LogInfo($"Mimic lost track of {target.playerName}.");
                target = null;

                // Rather than forgetting them, it goes and looks where it last saw them.
                Investigate(lastSeenPos);
            }
            return;
        }

        // Whichever is closest, not whichever the order happened to come back in.
        PlayerAvatar nearest = living.Where(CanSee)
            .OrderBy(p => Dist(p))
            .FirstOrDefault();
        // Nobody visible resets the noticing, so watching time does not carry over between
        // separate sightings.
        if (!nearest)
        {
            noticing = null;
            noticeTime = 0f;
            return;
        }

        // A different nearest player restarts the watching clock.
        if (nearest != noticing)
        {
            noticing = nearest;
            noticeTime = 0f;
        }

        noticeTime += count;

        // Turns towards whoever is being watched from the moment it notices them.
        Face(nearest.transform.position);

        // It has to watch somebody for a moment first, unless they are very close.
        if (noticeTime < NoticeDelay && Dist(nearest) > CloseRange) return;

        // Reached after 0.6 s of watching, or on the first check for someone within 2.5. A zero
        // repath timer makes Stalk route to them on the same frame.
        Plugin.Log.LogInfo($"Mimic spotted {nearest.playerName} and follows them.");
        target = nearest;
        followTime = 0f;
        mode = Mode.Follow;
        lostSight = 0f;
        inSight = true;
        lastSeenPos = nearest.transform.position;
        noticing = null;
        repathTimer = 0f;
    }

    // How long somebody has to be seen before it follows them.
    private const float NoticeDelay = 0.6f;
    // How long its target can be out of sight before it gives up and searches.
    private const float GiveUpSearch = 8f;
    /// <summary>
    /// The search centre counts as one of the four.
    /// </summary>
    private const int SearchSpots = 4;
    private const float SearchRadius = 4f;
    // How long it stands at each point of a search, and how long a search runs at most.
    private const float PausePerSpot = 1.4f;
    private const float MaxSearchTime = 20f;

    /// <summary>
    /// Builds a search around a point: the point itself first, then a few reachable spots
    /// around it.
    /// </summary>
    private void Investigate(Vector3 pos)
    {
        mode = Mode.Investigate;
        // Snapped to a nav point within 3 when there is one, otherwise the raw position is used.
        investigatePos = Spots.OnNav(pos, 3f, out Vector3 snapped) ? snapped : pos;
        investigateTime = 0f;

        searchPoints.Clear();
        searchPoints.Add(investigatePos);

        var path = new NavMeshPath();
        // At most 20 random tries, so a cramped area may end with fewer than four points, even
        // just the centre.
        for (int tries = 0; tries < 20 && searchPoints.Count < SearchSpots; tries++)
        {
            Vector2 around = Random.insideUnitCircle * SearchRadius;
            Vector3 candidate = investigatePos + new Vector3(around.x, 0f, around.y);
            if (!Spots.OnNav(candidate, 1.5f, out Vector3 spot)) continue;

            // Not too close to a point it already has.
            bool crowded = searchPoints.Any(q => Vector3.Distance(q, spot) < 1.5f);
            // Only ever points it can reach.
            bool reachable = NavMesh.CalculatePath(investigatePos, spot, Spots.Filter(), path) && path.status == NavMeshPathStatus.PathComplete;
            // Reachability is measured from the centre, not from the body, so only points
            // connected to the searched spot are kept.
            if (!crowded && reachable) searchPoints.Add(spot);
        }

        searchIndex = 0;
        // Any pause left over from an earlier search is cleared, so it walks to the first point.
        BeginMove();
        Vector3 away = pos - BodyPos;
        away.y = 0f;
        // The first glance points from the body towards the centre, and along world forward when
        // the two coincide.
        glanceDir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        // Makes Stalk take the first search step on the same frame.
        repathTimer = 0f;
    }

    private void BeginMove()
    {
        pausing = false;
        pointTime = 0f;
        pauseTime = 0f;
    }

    /// <summary>
    /// One step of the search: walk to the point, or stand at it glancing around, then move
    /// on. Goes back to roaming when the points run out or it has searched long enough.
    /// </summary>
    private void SearchStep(EnemyNavMeshAgent agent, float step)
    {
        investigateTime += step;
        // Ends when the points run out or 20 s of search time have passed.
        if (searchIndex >= searchPoints.Count || investigateTime >= MaxSearchTime)
        {
            mode = Mode.Roam;
            return;
        }

        // A local named target that hides the target field; it is only the current search point.
        Vector3 target = searchPoints[searchIndex];

        if (!pausing)
        {
            pointTime += step;
            Vector3 velocity = agent.AgentVelocity;
            velocity.y = 0f;
            // Reaching it, or having stopped a short way short of it, both count as being there.
            bool arrived = Vector3.Distance(BodyPos, target) < 1.5f;
            // For example, after 1 s stopped within 3.5 of the point it counts as there, and after
            // 6 s it gives up on the point whatever happens.
            bool stuck = pointTime > 1f && velocity.sqrMagnitude < 0.05f && Vector3.Distance(BodyPos, target) < 3.5f;
            if (arrived || stuck || pointTime > 6f)
            {
                pausing = true;
                agent.ResetPath();
                glanceTimer = 0f;
            }
            else
            {
                agent.SetDestination(target);
            }
            return;
        }

        pauseTime += step;
        if ((glanceTimer -= step) <= 0f)
        {
            glanceTimer = Random.Range(NoticeDelay, 0.9f);
            Vector3 toTarget = target - investigatePos;
            toTarget.y = 0f;
            // At the centre itself (0.5 or closer), the last glance is the base, so successive
            // turns can drift further round.
            Vector3 baseDir = toTarget.sqrMagnitude > 0.25f ? toTarget.normalized : glanceDir;
            // Around the front and to either side, but never around behind.
            glanceDir = Quaternion.Euler(0f, Random.Range(-75f, 75f), 0f) * baseDir;
        }

        if (pauseTime >= PausePerSpot)
        {
            // Each point takes its walking time plus 1.4 s standing, counted in the 0.3 s steps.
            searchIndex++;
            BeginMove();
        }
    }

    /// <summary>
    /// What it is doing: roaming, following somebody, or searching a place.
    /// </summary>
    private Mode mode = Mode.Roam;

    private Vector3 investigatePos;
    private Vector3 lastSeenPos;
    private float investigateTime;

    /// <summary>
    /// Who it is going for, and who it is noticing before it does.
    /// </summary>
    private PlayerAvatar target;
    private PlayerAvatar noticing;
    private float noticeTime;

    // Where it is searching: a short list of points with a stand-still at each.
    private readonly List<Vector3> searchPoints = new();
    private int searchIndex;
    private float pointTime;
    private float pauseTime;
    private float glanceTimer;
    private Vector3 glanceDir = Vector3.forward;
    private bool pausing;

    private float senseTimer;
    private float lostSight;

    /// <summary>How long somebody has been in full sight, which makes the charge wait.</summary>
    private float followTime;
    private bool inSight;

    /// <summary>
    /// The share of its health the body had left when it went back into hiding, and the
    /// maximum health of the form it wears.
    /// </summary>
    private float healthShare = 1f;
    private int bodyMax = 100;

    private void Hide()
    {
        // Remember how much health the body had left, so it comes back with the same share.
        if (enemyHealth && enemyHealth.healthCurrent > 0)
        {
            // For example, 45 of 150 left stores 0.3. A later waking in a 100-health form then
            // gives 30.
            healthShare = Mathf.Clamp01(enemyHealth.healthCurrent / (float)bodyMax);
        }
        // Waiting makes Update do nothing until SpawnItem sets the item phase.
        phase = Phase.Waiting;
        if (enemyParent.Spawned)
        {
            enemyParent.Despawn();
        }
        bodyFleeing = false;
    }

    /// <summary>Turns the body round towards a point, without tipping it.</summary>
    private void Face(Vector3 point) => Face(point, 360f);

    private void Face(Vector3 point, float degreesPerSecond)
    {
        // Turns the follow target, which the rigidbody body follows, rather than the body itself.
        Transform t = enemy.Rigidbody.followTarget;
        if (!t) return;

        Vector3 d = point - BodyPos;
        d.y = 0f;
        // Height is flattened so only the yaw changes, and a point right on top of the body is
        // ignored.
        if (d.sqrMagnitude < 0.0001f) return;

        // The turn per frame is capped at degreesPerSecond times the frame time.
        t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(d), degreesPerSecond * Time.deltaTime);
    }

    /// <summary>
    /// With a player close enough, launches at them and tries to bite. The windup is
    /// short while charging and longer from a standstill.
    /// </summary>
    private IEnumerator BodyStrike(PlayerAvatar victim, bool running)
    {
        // Busy is set before the first yield, so BodyTick stands back from the same frame.
        busy = true;
        strikeRunning = running;
        Face(victim.transform.position);
        Send(nameof(LungeRPC), RpcTarget.All);
        // A charge keeps its speed right up to the moment it lands.
        float windup = running ? 0.12f : 0.45f;

        // The windup ends early if the victim object is gone.
        for (float t = 0f; t < windup && victim; t += Time.deltaTime)
        {
            if (running && enemy && enemy.NavMeshAgent)
            {
                // Reapplied every frame because BodyTick skips Stalk during the strike, and
                // nothing else keeps the charge speed up.
                enemy.NavMeshAgent.OverrideAgent(chargeSpeed, 30f, 0.2f);
                // Re-aimed while it coasts in, so somebody sidestepping does not just dodge past it.
                enemy.NavMeshAgent.SetDestination(victim.transform.position);
                enemy.Rigidbody.OverrideFollowPosition(0.2f, enemy.Rigidbody.positionSpeedChase * 2f, -1f);
            }
            Face(victim.transform.position);
            yield return null;
        }
        strikeRunning = false;

        // The bite lands only if the victim is still within the attack range plus 1, measured
        // flat, and in view.
        if (victim && FlatDist(victim) <= Plugin.AttackRange.Value + 1f && CanSee(victim))
        {
            // Harmless sends 0, which makes Hurt return at once.
            yield return Hurt(victim, Plugin.Harmless.Value ? 0 : 9999);
        }

        // If the victim just died, this body takes their face and starts over as them.
        if (victim && victim.deadSet && Plugin.ChainTransform.Value && phase == Phase.Body)
        {
            // The form switches only when the bite killed, the chain option is on and the body
            // phase still holds.
            formViewID = victim.photonView.ViewID;
            if (enemyHealth)
            {
                // Keeps the same share of its health in the new form.
                float share = Mathf.Clamp01(enemyHealth.healthCurrent / (float)bodyMax);
                // For example, 50 of 100 health carried into a victim with 150 maximum gives 75.
                bodyMax = MaxHealthOf(victim);
                enemyHealth.health = bodyMax;
                enemyHealth.healthCurrent = Mathf.Max(1, Mathf.RoundToInt(share * bodyMax));
                lastHealth = -1;
            }
            chargeSpeed = SprintSpeedOf(victim);
            Send(nameof(SetFormRPC), RpcTarget.AllBuffered, formViewID);
        }

        // A kill waits the configured cooldown; a miss or a survivor waits a fixed 6 s.
        attackCooldown = victim && victim.deadSet ? Plugin.AttackCooldown.Value : 6f;
        busy = false;
    }

    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    private void Awake()
    {
        enemyParent = GetComponent<EnemyParent>();
        view = GetComponent<PhotonView>();
        skin = GetComponent<MimicSkin>();
        // true includes inactive children.
        enemy = GetComponentInChildren<Enemy>(true);
        enemyHealth = GetComponentInChildren<EnemyHealth>(true);
    }

    private void Start()
    {
        if (Host)
        {
            StartCoroutine(Begin());
        }
    }

    /// <summary>
    /// Waits for the level and for the game's own spawn to pass, then either starts in a
    /// player's form or hides as a valuable.
    /// </summary>
    private IEnumerator Begin()
    {
        // Runs only on the host. Begin waits for the level generator to exist and finish first.
        while (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
        {
            yield return null;
        }

        float waited = 0f;
        // Waits up to 10 s for the game's own spawn of the body to end before choosing how to
        // start.
        while (enemyParent.Spawned && waited < 10f)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        // Created once here and reused by every body phase that follows.
        grabImpossible = ScriptableObject.CreateInstance<GrabForce>();
        grabImpossible.amount = 100000f;
        grabFree = ScriptableObject.CreateInstance<GrabForce>();
        grabFree.amount = 0f;

        if (Plugin.StartSkinned.Value)
        {
            List<PlayerAvatar> living = Spots.Living();
            Vector3? floor = Spots.FindSpot(Plugin.SpawnInStartRoom.Value, false);
            if (living.Count > 0 && floor.HasValue)
            {
                // A random living player becomes the form, on a floor spot found in the same call.
                PlayerAvatar form = living[Random.Range(0, living.Count)];
                Plugin.Log.LogInfo($"StartSkinned: mimic starts as {form.playerName}.");
                Reveal(floor.Value, form);
                yield break;
            }
        }

        Spots.ItemSpot? spot = Spots.FindItemSpot(Plugin.SpawnInStartRoom.Value, false);
        if (!spot.HasValue)
        {
            Plugin.Log.LogWarning("Mimic: no place to hide in this level; it sits this one out.");
            // Dead without a body; from now on Update only keeps the despawn timer huge.
            phase = Phase.Dead;
            yield break;
        }
        SpawnItem(spot.Value);
    }

    private void Update()
    {
        // Clients run none of this; they only act on the RPCs.
        if (!Host) return;

        switch (phase)
        {
            case Phase.Item:
                KeepDespawned();
                ItemTick();
                break;
            case Phase.Body:
                BodyTick();
                break;
            case Phase.Dead:
                if (!enemyParent.Spawned)
                {
                    // A huge despawn timer keeps a dead body from being spawned again.
                    enemyParent.DespawnedTimer = 1e6f;
                }
                break;
        }
    }

    /// <summary>While it is an item the body stays put away.</summary>
    private void KeepDespawned()
    {
        // Despawning returns at once, and the timer is set on a later frame once the body is gone.
        if (enemyParent.Spawned)
        {
            enemyParent.Despawn();
            return;
        }
        enemyParent.DespawnedTimer = 1e6f;
    }

    private void Died(string how)
    {
        // Repeated deaths are ignored, so the RPC and the loot drop happen only once.
        if (phase == Phase.Dead) return;

        phase = Phase.Dead;
        busy = false;
        // Every strike, flee and wake coroutine is stopped first; DropLoot is started after this,
        // so it survives.
        StopAllCoroutines();
        Plugin.Log.LogInfo($"The mimic was killed ({how}).");
        Send(nameof(DiedRPC), RpcTarget.AllBuffered);
        if (enemyParent.Spawned)
        {
            StartCoroutine(DropLoot());
        }
    }

    private IEnumerator DropLoot()
    {
        // The body stays for 2 s and is then despawned if it is still spawned.
        yield return new WaitForSeconds(2f);
        if (enemyParent.Spawned)
        {
            enemyParent.Despawn();
        }
    }

    /// <summary>Called when the game sends the enemy to investigate a noise.</summary>
    public void OnInvestigate()
    {
        // Only on the host and only when the enemy has an investigate state; Hear decides whether
        // to act on the noise.
        if (!Host || !enemy.HasStateInvestigate) return;
        Hear(enemy.StateInvestigate.onInvestigateTriggeredPosition);
    }

    /// <summary>Sends an RPC in multiplayer, or calls it straight away in singleplayer.</summary>
    private void Send(string rpc, RpcTarget target, params object[] args)
    {
        if (SemiFunc.IsMultiplayer())
        {
            view.RPC(rpc, target, args);
            return;
        }

        // In singleplayer each RPC is called directly by name with a default message info. A name
        // not listed does nothing.
        switch (rpc)
        {
            case nameof(SetFormRPC):
                SetFormRPC((int)args[0]);
                break;
            case nameof(LungeRPC):
                LungeRPC();
                break;
            case nameof(SpeakRPC):
                SpeakRPC((int)args[0]);
                break;
            case nameof(DiedRPC):
                DiedRPC();
                break;
        }
    }

    [PunRPC]
    private void SetFormRPC(int victimView, PhotonMessageInfo info = default)
    {
        // Each RPC forwards to the skin only when SemiFunc.MasterOnlyRPC accepts the call and a
        // skin component exists.
        if (SemiFunc.MasterOnlyRPC(info) && skin)
        {
            skin.SetSkin(victimView);
        }
    }

    [PunRPC]
    private void LungeRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info) && skin)
        {
            skin.Lunge();
        }
    }

    [PunRPC]
    private void SpeakRPC(int seed, PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info) && skin)
        {
            skin.Speak(seed);
        }
    }

    [PunRPC]
    private void DiedRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.MasterOnlyRPC(info) && skin)
        {
            skin.Die();
        }
    }

    /// <summary>
    /// Hurts a player and waits until the hit has registered (or two seconds have passed).
    /// </summary>
    private static IEnumerator Hurt(PlayerAvatar victim, int damage)
    {
        // Zero damage returns at once, so Harmless and no-kill bites never touch health.
        if (!victim || victim.deadSet || damage <= 0) yield break;

        int before = victim.playerHealth.health;
        victim.playerHealth.HurtOther(damage, Vector3.zero, false, -1, false);

        float wait = 0f;
        // Waits until health changes, the victim dies or 2 s pass.
        while (wait < 2f && victim && !victim.deadSet && victim.playerHealth.health == before)
        {
            wait += Time.deltaTime;
            yield return null;
        }

        // A survivor gets another 0.25 s before the caller goes on.
        if (victim && !victim.deadSet)
        {
            yield return new WaitForSeconds(0.25f);
        }
    }

    private enum Mode
    {
        Roam,
        Investigate,
        Follow,
    }

    private enum Phase
    {
        /// <summary>
        /// Also the state between putting the body away and spawning the next item.
        /// </summary>
        Waiting,
        Item,
        Body,
        Dead,
    }
}
