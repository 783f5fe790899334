/*
 * Builds a free-standing visual copy of a player's avatar that follows an enemy body and can morph
 * into a monster. Erstellen instantiates the copy under an inactive holder and strips its scripts,
 * physics, sound and lights. It clones the materials, finds the jaw, torso, head, arms, legs and
 * eyes, and adds a knife, flesh strands, teeth, a tongue and bumps made from primitives. Each
 * frame, Update measures the body's horizontal speed and feeds it to a SpielerAnimation, or by
 * parameter name to the Animator; LateUpdate then places the model, swings its limbs and calls
 * VerwandlungAnwenden for the morph. The static walk and run speeds are shared by all instances
 * and tuned from live players.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Mimic
{
    /// <summary>
    /// Das frei folgende Außenmodell. Bewegt und dreht sich wie der Gegner, die Beine
    /// führt der Animator des Kopierten (der Gegner animiert sie nicht).
    /// </summary>
    public class MimicAussehen : MonoBehaviour
    {
        /// <summary>
        /// First Animator found in the copy. Erstellen turns root motion off so the Animator cannot
        /// move the transform that LateUpdate positions.
        /// </summary>
        internal Animator animator;

        /// <summary>Der eigene Spieler-Animator (wie PlayerAvatarVisuals), sonst null.</summary>
        internal SpielerAnimation spieler;

        // Spielergeschwindigkeiten – an den laufenden Spielern gemessen (TempoMessen).
        internal static float GehTempo = 2.4f;
        /// <summary>
        /// GehTempo and RennTempo are static, so every instance shares them. TempoMessen blends
        /// them toward measured player speeds, and the start values apply until a player has been
        /// measured.
        /// </summary>
        internal static float RennTempo = 4.6f;
        /// <summary>
        /// tempoGemessen limits TempoMessen to one run per 0.1 s across all instances, and -1 lets
        /// the first call through. tempoLog spaces the debug log 30 s apart.
        /// </summary>
        private static float tempoGemessen = -1f, tempoLog;

        /// <summary>
        /// gemessen is the raw horizontal velocity, sampled at least 0.08 s apart in Update.
        /// weltTempo is its smoothed version, used for facing, animation and the look-point choice.
        /// </summary>
        private Vector3 gemessen, weltTempo;
        /// <summary>
        /// umschauPunkt is a random look-around point from BlickpunktWaehlen, used when no player
        /// is tracked; null means no particular target. umschauBis is the time of the next re-roll.
        /// </summary>
        private Vector3? umschauPunkt;
        private float umschauBis;
        /// <summary>
        /// Jaw bone found by the path of the talk animation's rotated object. Update rotates it
        /// relative to kieferStart.
        /// </summary>
        internal Transform kiefer;
        internal Quaternion kieferStart;
        /// <summary>
        /// Knife root built by MesserBauen under the hand, or under the model root when no hand was
        /// found. It stays hidden until MesserZiehen shows it.
        /// </summary>
        internal Transform messer;
        /// <summary>
        /// Assigned from outside. While it plays, Update samples its output into pegel to open the
        /// jaw.
        /// </summary>
        internal AudioSource stimme;
        /// <summary>
        /// Output mixer group given to the transformation sound source when VerwandlungsGeraeusch
        /// first creates it.
        /// </summary>
        internal UnityEngine.Audio.AudioMixerGroup mixer;
        /// <summary>
        /// Created lazily on the first transformation, as a child source one unit above the model.
        /// </summary>
        private AudioSource verwandlungsTon;
        /// <summary>
        /// Handle of a running fade-out. A new transformation sound stops it, so the fade cannot
        /// lower or stop the new clip.
        /// </summary>
        private Coroutine tonAusblenden;
        /// <summary>
        /// Magnitude of weltTempo. LateUpdate uses it for the step rhythm, Update for the animator,
        /// and BlickpunktWaehlen stops looking around above 2.5.
        /// </summary>
        internal float tempo;
        private Vector3 letztePos;
        /// <summary>
        /// Body rotation from the last grounded frame. While airborne, the model is tilted by the
        /// body's rotation relative to this.
        /// </summary>
        private Quaternion ruheDrehung = Quaternion.identity;
        /// <summary>
        /// Right hand or arm found by name in Erstellen. It carries the knife and can serve as the
        /// arm.
        /// </summary>
        private Transform hand;
        /// <summary>
        /// rumpf and kopf are moved apart during the morph. rumpfStart and kopfStart hold their
        /// rest local positions, and each frame recomputes from these so offsets never add up.
        /// </summary>
        private Transform rumpf, kopf;
        private Vector3 rumpfStart, kopfStart;
        private Transform fleischUnten, fleischOben;
        /// <summary>
        /// The copy's scale right after creation, equal to the source's world scale.
        /// VerwandlungAnwenden multiplies it every frame.
        /// </summary>
        private Vector3 basisSkala = Vector3.one;
        /// <summary>
        /// messZeit -1 means no speed sample yet. stichZeit -10 makes the stab progress clamp to
        /// finished at start.
        /// </summary>
        private float messZeit = -1f, stichZeit = -10f;
        /// <summary>
        /// Buffer of 256 output samples read from stimme for the jaw's loudness.
        /// </summary>
        private readonly float[] pegel = new float[256];
        /// <summary>
        /// Knife offset inside the hand. MesserBauen replaces it with an offset in front of the
        /// chest when no hand exists.
        /// </summary>
        private Vector3 messerRuhePos = new Vector3(0.05f, -0.02f, 0.12f);
        /// <summary>
        /// verwandlung is the current morph progress from 0 to 1. It moves toward verwandlungZiel
        /// at verwandlungTempo per second, which is 1 / duration.
        /// </summary>
        private float verwandlung, verwandlungTempo = 0.1f, verwandlungZiel;
        /// <summary>
        /// Set from outside and clamped to 0..1. It adds a pulsing scale-up and a pale, flashing
        /// skin.
        /// </summary>
        internal float gluehen;
        /// <summary>
        /// Start time of the tongue strike. -10 means the strike animation has long finished.
        /// </summary>
        private float zungenStart = -10f;
        /// <summary>
        /// Found lazily in LateUpdate. Used only to tell whether the enemy is held by a player.
        /// </summary>
        private EnemyRigidbody gegnerRb;
        /// <summary>
        /// inLuft is the airborne state from the last LateUpdate. ruheUpDa tells whether ruheUp was
        /// already captured.
        /// </summary>
        private bool inLuft, ruheUpDa;
        /// <summary>
        /// NaN means no ground height is known. The value follows the probed ground smoothly while
        /// grounded and is cleared while airborne.
        /// </summary>
        private float bodenHoehe = float.NaN;
        /// <summary>
        /// The body's up vector at the first LateUpdate. A tilt of more than 35° from it counts as
        /// airborne.
        /// </summary>
        private Vector3 ruheUp = Vector3.up;
        // Wie weit Rumpf und Kopf bei voller Verwandlung nach oben auseinanderfahren.
        private const float SpaltRumpf = 0.42f, SpaltKopf = 0.50f;
        /// <summary>
        /// The enemy body being followed. When it is destroyed, LateUpdate destroys the model too.
        /// </summary>
        private Transform koerperZiel;
        /// <summary>
        /// Offset in body space where the model's root stands: collider centre x and z, and the
        /// collider bottom as y.
        /// </summary>
        private Vector3 versatz;
        /// <summary>
        /// Advances only while bewegung exceeds 0.05, so step bob and limb swings freeze at rest.
        /// </summary>
        private float schrittPhase;
        /// <summary>
        /// Eases toward 1 while angriffsHaltung is set, and toward 0 otherwise, at 2.5 per second.
        /// </summary>
        private float haltung;
        internal bool angriffsHaltung;
        /// <summary>
        /// Arms swung or posed in code when no SpielerAnimation exists; the Ruhe values are their
        /// rest rotations.
        /// </summary>
        private Transform arm, armL;
        private Quaternion armRuhe, armLRuhe;
        private bool armRuheDa, armLRuheDa;
        /// <summary>
        /// Pairs for Basis: the cached base local rotation and the rotation this class wrote last
        /// frame.
        /// </summary>
        private Quaternion armBasis, armGeschrieben, kopfBasis, kopfGeschrieben;
        private bool armInit, kopfInit;
        /// <summary>
        /// The EnemyParent transform, or the body itself. FreieSicht skips hits on it, and it is
        /// passed to the ground probe.
        /// </summary>
        private Transform gegnerWurzel;
        /// <summary>
        /// True when the Animator has a parameter whose name suggests movement. The code then
        /// leaves leg swinging to the Animator.
        /// </summary>
        private bool animatorGeht;
        private List<AnimatorControllerParameter> parameter = new List<AnimatorControllerParameter>();
        /// <summary>
        /// Eye materials with an emission colour, and their start colours. The two lists are
        /// index-aligned.
        /// </summary>
        private readonly List<Material> augen = new List<Material>();
        private readonly List<Color> augenStart = new List<Color>();
        /// <summary>
        /// hautMat, hautStart and hautFeld are parallel lists: each index holds a material, its
        /// original colour and the property id it is tinted through.
        /// </summary>
        private readonly List<Material> hautMat = new List<Material>();
        private readonly List<Color> hautStart = new List<Color>();
        private readonly List<int> hautFeld = new List<int>();
        /// <summary>
        /// Every renderer of the model, including the added primitives. They are enabled or
        /// disabled together to mirror the body's visibility.
        /// </summary>
        private Renderer[] alleRenderer = new Renderer[0];
        private bool zuletztSichtbar = true;
        /// <summary>
        /// blickGier and blickNick are smoothed eye angles. gierWinkel is NaN until Blickrichtung
        /// first runs, and drehAb -1 means no delayed turn is pending.
        /// </summary>
        private float blickGier, blickNick, gierWinkel = float.NaN, drehAb = -1f;
        /// <summary>
        /// Health fraction of the copied player at creation. Lebensanzeige multiplies it by the
        /// model's own health.
        /// </summary>
        internal float lebenStart = 1f;
        internal Material lebenMat;
        internal Gradient lebenFarbe;
        /// <summary>
        /// Turns on KleineFehler; while false, no glitches fire.
        /// </summary>
        internal bool fehlerAn;
        // Kleine, seltene Fehler: kurzes Auflodern der Augen oder ein schnelles Ruckeln
        // des Kopfs – unregelmäßig, dient dem Unbehagen.
        private float naechsterFehler = -1f, augenBlitzBis = -1f, kopfZuckenBis = -1f, kopfZuckWinkel;

        /// <summary>Unterkante, Höhe und Mitte des Körpers aus seinen Collidern.</summary>
        internal static void Grenzen(Transform rb, out float unten, out float hoehe, out Vector3 mitte)
        {
            // Fallback when no usable collider is found or the collider span is 0.2 or less: a 1.6
            // high body whose bottom is 0.8 below the origin.
            unten = -0.8f;
            hoehe = 1.6f;
            mitte = Vector3.zero;
            bool gefunden = false;
            float unterste = float.MaxValue, oberste = float.MinValue;
            Vector3 kleinste = Vector3.one * float.MaxValue, groesste = Vector3.one * float.MinValue;
            // Inactive children count too, because of the true argument.
            foreach (Collider c in rb.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are skipped because they do not describe the solid body.
                if (c.isTrigger) continue;
                Vector3 lokal;
                float halb;
                if (c is BoxCollider box)
                {
                    lokal = box.center;
                    // Half the box height along the collider's own y axis.
                    halb = box.size.y / 2f;
                }
                else if (c is CapsuleCollider cap)
                {
                    lokal = cap.center;
                    // direction 1 means the capsule's axis is Y, so half its height is used; a
                    // lying capsule contributes its radius. Other collider types are skipped.
                    halb = cap.direction == 1 ? cap.height / 2f : cap.radius;
                }
                else if (c is SphereCollider sph)
                {
                    lokal = sph.center;
                    halb = sph.radius;
                }
                else continue;
                // Als Punkte am Körper umrechnen (die Teile sind in beliebiger Drehung angebracht).
                Transform ct = c.transform;
                // The top and bottom points are moved through the collider's transform into rb
                // space, so rotated or scaled parts still count. Example: an upright capsule at
                // the origin with height 2 gives o.y = 1 and u.y = -1, so unten = -1 and hoehe =
                // 2.
                Vector3 o = rb.InverseTransformPoint(ct.TransformPoint(lokal + Vector3.up * halb));
                Vector3 u = rb.InverseTransformPoint(ct.TransformPoint(lokal - Vector3.up * halb));
                unterste = Mathf.Min(unterste, Mathf.Min(o.y, u.y));
                oberste = Mathf.Max(oberste, Mathf.Max(o.y, u.y));
                // Die Mitte ist die der gemeinsamen Grenzen aller Collider.
                kleinste = Vector3.Min(kleinste, Vector3.Min(o, u));
                groesste = Vector3.Max(groesste, Vector3.Max(o, u));
                // Recomputed after each collider, so it ends as the centre of the box around all
                // top and bottom points.
                mitte = (kleinste + groesste) * 0.5f;
                gefunden = true;
            }
            // A span of 0.2 or less is treated as a failed measurement, and the defaults stay.
            if (gefunden && oberste - unterste > 0.2f)
            {
                unten = unterste;
                hoehe = oberste - unterste;
            }
        }

        /// <summary>
        /// These forwards do nothing when no SpielerAnimation was set up.
        /// </summary>
        internal void Ducken(bool an) { if (spieler != null) spieler.ducken = an; }
        internal void Kriechen(bool an) { if (spieler != null) spieler.kriechen = an; }
        internal void Greifen(bool an) { if (spieler != null) spieler.greifen = an; }
        internal void Springen() => spieler?.Springen();

        /// <summary>
        /// Eye height estimate: 0.12 above the head bone, or 1.3 above the root when no head was
        /// found.
        /// </summary>
        internal Vector3 Augen => kopf != null ? kopf.position + Vector3.up * 0.12f
                                               : transform.position + Vector3.up * 1.3f;

        /// <summary>Das Maul: Zahnreihen und eine Zunge aus vielen Gliedern.</summary>
        Transform maulWurzel, zungenSpitze;
        /// <summary>
        /// Set by MesserZiehen. With tongue attacks on, it keeps the head raised in
        /// VerwandlungAnwenden.
        /// </summary>
        bool maulAuf;
        /// <summary>
        /// mundUnten is the head's rest position and mundOben its current, raised position. The
        /// teeth rows sit at these two points.
        /// </summary>
        Vector3 mundUnten, mundOben;
        /// <summary>
        /// True when a head exists and tongue attacks are on. Teeth and tongue are drawn only then.
        /// </summary>
        bool mundDa;
        /// <summary>
        /// World point the tongue reaches toward, set by Zunge.
        /// </summary>
        Vector3 zungenZiel;
        /// <summary>
        /// ZahnAnzahl teeth per row and ZungenTeile capsule segments in the tongue.
        /// </summary>
        const int ZahnAnzahl = 9, ZungenTeile = 14;
        private readonly List<Transform> zaehneUnten = new List<Transform>();
        private readonly List<Transform> zaehneOben = new List<Transform>();

        private readonly List<Transform> zunge = new List<Transform>();

        /// <summary>
        /// Static counter that gives each primitive material a unique name.
        /// </summary>
        private static int teilNr;

        /// <summary>
        /// Returns a base local rotation for additive effects. It re-reads the transform whenever
        /// its rotation differs from what this class wrote last frame, which means something else,
        /// such as the Animator, set it. Otherwise it reuses the cache, so last frame's wobble is
        /// not built on again.
        /// </summary>
        static Quaternion Basis(Transform t, ref bool init, ref Quaternion basis, Quaternion geschrieben)
        {
            if (!init || t.localRotation != geschrieben)
            {
                basis = t.localRotation;
                init = true;
            }
            return basis;
        }

        /// <summary>
        /// Bump roots made by BeulenBauen. Their number is the count of non-null entries among
        /// torso and head.
        /// </summary>
        private readonly List<Transform> beulen = new List<Transform>();

        /// <summary>Worauf das Modell blickt (vom Spieler-Animator gewählt), sonst null.</summary>
        internal Vector3? BlickZiel;
        /// <summary>
        /// Next time BlickpunktWaehlen scans the players, 0.3 s after the last scan.
        /// </summary>
        private float blickPruefen;
        /// <summary>
        /// Lower-case substrings. A name containing any of them counts as Halloween equipment.
        /// </summary>
        static readonly string[] HalloweenWorte = {
            "pumpkin", "halloween", "jack", "lantern", "kürbis", "kuerbis", "spooky", "witch", "ghost"
        };
        /// <summary>
        /// Cached layer mask from SichtMaskeModell; -1 means not yet computed.
        /// </summary>
        private static int sichtMaskeModell = -1;
        /// <summary>
        /// Player picked by the last scan. AugenBewegen aims the eyes at it.
        /// </summary>
        private PlayerAvatar blickSpieler;

        /// <summary>
        /// Baut das Außenmodell als Kopie des sichtbaren Spielermodells: Skripte, Physik,
        /// Ton und Lichter raus, eigene Materialien, Gelenke und Augen gesucht.
        /// </summary>
        internal static MimicAussehen Erstellen(PlayerAvatar vorbild, Transform koerper, float bodenY, Vector3 mitte, int fremdSeed = -1)
        {
            // Without the visible model nothing can be copied, and the call returns null.
            PlayerAvatarVisuals quelle = vorbild.playerAvatarVisuals;
            if (quelle == null)
            {
                Plugin.Log.LogWarning("[Mimic] Spieler hat kein sichtbares Modell.");
                return null;
            }
            // The holder starts inactive, so the copy is instantiated without becoming active;
            // Unity does not wake scripts on inactive objects before they are destroyed below.
            var halter = new GameObject("MimicKopieHalter");
            halter.SetActive(false);
            GameObject kopie = Instantiate(quelle.gameObject, halter.transform);
            kopie.name = "MimicAussehen";
            // The copy must be active itself so that it shows once it leaves the inactive holder.
            if (!kopie.activeSelf) kopie.SetActive(true);
            // Failures here and in Verkleiden are logged, and the copy keeps the player's own
            // look.
            try { HalloweenWeg(kopie.transform, quelle); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Mimic] Halloween-Kosmetik entfernen: " + e.Message); }
            // A seed of zero or more swaps the copied player's cosmetics and colour for random
            // ones.
            if (fremdSeed >= 0)
            {
                try { Verkleiden(kopie.transform, quelle, fremdSeed); }
                catch (System.Exception e) { Plugin.Log.LogWarning("[Mimic] Fremder Charakter fehlgeschlagen (nimmt Spieleraussehen): " + e); }
            }
            try
            {
                // Icon maker objects and grabber, grab-aim and flashlight children are removed or
                // hidden so only the body shows.
                foreach (SemiIconMaker icon in kopie.GetComponentsInChildren<SemiIconMaker>(true))
                    if (icon != null) DestroyImmediate(icon.gameObject);
                foreach (Transform teil in kopie.GetComponentsInChildren<Transform>(true))
                {
                    if (teil == null || teil == kopie.transform) continue;
                    if (teil.name == "Grabber" || teil.name.StartsWith("Grabber Aim") || teil.name.StartsWith("Flashlight"))
                        teil.gameObject.SetActive(false);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Mimic] Aufräumen der Kopie: " + e.Message); }

            // Pfade im Original merken, bevor dessen Skripte in der Kopie verschwinden.
            string kieferPfad = null;
            // The jaw, torso, head, arm and eye paths are read from the original's scripts now,
            // because the script removal loop below deletes those scripts in the copy.
            PlayerAvatarTalkAnimation talk = quelle.playerAvatarTalkAnimation;
            if (talk != null && talk.objectToRotate != null)
                kieferPfad = Pfad(quelle.transform, talk.objectToRotate.transform);
            string rumpfPfad = quelle.bodyTopUpTransform != null ? Pfad(quelle.transform, quelle.bodyTopUpTransform) : null;
            string kopfPfad = quelle.headUpTransform != null ? Pfad(quelle.transform, quelle.headUpTransform) : null;
            PlayerAvatarRightArm rechts = quelle.playerAvatarRightArm;
            string armPfad = rechts != null && rechts.rightArmTransform != null ? Pfad(quelle.transform, rechts.rightArmTransform) : null;
            Vector3 armPose = rechts != null ? rechts.basePose : Vector3.zero;
            // The left arm script is looked for under the visuals first, then anywhere under the
            // avatar.
            PlayerAvatarLeftArm links = quelle.GetComponentInChildren<PlayerAvatarLeftArm>(true)
                ?? vorbild.GetComponentInChildren<PlayerAvatarLeftArm>(true);
            string armLPfad = links != null && links.leftArmTransform != null ? Pfad(quelle.transform, links.leftArmTransform) : null;
            Vector3 armLPose = links != null ? links.basePose : Vector3.zero;
            // Paths of both eyes and pupils, relative to the visuals root. Transforms outside that
            // root give null and are skipped.
            var augenPfade = new List<string>();
            PlayerEyes eyes = quelle.playerEyes;
            if (eyes != null)
                foreach (Transform auge in new[] { eyes.eyeLeft, eyes.eyeRight, eyes.pupilLeft, eyes.pupilRight })
                {
                    if (auge == null) continue;
                    string p = Pfad(quelle.transform, auge);
                    if (p != null) augenPfade.Add(p);
                }

            // Removal runs four times, so a component that another one still required in one pass
            // can be removed in a later pass.
            for (int runde = 0; runde < 4; runde++)
            {
                foreach (MonoBehaviour mb in kopie.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) DestroyImmediate(mb);
                // Audio filters are Behaviours but not MonoBehaviours, so the first loop misses
                // them.
                foreach (Behaviour b in kopie.GetComponentsInChildren<Behaviour>(true))
                    if (b is AudioLowPassFilter || b is AudioHighPassFilter || b is AudioReverbFilter
                        || b is AudioEchoFilter || b is AudioDistortionFilter || b is AudioChorusFilter)
                        DestroyImmediate(b);
            }
            // Joints are removed before Rigidbodies because a Joint requires a Rigidbody.
            foreach (Joint j in kopie.GetComponentsInChildren<Joint>(true)) DestroyImmediate(j);
            foreach (Rigidbody rbK in kopie.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rbK);
            foreach (Collider col in kopie.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
            foreach (AudioSource src in kopie.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(src);
            // Lights are counted only for the log line.
            int lichter = 0;
            foreach (Light licht in kopie.GetComponentsInChildren<Light>(true))
            {
                DestroyImmediate(licht);
                lichter++;
            }
            // Particle systems are hidden, not destroyed.
            foreach (ParticleSystem ps in kopie.GetComponentsInChildren<ParticleSystem>(true))
                ps.gameObject.SetActive(false);
            Plugin.Log.LogInfo("[Mimic] Kopie aufgeräumt: " + lichter + " Lichter entfernt.");
            // Every part gets the enemy body's layer.
            int ebene = koerper.gameObject.layer;
            foreach (Transform teil in kopie.GetComponentsInChildren<Transform>(true))
                teil.gameObject.layer = ebene;
            foreach (Renderer r in kopie.GetComponentsInChildren<Renderer>(true))
            {
                // Each material is cloned, so tinting the copy cannot change the real player's
                // shared materials. OnDestroy frees these clones again.
                r.sharedMaterials = r.sharedMaterials.Select(m => m != null ? new Material(m) : null).ToArray();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.enabled = true;
            }

            // Added only after the script removal, so those loops cannot destroy this component.
            MimicAussehen aussehen = kopie.AddComponent<MimicAussehen>();
            aussehen.animator = kopie.GetComponentInChildren<Animator>(true);
            if (aussehen.animator != null) aussehen.animator.applyRootMotion = false;
            if (kieferPfad != null)
            {
                // Paths were measured from the original's root, so they resolve from the copy's
                // root.
                aussehen.kiefer = kopie.transform.Find(kieferPfad);
                if (aussehen.kiefer) aussehen.kieferStart = aussehen.kiefer.localRotation;
            }
            aussehen.rumpf = rumpfPfad != null ? kopie.transform.Find(rumpfPfad) : null;
            aussehen.kopf = kopfPfad != null ? kopie.transform.Find(kopfPfad) : null;
            // Name fallbacks for when the avatar script gave no torso or head transform.
            if (aussehen.rumpf == null)
                aussehen.rumpf = kopie.GetComponentsInChildren<Transform>(true).FirstOrDefault(x =>
                    x.name.ToLowerInvariant().Contains("body top") || x.name.ToLowerInvariant().Contains("bodytop"));
            if (aussehen.kopf == null)
                aussehen.kopf = kopie.GetComponentsInChildren<Transform>(true).FirstOrDefault(x =>
                    x.name.ToLowerInvariant().Contains("head"));
            // Rest positions are captured before any morph offset is applied.
            if (aussehen.rumpf) aussehen.rumpfStart = aussehen.rumpf.localPosition;
            if (aussehen.kopf) aussehen.kopfStart = aussehen.kopf.localPosition;
            // An eye material must have "eye" in its name and an emission colour.
            foreach (Renderer r in kopie.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.ToLowerInvariant().Contains("eye") && m.HasProperty("_EmissionColor"))
                    {
                        aussehen.augen.Add(m);
                        aussehen.augenStart.Add(m.GetColor("_EmissionColor"));
                    }
            try
            {
                // The health bar is the renderer named mesh_health whose material has an _OffsetX
                // property.
                foreach (Renderer r in kopie.GetComponentsInChildren<Renderer>(true))
                    if (r.gameObject.name.ToLowerInvariant() == "mesh_health" && r.sharedMaterial != null
                        && r.sharedMaterial.HasProperty("_OffsetX"))
                    {
                        aussehen.lebenMat = r.sharedMaterial;
                        break;
                    }
                PlayerHealth gesundheit = vorbild != null ? vorbild.playerHealth : null;
                if (gesundheit != null)
                {
                    aussehen.lebenFarbe = gesundheit.healthMaterialColor;
                    // A maxHealth of zero or less counts as full health. Example: 60 of 100 gives
                    // 0.6.
                    aussehen.lebenStart = gesundheit.maxHealth > 0
                        ? Mathf.Clamp01((float)gesundheit.health / gesundheit.maxHealth) : 1f;
                }
                // A disabled player's copy shows full health.
                if (vorbild != null && vorbild.isDisabled) aussehen.lebenStart = 1f;
                // Applies lebenStart at once, with the model's own health at full.
                aussehen.Lebensanzeige(1f);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Mimic] Lebensanzeige: " + e.Message); }
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("[Mimic] Verwandlung: Rumpf " + (aussehen.rumpf ? aussehen.rumpf.name : "–")
                    + ", Kopf " + (aussehen.kopf ? aussehen.kopf.name : "–")
                    + ", Augen-Materialien " + aussehen.augen.Count);
            // A hand candidate is a name containing hand or arm plus a right-side marker. Sorting
            // puts names with hand first. Note that EndsWith("r") accepts any name ending in r.
            aussehen.hand = kopie.GetComponentsInChildren<Transform>(true)
                .Where(x =>
                {
                    string n = x.name.ToLowerInvariant();
                    return (n.Contains("hand") || n.Contains("arm"))
                        && (n.Contains("right") || n.EndsWith("_r") || n.EndsWith(".r") || n.Contains(" r") || n.EndsWith("r"));
                })
                .OrderByDescending(x => x.name.ToLowerInvariant().Contains("hand"))
                .FirstOrDefault();
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("[Mimic] Kiefer: " + (aussehen.kiefer ? aussehen.kiefer.name : "–")
                    + ", Hand: " + (aussehen.hand ? aussehen.hand.name : "– (Messer an der Brust)"));

            // Detaching with worldPositionStays false keeps the local scale, so the next line sets
            // the source's world scale explicitly.
            kopie.transform.SetParent(null, false);
            kopie.transform.localScale = quelle.transform.lossyScale;
            aussehen.basisSkala = kopie.transform.localScale;
            aussehen.koerperZiel = koerper;
            // The model's root stands at the collider centre in x and z and at the collider bottom
            // in y, in body space.
            aussehen.versatz = new Vector3(mitte.x, bodenY, mitte.z);
            // Only the body's yaw is taken, so the model starts upright.
            aussehen.transform.SetPositionAndRotation(koerper.TransformPoint(aussehen.versatz),
                Quaternion.Euler(0f, koerper.eulerAngles.y, 0f));
            // The copy has been moved out already, so destroying the holder leaves it alive.
            Destroy(halter);

            // Skipped when the copy has no Animator; SpielerAnimation is then never tried.
            if (aussehen.animator != null)
            {
                aussehen.animator.enabled = true;
                // AlwaysAnimate keeps the pose updating while the model is off screen.
                aussehen.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                aussehen.animator.speed = 1f;
                // Rebind resets the Animator's bindings after all the removals above.
                aussehen.animator.Rebind();
                aussehen.parameter = aussehen.animator.parameters.ToList();
                // Decides whether LateUpdate may swing the legs itself.
                aussehen.animatorGeht = aussehen.parameter.Any(p =>
                {
                    string n = p.name.ToLowerInvariant();
                    return n.Contains("mov") || n.Contains("walk") || n.Contains("speed");
                });
                try
                {
                    // Any error in SpielerAnimation, or a result that is not Bereit, leaves
                    // spieler null. The code-driven fallback animation is then used.
                    aussehen.spieler = new SpielerAnimation(quelle, kopie.transform, aussehen.animator, rechts, links);
                    Plugin.Log.LogInfo("[Mimic] Spieler-Animation (Nachbau PlayerAvatarVisuals): "
                        + (aussehen.spieler.Bereit ? "aktiv" : "NICHT aktiv")
                        + (aussehen.spieler.Fehlt.Length > 0 ? ", fehlt: " + aussehen.spieler.Fehlt : ""));
                    if (!aussehen.spieler.Bereit) aussehen.spieler = null;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[Mimic] Spieler-Animation fehlgeschlagen: " + e);
                    aussehen.spieler = null;
                }
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo("[Mimic] Animator: Controller "
                        + (aussehen.animator.runtimeAnimatorController != null ? aussehen.animator.runtimeAnimatorController.name : "keiner")
                        + ", Parameter: " + string.Join(", ", aussehen.parameter.Select(p => p.name + "(" + p.type + ")")));
            }

            // The arm rest pose comes from the script's basePose as Euler angles. A zero pose
            // means none was set, and the current rotation is used.
            Transform armR = armPfad != null ? kopie.transform.Find(armPfad) : null;
            if (armR != null)
            {
                aussehen.armRuhe = armPose != Vector3.zero ? Quaternion.Euler(armPose) : armR.localRotation;
                aussehen.armRuheDa = true;
                armR.localRotation = aussehen.armRuhe;
            }
            aussehen.armL = armLPfad != null ? kopie.transform.Find(armLPfad) : null;
            if (aussehen.armL != null)
            {
                aussehen.armLRuhe = armLPose != Vector3.zero ? Quaternion.Euler(armLPose) : aussehen.armL.localRotation;
                aussehen.armLRuheDa = true;
                aussehen.armL.localRotation = aussehen.armLRuhe;
            }
            // Legs are transforms with leg in the name, without twist, whose parent is not also a
            // leg, so each leg counts once. The sign of the local x position decides the side:
            // left -1, right 1.
            foreach (Transform teil in kopie.GetComponentsInChildren<Transform>(true))
            {
                string n = teil.name.ToLowerInvariant();
                if (!n.Contains("leg") || n.Contains("twist")) continue;
                if (teil.parent != null && teil.parent.name.ToLowerInvariant().Contains("leg")) continue;
                float seite = kopie.transform.InverseTransformPoint(teil.position).x;
                aussehen.beine.Add(teil);
                aussehen.beinRuhe.Add(teil.localRotation);
                aussehen.beinSeite.Add(seite < 0f ? -1f : 1f);
            }
            // An eye is skipped when it lies under one already added, such as a pupil under its
            // eye, so it is not rotated twice.
            foreach (string pfad in augenPfade)
            {
                Transform auge = kopie.transform.Find(pfad);
                if (auge != null && !aussehen.augenT.Any(vorhanden => auge.IsChildOf(vorhanden)))
                {
                    aussehen.augenT.Add(auge);
                    aussehen.augenRuhe.Add(auge.localRotation);
                }
            }
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo("[Mimic] Arm R: " + (armR ? armR.name : "–") + " Ruhe " + armPose
                    + ", Arm L: " + (aussehen.armL ? aussehen.armL.name : "–") + " Ruhe " + armLPose
                    + ", Beine: " + string.Join(", ", aussehen.beine.Select(b => b.name))
                    + ", Augen: " + string.Join(", ", aussehen.augenT.Select(a => a.name))
                    + ", Animator bewegt Beine: " + aussehen.animatorGeht);
                Plugin.Log.LogInfo("[Mimic] Aufbau Spielermodell:\n" + Baum(kopie.transform, 0));
            }
            // Every other material with a known colour field becomes skin. Eye and health
            // materials are left out so the morph does not tint them.
            foreach (Renderer r in kopie.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || aussehen.augen.Contains(m) || m == aussehen.lebenMat) continue;
                    int feld = FarbFeld(m);
                    if (feld != 0)
                    {
                        aussehen.hautMat.Add(m);
                        aussehen.hautFeld.Add(feld);
                        aussehen.hautStart.Add(m.GetColor(feld));
                    }
                }
            // A right arm from the avatar script wins. Otherwise the hand's parent is used when
            // the name says hand, else the matched transform itself.
            if (armR != null) aussehen.arm = armR;
            else if (aussehen.hand != null)
                aussehen.arm = aussehen.hand.name.ToLowerInvariant().Contains("hand") && aussehen.hand.parent != null
                    ? aussehen.hand.parent : aussehen.hand;
            // When the arm came from the hand search, its current rotation becomes the rest pose.
            if (aussehen.arm != null && !aussehen.armRuheDa)
            {
                aussehen.armRuhe = aussehen.arm.localRotation;
                aussehen.armRuheDa = true;
            }
            // Order matters: MesserBauen needs hand, BeulenBauen needs rumpf and kopf, and
            // alleRenderer is read last so the new primitives are included.
            aussehen.MesserBauen(koerper);
            aussehen.fleischUnten = aussehen.FleischBauen("FleischUnten");
            aussehen.fleischOben = aussehen.FleischBauen("FleischOben");
            aussehen.MaulBauen();
            aussehen.BeulenBauen();
            aussehen.alleRenderer = kopie.GetComponentsInChildren<Renderer>(true);
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("[Mimic] Modell frei folgend, Maßstab " + kopie.transform.localScale
                    + ", Arm: " + (aussehen.arm ? aussehen.arm.name : "–")
                    + ", Hautmaterialien " + aussehen.hautMat.Count);
            return aussehen;
        }

        private static string Baum(Transform t, int tiefe)
        {
            // Indents two spaces per level and stops descending below depth 16.
            var sb = new System.Text.StringBuilder();
            sb.Append(new string(' ', tiefe * 2)).Append(t.name).Append('\n');
            if (tiefe < 16)
                foreach (Transform kind in t)
                    sb.Append(Baum(kind, tiefe + 1));
            return sb.ToString();
        }

        private static int FarbFeld(Material m)
        {
            // Order of preference for the colour property. 0 is returned when none of the three
            // exists.
            foreach (string feld in new[] { "_AlbedoColor", "_BaseColor", "_Color" })
                if (m.HasProperty(feld)) return Shader.PropertyToID(feld);
            return 0;
        }

        internal static string Pfad(Transform wurzel, Transform t)
        {
            var teile = new List<string>();
            // Walks upward, collecting names until the root. Example: root R and transform R/A/B
            // give "A/B"; the root itself gives an empty string.
            for (; t != null && t != wurzel; t = t.parent)
                teile.Insert(0, t.name);
            // When the walk runs off the top without meeting the root, t is null and the result is
            // null.
            return t == wurzel ? string.Join("/", teile) : null;
        }

        private void MesserBauen(Transform koerper)
        {
            Transform klinge = new GameObject("Messer").transform;
            // Without a hand, the knife hangs from the model root at chest height.
            Transform halter = hand != null ? hand : transform;
            klinge.SetParent(halter, false);
            if (hand == null) messerRuhePos = new Vector3(0.28f, 0.9f, 0.25f);
            klinge.localPosition = messerRuhePos;
            Vector3 s = halter.lossyScale;
            // The inverse of the holder's world scale keeps the knife's world size fixed; each
            // axis is floored at 0.001 to avoid dividing by zero.
            klinge.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
            // Three parts: a handle, a crossguard and a long, thin blade along local z.
            Teil(PrimitiveType.Cylinder, klinge, Vector3.zero, new Vector3(0.035f, 0.06f, 0.035f),
                new Color(0.2f, 0.12f, 0.06f), Quaternion.Euler(90f, 0f, 0f));
            Teil(PrimitiveType.Cube, klinge, new Vector3(0f, 0f, 0.065f), new Vector3(0.08f, 0.015f, 0.015f),
                new Color(0.3f, 0.3f, 0.32f), Quaternion.identity);
            Teil(PrimitiveType.Cube, klinge, new Vector3(0f, 0f, 0.19f), new Vector3(0.035f, 0.006f, 0.22f),
                new Color(0.82f, 0.84f, 0.88f), Quaternion.identity);
            messer = klinge;
            messer.gameObject.SetActive(false);
        }

        private GameObject Teil(PrimitiveType typ, Transform p, Vector3 pos, Vector3 skala, Color farbe, Quaternion rot)
        {
            // The primitive's collider is removed so the part cannot block rays or physics.
            GameObject o = GameObject.CreatePrimitive(typ);
            DestroyImmediate(o.GetComponent<Collider>());
            o.layer = gameObject.layer;
            o.transform.SetParent(p, false);
            o.transform.localPosition = pos;
            o.transform.localScale = skala;
            o.transform.localRotation = rot;
            // Cloning the model's own material keeps its shader. Standard is the fallback when no
            // renderer exists.
            Material vorlage = GetComponentInChildren<Renderer>(true)?.sharedMaterial;
            Material mat = vorlage != null ? new Material(vorlage) : new Material(Shader.Find("Standard"));
            try
            {
                // Every colour and emission texture except normal maps is replaced by white or
                // black, so the plain tint below shows unchanged. The try block guards the texture
                // lookups.
                foreach (string feld in mat.GetTexturePropertyNames())
                {
                    string n = feld.ToLowerInvariant();
                    if (n.Contains("normal") || n.Contains("bump") || mat.GetTexture(feld) == null) continue;
                    // Emission textures become black and all others white.
                    mat.SetTexture(feld, n.Contains("emis") ? Texture2D.blackTexture : Texture2D.whiteTexture);
                }
            }
            catch { }
            // Each colour property the shader has gets the tint; emission goes black and fresnel
            // gets a darker tint.
            foreach (string feld in new[] { "_Color", "_BaseColor", "_AlbedoColor", "_MainColor", "_Tint" })
                if (mat.HasProperty(feld)) mat.SetColor(feld, farbe);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_FresnelColor")) mat.SetColor("_FresnelColor", farbe * 0.3f);
            mat.name = "Mimic Teil " + teilNr++;
            o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }

        internal void MesserZiehen(bool an)
        {
            // With tongue attacks on, the knife stays hidden; maulAuf is still set so the head
            // lifts.
            if (messer) messer.gameObject.SetActive(an && !Plugin.TongueAttack.Value);
            maulAuf = an;
        }

        private void MaulBauen()
        {
            // The mouth root sits under the model. MaulAnwenden rescales it every frame to cancel
            // the model's scale.
            maulWurzel = new GameObject("MimicMaul").transform;
            maulWurzel.SetParent(transform, false);
            Color zahnFarbe = new Color(0.93f, 0.9f, 0.78f);
            // Each tooth pair and tongue segment starts as a tiny sphere or capsule. MaulAnwenden
            // sets the real sizes.
            for (int i = 0; i < ZahnAnzahl; i++)
            {
                zaehneUnten.Add(Teil(PrimitiveType.Sphere, maulWurzel, Vector3.zero, Vector3.one * 0.01f, zahnFarbe, Quaternion.identity).transform);
                zaehneOben.Add(Teil(PrimitiveType.Sphere, maulWurzel, Vector3.zero, Vector3.one * 0.01f, zahnFarbe, Quaternion.identity).transform);
            }
            Color zungenFarbe = new Color(0.78f, 0.16f, 0.24f);
            for (int i = 0; i < ZungenTeile; i++)
                zunge.Add(Teil(PrimitiveType.Capsule, maulWurzel, Vector3.zero, Vector3.one * 0.01f, zungenFarbe, Quaternion.identity).transform);
            zungenSpitze = Teil(PrimitiveType.Sphere, maulWurzel, Vector3.zero, Vector3.one * 0.01f,
                new Color(0.95f, 0.92f, 0.85f), Quaternion.identity).transform;
            // All mouth parts start hidden. MaulAnwenden shows them only when needed.
            foreach (Transform t in maulWurzel) t.gameObject.SetActive(false);
        }

        // Wandernde Blickrichtung: im Stand dreht sich das Modell erst nach kurzer
        // Verzögerung und mit etwas Versatz zum Blickziel.
        private bool nachdrehen;
        /// <summary>
        /// drehVersatz is the random error added to a delayed turn; drehTempo is SmoothDampAngle's
        /// velocity state.
        /// </summary>
        private float drehVersatz, drehTempo;
        private Vector3 gierLetztePos;

        /// <summary>Gierwinkel des Modells: folgt der Laufrichtung, im Stand verzögert dem Blickziel.</summary>
        float Blickrichtung(Vector3 jetzt)
        {
            // Runs once: the first yaw is the body's own yaw.
            if (float.IsNaN(gierWinkel))
            {
                gierWinkel = koerperZiel.eulerAngles.y;
                gierLetztePos = jetzt;
            }
            Vector3 tempoW = weltTempo;
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float ziel = gierWinkel;
            // Above 0.35 m/s the model faces its walking direction, and any pending delayed turn
            // is dropped.
            if (tempoW.magnitude > 0.35f)
            {
                ziel = Quaternion.LookRotation(tempoW).eulerAngles.y;
                nachdrehen = false;
                drehAb = -1f;
            }
            else if (BlickZiel is { } wohin)
            {
                // Only the horizontal direction to the look target counts, and targets within 0.2
                // m are ignored.
                Vector3 d = wohin - jetzt;
                d.y = 0f;
                if (d.sqrMagnitude > 0.04f)
                {
                    float zielDreh = Quaternion.LookRotation(d).eulerAngles.y;
                    float ab = Mathf.Abs(Mathf.DeltaAngle(gierWinkel, zielDreh));
                    if (!nachdrehen)
                    {
                        // Only a gap of more than 70° starts a turn. It begins after a random 0.35
                        // to 1.2 s delay.
                        if (ab > 70f)
                        {
                            // The delay is drawn once per wait; drehAb stays set until the turn
                            // starts or the gap closes.
                            if (drehAb < 0f) drehAb = Time.time + Random.Range(0.35f, 1.2f);
                            if (Time.time >= drehAb)
                            {
                                nachdrehen = true;
                                drehVersatz = Random.Range(-15f, 15f);
                            }
                        }
                        else drehAb = -1f;
                    }
                    // The turn aims past or short of the target by up to ±15°. It ends once within
                    // 5° of that aim.
                    if (nachdrehen)
                    {
                        ziel = zielDreh + drehVersatz;
                        // Example: yaw 0°, target 100°, offset +10°. After the delay the aim is
                        // 110°, and the turn stops at any yaw between 105° and 115°.
                        if (Mathf.Abs(Mathf.DeltaAngle(gierWinkel, ziel)) < 5f)
                        { nachdrehen = false; drehAb = -1f; }
                    }
                }
            }
            else { nachdrehen = false; drehAb = -1f; }
            gierLetztePos = jetzt;
            // Walking turns at up to 300° per second. Standing turns are damped over about 0.22 s
            // with a cap of 220° per second.
            if (tempoW.magnitude > 0.35f)
            {
                gierWinkel = Mathf.MoveTowardsAngle(gierWinkel, ziel, 300f * dt);
                drehTempo = 0f;
            }
            else gierWinkel = Mathf.SmoothDampAngle(gierWinkel, ziel, ref drehTempo, 0.22f, 220f, dt);
            return gierWinkel;
        }

        /// <summary>Zähne und Zunge in jedem Schritt frisch an Modell und Mund ausrichten.</summary>
        private void MaulAnwenden(float v)
        {
            // Does nothing until MaulBauen has run.
            if (maulWurzel == null) return;
            // The mouth root copies the model's position and rotation but cancels its scale, so
            // child sizes below are in world units.
            Vector3 s = transform.lossyScale;
            maulWurzel.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
            maulWurzel.position = transform.position;
            maulWurzel.rotation = transform.rotation;
            // Sizes scale with the model's height but never drop below 0.3.
            float groesse = Mathf.Max(0.3f, s.y);
            // The teeth grow between morph 0.25 and 0.75. Example: v 0.5 gives reihe 0.5; at v
            // 0.25 or below they are hidden.
            float reihe = mundDa ? Mathf.Clamp01((v - 0.25f) / 0.5f) : 0f;
            Vector3 oben = transform.up, vorn = transform.forward, rechts = transform.right;
            float breite = 0.17f * groesse;
            for (int i = 0; i < ZahnAnzahl; i++)
            {
                bool da = reihe > 0.01f;
                if (zaehneUnten[i].gameObject.activeSelf != da)
                {
                    zaehneUnten[i].gameObject.SetActive(da);
                    zaehneOben[i].gameObject.SetActive(da);
                }
                if (!da) continue;
                // Nine teeth spread from -150° to 150° around forward. Their heights vary by
                // |sin(i*2.3)| so the rows look uneven.
                float winkel = Mathf.Lerp(-150f, 150f, i / (float)(ZahnAnzahl - 1)) * Mathf.Deg2Rad;
                Vector3 richtung = (vorn * Mathf.Cos(winkel) + rechts * Mathf.Sin(winkel)) * breite;
                // Lower teeth point up from the rest head position and upper teeth point down from
                // the raised head, so they meet across the split.
                float hoehe = (0.09f + 0.05f * Mathf.Abs(Mathf.Sin(i * 2.3f))) * groesse * reihe;
                zaehneUnten[i].position = mundUnten + richtung + oben * hoehe * 0.45f;
                zaehneUnten[i].rotation = Quaternion.LookRotation(vorn, oben);
                zaehneUnten[i].localScale = new Vector3(0.035f * groesse * reihe, hoehe, 0.035f * groesse * reihe);
                zaehneOben[i].position = mundOben + richtung * 0.95f - oben * hoehe * 0.45f;
                zaehneOben[i].rotation = Quaternion.LookRotation(vorn, oben);
                zaehneOben[i].localScale = new Vector3(0.035f * groesse * reihe, hoehe, 0.035f * groesse * reihe);
            }
            // Tongue timing: out in 0.12 s, held until 0.26 s, back in by 0.56 s, then hidden.
            float z = Time.time - zungenStart;
            // Example: 0.06 s after Zunge gives 0.5 before easing.
            float ausfahren = z < 0.12f ? z / 0.12f : z < 0.26f ? 1f : z < 0.56f ? 1f - (z - 0.26f) / 0.30f : 0f;
            // Ease-out 1-(1-a)^2: 0.5 becomes 0.75, so the tongue shoots out fast and slows at the
            // end.
            ausfahren = 1f - (1f - ausfahren) * (1f - ausfahren);
            bool zungeDa = ausfahren > 0.01f && mundDa;
            if (zungenSpitze.gameObject.activeSelf != zungeDa)
            {
                zungenSpitze.gameObject.SetActive(zungeDa);
                foreach (Transform t in zunge) t.gameObject.SetActive(zungeDa);
            }
            if (!zungeDa) return;
            // The tongue starts between the rest and current head positions, pushed forward by 0.6
            // of the teeth radius.
            Vector3 wurzel = (mundUnten + mundOben) * 0.5f + vorn * breite * 0.6f;
            Vector3 ziel = zungenZiel - wurzel;
            // The tongue reaches 0.25 past the target, clamped to between 0.5 and 3.4.
            float laenge = Mathf.Clamp(ziel.magnitude + 0.25f, 0.5f, 3.4f);
            Vector3 richtungZ = ziel.sqrMagnitude > 0.001f ? ziel.normalized : vorn;
            // Side axis for the whip motion, perpendicular to the tongue and to the model's up.
            Vector3 seite = Vector3.Cross(richtungZ, oben).normalized;
            float vor = laenge * ausfahren;
            Vector3 vorige = wurzel;
            for (int i = 0; i < ZungenTeile; i++)
            {
                float anteil = (i + 1f) / ZungenTeile;
                // The lateral wave is largest mid-tongue, because of sin(anteil·π), and weakens as
                // the tongue extends.
                float schlag = Mathf.Sin(anteil * 9f - Time.time * 30f) * 0.050f * (1f - ausfahren * 0.7f)
                    * Mathf.Sin(anteil * Mathf.PI);
                Vector3 punkt = wurzel + richtungZ * vor * anteil + seite * schlag + oben * Mathf.Sin(anteil * Mathf.PI) * 0.06f * (1f - ausfahren);
                Vector3 glied = punkt - vorige;
                float dicke = Mathf.Lerp(0.085f, 0.045f, anteil) * groesse;
                Transform t = zunge[i];
                t.position = (punkt + vorige) * 0.5f;
                t.rotation = glied.sqrMagnitude > 0.000001f ? Quaternion.FromToRotation(Vector3.up, glied.normalized) : Quaternion.identity;
                // Each capsule spans its segment from the previous point, and thins from 0.085 to
                // 0.045 toward the tip.
                t.localScale = new Vector3(dicke, Mathf.Max(0.010f, glied.magnitude * 0.6f + dicke * 0.3f), dicke);
                vorige = punkt;
            }
            // The tip sits just past the last segment and points along the strike.
            zungenSpitze.position = vorige + richtungZ * 0.08f * groesse;
            zungenSpitze.rotation = Quaternion.LookRotation(richtungZ, oben);
            zungenSpitze.localScale = new Vector3(0.05f, 0.05f, 0.24f) * groesse;
        }

        internal void Zunge(Vector3 ziel)
        {
            // Setting stichZeit as well makes LateUpdate play the body lunge together with the
            // tongue.
            zungenZiel = ziel;
            zungenStart = Time.time;
            stichZeit = Time.time;
        }

        internal void Verwandeln(bool an, float dauer)
        {
            // neu is true only when transforming starts from an untransformed target, so repeated
            // calls do not restart the sound.
            bool neu = an && verwandlungZiel < 0.5f;
            verwandlungZiel = an ? 1f : 0f;
            // The duration is floored at 0.3 s. Example: 2 s gives 0.5 per second.
            verwandlungTempo = 1f / Mathf.Max(0.3f, dauer);
            try { VerwandlungsGeraeusch(an, neu, dauer); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Mimic] Verwandlungsgeräusch: " + e.Message); }
        }

        // Beim Verwandeln den Klang starten, beim Zurückverwandeln ausblenden.
        private void VerwandlungsGeraeusch(bool an, bool neu, float dauer)
        {
            // Turning back fades out a sound that is still playing over 1.2 s.
            if (!an)
            {
                if (verwandlungsTon != null && verwandlungsTon.isPlaying)
                    tonAusblenden = StartCoroutine(TonAusblenden(verwandlungsTon, 1.2f));
                return;
            }
            // A call to transform while already transforming leaves the running sound alone.
            if (!neu) return;
            // Ein noch laufendes Ausblenden würde den neuen Klang leiser machen und stoppen.
            if (tonAusblenden != null) StopCoroutine(tonAusblenden);
            // The source is built once: 3D sound, no doppler, linear fade from 3 to 30 m.
            if (verwandlungsTon == null)
            {
                var o = new GameObject("MimicVerwandlungTon");
                o.transform.SetParent(transform, false);
                o.transform.localPosition = Vector3.up;
                verwandlungsTon = o.AddComponent<AudioSource>();
                verwandlungsTon.playOnAwake = false;
                verwandlungsTon.spatialBlend = 1f;
                verwandlungsTon.dopplerLevel = 0f;
                verwandlungsTon.rolloffMode = AudioRolloffMode.Linear;
                verwandlungsTon.minDistance = 3f;
                verwandlungsTon.maxDistance = 30f;
                verwandlungsTon.outputAudioMixerGroup = mixer;
            }
            // The clip is fetched for the given duration, and the volume comes from the config,
            // clamped to 0..1.
            verwandlungsTon.Stop();
            verwandlungsTon.volume = Mathf.Clamp01(Plugin.MorphSoundVolume.Value);
            verwandlungsTon.clip = VerwandlungsKlang.Holen(dauer);
            verwandlungsTon.Play();
        }

        private static System.Collections.IEnumerator TonAusblenden(AudioSource a, float zeit)
        {
            // Fades linearly over zeit seconds and ends early if the source is destroyed.
            float v0 = a.volume;
            for (float t = 0f; t < zeit && a != null; t += Time.deltaTime)
            { a.volume = v0 * (1f - t / zeit); yield return null; }
            // The volume is restored after stopping, so the next play starts at full volume.
            if (a != null) { a.Stop(); a.volume = v0; }
        }

        /// <summary>Ein Fleischstrang aus Kapseln und Kugeln, der die auseinandergefahrenen Teile verbindet.</summary>
        private Transform FleischBauen(string name)
        {
            Transform strang = new GameObject(name).transform;
            strang.SetParent(transform, false);
            // Seeded by the name's length, so each strand keeps the same shape on every model. The
            // two names have lengths 12 and 11, which gives different seeds.
            var rnd = new System.Random(name.Length * 31 + 7);
            // Six pieces alternate between capsule and sphere. They are placed at random angles on
            // a ring of radius 0.35 and random heights in ±0.8.
            for (int i = 0; i < 6; i++)
            {
                PrimitiveType typ = i % 2 == 0 ? PrimitiveType.Capsule : PrimitiveType.Sphere;
                float winkel = (float)rnd.NextDouble() * 360f;
                Vector3 pos = new Vector3(Mathf.Cos(winkel * Mathf.Deg2Rad) * 0.35f, (float)rnd.NextDouble() * 1.6f - 0.8f,
                    Mathf.Sin(winkel * Mathf.Deg2Rad) * 0.35f);
                Vector3 skala = new Vector3(0.7f + (float)rnd.NextDouble() * 0.5f, 0.8f + (float)rnd.NextDouble() * 0.6f,
                    0.7f + (float)rnd.NextDouble() * 0.5f);
                Color farbe = Color.Lerp(new Color(0.42f, 0.04f, 0.05f), new Color(0.72f, 0.2f, 0.22f), (float)rnd.NextDouble());
                Teil(typ, strang, pos, skala, farbe, Quaternion.Euler(0f, winkel, (float)rnd.NextDouble() * 30f - 15f));
            }
            // A central cylinder forms the core. Strang scales the whole strand between the two
            // points.
            Teil(PrimitiveType.Cylinder, strang, Vector3.zero, new Vector3(0.9f, 1f, 0.9f),
                new Color(0.35f, 0.03f, 0.04f), Quaternion.identity);
            // Raises gloss and smoothness where the shader has them, for a wet look.
            foreach (Renderer r in strang.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.85f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.85f);
            }
            strang.gameObject.SetActive(false);
            return strang;
        }

        private readonly List<Transform> beine = new List<Transform>(), augenT = new List<Transform>();
        private readonly List<Quaternion> beinRuhe = new List<Quaternion>(), augenRuhe = new List<Quaternion>();
        private readonly List<float> beinSeite = new List<float>();

        /// <summary>Augen auf den gesehenen Spieler richten, sonst in Grundstellung.</summary>
        private void AugenBewegen()
        {
            // Without eye transforms nothing is done.
            if (augenT.Count == 0) return;
            Vector3? ziel = null;
            // Only a player closer than 12 m is looked at.
            float naechste = 12f;
            PlayerAvatar p = blickSpieler;
            if (p != null && !p.isDisabled)
            {
                Vector3 kopfSpieler = p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
                    ? p.PlayerVisionTarget.VisionTransform.position
                    : p.transform.position + Vector3.up * 1.3f;
                float n = Vector3.Distance(kopfSpieler, augenT[0].position);
                if (n < naechste)
                {
                    // The player must not be well behind the model: a dot product above -0.35
                    // allows about 110° either side of forward.
                    if (Vector3.Dot(transform.forward, (kopfSpieler - transform.position).normalized) > -0.35f)
                    { naechste = n; ziel = kopfSpieler; }
                }
            }
            float gier = 0f, nick = 0f;
            if (ziel != null)
            {
                Vector3 rel = transform.InverseTransformDirection(ziel.Value - augenT[0].position);
                // The yaw toward the target is clamped to ±65° and the pitch to ±30°, measured in
                // the model's local frame from the first eye.
                gier = Mathf.Clamp(Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg, -65f, 65f);
                nick = Mathf.Clamp(-Mathf.Atan2(rel.y, new Vector2(rel.x, rel.z).magnitude) * Mathf.Rad2Deg, -30f, 30f);
            }
            // Smoothed at 10 × deltaTime per frame. Without a target the eyes drift back to zero.
            blickGier = Mathf.Lerp(blickGier, gier, Time.deltaTime * 10f);
            blickNick = Mathf.Lerp(blickNick, nick, Time.deltaTime * 10f);
            for (int i = 0; i < augenT.Count; i++)
            {
                if (augenT[i] == null) continue;
                // Each eye is reset to its rest pose before the world rotation is applied, so
                // angles never build up over frames.
                augenT[i].localRotation = augenRuhe[i];
                augenT[i].rotation = Quaternion.AngleAxis(blickGier, transform.up)
                    * Quaternion.AngleAxis(blickNick, transform.right) * augenT[i].rotation;
            }
        }

        /// <summary>
        /// Beulen unter der Haut: dunkelrote Kugeln an Rumpf und Kopf, die bei der
        /// Verwandlung wachsen und pulsieren.
        /// </summary>
        private void BeulenBauen()
        {
            // A fixed seed gives every model the same bump layout.
            var rnd = new System.Random(4711);
            // Three bumps go on the torso and two on the head. A missing part just drops its
            // entries.
            Transform[] ziele = { rumpf, kopf, rumpf, kopf, rumpf };
            foreach (var ziel in ziele)
            {
                if (ziel == null) continue;
                var o = new GameObject("Beule").transform;
                o.SetParent(ziel, false);
                Vector3 ks = ziel.lossyScale;
                // The inverse of the parent's scale keeps the bump root in world units.
                // VerwandlungAnwenden rescales it the same way every frame.
                o.localScale = new Vector3(1f / Mathf.Max(0.001f, ks.x), 1f / Mathf.Max(0.001f, ks.y), 1f / Mathf.Max(0.001f, ks.z));
                float winkel = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Placed 0.22 out from the part's centre at a random angle, and between 0.05 below
                // and 0.15 above it.
                o.position = ziel.position + (transform.right * Mathf.Cos(winkel) + transform.forward * Mathf.Sin(winkel)) * 0.22f
                    + transform.up * ((float)rnd.NextDouble() * 0.2f - 0.05f);
                Teil(PrimitiveType.Sphere, o, Vector3.zero, Vector3.one * 0.16f,
                    new Color(0.55f, 0.05f, 0.06f), Quaternion.identity);
                Teil(PrimitiveType.Sphere, o, new Vector3(0.06f, 0.04f, 0.02f), Vector3.one * 0.10f,
                    new Color(0.70f, 0.15f, 0.16f), Quaternion.identity);
                o.gameObject.SetActive(false);
                beulen.Add(o);
            }
        }

        // Dem Gegnerkörper folgen: Position, Drehung, Schritt, Arme und Beine, in der Luft
        // oder gepackt mit dessen Neigung.
        private void LateUpdate()
        {
            // Once the followed body is gone, the model destroys itself.
            if (koerperZiel == null) { Destroy(gameObject); return; }
            // Sichtbarkeit des Körpers übernehmen.
            bool sichtbar = koerperZiel.gameObject.activeInHierarchy;
            if (sichtbar != zuletztSichtbar)
            {
                foreach (var r in alleRenderer) if (r) r.enabled = sichtbar;
                zuletztSichtbar = sichtbar;
            }
            // bewegung reaches 1 at 2.2 m/s. Example: tempo 1.1 gives 0.5.
            float bewegung = Mathf.Clamp01(tempo / 2.2f);
            // The step rhythm speeds up with tempo and halts below bewegung 0.05.
            schrittPhase += Time.deltaTime * (5.0f + tempo * 2.4f) * (bewegung > 0.05f ? 1f : 0f);
            haltung = Mathf.MoveTowards(haltung, angriffsHaltung ? 1f : 0f,
                Time.deltaTime * 2.5f);
            // Step bob and sway are the fallback motion when no SpielerAnimation exists.
            float schritt = Mathf.Abs(Mathf.Sin(schrittPhase)) * 0.070f * bewegung;
            float schwanken = Mathf.Sin(schrittPhase) * 5.0f * bewegung
                + Mathf.Sin(Time.time * 1.3f) * 1.2f;
            // Forward lean: up to 6° from walking and 16° from the attack stance.
            float neigung = 6f * bewegung + 16f * haltung;
            // Blickrichtung is called every frame, even in the air, so its smoothing keeps
            // running.
            Quaternion gier = Quaternion.Euler(0f, Blickrichtung(koerperZiel.position), 0f);
            Vector3 lokal = koerperZiel.TransformPoint(versatz);
            // Looked up once and reused by FreieSicht.
            if (gegnerWurzel == null)
            {
                EnemyParent vater = koerperZiel.GetComponentInParent<EnemyParent>();
                gegnerWurzel = vater != null ? vater.transform : koerperZiel;
            }
            // The enemy rigidbody is searched upward first, then below the body.
            if (gegnerRb == null)
                gegnerRb = koerperZiel.GetComponentInParent<EnemyRigidbody>()
                    ?? koerperZiel.GetComponentInChildren<EnemyRigidbody>();
            // bodenDa tells whether a ground height below the body was found; boden is that
            // height.
            bool bodenDa = ExplosionsHilfe.Boden(koerperZiel.position, gegnerWurzel, out float boden);
            if (!ruheUpDa)
            {
                ruheUpDa = true;
                ruheUp = koerperZiel.up;
            }
            // Errors while reading the grab state count as not grabbed.
            bool gepackt = false;
            try { gepackt = gegnerRb != null && (gegnerRb.grabbed || (gegnerRb.physGrabObject != null
                && gegnerRb.physGrabObject.playerGrabbing.Count > 0)); } catch { }
            // More than 0.45 above the found ground counts as free flight.
            bool freiHoch = bodenDa && (lokal.y - boden) > 0.45f;
            // Being grabbed, flying, or tilted more than 35° from the start up vector all count as
            // airborne.
            bool inLuftJetzt = gepackt || freiHoch || Vector3.Angle(koerperZiel.up, ruheUp) > 35f;
            // ruheDrehung is only updated on the ground, so the tilt in the air is relative to the
            // last grounded pose.
            if (!inLuftJetzt)
                ruheDrehung = koerperZiel.rotation;
            if (inLuftJetzt != inLuft)
            {
                inLuft = inLuftJetzt;
                // On landing, the ground height is taken at once instead of eased, so the model
                // does not slide into place.
                if (!inLuft) bodenHoehe = bodenDa ? boden : bodenHoehe;  // neuen Boden ohne Gleiten nehmen
            }
            if (inLuft)
            {
                // Während des Flugs keinen bisherigen Boden annehmen (er glitte sonst hinterher)
                bodenHoehe = float.NaN;
                // In the air, the model follows the body's position and its tilt since the ground,
                // combined with the current yaw.
                Quaternion neigen = koerperZiel.rotation * Quaternion.Inverse(ruheDrehung);
                transform.SetPositionAndRotation(lokal, neigen * gier);
                if (spieler != null)
                    spieler.Arme(Time.deltaTime,
                        messer == null || !messer.gameObject.activeSelf);
                // The airborne branch skips ground height, stab, limbs and eyes, but still runs
                // the morph.
                VerwandlungAnwenden();
                return;
            }
            // Die Höhe läuft dem Boden nur glättend nach.
            if (bodenDa)
                bodenHoehe = float.IsNaN(bodenHoehe)
                    ? boden : Mathf.MoveTowards(bodenHoehe, boden, Time.deltaTime * 3f);
            // While no ground height is known, the body's own height is kept.
            if (!float.IsNaN(bodenHoehe)) lokal.y = bodenHoehe;
            // Stich: ausholen, vorstoßen, zurückschwingen
            float angriff = Mathf.Clamp01((Time.time - stichZeit) / 0.55f);
            // antippen rises and falls as a sine while angriff goes from 0.30 to 0.70 and peaks at
            // 0.5. At the peak it adds 24° of lean and 0.30 forward.
            float antippen = angriff < 1f ? Mathf.Sin(Mathf.Clamp01((angriff - 0.30f) / 0.40f) * Mathf.PI) : 0f;
            neigung += 24f * antippen;
            lokal += gier * Vector3.forward * 0.30f * antippen;
            // With SpielerAnimation, it supplies the jump height and body rotation, and the stance
            // and stab only add pitch.
            if (spieler != null)
            {
                // The extra pitch is 16° at full stance plus 24° at the stab's peak.
                float anheben = 16f * haltung + 24f * antippen;
                transform.SetPositionAndRotation(
                    lokal + Vector3.up * spieler.SprungHoehe,
                    spieler.Koerper(gier.eulerAngles.y, Time.deltaTime)
                    * Quaternion.Euler(anheben, 0f, 0f));
            }
            else
                transform.SetPositionAndRotation(lokal + Vector3.up * schritt,
                    gier * Quaternion.Euler(neigung, 0f, schwanken));

            // The arms swing up to ±22° with the step, in opposite directions.
            float armSchwung = Mathf.Sin(schrittPhase) * 22f * bewegung;
            // SpielerAnimation moves the arms itself. The flag tells it whether the knife is
            // hidden.
            if (spieler != null)
                    spieler.Arme(Time.deltaTime,
                        messer == null || !messer.gameObject.activeSelf);
            else if (arm != null && armRuheDa)
            {
                // A drawn knife suspends the swing; the knife pose below sets the right arm
                // instead.
                if (messer == null || !messer.gameObject.activeSelf)
                {
                    arm.localRotation = armRuhe;
                    arm.rotation = Quaternion.AngleAxis(-armSchwung, transform.right) * arm.rotation;
                }
            }
            // The left arm swings only in the fallback mode.
            if (spieler == null && armL != null && armLRuheDa)
            {
                armL.localRotation = armLRuhe;
                armL.rotation = Quaternion.AngleAxis(armSchwung, transform.right) * armL.rotation;
            }
            // Beine schwingen nur, wenn kein Animator sie bewegt.
            if (spieler == null && !animatorGeht)
                for (int i = 0; i < beine.Count; i++)
                {
                    // Each leg is reset to rest and then swung up to ±30°. The sign per side makes
                    // the legs alternate.
                    if (beine[i] == null) continue;
                    beine[i].localRotation = beinRuhe[i];
                    beine[i].rotation = Quaternion.AngleAxis(Mathf.Sin(schrittPhase) * 30f * bewegung * beinSeite[i],
                        transform.right) * beine[i].rotation;
                }
            // Eyes are aimed after the body pose, so they use this frame's model rotation.
            AugenBewegen();
            // Arm mit gezogenem Messer: Drohhaltung, beim Stich ausholen und zustoßen.
            if (arm != null && messer != null && messer.gameObject.activeSelf)
            {
                // The threatening pose holds the arm at -75° with a ±6° tremble.
                float zucken = -75f + Mathf.Sin(Time.time * 6f) * 6;
                // Stab phases: raise to -160° by angriff 0.3, strike to -25° by 0.55, then return
                // to -75° by 1.
                if (angriff < 1f)
                {
                    if (angriff < 0.3f) zucken = Mathf.Lerp(-75f, -160f, angriff / 0.3f);
                    else if (angriff < 0.55f) zucken = Mathf.Lerp(-160f, -25f, (angriff - 0.3f) / 0.25f);
                    else zucken = Mathf.Lerp(-25f, -75f, (angriff - 0.55f) / 0.45f);
                }
                arm.localRotation = armRuhe;
                arm.rotation = Quaternion.AngleAxis(zucken, transform.right) * arm.rotation;
            }
            // The morph runs after posing so it offsets the final bone positions.
            VerwandlungAnwenden();
        }
        /// <summary>
        /// Applies the morph each frame: scale, torso and head split, head wobble, flesh strands,
        /// skin colour, bumps, eye glow, then the mouth.
        /// </summary>
        private void VerwandlungAnwenden()
        {
            // Moves linearly toward the target at verwandlungTempo per second.
            verwandlung = Mathf.MoveTowards(verwandlung, verwandlungZiel,
                verwandlungTempo * Time.deltaTime);
            // Smoothstep easing. Example: 0.25 becomes 0.156 and 0.5 stays 0.5.
            float v = verwandlung * verwandlung * (3f - 2f * verwandlung);
            // A Perlin jitter in ±0.5, used only once the morph has started.
            float zittern = v > 0.01f ? (Mathf.PerlinNoise(Time.time * 9f, 0.3f) - 0.5f) : 0f;
            float glut = Mathf.Clamp01(gluehen);
            // Glow pulses faster as it grows: 10 to 40 radians per second.
            float pulsieren = glut > 0.001f ? 0.5f + 0.5f * Mathf.Sin(Time.time * (10f + 30f * glut)) : 0f;
            // A full morph adds 30% scale. Glow adds a further 12 to 18% with the pulse.
            transform.localScale = basisSkala * (1f + 0.30f * v + zittern * 0.04f * v
                + glut * (0.12f + 0.06f * pulsieren));
            // The split is along the model's up axis in world space. InverseTransformVector turns
            // it into the parent's local space.
            Vector3 teilung = transform.up;
            Vector3 rumpfVon = Vector3.zero, rumpfPos = Vector3.zero, kopfVon = Vector3.zero, kopfPos = Vector3.zero;
            if (rumpf != null)
            {
                // rumpfVon is the torso's rest position in world space, taken before the move; the
                // strand runs from there.
                rumpfVon = rumpf.parent.TransformPoint(rumpfStart);
                // At full morph the torso rises 0.42 along the model's up, plus a little jitter.
                rumpf.localPosition = rumpfStart + rumpf.parent.InverseTransformVector(teilung * (SpaltRumpf * v + zittern * 0.06f * v));
                rumpfPos = rumpf.position;
            }
            // Bei offenem Maul oder ausfahrender Zunge hebt sich der Kopf zusätzlich.
            float mundZ = Time.time - zungenStart;
            // With tongue attacks on, an open mouth lifts the head 0.12 more. A recent tongue
            // strike lifts it up to 0.30 over 0.7 s. Both only apply as far as the morph has
            // progressed.
            float ausfahren = (maulAuf || mundZ < 0.7f) && Plugin.TongueAttack.Value
                ? (mundZ < 0.7f
                    ? 0.12f + 0.18f * Mathf.Sin(Mathf.Clamp01(mundZ / 0.7f) * Mathf.PI)
                    : 0.12f) : 0f;
            // The head rises 0.50 at full morph, plus the mouth lift, and jitters against the
            // torso.
            if (kopf != null)
            {
                kopfVon = kopf.parent.TransformPoint(kopfStart);
                kopf.localPosition = kopfStart + kopf.parent.InverseTransformVector(teilung * (SpaltKopf * v + ausfahren * v - zittern * 0.07f * v));
                kopfPos = kopf.position;
            }
            // The teeth rows sit between the rest and raised head positions.
            mundDa = kopf != null && Plugin.TongueAttack.Value;
            if (mundDa)
            {
                mundUnten = kopfVon;
                mundOben = kopfPos;
            }
            if (kopf != null)
            {
                // Basis restores the base rotation first, so the wobble and twitch below never
                // compound.
                kopf.localRotation = Basis(kopf, ref kopfInit, ref kopfBasis, kopfGeschrieben);
                // Morph wobble: a slow roll of up to 30°, plus jitter of up to about 22° at full
                // morph.
                if (v > 0.01f)
                    kopf.rotation = Quaternion.AngleAxis(30f * v * Mathf.Sin(Time.time * 2.1f)
                        + zittern * 45f * v, transform.forward) * kopf.rotation;
                // Twitch: one sine swing of kopfZuckWinkel over 0.18 s, back to zero at the end.
                if (Time.time < kopfZuckenBis)
                    kopf.rotation = Quaternion.AngleAxis(kopfZuckWinkel
                        * Mathf.Sin((kopfZuckenBis - Time.time) / 0.18f * Mathf.PI), transform.forward) * kopf.rotation;
                // Remembered so Basis can tell this frame's rotation apart from one the Animator
                // sets.
                kopfGeschrieben = kopf.localRotation;
            }
            // Strands link each part's rest position to its raised position and hide when the part
            // is missing.
            Strang(fleischUnten, rumpf != null, rumpfVon, rumpfPos, 0.62f, v);
            Strang(fleischOben, kopf != null, kopfVon, kopfPos, 0.48f, v);
            // Haut rötet sich; beim Glühen pulsiert sie hell.
            float blitz = Time.time < augenBlitzBis ? 1f : 0f;
            // Skin moves up to 80% toward dark red with the morph. Glow then flashes it toward
            // pale white.
            for (int i = 0; i < hautMat.Count; i++)
            {
                // Example: at v 0.5, skin is 40% of the way to the red.
                Color haut = Color.Lerp(hautStart[i], new Color(0.45f, 0.02f, 0.03f), 0.8f * v);
                if (glut > 0.001f)
                    haut = Color.Lerp(haut, new Color(1f, 0.93f, 0.85f), pulsieren * glut * 0.85f);
                hautMat[i].SetColor(hautFeld[i], haut);
            }
            // Bumps show above morph 0.05. Their world size is 1.6·v, pulsing ±18% at a rate that
            // differs per bump, and each later bump is 15% larger.
            for (int i = 0; i < beulen.Count; i++)
            {
                var b = beulen[i];
                bool da = v > 0.05f;
                if (b.gameObject.activeSelf != da) b.gameObject.SetActive(da);
                if (da)
                {
                    Vector3 bs = b.parent.lossyScale;
                    // Example: at v 1 the first bump is 1.6 × (0.8 to 1.0 with the pulse) before
                    // the inverse parent scale.
                    float bg = 1.6f * v * (1f + Mathf.Sin(Time.time * (3f + i)) * 0.18f) * (0.8f + i * 0.15f);
                    b.localScale = new Vector3(bg / Mathf.Max(0.001f, bs.x), bg / Mathf.Max(0.001f, bs.y), bg / Mathf.Max(0.001f, bs.z));
                }
            }
            // Augen glühen rot (auch beim kurzen Aufblitzen)
            for (int i = 0; i < augen.Count; i++)
                augen[i].SetColor("_EmissionColor", Color.Lerp(augenStart[i], new Color(3f, 0.05f, 0.02f), Mathf.Max(v, blitz)));
            // Teeth and tongue come last, because they need this frame's mundUnten and mundOben.
            MaulAnwenden(v);
        }
        /// <summary>
        /// Stretches a strand between two world points and hides it when the part is missing or the
        /// morph is below 0.02.
        /// </summary>
        private void Strang(Transform t, bool da, Vector3 unten, Vector3 oben, float dicke, float v)
        {
            if (t == null) return;
            bool an = da && v > 0.02f;
            if (t.gameObject.activeSelf != an) t.gameObject.SetActive(an);
            if (!an) return;
            // The length has a floor of 0.01 so a collapsed strand keeps a valid scale.
            float laenge = Mathf.Max(0.01f, Vector3.Distance(unten, oben));
            t.position = (unten + oben) / 2;
            // When the two points coincide, the model's up is used as the direction.
            t.rotation = Quaternion.FromToRotation(Vector3.up, (oben - unten).sqrMagnitude > 0.0001f
                ? (oben - unten).normalized : transform.up);
            float puls = 1f + Mathf.Sin(Time.time * 5f) * 0.08f;
            Vector3 skala = transform.lossyScale;
            // Divided by the model's scale because the strand is its child. The unit cylinder is 2
            // high, so half the length fills the gap, plus 0.06 of overlap.
            t.localScale = new Vector3(dicke * puls * Mathf.Lerp(0.6f, 1f, v) / skala.x,
                (laenge * 0.5f + 0.06f) / skala.y, dicke * puls * Mathf.Lerp(0.6f, 1f, v) / skala.z);
        }

        /// <summary>Startet die Stichbewegung.</summary>
        internal void Stich() { stichZeit = Time.time; }

        /// <summary>
        /// Shared by all instances and throttled to every 0.1 s. It refines GehTempo and RennTempo
        /// from players who walk or sprint normally on the ground.
        /// </summary>
        private static void TempoMessen()
        {
            // tempoGemessen is static, so several models in one frame measure only once.
            if (Time.time - tempoGemessen < 0.1f) return;
            tempoGemessen = Time.time;
            try
            {
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    // Players crouching, tumbling, sliding, airborne, idle or disabled are
                    // skipped, as they do not show normal gait speed.
                    if (p == null || p.isDisabled || !p.isMoving || !p.isGrounded
                        || p.isCrouching || p.isTumbling || p.isSliding) continue;
                    Vector3 v = p.rbVelocityRaw; v.y = 0f;
                    float m = v.magnitude;
                    // Horizontal speeds below 0.8 or above 12 m/s are ignored.
                    if (m < 0.8f || m > 12f) continue;
                    // Each sample pulls the value 5% toward it. Example: 2.4 and a measured 3.0
                    // give 2.43.
                    if (p.isSprinting) RennTempo = Mathf.Lerp(RennTempo, m, 0.05f);
                    else GehTempo = Mathf.Lerp(GehTempo, m, 0.05f);
                }
            }
            catch { }
            if (Plugin.DebugLog.Value && Time.time - tempoLog > 30f)
            {
                tempoLog = Time.time;
                Plugin.Log.LogInfo($"[Mimic] Gemessenes Spielertempo: gehen {GehTempo:0.00} m/s, "
                    + $"rennen {RennTempo:0.00} m/s");
            }
        }

        /// <summary>
        /// The same seed always gives the same name from FremdNamen.
        /// </summary>
        internal static string FremdName(int seed) =>
            FremdNamen[new System.Random(seed).Next(FremdNamen.Length)];

        /// <summary>Spielernamen für ein fremdes Aussehen</summary>
        static readonly string[] FremdNamen = { "Kevin", "xXShadowXx", "Lukas_09", "BigMike", "Nudelholz",
            "Tobi", "derJonas", "Kartoffelkönig", "Fabi", "Pixelpanda", "Leon2010", "MrBean",
            "Schnitzel", "Basti", "NightFox", "Gamer_Paul", "Mia", "Kroete", "ZockerMax", "LeLe",
            "Jannik", "ChillBro" };

        /// <summary>Ob eine Kosmetik zur Halloween-Ausstattung gehört</summary>
        private static bool IstHalloween(Cosmetic c)
        {
            // Matches the object name plus the asset name and asset object name, in lower case.
            string n = (c.gameObject.name + " "
                + (c.cosmeticAsset != null ? c.cosmeticAsset.assetName + " " + c.cosmeticAsset.name : "")).ToLowerInvariant();
            return HalloweenWorte.Any(w => n.Contains(w));
        }

        /// <summary>Kosmetik entfernen: Mesh-Eltern weg, die Grundteile der Kopie wieder einblenden</summary>
        private static void KosmetikWeg(Transform kopie, PlayerAvatarVisuals quelle, Cosmetic c)
        {
            // Removes the cosmetic's mesh parents, shows the copy's base meshes for that cosmetic
            // type, and then removes the cosmetic itself.
            if (c == null) return;
            // These are references into the copy, so destroying them alters only the copy.
            if (c.meshParents != null)
                foreach (Transform p in c.meshParents)
                    if (p != null) DestroyImmediate(p.gameObject);
            var pc = quelle.playerCosmetics;
            if (pc != null && pc.cosmeticParents != null)
            {
                // Base meshes come from the original's list. They are found in the copy by
                // relative path.
                var eltern = pc.cosmeticParents.Find(x => x.cosmeticType == c.type);
                if (eltern?.baseMeshes != null)
                    foreach (Transform basis in eltern.baseMeshes)
                    {
                        string wo = Pfad(quelle.transform, basis);
                        Transform kopieBasis = wo != null ? kopie.Find(wo) : null;
                        if (kopieBasis) kopieBasis.gameObject.SetActive(true);
                    }
            }
            // DestroyImmediate is used so later child searches in the same call no longer see the
            // cosmetic.
            DestroyImmediate(c.gameObject);
        }

        /// <summary>Sichtbar (aktiv bis zur Kopie hinauf) – für die Fehlersuche am Modell</summary>
        private static bool AktivBis(Transform t, Transform wurzel)
        {
            // The root's own active flag is not checked.
            while (t != null && t != wurzel)
            {
                if (!t.gameObject.activeSelf) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>Halloween-Kosmetik aus der Kopie entfernen</summary>
        private static void HalloweenWeg(Transform kopie, PlayerAvatarVisuals quelle)
        {
            // Names of everything hidden or removed, for the summary log.
            var entfernt = new List<string>();
            // Zuerst die Event-Schalter: ihre eingeblendeten Teile aus, die ausgeblendeten wieder an.
            foreach (var sw in kopie.GetComponentsInChildren<GameEventObjectSwap>(true))
            {
                if (sw == null || sw.eventSwaps == null) continue;
                foreach (var k in sw.eventSwaps)
                {
                    if (k == null) continue;
                    if (k.objectsToActivate != null)
                        foreach (GameObject g in k.objectsToActivate)
                        {
                            // Only objects inside the copy are switched. An event swap may point
                            // outside it.
                            if (g == null || !g.transform.IsChildOf(kopie)) continue;
                            // Only objects that were active are counted as removed.
                            if (g.activeSelf) entfernt.Add(g.name);
                            g.SetActive(false);
                        }
                    if (k.objectsToDeactivate != null)
                        foreach (GameObject g in k.objectsToDeactivate)
                        {
                            if (g == null || !g.transform.IsChildOf(kopie)) continue;
                            // Objects the event hid are shown again, restoring the normal look.
                            g.SetActive(true);
                        }
                }
            }
            // Dann Teile, die schon am Namen als Halloween erkennbar sind.
            foreach (Transform t in kopie.GetComponentsInChildren<Transform>(true))
            {
                // Skips objects carrying a Cosmetic. The next loop handles those through
                // KosmetikWeg, which also shows the base meshes again.
                if (t == null || t == kopie) continue;
                string n = t.name.ToLowerInvariant();
                if (t.GetComponent<Cosmetic>() != null) continue;
                if (HalloweenWorte.Any(w => n.Contains(w)) && t.gameObject.activeSelf)
                { entfernt.Add(t.name); t.gameObject.SetActive(false); }
            }
            // Halloween cosmetics are removed completely.
            foreach (var c in kopie.GetComponentsInChildren<Cosmetic>(true))
                if (c != null && IstHalloween(c))
                { entfernt.Add(c.gameObject.name.Replace("(Clone)", "").Trim()); KosmetikWeg(kopie, quelle, c); }
            // The remaining cosmetics are listed for the log, with the clone suffix stripped.
            var kopieKosmetik = kopie.GetComponentsInChildren<Cosmetic>(true)
                .Select(c => c.gameObject.name.Replace("(Clone)", "").Trim());
            // The debug log lists renderers that are active up to the copy, with their parent
            // names.
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("[Mimic] Sichtbare Teile der Kopie: "
                    + string.Join(", ", kopie.GetComponentsInChildren<Renderer>(true).Where(r => AktivBis(r.transform, kopie))
                    .Select(r => r.gameObject.name + (r.transform.parent != null ? "<" + r.transform.parent.name : ""))
                    .Distinct())
                    + " | Event-Tausch: " + string.Join(", ", kopie.GetComponentsInChildren<GameEventObjectSwap>(true)
                        .Select(x => x.gameObject.name)));
            Plugin.Log.LogInfo("[Mimic] Kosmetik der Kopie: " + string.Join(", ", kopieKosmetik)
                + (entfernt.Count > 0 ? " – Halloween entfernt: " + string.Join(", ", entfernt) : ""));
        }

        /// <summary>
        /// Fremdes Aussehen: Kosmetik und Farbe zufällig (fester Seed) aus dem Angebot
        /// des Spiels statt der Ausstattung des kopierten Spielers.
        /// </summary>
        private static void Verkleiden(Transform kopie, PlayerAvatarVisuals quelle, int seed)
        {
            // Maps a transform of the original to the same path in the copy. The original's root
            // maps to the copy root, and anything outside it gives null.
            Transform Map(Transform s)
            {
                if (s == null) return null;
                string pfad = Pfad(quelle.transform, s);
                if (pfad == null) return s == quelle.transform ? kopie : null;
                return kopie.Find(pfad);
            }
            // One random source drives every choice, so a seed repeats the same look as long as
            // the asset lists do not change.
            var rnd = new System.Random(seed);
            var mm = MetaManager.instance;
            var pc = quelle.playerCosmetics;
            // Without the cosmetics manager or the player's cosmetics, the copy keeps the player's
            // look.
            if (mm == null || pc == null)
            {
                Plugin.Log.LogWarning("[Mimic] Fremder Charakter: MetaManager/PlayerCosmetics fehlt.");
                return;
            }
            // Vorhandene Kosmetik ab und die Grundteile wieder einblenden.
            foreach (var c in kopie.GetComponentsInChildren<Cosmetic>(true))
                if (c != null) KosmetikWeg(kopie, quelle, c);
            // After all cosmetics are removed, every base mesh and base mesh parent is shown,
            // giving a bare body.
            foreach (var pcEltern in pc.cosmeticParents)
            {
                if (pcEltern.baseMeshParents != null)
                    foreach (Transform basisE in pcEltern.baseMeshParents)
                    { Transform m = Map(basisE); if (m) m.gameObject.SetActive(true); }
                if (pcEltern.baseMeshes != null)
                    foreach (Transform basis in pcEltern.baseMeshes)
                    { Transform m = Map(basis); if (m) m.gameObject.SetActive(true); }
            }
            // Art und Wahrscheinlichkeit, mit der ein Stück angelegt wird.
            var gewuenscht = new[] {
                (SemiFunc.CosmeticType.FACE, 0.55), (SemiFunc.CosmeticType.HEAD, 0.30),
                (SemiFunc.CosmeticType.EMOTE, 0.15), (SemiFunc.CosmeticType.UNIQUE, 0.35),
                (SemiFunc.CosmeticType.RIGHT_ARM, 0.30), (SemiFunc.CosmeticType.BOTTOM, 0.30),
                (SemiFunc.CosmeticType.LEFT_ARM, 0.30)
            };
            // Asset names of the pieces put on, for the log.
            var angelegt = new List<string>();
            // Each cosmetic type is rolled once with its chance. Example: FACE is worn when the
            // draw is 0.55 or less.
            foreach (var (art, chance) in gewuenscht)
            {
                if (rnd.NextDouble() > chance) continue;
                // Candidates must match the type, have a prefab with a resource path, and avoid
                // the Halloween words.
                var sachen = mm.cosmeticAssets.Where(a => a != null && a.type == art && a.prefab != null
                    && !string.IsNullOrEmpty(a.prefab.ResourcePath)
                    && !HalloweenWorte.Any(w => (a.assetName + " " + a.name).ToLowerInvariant().Contains(w))).ToList();
                // Approved assets are preferred. When none exist, all candidates stay in the draw.
                var zugelassen = sachen.Where(a => a.status == CosmeticAsset.Status.APPROVED).ToList();
                if (zugelassen.Count > 0) sachen = zugelassen;
                if (sachen.Count == 0) continue;
                // The pick consumes a random number even when the piece is later skipped for lack
                // of a parent or prefab.
                CosmeticAsset wahl = sachen[rnd.Next(sachen.Count)];
                var eltern = pc.cosmeticParents.Find(x => x.cosmeticType == art);
                // The piece hangs from the copy's counterpart of that type's parent, and the type
                // is skipped without one.
                Transform anhang = eltern != null ? Map(eltern.parent) : null;
                if (anhang == null) continue;
                GameObject ziel = null;
                // Loading the prefab can fail, which skips this type.
                try { ziel = wahl.prefab.Prefab; } catch { }
                if (ziel == null) continue;
                GameObject stueck = Object.Instantiate(ziel, anhang);
                // Some parent types ask for the piece to sit exactly at the parent's origin.
                if (eltern.resetTransform)
                {
                    stueck.transform.localPosition = Vector3.zero;
                    stueck.transform.localRotation = Quaternion.identity;
                    stueck.transform.localScale = Vector3.one;
                }
                // Labels the piece with its asset and type.
                var kosmetik = stueck.GetComponent<Cosmetic>();
                if (kosmetik != null) { kosmetik.cosmeticAsset = wahl; kosmetik.type = art; }
                // The player material scripts of the piece are tied to it so colouring treats them
                // as this cosmetic.
                foreach (var pm in stueck.GetComponentsInChildren<PlayerMaterial>(true))
                { pm.cosmetic = kosmetik; pm.cosmeticType = art; }
                // Type assets are indexed by the enum value, and out-of-range types give null.
                var ctype = (int)art < mm.cosmeticTypeAssets.Count
                    ? mm.cosmeticTypeAssets[(int)art] : null;
                // Types with meshSwitch replace the body part, so its base meshes are hidden.
                if (ctype != null && ctype.meshSwitch && eltern.baseMeshes != null)
                    foreach (Transform basis in eltern.baseMeshes)
                    { Transform m = Map(basis); if (m) m.gameObject.SetActive(false); }
                angelegt.Add(wahl.assetName);
            }
            // Farbe: nur aus den nicht zu hellen Spielerfarben wählen.
            var gedunkelt = new List<int>();
            // Only colours whose darkest channel is below 0.7 qualify. Example: (0.8, 0.75, 0.6)
            // qualifies, but (0.9, 0.85, 0.8) does not.
            if (mm.colors != null)
                for (int i = 0; i < mm.colors.Count; i++)
                {
                    var f = mm.colors[i] != null ? mm.colors[i].color : Color.white;
                    if (Mathf.Min(f.r, Mathf.Min(f.g, f.b)) < 0.7f) gedunkelt.Add(i);
                }
            // -1 means no colour qualified, and the materials keep their tint.
            int farbe = gedunkelt.Count > 0 ? gedunkelt[rnd.Next(gedunkelt.Count)] : -1;
            if (farbe >= 0)
            {
                // Only the albedo slot gets a real property id. The other two slots get an id made
                // from a name no shader uses.
                int feld = Shader.PropertyToID("_AlbedoColor"), unbenutzt = Shader.PropertyToID("_MimicUnbenutzt");
                foreach (var pm in kopie.GetComponentsInChildren<PlayerMaterial>(true))
                {
                    try
                    {
                        // Setup runs before the material is read.
                        pm.Setup();
                        if (pm.material == null) continue;
                        var alt = pm.tintType;
                        // Materials with no tint type are left untouched.
                        if (pm.tintType == PlayerMaterial.TintType.NONE) continue;
                        var altFr = pm.tintFresnel;
                        // Tinting is forced to basic without fresnel while the colour is set, and
                        // the old settings are restored afterwards.
                        pm.tintType = PlayerMaterial.TintType.BASIC; pm.tintFresnel = false;
                        pm.ColorSet(feld, unbenutzt, unbenutzt, farbe);
                        pm.tintType = alt; pm.tintFresnel = altFr;
                    }
                    catch { }
                }
            }
            Plugin.Log.LogInfo("[Mimic] Fremder Charakter: Farbe " + farbe + ", Kosmetik: "
                + (angelegt.Count > 0 ? string.Join(", ", angelegt) : "keine"));
        }

        /// <summary>Lebensanzeige am Modell: Anteil des kopierten Lebens mal eigenem Leben.</summary>
        internal void Lebensanzeige(float eigenesLeben)
        {
            // Models without a health bar material skip this.
            if (lebenMat == null) return;
            // The copied player's health fraction times the model's own health. Example: 0.5 × 1
            // gives 0.5.
            float anteil = Mathf.Clamp01(lebenStart * Mathf.Clamp01(eigenesLeben));
            // Farbverlauf des Spiels auf den Lebensanteil anwenden
            float x = Mathf.Lerp(0.98f, 0f, anteil);
            // Full health gives 0 here, which is pushed to -0.5. An empty bar gives 0.98, and 0.5
            // gives 0.49.
            if (x <= 0f) x = -0.5f;
            // The bar is drawn by shifting _OffsetX.
            lebenMat.SetFloat("_OffsetX", x);
            // Colours the bar with the player's health gradient when one was found.
            if (lebenFarbe != null)
            {
                Color f = lebenFarbe.Evaluate(anteil);
                if (lebenMat.HasProperty("_AlbedoColor")) lebenMat.SetColor("_AlbedoColor", f);
                // The emission alpha is kept, and only its colour follows the gradient.
                if (lebenMat.HasProperty("_EmissionColor"))
                { f.a = lebenMat.GetColor("_EmissionColor").a; lebenMat.SetColor("_EmissionColor", f); }
            }
        }

        // Seltene kleine Fehler auslösen: Augenblitz oder Kopfzucken.
        private void KleineFehler()
        {
            // Glitches are off while transforming or airborne, and when fehlerAn is false.
            if (!fehlerAn || verwandlungZiel > 0.5f || inLuft) return;
            // The first glitch comes 25 to 50 s after it is first allowed.
            if (naechsterFehler < 0f) naechsterFehler = Time.time + Random.Range(25f, 50f);
            if (Time.time < naechsterFehler) return;
            // Each later glitch comes 25 to 55 s after the previous one.
            naechsterFehler = Time.time + Random.Range(25f, 55f);
            // Even odds: a 0.08 to 0.18 s eye flash, or a 0.18 s head twitch of 25 to 45° in a
            // random direction.
            if (Random.value < 0.5f) augenBlitzBis = Time.time + Random.Range(0.08f, 0.18f);
            else { kopfZuckenBis = Time.time + 0.18f; kopfZuckWinkel = Random.Range(25f, 45f) * (Random.value < 0.5f ? -1f : 1f); }
        }

        // Materialien des Modells, die eine Trefferfärbung unterstützen.
        internal List<Material> TrefferMaterialien()
        {
            // Collects each material with a colour overlay once, even when renderers share it.
            var liste = new List<Material>();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.HasProperty("_ColorOverlay") && m.HasProperty("_ColorOverlayAmount")
                        && !liste.Contains(m)) liste.Add(m);
            return liste;
        }

        /// <summary>Die Ebenen, die eine Sichtlinie verdecken.</summary>
        private static int SichtMaskeModell()
        {
            // The mask is built once and shared by all instances.
            if (sichtMaskeModell != -1) return sichtMaskeModell;
            int m = 0;
            foreach (string ebene in new[] { "Default", "PhysGrabObject", "PhysGrabObjectHinge",
                "PhysGrabObjectCart", "StaticGrabObject" })
            {
                int nr = LayerMask.NameToLayer(ebene);
                if (nr >= 0) m |= 1 << nr;
            }
            // When none of the named layers exists, the default raycast layers are used.
            sichtMaskeModell = m != 0 ? m : Physics.DefaultRaycastLayers;
            return sichtMaskeModell;
        }

        // Freie Sichtlinie zwischen zwei Punkten; Modell und Gegner selbst verdecken nicht.
        internal bool FreieSicht(Vector3 von, Vector3 nach, PlayerAvatar p)
        {
            // Tests whether the line from von to nach is clear. Hits on the model, the enemy and
            // the target player do not block it.
            Vector3 d = nach - von;
            float laenge = d.magnitude;
            // Points closer than 0.05 always count as visible.
            if (laenge < 0.05f) return true;
            // Solid hits on the mask ignore triggers, while hits on the HideTriggers layer include
            // triggers, so hiding volumes also block sight.
            RaycastHit[] treffer = Physics.RaycastAll(von, d / laenge, laenge,
                SichtMaskeModell(), QueryTriggerInteraction.Ignore);
            // When the layer does not exist, only solid hits are checked.
            int ausblend = LayerMask.NameToLayer("HideTriggers");
            if (ausblend >= 0)
                treffer = treffer.Concat(Physics.RaycastAll(von, d / laenge, laenge,
                    1 << ausblend, QueryTriggerInteraction.Collide)).ToArray();
            // gegnerWurzel may be unset if LateUpdate has not run yet.
            if (gegnerWurzel == null && koerperZiel != null)
            {
                EnemyParent vater = koerperZiel.GetComponentInParent<EnemyParent>();
                gegnerWurzel = vater != null ? vater.transform : koerperZiel;
            }
            // Only the nearest hit that is neither the model nor the enemy decides the result.
            foreach (RaycastHit h in treffer.OrderBy(h => h.distance))
            {
                if (h.transform.IsChildOf(transform)) continue;
                if (gegnerWurzel != null && h.transform.IsChildOf(gegnerWurzel)) continue;
                // Hitting the target player counts as clear sight.
                if (p != null && h.transform.GetComponentInParent<PlayerAvatar>() == p) return true;
                // A hit within the last 0.30 m counts as reaching the target.
                if (h.distance > laenge - 0.30f) return true;
                return false;
            }
            // No blocking hit at all counts as clear sight.
            return true;
        }

        // Blickpunkt wählen: der nächste sichtbare Spieler, sonst ab und zu ein Punkt in der Umgebung.
        private System.Nullable<Vector3> BlickpunktWaehlen()
        {
            // The head bone is the eye point, or 1.4 above the root without one.
            Vector3 kopfMim = kopf != null ? kopf.position : transform.position + Vector3.up * 1.4f;
            Vector3? punkt = null;
            // Only players within 14 m are considered.
            float naechste = 14f;
            try
            {
                // Every 0.3 s the nearest player within 14 m, in front of the model and in clear
                // sight, is chosen. If none qualifies, blickSpieler becomes null.
                if (Time.time > blickPruefen)
                {
                    blickPruefen = Time.time + 0.3f;
                    blickSpieler = null;
                    float abstand = 14f;
                    foreach (PlayerAvatar s in SemiFunc.PlayerGetList())
                    {
                        if (s == null || s.isDisabled) continue;
                        Vector3 kopfS = s.PlayerVisionTarget != null && s.PlayerVisionTarget.VisionTransform != null
                            ? s.PlayerVisionTarget.VisionTransform.position
                            : s.transform.position + Vector3.up * 1.3f;
                        float n = Vector3.Distance(kopfS, kopfMim);
                        if (n < abstand)
                        {
                            // A dot product above -0.3 allows targets up to about 107° from
                            // forward.
                            if (Vector3.Dot(transform.forward, (kopfS - kopfMim).normalized) > -0.3f
                                && FreieSicht(kopfMim, kopfS, s)) { abstand = n; blickSpieler = s; }
                        }
                    }
                }
                // Between scans the chosen player is tracked every frame. A player beyond 14 m
                // gives no target.
                PlayerAvatar p = blickSpieler;
                if (p != null && !p.isDisabled)
                {
                    Vector3 kopfS = p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
                        ? p.PlayerVisionTarget.VisionTransform.position
                        : p.transform.position + Vector3.up * 1.3f;
                    float n = Vector3.Distance(kopfS, kopfMim);
                    if (n < naechste) { naechste = n; punkt = kopfS; }
                }
            }
            catch { }
            // The look-around timer is reset so looking around restarts as soon as the player is
            // lost.
            if (punkt != null)
            {
                umschauBis = 0f;
                // The instance id shifts the noise so several models wander out of step.
                float t = Time.time * 0.7f + GetInstanceID() * 0.13f;
                // Leichtes Wandern um den Kopf des Spielers
                return punkt + new Vector3(Mathf.PerlinNoise(t, 1.7f) - 0.5f,
                    (Mathf.PerlinNoise(2.3f, t) - 0.5f) * 0.6f,
                    Mathf.PerlinNoise(t, 5.1f) - 0.5f) * 0.5f;
            }
            // The look-around point is re-rolled every 1.2 to 3.5 s. With 30% chance it is null;
            // otherwise it lies 5 m ahead, within ±70° of yaw and -15° to 20° of pitch.
            if (Time.time > umschauBis)
            {
                umschauBis = Time.time + Random.Range(1.2f, 3.5f);
                umschauPunkt = Random.value < 0.30f
                    ? (Vector3?)null
                    : kopfMim + Quaternion.Euler(Random.Range(-15f, 20f),
                        transform.eulerAngles.y + Random.Range(-70f, 70f), 0f) * Vector3.forward * 5f;
            }
            // Above 2.5 m/s there is no look-around point.
            return tempo > 2.5f ? null : umschauPunkt;
        }

        /// <summary>
        /// Frees the materials of every renderer under the model, each once. These were cloned in
        /// Erstellen or made in Teil.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                // Die eigenen Materialkopien des Modells freigeben.
                var geteilt = new HashSet<Material>();
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r != null) foreach (var m in r.sharedMaterials)
                        if (m != null) geteilt.Add(m);
                foreach (var m in geteilt) Destroy(m);
            }
            catch { }
        }

        /// <summary>
        /// Runs before LateUpdate, so the speed, look point and SpielerAnimation step are fresh
        /// when the model is posed.
        /// </summary>
        private void Update()
        {
            // Glitch timers are checked every frame, even without a body.
            KleineFehler();
            if (koerperZiel != null)
            {
                // Tempo am Körper messen und glätten.
                Vector3 jetzt = koerperZiel.position;
                // The first sample starts the clock without producing a speed.
                if (messZeit < 0f) { messZeit = Time.time; letztePos = jetzt; }
                float dt = Time.time - messZeit;
                // Sampling at least 0.08 s apart keeps the speed from jumping with short frames.
                // Example: 0.4 m in 0.1 s gives 4 m/s.
                if (dt >= 0.08f)
                {
                    // Only horizontal speed counts.
                    gemessen = (jetzt - letztePos) / dt;
                    gemessen.y = 0f;
                    letztePos = jetzt;
                    messZeit = Time.time;
                }
                // Smoothed at 8 × deltaTime per frame, so the speed settles within a fraction of a
                // second.
                weltTempo = Vector3.Lerp(weltTempo, gemessen, Mathf.Clamp01(Time.deltaTime * 8f));
                tempo = weltTempo.magnitude;
            }
            // Refreshes the shared walk and run speeds that SpielerAnimation uses as reference.
            TempoMessen();
            // The SpielerAnimation gets the shared speeds, the model's velocity, zero while
            // airborne, and a look point; BlickZiel mirrors that point for Blickrichtung.
            if (spieler != null)
            {
                spieler.gehRef = GehTempo;
                spieler.rennRef = RennTempo;
                // Zero velocity while airborne stops the walk animation.
                spieler.weltTempo = inLuft ? Vector3.zero : weltTempo;
                // BlickpunktWaehlen runs only in this mode. Without SpielerAnimation, BlickZiel
                // and blickSpieler are never updated here.
                spieler.blickPunkt = BlickpunktWaehlen();
                BlickZiel = spieler.blickPunkt;
                spieler.Schritt(Time.deltaTime);
            }
            else if (animator != null)
                animator.speed = 1f + Mathf.Clamp(tempo * 0.12f, 0f, 0.8f);
            // Ohne Spieler-Animation die Parameter des Animators nach Namen füttern.
            if (spieler == null && animator != null)
                foreach (var p in parameter)
                {
                    string n = p.name.ToLowerInvariant();
                    // Parameters are recognised by name. Sprint turns on above 3.6 m/s, walking
                    // kinds above 0.3 m/s, and crouch, crawl, tumble, fall, jump and slide stay
                    // off.
                    if (p.type == AnimatorControllerParameterType.Bool)
                    {
                        // Sprint is checked before run, because its name would also match the
                        // walking words.
                        if (n.Contains("sprint")) animator.SetBool(p.nameHash, tempo > 3.6f);
                        else if (n.Contains("walk") || n.Contains("moving") || n.Contains("move") || n.Contains("run"))
                            animator.SetBool(p.nameHash, tempo > 0.3f);
                        else if (n.Contains("crouch") || n.Contains("crawl") || n.Contains("tumbl")
                            || n.Contains("fall") || n.Contains("jump") || n.Contains("slid"))
                            animator.SetBool(p.nameHash, false);
                    }
                    else if (p.type == AnimatorControllerParameterType.Float)
                    {
                        // Speed floats get tempo / 3, capped at 1.5. Example: 3 m/s gives 1.
                        if (n.Contains("speed") || n.Contains("velocity") || n.Contains("move"))
                            animator.SetFloat(p.nameHash, Mathf.Clamp(tempo / 3f, 0f, 1.5f));
                    }
                }
            // Kiefer folgt der Lautstärke der Stimme und der Verwandlung.
            if (kiefer != null)
            {
                // Loudness is the mean absolute sample of the voice's last output.
                float laut = 0f;
                if (stimme != null && stimme.isPlaying)
                {
                    // Reads channel 0 into the 256-sample buffer.
                    stimme.GetOutputData(pegel, 0);
                    foreach (float p in pegel) laut += Mathf.Abs(p);
                    laut /= pegel.Length;
                }
                // The jaw opens up to 22° with loudness, reached at a mean of 1/12, plus up to 30°
                // with the morph. Example: a mean of 0.05 gives 0.6 × 22 = 13.2°.
                float offen = Mathf.Clamp01(laut * 12f) * 22f + verwandlung * 30f;
                kiefer.localRotation = kieferStart * Quaternion.Euler(offen, 0f, 0f);
            }
            // The knife is pinned to its rest offset in the hand every frame; the arm pose carries
            // it.
            if (messer != null)
            {
                messer.localPosition = messerRuhePos;
                messer.localRotation = Quaternion.identity;
            }
        }
    }
}
