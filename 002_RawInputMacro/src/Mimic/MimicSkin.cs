/*
 * Dresses an enemy in a clone of a chosen player's avatar and drives it every frame. Awake builds
 * a root and a 3D voice source under the enemy's rigidbody group. SetSkin clones the victim, and
 * Update retries it for up to 10 seconds if that player isn't listed yet. Update turns the
 * smoothed position into speed for animator flags and timed footsteps, while LateUpdate places the
 * root, turns head, eyes, arm and legs toward a look point and opens the jaw with the voice level.
 * MuLaw packs each voice sample into one byte, and three Harmony patches adjust enemy picking, the
 * enemy count and the held-item info text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mimic
{
    /// <summary>
    /// Lives on the enemy and wears a clone of a victim's avatar.
    ///
    /// <para>The skin root hangs under the enemy's rigidbody group and is placed in world space
    /// every frame, smoothed toward its local offset in that group.</para>
    /// </summary>
    public class MimicSkin : MonoBehaviour
    {
        /// <summary>
        /// Found among children, inactive ones included; it may be null, so every use checks it
        /// first.
        /// </summary>
        internal Enemy enemy;

        private Transform skinRoot;
        private GameObject skin;
        private Animator skinAnimator;
        private Transform jaw;
        private Quaternion jawRest;
        /// <summary>
        /// Replaced by the rig's value in SetSkin; the jaw opens by up to this many degrees.
        /// </summary>
        private float jawMaxAngle = 45f;
        private SkinRig rig;
        private Quaternion armRot;
        private bool armInit;
        private Vector3 lookPoint;
        private float lookPitch;
        private float lookYaw;
        /// <summary>
        /// Scratch buffer for the last 256 output samples of the voice, reused every frame by the
        /// jaw code.
        /// </summary>
        private float[] outBuf = new float[256];

        // Look target: a talking player nearby holds attention for a while
        private float talkerTimer;
        private PlayerAvatar talker;

        // Voice: plays the victim's shared clips
        private AudioSource voice;
        private List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Photon view ID of the copied player; while it is -1, Speak plays nothing.
        /// </summary>
        private int formView = -1;
        private Vector3 lastPos;
        private Vector3 skinLocal;
        /// <summary>
        /// Written by Place in LateUpdate; Update differences it frame to frame to get speed and
        /// velocity.
        /// </summary>
        private Vector3 smoothPos;
        private Quaternion smoothRot = Quaternion.identity;
        /// <summary>
        /// False until the first Place, so the first placement snaps instead of easing in from the
        /// world origin.
        /// </summary>
        private bool placed;
        private float headHeight = 1.5f;
        private bool moving;
        private bool sprinting;
        private Vector3 velocity;
        private float speed;
        private Vector3 lungeOffset;
        private bool dead;
        private MimicNameTag nameTag;
        private float nameCheckTimer;
        private readonly Materials.MaterialTrigger stepTrigger = new Materials.MaterialTrigger();
        private float stepTimer;
        /// <summary>
        /// Starts far in the past so the timed footsteps run at once; they only run after a second
        /// with no step event.
        /// </summary>
        private float lastStepEvent = -10f;
        /// <summary>
        /// View ID still waiting for its player, or -1 when nothing is pending.
        /// </summary>
        private int pendingView = -1;
        private float pendingTimer;
        /// <summary>
        /// Per-eye gaze directions in head space, carried between frames so AimEye can ease them.
        /// </summary>
        private Vector3 eyeDirLeft = Vector3.forward;
        private Vector3 eyeDirRight = Vector3.forward;

        private void Awake()
        {
            enemy = GetComponentInChildren<Enemy>(true);

            var rb = GetComponentInChildren<EnemyRigidbody>(true);
            Transform colliderGroup = rb ? rb.transform : transform;

            // The rigidbody sits above the enemy's origin; the skin's feet go at the origin.
            float capsuleHalf = rb && enemy
                ? rb.transform.position.y - enemy.transform.position.y
                : 0f;

            skinRoot = new GameObject("MimicSkinRoot").transform;
            skinRoot.SetParent(colliderGroup, false);
            // The world height gap becomes a local offset by dividing by the group's world Y
            // scale; e.g. a 0.9 m gap under a 1.5 scale gives -0.6. The 0.0001 floor avoids
            // dividing by zero. Place reuses skinLocal every frame.
            skinLocal = new Vector3(0f, -capsuleHalf / Mathf.Max(0.0001f, colliderGroup.lossyScale.y), 0f);
            skinRoot.localPosition = skinLocal;

            // The voice gets its own AudioSource at mouth height.
            var voiceObj = new GameObject("MimicVoice");
            voiceObj.transform.SetParent(skinRoot, false);
            voiceObj.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            // These are defaults; CopyVoiceSettings overwrites them when the victim has a
            // voice-chat source.
            voice = voiceObj.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            voice.dopplerLevel = 0f;
            voice.rolloffMode = AudioRolloffMode.Logarithmic;
            voice.minDistance = 1.5f;
            voice.maxDistance = 25f;

            lastPos = skinRoot.position;
        }

        public void SetSkin(int victimView)
        {
            // Matches on Photon view ID and skips destroyed or view-less players.
            var victim = SemiFunc.PlayerGetList()
                .FirstOrDefault(p => p && p.photonView && p.photonView.ViewID == victimView);
            if (!victim)
            {
                // The player may not be listed yet; Update retries for a while
                if (pendingView != victimView)
                {
                    // Only a new view ID restarts the 10 s countdown; Update's repeated calls with
                    // the same ID leave the timer running.
                    pendingView = victimView;
                    pendingTimer = 10f;
                }
                return;
            }
            // Cleared once the player is found, so Update stops retrying.
            pendingView = -1;

            // The old clone and its materials are destroyed first, so a second SetSkin replaces
            // the skin instead of stacking one more.
            if (skin)
            {
                Destroy(skin);
            }

            foreach (var m in ownedMaterials)
            {
                if (m)
                {
                    Destroy(m);
                }
            }
            ownedMaterials.Clear();

            // The list passed here is the one this class destroys on the next SetSkin and in
            // OnDestroy.
            skin = Visuals.ClonePlayer(victim, skinRoot, ownedMaterials, out rig);
            jaw = rig.jaw;
            jawMaxAngle = rig.jawMaxAngle;

            if (!rig.headUp && !rig.headSide)
            {
                Plugin.Log.LogWarning("Mimic: no head found on the copied avatar; it won't look around.");
            }
            // Seeds the gaze 3 m ahead and 1.5 m up, so Look's easing starts from a forward stare.
            lookPoint = skinRoot.position + skinRoot.forward * 3f + Vector3.up * 1.5f;
            if (!rig.eyeLeft && !rig.eyeRight)
            {
                Plugin.Log.LogWarning("Mimic: no eyes found on the copied avatar.");
            }

            if (jaw)
            {
                // Jaw rotations are later applied on top of this rest pose.
                jawRest = jaw.localRotation;
            }
            else
            {
                Plugin.Log.LogWarning("Mimic: no jaw found on the copied avatar; it won't move its mouth.");
            }

            skinAnimator = skin ? skin.GetComponent<Animator>() : null;

            // Handing this component to the sink lets the avatar's step animation events reach
            // Footstep.
            var evSink = skin ? skin.GetComponent<AnimationEventSink>() : null;
            if (evSink)
            {
                evSink.owner = this;
            }
            formView = victimView;

            // Name tag and eye height follow the victim's head height.
            float nameHeight = 1.5f;
            var victimVisuals = victim.playerAvatarVisuals;
            if (victimVisuals && victimVisuals.headLookAtTransform)
            {
                // Example: a head look-at point 1.7 m above the avatar root gives 1.7; 3 m gives
                // 2.5; with no look-at point the height stays 1.5.
                nameHeight = Mathf.Clamp(
                    victimVisuals.headLookAtTransform.position.y - victimVisuals.transform.position.y,
                    1f, 2.5f);
            }
            headHeight = nameHeight;

            // On a later SetSkin the existing tag is renamed rather than a second one created.
            if (nameTag)
            {
                nameTag.SetName(victim.playerName, nameHeight);
            }
            else
            {
                nameTag = MimicNameTag.Create(skinRoot, victim.playerName, nameHeight);
            }
            CopyVoiceSettings(victim);

            Plugin.Log.LogInfo($"Mimic took the form of {victim.playerName}.");

            // Only the client whose own player was copied shares clips, and only if its config
            // allows it.
            if (victim.isLocal && Plugin.ShareMyVoice.Value)
            {
                VoiceBank.Share(victimView);
            }
        }

        public void Lunge()
        {
            StartCoroutine(LungeFx());
            // A random seed lets VoiceBank.Pick choose a clip.
            Speak(UnityEngine.Random.Range(0, int.MaxValue));
        }

        /// <summary>
        /// Plays one of the victim's clips, unless one is already playing.
        /// </summary>
        public void Speak(int seed)
        {
            // If the local player is the victim, keep their clips synced
            var mine = PlayerAvatar.instance;
            if (mine && mine.photonView && mine.photonView.ViewID == formView)
            {
                // The sync runs even when nothing is played below.
                VoiceBank.SyncLocal(formView);
            }

            // Because a playing clip blocks the call, clips never overlap or cut each other off.
            if (dead || formView < 0 || !voice || voice.isPlaying)
            {
                return;
            }
            var clip = VoiceBank.Pick(formView, seed);
            if (!clip)
            {
                return;
            }
            // Volume is read from config on every play, so a change takes effect on the next clip.
            voice.volume = Plugin.VoiceVolume.Value;
            voice.clip = clip;
            voice.Play();
        }

        public void Die()
        {
            // The flag also stops Update from writing the lunge offset to the skin, which would
            // undo the sinking in Collapse; Speak, PlayStep and Look stop too.
            dead = true;
            if (voice)
            {
                voice.Stop();
            }
            if (nameTag)
            {
                Destroy(nameTag.gameObject);
            }
            if (rig != null && rig.flashlight)
            {
                rig.flashlight.enabled = false;
            }
            StartCoroutine(Collapse());
        }

        private IEnumerator Collapse()
        {
            float t = 0f;
            // Over 1.2 s the skin sinks at 1.5 m/s (1.8 m in all) and shrinks to 0.6 scale; the
            // loop also ends early if the skin is already gone.
            while (t < 1.2f && skin)
            {
                t += Time.deltaTime;
                skin.transform.localPosition = Vector3.down * (t * 1.5f);
                skin.transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.6f, t / 1.2f);
                yield return null;
            }
            if (skin)
            {
                Destroy(skin);
            }
        }

        private void CopyVoiceSettings(PlayerAvatar victim)
        {
            var vc = victim.voiceChat ? victim.voiceChat.audioSource : null;
            // With no voice-chat source, the defaults from Awake stay.
            if (!vc)
            {
                return;
            }
            voice.outputAudioMixerGroup = vc.outputAudioMixerGroup;
            voice.rolloffMode = vc.rolloffMode;
            voice.minDistance = vc.minDistance;
            voice.maxDistance = vc.maxDistance;
            voice.spread = vc.spread;
            // The custom rolloff curve is copied only when the source uses one.
            if (vc.rolloffMode == AudioRolloffMode.Custom)
            {
                voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                    vc.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            // Forced fully 3D regardless of the voice chat's own setting.
            voice.spatialBlend = 1f;
        }

        private void Update()
        {
            // While pending, SetSkin is called again every frame until the player appears or the
            // 10 s run out.
            if (pendingView >= 0)
            {
                pendingTimer -= Time.deltaTime;
                if (pendingTimer <= 0f)
                {
                    Plugin.Log.LogWarning($"Mimic: player {pendingView} not found for its form.");
                    pendingView = -1;
                }
                else
                {
                    SetSkin(pendingView);
                }
            }

            if (!skinRoot)
            {
                return;
            }

            bool grabbed = enemy && enemy.Rigidbody && enemy.Rigidbody.grabbed;

            // Uses the position Place smoothed in the previous LateUpdate, so speed follows the
            // smoothed motion; vertical movement is ignored. Before the first Place it is the
            // skin's own position, so no movement is measured from the origin.
            Vector3 samplePos = placed ? smoothPos : skinRoot.position;
            Vector3 delta = samplePos - lastPos;
            delta.y = 0f;
            lastPos = samplePos;

            if (Time.deltaTime > 0f)
            {
                // Factor 10*dt is about 0.17 per frame at 60 fps, and at dt of 0.1 s or more it
                // jumps straight to the new value; the dt guard avoids dividing by zero.
                speed = Mathf.Lerp(speed, delta.magnitude / Time.deltaTime, 10f * Time.deltaTime);
                velocity = Vector3.Lerp(velocity, delta / Time.deltaTime, 10f * Time.deltaTime);
            }

            if (skin && !dead)
            {
                // Written every frame, so the skin returns to zero offset once LungeFx ends.
                skin.transform.localPosition = lungeOffset;

                // Hysteresis keeps it from flickering.
                moving = !grabbed && (moving ? speed > 0.2f : speed > 0.6f);
                // Moving starts above 0.6 m/s and stops below 0.2; sprint starts above 4 and stops
                // below 3.2. E.g. at 3.5 m/s a sprint keeps going but won't start. Being grabbed
                // forces both off.
                bool sprint = moving && (sprinting ? speed > 3.2f : speed > 4f);

                if (skinAnimator)
                {
                    skinAnimator.SetBool("Moving", moving);

                    // Edge, not level
                    if (sprint && !sprinting)
                    {
                        // Fires once when a sprint starts, not on every sprinting frame.
                        skinAnimator.SetTrigger("SprintingImpulse");
                    }
                    skinAnimator.SetBool("Sprinting", sprint);

                    // Mimic never crouches, crawls, grabs, slides or tumbles.
                    skinAnimator.SetBool("Crouching", false);
                    skinAnimator.SetBool("Crawling", false);
                    skinAnimator.SetBool("Grabbing", false);
                    skinAnimator.SetBool("Sliding", false);
                    skinAnimator.SetBool("Tumbling", false);
                    skinAnimator.SetBool("TumblingMove", false);

                    // Nor does it jump or fall.
                    skinAnimator.SetBool("Jumping", false);
                    skinAnimator.SetBool("Falling", false);
                }
                // Stored after the animator calls, so the edge check above compares against the
                // previous frame.
                sprinting = sprint;

                // Timed footsteps while no animation step events arrive
                if (moving && Time.time - lastStepEvent > 1f
                    && (stepTimer -= Time.deltaTime) <= 0f)
                {
                    // Because && short-circuits, the timer counts down only while moving with no
                    // step event in the last second. The interval is 0.9 / speed clamped to
                    // 0.25–0.6 s: 2 m/s gives 0.45 s, 1 m/s gives 0.6, 5 m/s gives 0.25.
                    stepTimer = Mathf.Clamp(0.9f / Mathf.Max(0.5f, speed), 0.25f, 0.6f);
                    PlayStep(Materials.SoundType.Light);
                }
            }

            // Runs even after death so the tag's hidden flag stays current.
            NameCheck();
        }

        /// <summary>From the avatar's step animation event, via the animation event sink.</summary>
        internal void Footstep(Materials.SoundType type)
        {
            // The timestamp pauses the timed fallback steps in Update for a second.
            lastStepEvent = Time.time;
            PlayStep(type);
        }

        private void PlayStep(Materials.SoundType type)
        {
            if (dead || !skinRoot || !Materials.Instance)
            {
                return;
            }
            // No footstep sounds while the body is held.
            if (enemy && enemy.Rigidbody && enemy.Rigidbody.grabbed)
            {
                return;
            }
            Materials.Instance.Impulse(skinRoot.position, Vector3.down, type,
                true, true, stepTrigger,
                Materials.HostType.OtherPlayer);
        }

        /// <summary>
        /// Shows the name tag when the local camera looks straight at Mimic from close by
        /// with nothing in between.
        /// </summary>
        private void NameCheck()
        {
            if (!nameTag)
            {
                return;
            }

            // Recomputed every frame: hidden when dead, without a skin, or while the enemy parent
            // isn't spawned.
            nameTag.hidden = dead || !skin
                || (enemy && enemy.EnemyParent && !enemy.EnemyParent.Spawned);
            if ((nameCheckTimer -= Time.deltaTime) > 0f)
            {
                return;
            }
            // The raycast part runs at most four times a second.
            nameCheckTimer = 0.25f;
            // No check outside main gameplay, while the map is open, or when player names are
            // turned off.
            if (nameTag.hidden || !GameDirector.instance
                || GameDirector.instance.currentState != GameDirector.gameState.Main
                || (Map.Instance && Map.Instance.Active)
                || (GameplayManager.instance && !GameplayManager.instance.playerNames))
            {
                return;
            }
            Camera cam = Camera.main;
            if (!cam)
            {
                return;
            }

            // Sample points up the body, within 15m ahead and close to the view ray.
            Vector3 lensPos = cam.transform.position;
            Vector3 lensDir = cam.transform.forward;
            // Samples start 0.3 m above the feet and climb in 0.35 m steps.
            for (float h = 0.3f; h <= 1.7f; h += 0.35f)
            {
                Vector3 target = skinRoot.position + Vector3.up * h;
                Vector3 toTarget = target - lensPos;
                // Distance along the view direction; points behind the camera or more than 15 m
                // ahead are skipped.
                float dist = Vector3.Dot(toTarget, lensDir);
                if (dist <= 0f || dist > 15f)
                {
                    continue;
                }
                // Perpendicular distance from the view ray; e.g. a point 10 m ahead and 0.5 m
                // off-axis passes, 0.6 m fails.
                if ((toTarget - lensDir * dist).magnitude > 0.55f)
                {
                    continue;
                }
                // The first unblocked sample shows the tag, so Show runs at most once per check.
                if (!Blocked(lensPos, target))
                {
                    nameTag.Show();
                    return;
                }
            }
        }

        /// <summary>
        /// Whether level geometry other than Mimic itself stands between the two points.
        /// </summary>
        private bool Blocked(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            // The Player layer is masked out, so players standing in between don't block the view.
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
            foreach (var hit in Physics.RaycastAll(from, delta, delta.magnitude, mask,
                QueryTriggerInteraction.Ignore))
            {
                // Mimic's own colliders are ignored, and so is any hit within 0.4 m of the target;
                // on a 10 m ray, a hit at 9.7 m is ignored and one at 9.5 m blocks.
                if (!hit.collider.transform.IsChildOf(transform) && hit.distance < delta.magnitude - 0.4f)
                {
                    return true;
                }
            }
            return false;
        }

        private void Place()
        {
            // This parent is the collider group chosen in Awake.
            Transform pRef = skinRoot.parent;
            if (!pRef)
            {
                return;
            }

            var worldPos = pRef.TransformPoint(skinLocal);
            Vector3 flatForward = Vector3.ProjectOnPlane(pRef.forward, Vector3.up);
            // Only the parent's yaw is used, so a tipping body doesn't tilt the skin; if its
            // forward points almost straight up or down, the previous rotation is kept.
            var worldRot = flatForward.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(flatForward)
                : smoothRot;

            // While grabbed, the skin follows the body directly
            bool grabbed = enemy && enemy.Rigidbody && enemy.Rigidbody.grabbed;
            float dt = Time.deltaTime;
            // 4 is 2 squared, so a target more than 2 m away snaps instead of easing.
            if (!placed || (worldPos - smoothPos).sqrMagnitude > 4f) // first placement or teleport
            {
                smoothPos = worldPos;
                smoothRot = worldRot;
                placed = true;
            }
            else
            {
                // Easing uses exp(-rate*dt) so it doesn't depend on frame rate; at 60 fps about
                // 26% of the gap closes per frame horizontally.
                var pos = Vector3.Lerp(smoothPos, worldPos, 1f - Mathf.Exp(-18f * dt));
                // Height eases more slowly than XZ
                pos.y = Mathf.Lerp(smoothPos.y, worldPos.y, 1f - Mathf.Exp(-8f * dt));
                smoothPos = pos;
                smoothRot = Quaternion.Slerp(smoothRot, worldRot, 1f - Mathf.Exp(-10f * dt));
            }

            // While held, the skin takes the exact position and the full rotation, tilt included;
            // the smoothed state keeps updating so a release resumes from nearby.
            if (grabbed)
            {
                skinRoot.SetPositionAndRotation(worldPos, pRef.rotation);
            }
            else
            {
                skinRoot.SetPositionAndRotation(smoothPos, smoothRot);
            }
        }
        
        private void LateUpdate()
        {
            if (skinRoot)
            {
                // Placed before Look, so the head and eye angles use this frame's root; placement
                // continues after death.
                Place();
            }

            if (!skin || dead)
            {
                return;
            }

            Look();

            if (!jaw)
            {
                return;
            }

            float rms = 0f;
            if (voice && voice.isPlaying)
            {
                // Reads channel 0 only.
                voice.GetOutputData(outBuf, 0);
                for (int i = 0; i < outBuf.Length; i++)
                {
                    // The average of absolute sample values is then divided by the volume, floored
                    // at 0.05, so the mouth opens the same at any volume setting.
                    rms += Mathf.Abs(outBuf[i]);
                }
                rms /= outBuf.Length;
                rms /= Mathf.Max(0.05f, voice.volume);
            }

            // Lerp clamps its t, so a level of 0.25 or more opens the jaw fully. Example: 0.1
            // gives t 0.4, or -18° with a 45° maximum. Below 0.005 the jaw stays closed.
            float target = rms > 0.005f ? Mathf.Lerp(0f, -jawMaxAngle, rms * 4f) : 0f;
            // With a factor of 100*dt, any frame of 10 ms or longer reaches the target at once.
            jaw.localRotation = Quaternion.Slerp(jaw.localRotation,
                jawRest * Quaternion.Euler(target, 0f, 0f), Mathf.Min(1f, 100f * Time.deltaTime));
        }

        private Vector3 HeadPos => skinRoot.position + Vector3.up * headHeight;

        // Other players only, never the one being copied.
        // Talking player near: 2-4s of attention.
        // Player nearby and in front: look toward them.
        // Nobody: wander.
        private Vector3 PickLookPoint()
        {
            Vector3 myPos = skinRoot.position;
            // Disabled players and the copied player are excluded from every choice below.
            var passengers = SemiFunc.PlayerGetList()
                .Where(p => p && !p.isDisabled && p.photonView
                    && p.photonView.ViewID != formView)
                .ToList();

            // Any player talking within 6 m is taken again each frame with a fresh 2–4 s timer,
            // and the last one listed wins; the countdown only runs once nobody nearby is talking.
            foreach (var p in passengers)
            {
                if (p.voiceChat && p.voiceChat.isTalking
                    && Vector3.Distance(myPos, p.transform.position) < 6f)
                {
                    talker = p;
                    talkerTimer = UnityEngine.Random.Range(2f, 4f);
                }
            }

            if (talker)
            {
                talkerTimer -= Time.deltaTime;
                if (talkerTimer > 0f && !talker.isDisabled)
                {
                    return Eye(talker);
                }
            }
            // Reached when the timer has run out or the talker is disabled.
            talker = null;

            PlayerAvatar nearest = null;
            // Starting at 8 means only players within 8 m and within 100° of the flat forward
            // count; the closest wins.
            float best = 8f;
            foreach (var p in passengers)
            {
                var to = p.transform.position - myPos;
                float dist = to.magnitude;
                if (dist < best && Vector3.Angle(skinRoot.forward,
                    new Vector3(to.x, 0f, to.z)) < 100f)
                {
                    best = dist;
                    nearest = p;
                }
            }
            if (nearest)
            {
                return Eye(nearest);
            }

            // The instance ID shifts the noise phase so several mimics don't wander in step. The
            // noise gives about ±1.5 m sideways and ±0.6 m vertically around a point 4 m ahead and
            // 1.5 m up.
            float t = Time.time * 0.25f + GetInstanceID() * 0.1f;
            var drift = new Vector3(
                (Mathf.PerlinNoise(t, 0f) - 0.5f) * 3f,
                (Mathf.PerlinNoise(0f, t) - 0.5f) * 1.2f, 0f);
            return skinRoot.TransformPoint(new Vector3(drift.x, 1.5f + drift.y, 4f));
        }

        /// <summary>The player's vision point, or 1.5m above their feet.</summary>
        private static Vector3 Eye(PlayerAvatar p)
        {
            if (!p.PlayerVisionTarget || !p.PlayerVisionTarget.VisionTransform)
            {
                return p.transform.position + Vector3.up * 1.5f;
            }
            return p.PlayerVisionTarget.VisionTransform.position;
        }

        private void Look()
        {
            if (rig == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            // The gaze target eases in at min(1, 8*dt) per frame, so switching targets isn't a
            // snap.
            lookPoint = Vector3.Lerp(lookPoint, PickLookPoint(), Mathf.Min(1f, 8f * dt));

            Vector3 localTarget = skinRoot.InverseTransformDirection(lookPoint - HeadPos);
            // Example: a target straight to the right gives 90°, which is clamped to 40°.
            float yaw = Mathf.Clamp(Mathf.Atan2(localTarget.x, localTarget.z) * Mathf.Rad2Deg, -40f, 40f);
            // The sign is flipped so a target above the head gives a negative angle; the range is
            // -75° to 85°.
            float pitch = Mathf.Clamp(
                -Mathf.Atan2(localTarget.y, new Vector2(localTarget.x, localTarget.z).magnitude) * Mathf.Rad2Deg,
                -75f, 85f);

            // On each axis, the upper body takes a quarter of the angle and the head half.
            float k = Mathf.Min(1f, 6f * dt);
            lookYaw = Mathf.Lerp(lookYaw, yaw, k);
            lookPitch = Mathf.Lerp(lookPitch, pitch, k);

            if (rig.bodyTopUp)
            {
                rig.bodyTopUp.localRotation = Quaternion.Euler(lookPitch * 0.25f, 0f, 0f);
            }
            if (rig.headUp)
            {
                rig.headUp.localRotation = Quaternion.Euler(lookPitch * 0.5f, 0f, 0f);
            }
            if (rig.bodyTopSide)
            {
                rig.bodyTopSide.localRotation = Quaternion.Euler(0f, lookYaw * 0.25f, 0f);
            }
            if (rig.headSide)
            {
                rig.headSide.localRotation = Quaternion.Euler(0f, lookYaw * 0.5f, 0f);
            }
            if (rig.leftArm)
            {
                // Eased from wherever it was, except on the first frame.
                var target = Quaternion.Euler(
                    rig.flashlightPose.x, rig.flashlightPose.y - lookPitch * 0.5f, rig.flashlightPose.z);
                // The arm's angles come from the rig's flashlight pose, with half the pitch taken
                // off Y so the flashlight tilts with the gaze.
                armRot = armInit
                    ? Quaternion.Slerp(armRot, target, 1f - Mathf.Exp(-12f * dt))
                    : target;
                armInit = true;
                rig.leftArm.localRotation = armRot;
            }
            // Legs turn toward the direction of travel while moving.
            if (rig.legTwist)
            {
                var localVel = skinRoot.InverseTransformDirection(velocity);
                localVel.y = 0f;
                // The legs face the local travel direction; when idle or slower than 0.1 m/s they
                // ease back to identity.
                var target = moving && localVel.magnitude > 0.1f
                    ? Quaternion.LookRotation(localVel, Vector3.up)
                    : Quaternion.identity;
                rig.legTwist.localRotation = Quaternion.Slerp(
                    rig.legTwist.localRotation, target, 1f - Mathf.Exp(-10f * dt));
            }
            if (rig.flashlight)
            {
                // Brighter once every extraction point is done.
                rig.flashlight.intensity = RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted
                    ? 3.5f : 1f;
            }

            AimEye(rig.eyeLeft, ref eyeDirLeft, dt);
            AimEye(rig.eyeRight, ref eyeDirRight, dt);
        }

        // Turns the eye toward the look point, capped at 30 degrees from the head's forward.
        private void AimEye(Transform eye, ref Vector3 smoothed, float dt)
        {
            if (!eye)
            {
                return;
            }
            // Head-side bone if present, else the skin root.
            Transform basis = rig.headSide ? rig.headSide : skinRoot;
            Vector3 local = basis.InverseTransformDirection(lookPoint - eye.position).normalized;
            // Example: a target 50° off forward is limited to 30°.
            local = Vector3.RotateTowards(Vector3.forward, local, 30f * Mathf.Deg2Rad, 0f);

            // Eased so a change of target is a glance rather than a snap.
            smoothed = Vector3.Slerp(smoothed, local, Mathf.Min(1f, 15f * dt));
            // Rebuilt in world space with the basis's up, so the eye doesn't roll.
            eye.rotation = Quaternion.LookRotation(basis.TransformDirection(smoothed), basis.up);
        }

        /// <summary>A short forward bob of the skin.</summary>
        private IEnumerator LungeFx()
        {
            float t = 0f;
            // Lasts 0.35 s, reaching 0.8 m forward at 0.175 s.
            while (t < 0.35f)
            {
                t += Time.deltaTime;
                // A bob forward and back rather than a slide that just ends
                lungeOffset = Vector3.forward * (Mathf.Sin(t / 0.35f * Mathf.PI) * 0.8f);
                yield return null;
            }
            // Leaves the offset at exactly zero once the bob ends.
            lungeOffset = Vector3.zero;
        }

        private void OnDestroy()
        {
            // The name tag and the cloned materials are destroyed along with this component.
            if (nameTag)
            {
                Destroy(nameTag.gameObject);
            }
            foreach (var m in ownedMaterials)
            {
                if (m)
                {
                    Destroy(m);
                }
            }
            ownedMaterials.Clear();
        }
    }

    /// <summary>
    /// G.711 mu-law encoding for voice clips.
    /// </summary>
    internal static class MuLaw
    {
        public static byte[] Encode(float[] pcm)
        {
            // One byte per sample; the output has the same length as the input.
            var output = new byte[pcm.Length];
            for (int i = 0; i < pcm.Length; i++)
            {
                // Clamped to [-1, 1], then scaled so the largest magnitude is 32635.
                int sample = (int)(Math.Max(-1f, Math.Min(1f, pcm[i])) * 32635f);
                // The right shift keeps the sign, so negatives set bit 7 of the result; positives
                // up to 32635 shift to at most 127 and leave it clear.
                int sign = (sample >> 8) & 0x80;
                if (sign != 0)
                {
                    sample = -sample;
                }
                // This offset is added before finding the exponent, and Decode subtracts it back.
                sample += 0x84;
                int exponent = 7;
                // The empty loop walks down from bit 14 to the highest set bit; the exponent is
                // that bit minus 7, floored at 0.
                for (int mask = 0x4000; (sample & mask) == 0 && exponent > 0; exponent--, mask >>= 1)
                {
                }
                // The four bits just below the leading bit.
                int mantissa = (sample >> (exponent + 3)) & 0x0F;
                // All bits are inverted. Example: 0f becomes 132, giving exponent 0 and mantissa
                // 0, so it encodes to 0xFF.
                output[i] = (byte)~(sign | (exponent << 4) | mantissa);
            }
            return output;
        }

        public static float[] Decode(byte[] data)
        {
            var output = new float[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Undoes the inversion from Encode.
                int u = ~data[i] & 0xFF;
                int sign = u & 0x80;
                int exponent = (u >> 4) & 0x07;
                int mantissa = u & 0x0F;
                // Rebuilds the value with the offset, then removes it: 0xFF decodes to 0, and the
                // largest code gives 32124, or about 0.98 after dividing by 32768.
                int sample = (((mantissa << 3) + 0x84) << exponent) - 0x84;
                output[i] = (sign != 0 ? -sample : sample) / 32768f;
            }
            return output;
        }
    }

    /// <summary>
    /// Keeps Mimic out of the normal enemy pick.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
    internal static class NotPickedPatch
    {
        private static void Prefix(List<EnemySetup> _enemiesList)
        {
            if (Plugin.Setup)
            {
                // Runs before the original method and removes every entry equal to Mimic's setup;
                // nothing changes while the setup is null.
                _enemiesList.RemoveAll(e => e == Plugin.Setup);
            }
        }
    }

    /// <summary>
    /// Optionally lets no other enemies spawn.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class OnlyMimicPatch
    {
        private static void Postfix(EnemyDirector __instance)
        {
            // Only the master client or a single-player game changes the count.
            if (!Plugin.OnlyMimic.Value || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            // As a postfix it overrides the count the original has just set up.
            __instance.totalAmount = 0;
            Plugin.Log.LogInfo("OnlyMimic: no other enemies in this level.");
        }
    }

    /// <summary>
    /// Suppresses the enemy info text while the grabbed object is Mimic.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
    internal static class HideNamePatch
    {
        private static bool Prefix(bool enemy)
        {
            if (!enemy)
            {
                // Info text that isn't about an enemy always goes through.
                return true;
            }
            var grabbed = PhysGrabber.instance ? PhysGrabber.instance.grabbedPhysGrabObject : null;
            // A Harmony prefix that returns false skips the original; the text still shows when
            // nothing is grabbed or the grabbed object has no MimicEnemy parent.
            return !grabbed || !grabbed.GetComponentInParent<MimicEnemy>();
        }
    }
}
