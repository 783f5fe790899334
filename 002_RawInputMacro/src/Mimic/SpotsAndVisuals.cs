/*
 * Chooses where the monster hides or spawns, and builds its disguise. Spots samples level path
 * points or valuable volumes from the level. It narrows them to spots far from living players, or
 * to the farthest half when none are far enough. It then tries random picks, rejecting blocked
 * spots and, for the first tries only, spots a living player can see. FindItemSpot falls back to
 * FindSpot's floor point. Visuals.ClonePlayer copies a victim's avatar visuals under an inactive
 * holder, resets the copy to the prefab's rest pose, records matching parts in a SkinRig, strips
 * behaviour and physics, and hangs a stripped torch copy on the hand, while AnimationEventSink
 * receives the copy's animation events.
 */
namespace Mimic;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

internal static class Spots
{
    /// <summary>
    /// A living player still exists, is not disabled or dead, and has a health component; the list
    /// is rebuilt on every call, so each caller gets a fresh snapshot.
    /// </summary>
    internal static List<PlayerAvatar> Living() =>
        SemiFunc.PlayerGetList()
            .Where(p => p && !p.isDisabled && !p.deadSet && p.playerHealth)
            .ToList();

    /// <summary>
    /// Uses the level surface's agent type when a level generator with a surface exists, otherwise
    /// agent type 0; the area mask ~0 sets every bit, so all navmesh areas count.
    /// </summary>
    internal static NavMeshQueryFilter Filter()
    {
        int agent = 0;
        var surface = LevelGenerator.Instance ? LevelGenerator.Instance.NavMeshSurface : null;
        if (surface)
        {
            agent = surface.agentTypeID;
        }
        return new NavMeshQueryFilter { agentTypeID = agent, areaMask = ~0 };
    }

    /// <summary>
    /// On failure hit is set to the unchanged input so the out value is always assigned; callers
    /// must go by the return value, not by hit.
    /// </summary>
    internal static bool OnNav(Vector3 p, float range, out Vector3 hit)
    {
        if (NavMesh.SamplePosition(p, out var navHit, range, Filter()))
        {
            hit = navHit.position;
            return true;
        }
        hit = p;
        return false;
    }

    /// <summary>
    /// Any on an empty list is false, so with no living players every position counts as unseen.
    /// </summary>
    internal static bool SeenByAnyone(Vector3 pos) =>
        Living().Any(p => SemiFunc.PlayerVisionCheck(pos, 40f, p, false));

    /// <summary>
    /// Returns a navmesh floor point, or null when the level has no path points or all 15 tries
    /// miss the navmesh.
    /// </summary>
    internal static Vector3? FindSpot(bool startRoom, bool awayFromPlayers)
    {
        var points = LevelGenerator.Instance
            ? LevelGenerator.Instance.LevelPathPoints.Where(p => p).ToList()
            : null;
        if (points == null || points.Count == 0)
        {
            return null;
        }

        LevelPoint[] pool;
        if (startRoom)
        {
            // Picks the non-truck start-room point whose nearest truck point is farthest away;
            // e.g. scores of 2 and 7 pick the 7 one. With no truck points every score is 0 and the
            // first start-room point wins, since OrderByDescending keeps the original order for
            // ties.
            var truck = points.Where(p => p.Truck).Select(p => p.transform.position).ToList();
            var spot = points
                .Where(p => p.inStartRoom && !p.Truck)
                .OrderByDescending(p => truck.Count == 0 ? 0f : truck.Min(t => Vector3.Distance(t, p.transform.position)))
                .FirstOrDefault();
            // Only a missing start-room point or a failed snap falls through, after a warning, to
            // the normal search below.
            if (spot && OnNav(spot.transform.position, 3f, out var snapped))
            {
                return snapped;
            }
            Plugin.Log.LogWarning("SpawnInStartRoom: no usable start-room spot, spawning normally.");
        }

        // Normal picks skip start-room and truck points; if every point is one of those, the whole
        // list is used so the pool is never empty.
        pool = points.Where(p => !p.inStartRoom && !p.Truck).ToArray();
        if (pool.Length == 0)
        {
            pool = points.ToArray();
        }

        if (awayFromPlayers)
        {
            var players = Living().Select(p => p.transform.position).ToList();
            // Distance to the nearest living player, or MaxValue when nobody is alive, which makes
            // every point count as far.
            float distTo(LevelPoint lp) => players.Count == 0 ? float.MaxValue : players.Min(pp => Vector3.Distance(pp, lp.transform.position));
            var far = pool.Where(lp => distTo(lp) >= Plugin.RelocateMinDistance.Value).ToArray();
            // When no point reaches the configured minimum, the farthest half is kept instead, at
            // least one: 7 points keep the 3 farthest, 1 point keeps itself.
            pool = far.Length != 0 ? far : pool.OrderByDescending(distTo).Take(Mathf.Max(1, pool.Length / 2)).ToArray();
        }

        // Each try jitters a random pool point within a 1.5 radius sphere; the visibility check
        // applies only to tries 0 to 9, so the last 5 accept any snapped spot rather than give up.
        for (int attempt = 0; attempt < 15; attempt++)
        {
            var lp = pool[Random.Range(0, pool.Length)];
            var target = lp.transform.position + (Vector3)(Random.insideUnitSphere * 1.5f);
            if (OnNav(target, 3f, out var snapped))
            {
                if (awayFromPlayers && attempt < 10 && SeenByAnyone(snapped + Vector3.up * 0.5f))
                {
                    continue;
                }
                return snapped;
            }
        }
        return null;
    }

    /// <summary>
    /// FindItemSpot only uses valuable volumes of these three types.
    /// </summary>
    internal static readonly ValuableVolume.Type[] ItemSizes =
    {
        ValuableVolume.Type.Tiny, ValuableVolume.Type.Small, ValuableVolume.Type.Medium,
    };

    internal struct ItemSpot
    {
        public Vector3 pos;
        public Quaternion rot;
        /// <summary>
        /// Null marks a floor fallback spot, which has no volume type.
        /// </summary>
        public ValuableVolume.Type? size;
    }

    /// <summary>
    /// A spot is occupied when any non-trigger collider in a 0.35 radius sphere centred 0.25 above
    /// pos has a grabbable physics object or a player among its parents.
    /// </summary>
    internal static bool Occupied(Vector3 pos)
    {
        foreach (var hit in Physics.OverlapSphere(pos + Vector3.up * 0.25f, 0.35f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.GetComponentInParent<PhysGrabObject>() || hit.GetComponentInParent<PlayerAvatar>())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Mirrors FindSpot on valuable volumes: filter, keep far volumes or the farthest half, then up
    /// to 20 random picks. Occupied picks are always skipped, seen picks only on tries 0 to 13. If
    /// none is returned, the floor search result is raised 0.5 with a random yaw.
    /// </summary>
    internal static ItemSpot? FindItemSpot(bool startRoom, bool awayFromPlayers)
    {
        // The module's start-room flag must equal startRoom, so a normal search never uses
        // start-room volumes and a start-room search uses nothing else.
        var pool = Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)
            .Where(v => v && ItemSizes.Contains(v.VolumeType) && v.Module && v.Module.StartRoom == startRoom)
            .ToList();

        // An empty pool skips the loop below and goes straight to the floor search.
        if (startRoom && pool.Count == 0)
        {
            Plugin.Log.LogWarning("SpawnInStartRoom: no valuable spot in the start room, hiding on the floor.");
        }

        if (awayFromPlayers && pool.Count > 0)
        {
            var players = Living().Select(p => p.transform.position).ToList();
            float distTo(ValuableVolume v) => players.Count == 0 ? float.MaxValue : players.Min(pp => Vector3.Distance(pp, v.transform.position));
            var far = pool.Where(v => distTo(v) >= Plugin.RelocateMinDistance.Value).ToList();
            pool = far.Count > 0 ? far : pool.OrderByDescending(distTo).Take(Mathf.Max(1, pool.Count / 2)).ToList();
        }

        for (int attempt = 0; attempt < 20 && pool.Count > 0; attempt++)
        {
            // Picks may repeat, and a repeated occupied volume just uses up another try.
            var v = pool[Random.Range(0, pool.Count)];
            var target = v.transform.position;
            if (Occupied(target))
            {
                continue;
            }
            if (awayFromPlayers && attempt < 14 && SeenByAnyone(target + Vector3.up * 0.2f))
            {
                continue;
            }
            return new ItemSpot { pos = target, rot = v.transform.rotation, size = v.VolumeType };
        }

        var floor = FindSpot(startRoom, awayFromPlayers);
        if (floor == null)
        {
            return null;
        }
        return new ItemSpot { pos = floor.Value + Vector3.up * 0.5f, rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), size = null };
    }
}

/// <summary>
/// Parts of the clone that match the victim's rig; a field stays null when the victim lacks that
/// part. jawMaxAngle keeps 45 unless the victim's talk animation supplies its own.
/// </summary>
internal class SkinRig
{
    public Transform jaw;
    public float jawMaxAngle = 45f;
    public Transform headUp;
    public Transform headSide;
    public Transform bodyTopUp;
    public Transform bodyTopSide;
    public Transform eyeLeft;
    public Transform eyeRight;
    public Transform leftArm;
    public Vector3 flashlightPose;
    public Light flashlight;
    public Transform legTwist;
}

internal static class Visuals
{
    // Stand-in for a player, copied from the victim's avatar visuals and put into the resting pose.
    public static GameObject ClonePlayer(PlayerAvatar victim, Transform parent, List<Material> ownedMaterials, out SkinRig rig)
    {
        // Assigned first so the out value is set even when no copy is made.
        rig = new SkinRig();
        var visuals = victim.playerAvatarVisuals;
        if (!visuals)
        {
            return null;
        }

        // Build under an inactive holder so the copy's scripts never wake up before they are stripped.
        var holder = new GameObject("MimicCloneHolder");
        holder.SetActive(false);
        var clone = Object.Instantiate(visuals.gameObject, holder.transform);
        // Maps a victim transform to the clone by child-index path, giving null for a missing
        // original. The visuals root itself maps to the clone root, which is why several checks
        // below exclude clone.transform.
        Transform Same(Transform original) => original ? Counterpart(visuals.transform, original, clone.transform) : null;
        clone.name = "MimicSkin";

        // The rest pose goes on before the rig is read; lean, tilt and leg twist are then zeroed
        // on top of it.
        RestPose(clone.transform);

        var talk = visuals.GetComponentInChildren<PlayerAvatarTalkAnimation>(true);
        if (talk && talk.objectToRotate)
        {
            rig.jawMaxAngle = talk.rotationMaxAngle;
            rig.jaw = Same(talk.objectToRotate.transform);
        }

        rig.headUp = Same(visuals.headUpTransform);
        rig.headSide = Same(visuals.headSideTransform);
        rig.bodyTopUp = Same(visuals.bodyTopUpTransform);
        rig.bodyTopSide = Same(visuals.bodyTopSideTransform);
        rig.legTwist = Same(visuals.legTwistTransform);
        var lean = Same(visuals.leanTransform);
        if (lean)
        {
            lean.localRotation = Quaternion.identity;
        }
        var tilt = Same(visuals.tiltTransform);
        if (tilt)
        {
            tilt.localRotation = Quaternion.identity;
        }
        if (rig.legTwist)
        {
            rig.legTwist.localRotation = Quaternion.identity;
        }
        var eyes = visuals.GetComponentInChildren<PlayerEyes>(true);
        if (eyes)
        {
            rig.eyeLeft = Same(eyes.eyeLeft);
            rig.eyeRight = Same(eyes.eyeRight);
        }
        var leftArm = visuals.GetComponentInChildren<PlayerAvatarLeftArm>(true);
        if (leftArm)
        {
            rig.leftArm = Same(leftArm.leftArmTransform);
            rig.flashlightPose = leftArm.flashlightPose;
        }
        var rightArm = visuals.GetComponentInChildren<PlayerAvatarRightArm>(true);
        if (rightArm)
        {
            var grabberParent = Same(rightArm.grabberClawParent);
            // Excluding the clone root keeps a part that resolves to the root from deactivating
            // the whole copy.
            if (grabberParent && grabberParent != clone.transform)
            {
                grabberParent.gameObject.SetActive(false);
            }
            var orb = Same(rightArm.grabberOrb);
            if (orb)
            {
                // Orb and arm-parent scales and the arm angle are set to base values, so the copy
                // drops the victim's current grab pose.
                orb.localScale = Vector3.one;
            }
            var arm = Same(rightArm.rightArmTransform);
            if (arm)
            {
                arm.localEulerAngles = rightArm.basePose;
            }
            var armParent = Same(rightArm.rightArmParentTransform);
            if (armParent)
            {
                armParent.localScale = Vector3.one;
            }
            var mapTool = rightArm.mapToolController ? Same(rightArm.mapToolController.VisualTransform) : null;
            if (mapTool && mapTool != clone.transform)
            {
                mapTool.gameObject.SetActive(false);
            }
        }

        foreach (var rope in clone.GetComponentsInChildren<LineRenderer>(true))
        {
            rope.enabled = false;
        }

        // The copied torch is removed; a stripped copy is attached to the hand further down.
        var flashlight = victim.flashlightController;
        // Both lookups run before anything is destroyed, since DestroyImmediate shifts sibling
        // indices and would make later index paths resolve wrong.
        var followTarget = flashlight ? Same(flashlight.FollowTransformClient) : null;
        var torchProps = flashlight ? Same(flashlight.transform) : null;
        if (torchProps && torchProps != clone.transform)
        {
            // DestroyImmediate removes the torch at once, so the stripping and component scans
            // below never see it.
            Object.DestroyImmediate(torchProps.gameObject);
        }
        // This also removes lights, but the torch light survives on the separate copy made further
        // down.
        StripScripts(clone);

        // NameToLayer returns -1 for an unknown layer; layers are then left as copied.
        int defaultLayer = LayerMask.NameToLayer("Default");
        foreach (var t in clone.GetComponentsInChildren<Transform>(true))
        {
            if (defaultLayer >= 0)
            {
                t.gameObject.layer = defaultLayer;
            }
        }

        // The materials are copied; the hurt amount on the copies is reset to zero.
        var health = victim.playerHealth;
        // The health value is used as a shader property id; 0 skips the reset.
        int materialHurtId = health ? health.materialHurtAmount : 0;
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode = ShadowCastingMode.On;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i])
                {
                    // Each slot gets its own copy, so changes never reach the victim's shared
                    // materials; a material used in several slots gets several copies, all handed
                    // to the caller through ownedMaterials.
                    mats[i] = new Material(mats[i]);
                    if (materialHurtId != 0 && mats[i].HasProperty(materialHurtId))
                    {
                        mats[i].SetFloat(materialHurtId, 0f);
                    }
                    ownedMaterials.Add(mats[i]);
                }
            }
            r.sharedMaterials = mats;
            if (r is SkinnedMeshRenderer smr)
            {
                // Keeps the bounds following the animated bones, so the mesh is not culled when
                // the pose moves it outside its original bounds.
                smr.updateWhenOffscreen = true;
            }
        }
        foreach (var fx in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // owner is not set here; footsteps are dropped until the caller sets it.
        clone.AddComponent<AnimationEventSink>();

        if (flashlight && followTarget)
        {
            // The torch copy is built under the still-inactive holder and then moved into the
            // clone's hand.
            rig.flashlight = CloneFlashlight(flashlight, followTarget, holder.transform);
        }

        clone.transform.SetParent(parent, false);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        // The victim visuals' world scale becomes the local scale under parent, so it matches in
        // world space only when parent has unit scale.
        clone.transform.localScale = visuals.transform.lossyScale;
        // Destroy waits until the end of the frame, and both the clone and the torch copy have
        // left the holder by then.
        Object.Destroy(holder);
        clone.SetActive(true);

        // The animator is only rebound once the clone is live, so its bind pose is the clone's own.
        var animator = clone.GetComponent<Animator>();
        if (animator)
        {
            animator.enabled = true;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Rebinding is done only after activation, so the animator binds the clone's own
            // bones.
            animator.Rebind();
        }
        return clone;
    }

    // The live torch, stripped to a prop that keeps its light.
    static Light CloneFlashlight(FlashlightController torch, Transform hand, Transform holder)
    {
        // Built under the inactive holder so the copy's scripts are removed before they can run.
        var visual = Object.Instantiate(torch.gameObject, holder);
        visual.name = "MimicFlashlight";

        Light clonedLight = null;
        var srcLight = torch.spotlight;

        // Scripts, physics, audio and cameras go.
        foreach (var monoBehaviour in visual.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (monoBehaviour)
            {
                Object.DestroyImmediate(monoBehaviour);
            }
        }
        // Unlike StripScripts, this pass keeps Light components.
        foreach (var component in visual.GetComponentsInChildren<Component>(true))
        {
            if (!component)
            {
                continue;
            }
            if (component is Collider or Rigidbody or AudioSource or Camera or AudioListener or Joint)
            {
                Object.DestroyImmediate(component);
            }
        }
        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = LayerMask.NameToLayer("Default");
        }

        foreach (var renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Matched by name because the copy holds its own instances; the renderer named like
            // meshShadows goes with its object, and every other renderer is switched on with
            // shadows.
            if (torch.meshShadows && renderer.name == torch.meshShadows.name)
            {
                Object.DestroyImmediate(renderer.gameObject);
            }
            else
            {
                renderer.enabled = true;
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }
        }
        foreach (var light in visual.GetComponentsInChildren<Light>(true))
        {
            // Only the light named like the source spotlight is kept and returned; every other
            // light is switched off.
            if (srcLight && light.name == srcLight.name)
            {
                clonedLight = light;
            }
            else
            {
                light.enabled = false;
            }
        }
        foreach (var behaviour in visual.GetComponentsInChildren<Behaviour>(true))
        {
            // Halo components are found by type name and switched on.
            if (behaviour && behaviour.GetType().Name == "Halo")
            {
                behaviour.enabled = true;
            }
        }
        if (torch.hideTransform)
        {
            // The hide transform's counterpart on the copy gets a zero local position and
            // rotation.
            var hide = Counterpart(torch.transform, torch.hideTransform, visual.transform);
            if (hide)
            {
                hide.localPosition = Vector3.zero;
                hide.localRotation = Quaternion.identity;
            }
        }

        visual.transform.SetParent(hand, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        // Dividing by the hand's world scale gives the copy the follow target's local scale in
        // world terms; e.g. follow 1 and hand 0.5 give local 2. The 0.0001 floor avoids dividing
        // by zero.
        var follow = torch.FollowTransformClient.localScale;
        var handScale = hand.lossyScale;
        visual.transform.localScale = new Vector3(
            follow.x / Mathf.Max(0.0001f, handScale.x),
            follow.y / Mathf.Max(0.0001f, handScale.y),
            follow.z / Mathf.Max(0.0001f, handScale.z));
        visual.SetActive(true);
        if (clonedLight)
        {
            // The copy's light is always on.
            clonedLight.enabled = true;
            // Intensity is fixed at 1, whatever the source light's intensity is.
            clonedLight.intensity = 1f;
        }
        else
        {
            Plugin.Log.LogWarning("Mimic: the flashlight copy has no light.");
        }
        return clonedLight;
    }

    // Puts the clone back into the resting pose of the player prefab.
    static void RestPose(Transform clone)
    {
        var prefab = PlayerController.instance ? PlayerController.instance.playerAvatarPrefab : null;
        var visuals = prefab ? prefab.GetComponentInChildren<PlayerAvatarVisuals>(true) : null;
        if (!visuals)
        {
            Plugin.Log.LogWarning("Mimic: player prefab not found; the copy keeps the pose it was copied in.");
            return;
        }
        // Bones missing from either hierarchy are skipped, not reported.
        int parts = CopyPose(visuals.transform, clone);
        Plugin.Log.LogDebug($"Mimic: reset {parts} parts of the copy to the resting pose.");
    }

    // Bones are matched by name; same named siblings are told apart by their order.
    static int CopyPose(Transform from, Transform to)
    {
        // Copies local position and rotation, not scale, and returns the number of bones copied at
        // every depth; a child without a twin skips its whole subtree.
        int copied = 0;
        var seen = new Dictionary<string, int>();
        for (int i = 0; i < from.childCount; i++)
        {
            var child = from.GetChild(i);
            // TryGetValue leaves nth at 0 the first time a name appears, so the first "Arm" maps
            // to nth 0 and a second "Arm" to nth 1.
            seen.TryGetValue(child.name, out int nth);
            seen[child.name] = nth + 1;
            var twin = NthChildNamed(to, child.name, nth);
            if (twin)
            {
                twin.localRotation = child.localRotation;
                twin.localPosition = child.localPosition;
                copied += 1 + CopyPose(child, twin);
            }
        }
        return copied;
    }

    static Transform NthChildNamed(Transform parent, string name, int nth)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            // nth counts down only on name matches and is compared before it is decremented, so
            // nth 1 skips the first match and returns the second.
            if (child.name == name && nth-- == 0)
            {
                return child;
            }
        }
        return null;
    }

    // Child index path from the avatar root to `part`, resolved on the clone (safe through the holder).
    static Transform Counterpart(Transform root, Transform part, Transform copyRoot)
    {
        // The path is built from leaf to root and then replayed from copyRoot, so the copy must
        // still have the original's child order. A part outside root walks past the scene root to
        // null, and part equal to root yields copyRoot itself.
        if (!part)
        {
            return null;
        }
        var path = new List<int>();
        for (var node = part; node != root; node = node.parent)
        {
            if (!node)
            {
                return null;
            }
            path.Add(node.GetSiblingIndex());
        }
        var result = copyRoot;
        for (int i = path.Count - 1; i >= 0; i--)
        {
            // An index past the copy's child count means the hierarchies differ, so null is
            // returned.
            if (path[i] >= result.childCount)
            {
                return null;
            }
            result = result.GetChild(path[i]);
        }
        return result;
    }

    // The clone must not act: no scripts, audio filters, joints, colliders, rigidbodies,
    // audio sources, lights or cameras.
    static void StripScripts(GameObject go)
    {
        // Order matters: audio filters go before the AudioSource pass and joints before the
        // Rigidbody pass, since Unity refuses to remove a component that another component on the
        // same object requires.
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb)
            {
                Object.DestroyImmediate(mb);
            }
        }
        foreach (var f in go.GetComponentsInChildren<AudioLowPassFilter>(true))
        {
            if (f)
            {
                Object.DestroyImmediate(f);
            }
        }
        foreach (var f in go.GetComponentsInChildren<AudioReverbFilter>(true))
        {
            if (f)
            {
                Object.DestroyImmediate(f);
            }
        }
        foreach (var joint in go.GetComponentsInChildren<Component>(true))
        {
            if (joint is Joint)
            {
                Object.DestroyImmediate(joint);
            }
        }
        foreach (var c in go.GetComponentsInChildren<Component>(true))
        {
            // Entries destroyed by the earlier passes still sit in the array and test false.
            if (!c)
            {
                continue;
            }
            if (c is Collider or Rigidbody or AudioSource or Light or Camera or AudioListener)
            {
                Object.DestroyImmediate(c);
            }
        }
    }
}

// Receives the copy's animation events; footsteps are passed on to the owner.
internal class AnimationEventSink : MonoBehaviour
{
    /// <summary>
    /// Set by the caller after ClonePlayer; while it is null, footsteps are ignored.
    /// </summary>
    internal MimicSkin owner;

    /// <summary>
    /// The empty handlers give the copied animator's events a receiver; Unity reports an error for
    /// an animation event with no matching method.
    /// </summary>
    public void DisableTumbleMoveAnimation(float _time) { }
    /// <summary>
    /// Each footstep event passes its own sound type to the owner: Light, Medium or Heavy.
    /// </summary>
    public void FootstepLight() { if (owner) owner.Footstep(Materials.SoundType.Light); }
    public void FootstepMedium() { if (owner) owner.Footstep(Materials.SoundType.Medium); }
    public void FootstepHeavy() { if (owner) owner.Footstep(Materials.SoundType.Heavy); }
    public void StandToCrouch() { }
    public void CrouchToStand() { }
    public void CrouchToCrawl() { }
    public void CrawlToCrouch() { }
    public void RightFootUp() { }
    public void RightFootUpSlow() { }
    public void RightFootDown() { }
    public void RightFootDownSlow() { }
    public void LeftFootUp() { }
    public void LeftFootUpSlow() { }
    public void LeftFootDown() { }
    public void LeftFootDownSlow() { }
    public void ApplyLocalVisibilityBody() { }
    public void ShowSelfOverride(float _time) { }
    public void JumpImpulse() { }
    public void PhysRidingCheck() { }
    public void PowerupJumpEffect() { }
    public void TumbleBreakFreeEffect() { }
}
