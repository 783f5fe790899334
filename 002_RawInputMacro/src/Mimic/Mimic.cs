/*
 * Makes a copy of a player model imitate that player and supplies the mimic's audio.
 * SpielerAnimation finds the copy's bones by the original's hierarchy paths and clones the
 * original's springs with their state reset. On each Schritt it turns the velocity, look point and
 * crouch/grab/crawl flags set by the caller into spring-smoothed bone rotations, a jump arc and
 * animator parameters, and Arme handles the arms. StimmRekorder sits on a player's voice audio
 * source, gathers mono samples on the audio thread while the player talks, cuts them into
 * sentences under a lock and builds normalised clips on request. VerwandlungsKlang and
 * ZuendGeraeusch synthesise the transformation and fuse sounds from seeded noise and oscillators
 * and cache the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mimic;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "Mimic";
    public const string PLUGIN_NAME = "Mimic";
    public const string PLUGIN_VERSION = "1.0.0";
}

// Spielt die Körperhaltung eines Spielers auf einer Kopie seines Modells nach:
// Neigung, Kippen, Beindrehung, Kopf- und Oberkörperblick, Arme und Sprung.
internal class SpielerAnimation
{
    /// <summary>
    /// World-space velocity set by the caller before each Schritt. Only its horizontal part decides
    /// moving and sprinting, while the full vector steers the lean direction and leg twist.
    /// </summary>
    internal Vector3 weltTempo;
    /// <summary>
    /// World point the head should face. Null lets the head relax back to its rest rotation.
    /// </summary>
    internal Vector3? blickPunkt;
    internal bool ducken;
    internal bool greifen;
    internal bool kriechen;
    /// <summary>
    /// Reference walk and sprint speeds. Sprinting starts above their mean, which is 3.5 with these
    /// defaults, and both scale the animator speed.
    /// </summary>
    internal float gehRef = 2.4f;
    internal float rennRef = 4.6f;

    /// <summary>
    /// Set by Springen and consumed in the jump section of the next Schritt, so several calls
    /// before that step start a single jump.
    /// </summary>
    private bool sprungImpuls;
    /// <summary>
    /// Remembers the last moving state so that the move threshold in Schritt can use hysteresis.
    /// </summary>
    private bool bewegtZuletzt;

    private Transform wurzel;
    private Transform lean;
    private Transform tilt;
    private Transform legTwist;
    private Transform headLookAt;
    private Transform headUp;
    private Transform bodyTopUp;
    private Transform headSide;
    private Transform bodyTopSide;
    private Transform armR;
    private Transform armL;

    private readonly Animator animator;
    /// <summary>
    /// Names of the animator's parameters, so that Bool and Trigger can skip parameters the copy's
    /// controller lacks.
    /// </summary>
    private readonly HashSet<string> parameter;

    private SpringQuaternion bodySpring;
    private SpringQuaternion leanSpring;
    private SpringQuaternion tiltSpring;
    private SpringQuaternion legTwistSpring;
    private SpringQuaternion lookSideSpring;
    private SpringQuaternion armLSpring;
    private SpringFloat lookUpSpring;

    /// <summary>
    /// Right and left arm poses as local Euler angles. armRJetzt is the current right-arm pose,
    /// eased toward the base or grab pose.
    /// </summary>
    private Vector3 armRBasis;
    private Vector3 armRGreif;
    private Vector3 armLBasis;
    private Vector3 armRJetzt;
    /// <summary>
    /// Ease rate for the right arm, kept at 4 when the source arm reports no positive poseSpeed.
    /// </summary>
    private float armRTempo = 4f;

    /// <summary>
    /// NaN marks that no yaw has been seen yet. The first Schritt seeds it with the current yaw, so
    /// the first step registers no turn.
    /// </summary>
    private float turnPrevious = float.NaN;
    private float turnDifference;
    private float turnDirection;
    /// <summary>
    /// Holds the last nonzero turn angle for 0.2 s after the body last changed yaw, then clears it.
    /// </summary>
    private float turnDifferenceResetTimer;
    private float headSideSteer;

    private bool tiltSprinting;
    private bool animSprinting;
    private bool legTwistActive;
    private bool springt;
    private bool faellt;

    private float tiltTimer;
    private float sprungZeit;
    private Vector3 tiltTarget;
    private Vector3 leanTargetPrevious;

    // Namen der Knochen, die in der Kopie nicht gefunden wurden.
    internal string Fehlt = "";

    /// <summary>
    /// Vertical offset of the jump arc, recomputed each Schritt while jumping and 0 otherwise. It
    /// peaks at 0.55 halfway through the jump.
    /// </summary>
    internal float SprungHoehe { get; private set; }

    /// <summary>
    /// True only when the body and lean springs and the lean and leg-twist bones were all found.
    /// Schritt does nothing otherwise.
    /// </summary>
    internal bool Bereit { get; private set; }

    /// <summary>
    /// Reflection handle to the protected MemberwiseClone, needed to shallow-copy spring objects
    /// from outside their class.
    /// </summary>
    private static readonly MethodInfo Klon = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal void Springen()
    {
        // Ignored while a jump is already running.
        if (!springt)
        {
            sprungImpuls = true;
        }
    }

    // Flache Kopie einer Feder, deren interner Zustand zurückgesetzt ist.
    private static T Kopie<T>(T quelle) where T : class
    {
        if (quelle == null)
        {
            return null;
        }
        // MemberwiseClone copies every field. The loop then resets the private and internal ones,
        // so the copy keeps the source's public tuning but starts with fresh motion state.
        T kopie = (T)Klon.Invoke(quelle, null);
        foreach (FieldInfo feld in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
        {
            if (feld.IsAssembly || feld.IsPrivate)
            {
                // Value-type fields get their default instance and reference fields become null.
                feld.SetValue(kopie, feld.FieldType.IsValueType ? Activator.CreateInstance(feld.FieldType) : null);
            }
        }
        return kopie;
    }

    /// <summary>
    /// The animator and both arm components may be null; each part that depends on one is then
    /// skipped.
    /// </summary>
    internal SpielerAnimation(PlayerAvatarVisuals quelle, Transform kopie, Animator animator, PlayerAvatarRightArm rArm, PlayerAvatarLeftArm lArm)
    {
        this.animator = animator;
        wurzel = kopie;
        parameter = animator != null
            ? new HashSet<string>(animator.parameters.Select(p => p.name))
            : new HashSet<string>();

        // Abbild returns null for any bone it cannot find, and Bereit later checks only the bones
        // that are essential.
        lean = Abbild(quelle.leanTransform);
        tilt = Abbild(quelle.tiltTransform);
        legTwist = Abbild(quelle.legTwistTransform);
        headLookAt = Abbild(quelle.headLookAtTransform);
        headUp = Abbild(quelle.headUpTransform);
        bodyTopUp = Abbild(quelle.bodyTopUpTransform);
        headSide = Abbild(quelle.headSideTransform);
        bodyTopSide = Abbild(quelle.bodyTopSideTransform);

        bodySpring = Kopie(quelle.bodySpring);
        leanSpring = Kopie(quelle.leanSpring);
        tiltSpring = Kopie(quelle.tiltSpring);
        legTwistSpring = Kopie(quelle.legTwistSpring);
        lookSideSpring = Kopie(quelle.lookSideSpring);
        lookUpSpring = Kopie(quelle.lookUpSpring);

        if (rArm != null)
        {
            armR = Abbild(rArm.rightArmTransform);
            armRBasis = rArm.basePose;
            armRGreif = rArm.grabberPose;
            // The current right-arm pose starts at the base pose, so the first Arme call eases
            // from rest.
            armRJetzt = armRBasis;
            if (rArm.poseSpeed > 0f)
            {
                armRTempo = rArm.poseSpeed;
            }
        }
        if (lArm != null)
        {
            armL = Abbild(lArm.leftArmTransform);
            armLBasis = lArm.basePose;
            armLSpring = Kopie(lArm.poseSpring);
        }

        Bereit = bodySpring != null && leanSpring != null && lean != null && legTwist != null;

        // Sucht in der Kopie den Knochen, der im Original unter demselben Pfad liegt.
        Transform Abbild(Transform t)
        {
            if (t == null)
            {
                return null;
            }
            // The path from MimicAussehen.Pfad is looked up under the copy. When there is no path
            // or no match, the bone's name plus a space is appended to Fehlt.
            string pfad = MimicAussehen.Pfad(quelle.transform, t);
            Transform treffer = pfad != null ? kopie.Find(pfad) : null;
            if (treffer == null)
            {
                Fehlt = Fehlt + t.name + " ";
            }
            return treffer;
        }
    }

    /// <summary>
    /// Returns the yaw rotation smoothed by the cloned body spring, or the raw yaw when the spring
    /// could not be cloned. The caller applies the result.
    /// </summary>
    internal Quaternion Koerper(float gier, float dt)
    {
        if (bodySpring == null)
        {
            return Quaternion.Euler(0f, gier, 0f);
        }
        return SemiFunc.SpringQuaternionGet(bodySpring, Quaternion.Euler(0f, gier, 0f), dt);
    }

    /// <summary>
    /// Per-frame update. It must come after weltTempo, blickPunkt and the flags are set for this
    /// frame, and a non-positive dt changes nothing.
    /// </summary>
    internal void Schritt(float dt)
    {
        if (!Bereit || dt <= 0f)
        {
            return;
        }

        float tempo = new Vector3(weltTempo.x, 0f, weltTempo.z).magnitude;
        // Hysteresis: moving starts above 0.75 and stops below 0.35, so a speed of 0.5 keeps
        // whatever state the previous step had.
        bool bewegt = bewegtZuletzt ? tempo > 0.35f : tempo > 0.75f;
        bewegtZuletzt = bewegt;
        // With the default references, sprinting needs more than 3.5 horizontal speed, and
        // crouching or crawling rule it out.
        bool rennt = tempo > (gehRef + rennRef) * 0.5f && !ducken && !kriechen;

        // Drehung des Körpers seit dem letzten Schritt
        float gier = wurzel.eulerAngles.y;
        if (float.IsNaN(turnPrevious))
        {
            turnPrevious = gier;
        }
        if (turnDifferenceResetTimer > 0f)
        {
            turnDifferenceResetTimer -= dt;
            if (turnDifferenceResetTimer <= 0f)
            {
                turnDifference = 0f;
            }
        }
        // Quaternion.Angle is unsigned and wrap-safe, so a yaw change from 359 to 1 counts as 2
        // degrees.
        float winkel = Quaternion.Angle(Quaternion.Euler(0f, turnPrevious, 0f), Quaternion.Euler(0f, gier, 0f));
        if (winkel != 0f)
        {
            turnDifferenceResetTimer = 0.2f;
            turnDifference = winkel;
        }
        float drehung = turnPrevious - gier;
        // The raw difference is used only when it did not wrap, so a 359-to-1 step (difference
        // 358) keeps the previous turn direction.
        if (Mathf.Abs(drehung) < 180f && drehung != 0f)
        {
            turnDirection = Mathf.Sign(drehung);
        }
        turnPrevious = gier;

        // Kopf folgt dem Blickpunkt
        float blickHoch = 0f;
        if (headLookAt != null)
        {
            if (blickPunkt.HasValue)
            {
                // Without a headUp bone, the eye is taken as 1.4 above the root.
                Vector3 auge = headUp != null ? headUp.position : wurzel.position + Vector3.up * 1.4f;
                Vector3 blick = blickPunkt.Value - auge;
                // Pitch toward the look point, negative when looking up. A target 1 above the eye
                // at 1 horizontal distance gives -45.
                blickHoch = -Mathf.Atan2(blick.y, new Vector2(blick.x, blick.z).magnitude) * Mathf.Rad2Deg;
                Vector3 flach = new Vector3(blick.x, 0f, blick.z);
                if (flach.sqrMagnitude > 0.001f)
                {
                    // The horizontal look direction is clamped with a 40 degree limit around the
                    // root's forward before the head turns toward it.
                    flach = SemiFunc.ClampDirection(flach, wurzel.forward, 40f);
                    // The Slerp factor depends on frame time: at dt = 1/60 the head closes 25% of
                    // the remaining gap each step.
                    headLookAt.rotation = Quaternion.Slerp(headLookAt.rotation, Quaternion.LookRotation(flach), dt * 15f);
                }
            }
            else
            {
                headLookAt.localRotation = Quaternion.Slerp(headLookAt.localRotation, Quaternion.identity, dt * 15f);
            }
        }

        float hoch = blickHoch;
        if (ducken)
        {
            hoch *= 0.75f;
        }
        if (headLookAt != null)
        {
            // localEulerAngles.x lies in 0..360, so values above 90 are mapped to negatives: 350
            // becomes -10.
            float kopfX = headLookAt.localEulerAngles.x;
            if (kopfX > 90f)
            {
                kopfX -= 360f;
            }
            hoch += kopfX;
        }
        // Crouching narrows the pitch range to ±40; otherwise it is clamped to -75..85.
        hoch = ducken ? Mathf.Clamp(hoch, -40f, 40f) : Mathf.Clamp(hoch, -75f, 85f);
        float hochGefedert = lookUpSpring != null ? SemiFunc.SpringFloatGet(lookUpSpring, hoch, dt) : hoch;
        if (headUp != null)
        {
            // The smoothed pitch is split between the bones: half goes to the head and a quarter
            // to the upper body.
            headUp.localRotation = Quaternion.Euler(hochGefedert * 0.5f, 0f, 0f);
        }
        if (bodyTopUp != null)
        {
            bodyTopUp.localRotation = Quaternion.Euler(hochGefedert * 0.25f, 0f, 0f);
        }

        // Seitlicher Blick, verstärkt beim Drehen
        float seitenZiel = turnDifference > 1f ? Mathf.Clamp(turnDifference * 5f * -turnDirection, -100f, 100f) : 0f;
        headSideSteer = Mathf.Lerp(headSideSteer, seitenZiel, 20f * dt);
        float kopfGier = headLookAt != null ? headLookAt.localRotation.eulerAngles.y : 0f;
        // Half of the head yaw plus the turn steer becomes the side-look target.
        Quaternion seite = Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(0f, kopfGier + headSideSteer, 0f), 0.5f);
        Quaternion seiteGefedert = lookSideSpring != null ? SemiFunc.SpringQuaternionGet(lookSideSpring, seite, dt) : seite;
        if (headSide != null)
        {
            headSide.localRotation = seiteGefedert;
        }
        if (bodyTopSide != null)
        {
            // The upper body follows the smoothed side look at half strength.
            bodyTopSide.localRotation = Quaternion.Slerp(Quaternion.identity, seiteGefedert, 0.5f);
        }

        // Neigung in Laufrichtung
        Vector3 neigung = Vector3.zero;
        if (tempo > 0.1f)
        {
            Vector3 richtung = weltTempo.normalized;
            float vor = Vector3.Dot(richtung, wurzel.forward);
            float quer = Vector3.Dot(richtung, wurzel.right);
            // A direction component beyond ±0.5 sets a 3 degree lean. A diagonal run can set both
            // forward and sideways lean.
            if (vor < -0.5f)
            {
                neigung.x = -3f;
            }
            if (vor > 0.5f)
            {
                neigung.x = 3f;
            }
            if (quer > 0.5f)
            {
                neigung.z = -3f;
            }
            if (quer < -0.5f)
            {
                neigung.z = 3f;
            }
        }
        // On a sprint change, the tilt gets a 0.25 s kick. Starting a sprint uses three times the
        // current move lean, and stopping uses twice the previous step's lean target.
        if (tiltSprinting != rennt)
        {
            tiltTimer = 0.25f;
            tiltTarget = tiltSprinting ? leanTargetPrevious * 2f : neigung * 3f;
            tiltSprinting = rennt;
        }
        // Head yaw, mapped to -180..180, adds 0.03 degrees of sideways lean per degree.
        float kopfSeite = kopfGier > 180f ? kopfGier - 360f : kopfGier;
        // Grabbing leans forward 6 degrees, or 12 when crouching.
        float greifNeigung = greifen ? (ducken ? 2f : 1f) * 6f : 0f;
        neigung = new Vector3(neigung.x + blickHoch * 0.05f + greifNeigung, neigung.y, neigung.z + kopfSeite * 0.03f);
        lean.localRotation = SemiFunc.SpringQuaternionGet(leanSpring, Quaternion.Euler(neigung), dt);
        if (tilt != null && tiltSpring != null)
        {
            tilt.localRotation = SemiFunc.SpringQuaternionGet(tiltSpring, Quaternion.Euler(tiltTarget), dt);
        }
        if (tiltTimer > 0f)
        {
            tiltTimer -= dt;
            if (tiltTimer <= 0f)
            {
                tiltTarget = Vector3.zero;
            }
        }
        // Stored after the look and grab terms are added, so a later sprint-stop kick includes
        // them.
        leanTargetPrevious = neigung;

        // Beine drehen sich in Laufrichtung
        bool beinDreh = bewegt && !springt;
        // Leg twist uses a stiffer, more damped spring while not twisting. Its parameters snap on
        // a state change and otherwise ease toward the target at dt*5.
        float federTempo = beinDreh ? 10f : 15f;
        float federDaempfung = beinDreh ? 0.7f : 0.5f;
        if (legTwistActive != beinDreh)
        {
            legTwistActive = beinDreh;
            // legTwistSpring is non-null here because Bereit requires the bodySpring, leanSpring
            // and legTwist, and the spring is cloned from the original.
            legTwistSpring.speed = federTempo;
            legTwistSpring.damping = federDaempfung;
        }
        else
        {
            legTwistSpring.speed = Mathf.Lerp(legTwistSpring.speed, federTempo, dt * 5f);
            legTwistSpring.damping = Mathf.Lerp(legTwistSpring.damping, federDaempfung, dt * 5f);
        }
        Quaternion beinZiel = Quaternion.identity;
        if (beinDreh)
        {
            // The legs face the local horizontal velocity. When that velocity is near zero or the
            // legs are not twisting, the target stays identity.
            Vector3 lokal = wurzel.InverseTransformDirection(weltTempo);
            lokal.y = 0f;
            if (lokal.sqrMagnitude > 0.0001f)
            {
                beinZiel = Quaternion.LookRotation(lokal.normalized, Vector3.up);
            }
        }
        legTwist.localRotation = SemiFunc.SpringQuaternionGet(legTwistSpring, beinZiel, dt);

        // Sprung
        if (sprungImpuls)
        {
            sprungImpuls = false;
            springt = true;
            faellt = false;
            sprungZeit = 0f;
            Trigger("JumpingImpulse");
            Bool("Jumping", true);
            Bool("Falling", false);
        }
        if (springt)
        {
            sprungZeit += dt;
            // A jump lasts 0.62 s. The height is 2.2*a*(1-a), so at a = 0.5 it peaks at 0.55, and
            // Falling switches on after that point.
            float anteil = Mathf.Clamp01(sprungZeit / 0.62f);
            SprungHoehe = 2.2f * anteil * (1f - anteil);
            if (!faellt && anteil > 0.5f)
            {
                faellt = true;
                Bool("Falling", true);
            }
            if (anteil >= 1f)
            {
                springt = false;
                SprungHoehe = 0f;
                Bool("Jumping", false);
                Bool("Falling", false);
            }
        }

        // These states are forced off each step, so the copy never enters tumbling or sliding
        // animations.
        Bool("Tumbling", false);
        Bool("TumblingMove", false);
        Bool("Sliding", false);
        Bool("Crawling", kriechen);
        Bool("Grabbing", greifen);
        Bool("Crouching", ducken || kriechen);
        Bool("Moving", bewegt && !springt);
        // Turning shows only while standing on the ground and after a turn of more than 0.5
        // degrees within the last 0.2 s.
        Bool("Turning", !bewegt && !springt && Mathf.Abs(turnDifference) > 0.5f);
        if (rennt && !springt)
        {
            if (!animSprinting)
            {
                // The sprint trigger fires once at the start of a sprint, while the Sprinting bool
                // stays set for its whole length.
                Trigger("SprintingImpulse");
                animSprinting = true;
            }
            Bool("Sprinting", true);
        }
        else
        {
            Bool("Sprinting", false);
            animSprinting = false;
        }

        if (animator != null)
        {
            // Playback speed follows speed over its reference. Sprinting at 5.5 gives 5.5/4.6 ≈
            // 1.2. A crouch walk at 1.0 uses a reference of 2.4*0.6 = 1.44, giving 0.69. The floor
            // of 0.5 on the reference avoids dividing by tiny values.
            animator.speed = rennt
                ? Mathf.Clamp(tempo / Mathf.Max(0.5f, rennRef), 0.6f, 1.5f)
                : bewegt
                    ? Mathf.Clamp(tempo / Mathf.Max(0.5f, kriechen ? gehRef * 0.4f : ducken ? gehRef * 0.6f : gehRef), 0.55f, 1.5f)
                    : 1f;
        }
    }

    /// <summary>
    /// With rechtsFrei false, the right arm is left untouched, so other code can pose it.
    /// </summary>
    internal void Arme(float dt, bool rechtsFrei)
    {
        if (armR != null && rechtsFrei)
        {
            // Eases toward the grab or base pose at armRTempo*dt per step, clamped to at most a
            // full jump.
            armRJetzt = Vector3.Lerp(armRJetzt, greifen ? armRGreif : armRBasis, Mathf.Clamp01(armRTempo * dt));
            armR.localEulerAngles = armRJetzt;
        }
        if (armL != null)
        {
            // Sets the base local pose only to read its world rotation, restores the old rotation,
            // and then springs toward that world target.
            Quaternion vorher = armL.rotation;
            armL.localEulerAngles = armLBasis;
            Quaternion ziel = armL.rotation;
            armL.rotation = vorher;
            armL.rotation = armLSpring != null ? SemiFunc.SpringQuaternionGet(armLSpring, ziel, dt) : ziel;
        }
    }

    /// <summary>
    /// Bool and Trigger only set parameters that exist on the animator, so a missing one is
    /// silently skipped.
    /// </summary>
    private void Bool(string name, bool wert)
    {
        if (animator != null && parameter.Contains(name))
        {
            animator.SetBool(name, wert);
        }
    }

    private void Trigger(string name)
    {
        if (animator != null && parameter.Contains(name))
        {
            animator.SetTrigger(name);
        }
    }
}

// Nimmt die Stimme eines Spielers in Sätzen auf, solange er spricht.
public class StimmRekorder : MonoBehaviour
{
    internal PlayerAvatar spieler;
    internal int rate;
    /// <summary>
    /// Volatile because OnAudioFilterRead reads it on the audio thread while Update writes it on
    /// the main thread.
    /// </summary>
    private volatile bool aufnehmen;

    /// <summary>
    /// A running total of at most 90 s is kept, sentences are cut at 7 s, and sentences of 0.5 s or
    /// less are dropped.
    /// </summary>
    private const float MaxGesamtSekunden = 90f;
    private const float MaxAbschnitt = 7f;
    private const float MinAbschnitt = 0.5f;

    /// <summary>
    /// Finished sentences as mono sample arrays, oldest first.
    /// </summary>
    internal readonly List<float[]> abschnitte = new List<float[]>();
    private readonly List<float> aktuell = new List<float>(384000);
    private readonly object sperre = new object();
    /// <summary>
    /// Built clips keyed by the sentence array's reference, so each sentence is converted at most
    /// once while it stays cached.
    /// </summary>
    private readonly Dictionary<float[], AudioClip> clips = new Dictionary<float[], AudioClip>();

    /// <summary>
    /// Registry of created recorders, used only by AllesLoeschen.
    /// </summary>
    private static readonly List<StimmRekorder> Alle = new List<StimmRekorder>();

    /// <summary>
    /// Returns null without a voice audio source and reuses an existing recorder on the same
    /// object. The rate is taken from the output sample rate, which the filter data is delivered
    /// at.
    /// </summary>
    internal static StimmRekorder Starten(PlayerAvatar p)
    {
        if (p == null || p.voiceChat == null || p.voiceChat.audioSource == null)
        {
            return null;
        }
        StimmRekorder vorhanden = p.voiceChat.audioSource.GetComponent<StimmRekorder>();
        if (vorhanden != null)
        {
            return vorhanden;
        }
        StimmRekorder neu = p.voiceChat.audioSource.gameObject.AddComponent<StimmRekorder>();
        neu.spieler = p;
        neu.rate = AudioSettings.outputSampleRate;
        Alle.Add(neu);
        return neu;
    }

    /// <summary>
    /// Unity's Destroy is deferred, so OnDestroy's removal from Alle does not run during this loop,
    /// and the list is cleared afterwards.
    /// </summary>
    internal static void AllesLoeschen()
    {
        foreach (StimmRekorder r in Alle)
        {
            if (r != null)
            {
                Destroy(r);
            }
        }
        Alle.Clear();
    }

    /// <summary>
    /// Recording follows the talking flag. When talking stops, or the player is disabled, the
    /// current sentence is closed.
    /// </summary>
    private void Update()
    {
        if (spieler != null && spieler.voiceChat != null && spieler.voiceChat.isTalking && !spieler.isDisabled)
        {
            aufnehmen = true;
        }
        else if (aufnehmen)
        {
            aufnehmen = false;
            Abschliessen();
        }
        lock (sperre)
        {
            // A sentence longer than rate*7 samples is closed while still talking, so long speech
            // splits into pieces.
            if (aktuell.Count > rate * MaxAbschnitt)
            {
                Abschliessen();
            }
        }
    }

    private void Abschliessen()
    {
        // C# lock is re-entrant, so this also works when called from inside Update's lock.
        lock (sperre)
        {
            // Short buffers are not kept but are still cleared at the end.
            if (aktuell.Count > rate * MinAbschnitt)
            {
                abschnitte.Add(aktuell.ToArray());
                float gesamt = 0f;
                foreach (float[] a in abschnitte)
                {
                    gesamt += (float)a.Length / rate;
                }
                // Älteste Sätze verwerfen, bis die Gesamtlänge wieder passt
                while (gesamt > MaxGesamtSekunden && abschnitte.Count > 1)
                {
                    gesamt -= (float)abschnitte[0].Length / rate;
                    if (clips.TryGetValue(abschnitte[0], out AudioClip alt))
                    {
                        clips.Remove(abschnitte[0]);
                        if (alt != null)
                        {
                            Destroy(alt);
                        }
                    }
                    abschnitte.RemoveAt(0);
                }
                if (Plugin.DebugLog.Value)
                {
                    Plugin.Log.LogInfo(string.Format("[Mimic] Aufnahme: {0} Sätze, {1:0.0} s", abschnitte.Count, gesamt));
                }
            }
            aktuell.Clear();
        }
    }

    /// <summary>
    /// Runs on the audio thread and averages each interleaved frame down to one mono sample. Data
    /// is passed through unchanged.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (!aufnehmen)
        {
            return;
        }
        lock (sperre)
        {
            for (int i = 0; i < data.Length; i += channels)
            {
                float summe = 0f;
                for (int k = 0; k < channels; k++)
                {
                    summe += data[i + k];
                }
                aktuell.Add(summe / channels);
            }
        }
    }

    internal AudioClip Clip(int index)
    {
        lock (sperre)
        {
            if (abschnitte.Count == 0)
            {
                return null;
            }
            // The index wraps in both directions: with 3 sentences, -1 gives (-1%3+3)%3 = 2.
            float[] satz = abschnitte[(index % abschnitte.Count + abschnitte.Count) % abschnitte.Count];
            if (clips.TryGetValue(satz, out AudioClip vorhanden) && vorhanden != null)
            {
                return vorhanden;
            }
            // The peak starts at 0.0001 so that a silent sentence does not divide by zero.
            float spitze = 0.0001f;
            foreach (float s in satz)
            {
                spitze = Mathf.Max(spitze, Mathf.Abs(s));
            }
            // The gain lifts the peak to 0.8 but is capped at 4: a peak of 0.4 gives 2, and a peak
            // of 0.1 gives 4, not 8.
            float verstaerkung = Mathf.Min(4f, 0.8f / spitze);
            float[] daten = new float[satz.Length];
            for (int i = 0; i < satz.Length; i++)
            {
                daten[i] = satz[i] * verstaerkung;
            }
            AudioClip clip = AudioClip.Create("MimicStimme", daten.Length, 1, rate, false);
            clip.SetData(daten, 0);
            clips[satz] = clip;
            return clip;
        }
    }

    /// <summary>
    /// Destroys every clip built for this recorder.
    /// </summary>
    private void OnDestroy()
    {
        Alle.Remove(this);
        foreach (AudioClip c in clips.Values)
        {
            if (c != null)
            {
                Destroy(c);
            }
        }
        clips.Clear();
    }
}

// Erzeugt das Knacken und Schmatzen der Verwandlung, zwischengespeichert je Zehntelsekunde.
internal static class VerwandlungsKlang
{
    private const int Abtastrate = 44100;

    private static readonly Dictionary<int, AudioClip> cache = new Dictionary<int, AudioClip>();

    internal static AudioClip Holen(float dauer)
    {
        // Durations are rounded to tenths and clamped to 0.5..30 s. For example, 2.34 becomes key
        // 23 and a 2.9 s clip, since 0.6 s is added.
        int zehntel = Mathf.Clamp(Mathf.RoundToInt(dauer * 10f), 5, 300);
        if (cache.TryGetValue(zehntel, out AudioClip clip) && clip != null)
        {
            return clip;
        }
        clip = Erzeugen(zehntel / 10f + 0.6f);
        cache[zehntel] = clip;
        return clip;
    }

    private static AudioClip Erzeugen(float dauer)
    {
        int laenge = (int)(Abtastrate * dauer);
        float[] daten = new float[laenge];
        // The fixed seed makes the same duration produce the same sound every time.
        System.Random rnd = new System.Random(1337);

        // Tiefes, anschwellendes Brummen aus zwei leicht verstimmten Sägezähnen
        float phase1 = 0f;
        float phase2 = 0f;
        float filter1 = 0f;
        float filter2 = 0f;
        for (int i = 0; i < laenge; i++)
        {
            float zeit = i / (float)Abtastrate;
            float fortschritt = zeit / dauer;
            // Pitch rises from 48 to 95 Hz quadratically over the clip, with a slight 5.5 Hz and
            // 1.3 Hz wobble.
            float freq = Mathf.Lerp(48f, 95f, fortschritt * fortschritt)
                * (1f + 0.04f * Mathf.Sin(zeit * 2f * Mathf.PI * 5.5f) + 0.02f * Mathf.Sin(zeit * 2f * Mathf.PI * 1.3f));
            phase1 += freq / Abtastrate;
            phase2 += freq * 1.013f / Abtastrate;
            // Two sawtooth waves, the second 1.3% sharper and at 0.8 level, are summed.
            float saege = phase1 % 1f * 2f - 1f + (phase2 % 1f * 2f - 1f) * 0.8f;
            float glaettung = Mathf.Lerp(0.02f, 0.08f, fortschritt);
            // Two chained one-pole low-passes, whose smoothing opens from 0.02 to 0.08 as the clip
            // progresses.
            filter1 += (saege - filter1) * glaettung;
            filter2 += (filter1 - filter2) * glaettung;
            // The envelope fades in over 1.2 s, grows from 0.25 to 0.6 in level, and fades out
            // over the last 0.4 s.
            float huelle = Mathf.Clamp01(zeit / 1.2f) * Mathf.Lerp(0.25f, 0.6f, fortschritt) * Mathf.Clamp01((dauer - zeit) / 0.4f);
            daten[i] += filter2 * huelle;
        }

        // Knacken, immer dichter
        float knackZeit = 0.4f;
        // Crackles run from 0.4 s until 0.5 s before the end. Their spacing shrinks from about 0.9
        // to 0.18 s, scaled by a random 0.5..1.5, and each has a 35% chance of a second crackle
        // 30..80 ms later.
        while (knackZeit < dauer - 0.5f)
        {
            float fortschritt = knackZeit / dauer;
            Knack(daten, Abtastrate, knackZeit, 0.35f + 0.45f * fortschritt + (float)rnd.NextDouble() * 0.2f, 600f + (float)rnd.NextDouble() * 1400f, rnd);
            if (rnd.NextDouble() < 0.35)
            {
                Knack(daten, Abtastrate, knackZeit + 0.03f + (float)rnd.NextDouble() * 0.05f, 0.25f + 0.3f * fortschritt, 900f + (float)rnd.NextDouble() * 1500f, rnd);
            }
            knackZeit += Mathf.Lerp(0.9f, 0.18f, fortschritt) * (0.5f + (float)rnd.NextDouble());
        }

        // Schmatzen, ebenfalls immer dichter
        float schmatzZeit = 0.8f;
        // Smacks start at 0.8 s and stop 0.3 s before the end, with spacing shrinking from about
        // 1.1 to 0.25 s.
        while (schmatzZeit < dauer - 0.3f)
        {
            float fortschritt = schmatzZeit / dauer;
            Schmatz(daten, Abtastrate, schmatzZeit, 0.12f + (float)rnd.NextDouble() * 0.25f, 0.25f + 0.4f * fortschritt, rnd);
            schmatzZeit += Mathf.Lerp(1.1f, 0.25f, fortschritt) * (0.5f + (float)rnd.NextDouble());
        }

        // Abschluss
        Knack(daten, Abtastrate, dauer - 0.55f, 1f, 420f, rnd);
        Knack(daten, Abtastrate, dauer - 0.5f, 0.8f, 700f, rnd);
        Schmatz(daten, Abtastrate, dauer - 0.5f, 0.45f, 0.8f, rnd);

        for (int i = 0; i < laenge; i++)
        {
            // Tanh soft-clips the overlapping layers, and the 0.85 scale keeps every sample below
            // that magnitude.
            daten[i] = (float)Math.Tanh(daten[i] * 1.3f) * 0.85f;
        }

        AudioClip clip = AudioClip.Create("MimicVerwandlung", laenge, 1, Abtastrate, false);
        clip.SetData(daten, 0);
        return clip;
    }

    private static void Knack(float[] d, int rate, float start, float laut, float freq, System.Random rnd)
    {
        // Each crackle lasts 90 ms. It is a noise click for the first rate/900 samples (49 at
        // 44100), plus a decaying tone whose pitch falls to 73% by the end and a fast-decaying
        // noise burst.
        int beginn = (int)(start * rate);
        int laenge = (int)(0.09f * rate);
        float phase = 0f;
        // The bounds checks let bursts start before 0 or run past the end; those samples are
        // skipped.
        for (int i = 0; i < laenge && beginn + i < d.Length; i++)
        {
            if (beginn + i >= 0)
            {
                float zeit = (float)i / rate;
                float klick = i < rate / 900 ? (float)(rnd.NextDouble() * 2d - 1d) : 0f;
                phase += freq * (1f - zeit * 3f) / rate;
                float ton = Mathf.Sin(phase * 2f * Mathf.PI) * Mathf.Exp(-zeit * 70f);
                float rauschen = (float)(rnd.NextDouble() * 2d - 1d) * Mathf.Exp(-zeit * 120f);
                d[beginn + i] += laut * (klick * 0.9f + ton * 0.6f + rauschen * 0.5f);
            }
        }
    }

    private static void Schmatz(float[] d, int rate, float start, float lang, float laut, System.Random rnd)
    {
        int beginn = (int)(start * rate);
        int laenge = (int)(lang * rate);
        float filter1 = 0f;
        float filter2 = 0f;
        for (int i = 0; i < laenge && beginn + i < d.Length; i++)
        {
            if (beginn + i >= 0)
            {
                float anteil = (float)i / laenge;
                // Filtered noise whose smoothing swings between 0.03 and 0.15 about six times per
                // smack gives the wet, bubbling texture.
                float glaettung = 0.03f + 0.12f * Mathf.Abs(Mathf.Sin(anteil * Mathf.PI * (2f + 3f * (float)rnd.NextDouble() * 0.02f) * 3f));
                filter1 += ((float)(rnd.NextDouble() * 2d - 1d) - filter1) * glaettung;
                filter2 += (filter1 - filter2) * glaettung;
                // A half-sine envelope with a faster ripple shapes each smack.
                float huelle = Mathf.Sin(anteil * Mathf.PI) * (0.7f + 0.3f * Mathf.Sin(anteil * 37f));
                d[beginn + i] += filter2 * huelle * laut * 2.2f;
            }
        }
    }
}

// Das Zischen einer brennenden Zündschnur, drei Sekunden lang.
internal static class ZuendGeraeusch
{
    private static AudioClip _clip;

    internal static AudioClip Clip
    {
        // Built on first access and reused after that.
        get { return _clip ?? (_clip = Erzeugen()); }
    }

    private static AudioClip Erzeugen()
    {
        // 132300 samples at 44100 Hz make 3 s.
        int laenge = 132300;
        float[] daten = new float[laenge];
        System.Random rnd = new System.Random(57);
        float rauschen = 0f;
        float letztes = 0f;
        float funke = 0f;
        int naechsterFunke = 0;
        for (int i = 0; i < laenge; i++)
        {
            float zeit = i / 44100f;
            float zufall = (float)(rnd.NextDouble() * 2d - 1d);
            // Subtracting part of the previous random value acts as a high-pass, and the next line
            // smooths the result a little.
            float hochpass = zufall - letztes * 0.85f;
            letztes = zufall;
            rauschen += (hochpass - rauschen) * 0.55f;
            // A new spark starts every 44*(8..42) samples, that is every 352..1848 samples. Its
            // level of 0.9..1.5 decays by 7% per sample.
            if (i >= naechsterFunke)
            {
                funke = 0.9f + (float)rnd.NextDouble() * 0.6f;
                naechsterFunke = i + 44 * (8 + rnd.Next(35));
            }
            funke *= 0.93f;
            // The hiss fades in over 80 ms and grows from 0.35 to full level over 1.6 s, and a 9
            // Hz flicker modulates the noise.
            float huelle = Mathf.Clamp01(zeit / 0.08f) * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(zeit / 1.6f));
            float flackern = 0.8f + 0.2f * Mathf.Sin(zeit * 2f * Mathf.PI * 9f);
            daten[i] = Mathf.Clamp((rauschen * 0.45f * flackern + funke * (float)(rnd.NextDouble() * 2d - 1d) * 0.5f) * huelle, -0.95f, 0.95f);
        }
        AudioClip clip = AudioClip.Create("ZuenderZischen", laenge, 1, 44100, false);
        clip.SetData(daten, 0);
        return clip;
    }
}
