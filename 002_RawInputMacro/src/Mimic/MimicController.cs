/*
 * Runs a player-copying enemy as a state machine driven only on the host, with clients mirroring
 * state and visuals through RPCs. Each frame Update counts down the shared timer `zeit` and calls
 * one handler per `zustand`. Wechsel sets `impuls` so the next handler call runs its one-time
 * setup. The usual cycle is Spawn (pick a player to copy), Lauschen (wait unseen), Umzug (teleport
 * and show the copied model), then Tarnen (follow and watch players). Tarnen leads to Angriff, or
 * for a "Sprengling" to Anschleichen, Zuenden and an explosion. Rueckzug returns to Spawn once
 * nobody is watching. Netz sends every visual change as a Photon RPC to all clients, or calls the
 * same public method by reflection in singleplayer. Game events reach the class through the spawn,
 * hurt and death listeners and through SendMessage calls from neighbouring explosions.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Mimic
{
    // Das, was man in REPO einen "Gegner" (Beutekäfer, Türenbrecher …) nennt,
    // ist hier der Mimic. Er zieht zu einem Spieler, schaut ihm zu, zieht sich
    // um, bleibt sichtbar stehen und greift zum Messer.
    //
    // Der Host steuert alles, per RPC geht der Zustand an alle.
    public class MimicController : MonoBehaviour
    {
        /// <summary>
        /// Weg is the end state: Update skips the stun and despawn checks for it, and its switch
        /// case does nothing. Betaeubt stores the interrupted state in vorBetaeubung so it can be
        /// resumed.
        /// </summary>
        public enum Zustand { Spawn, Lauschen, Umzug, Tarnen, Angriff, Betaeubt, Weg, Rueckzug, Anschleichen, Zuenden }

        /// <summary>
        /// Must be assigned before Awake and Start run, because both dereference enemy; the `null!`
        /// only silences nullability warnings.
        /// </summary>
        public Enemy enemy = null!;
        public Transform koerper = null!;
        public UnityEngine.Audio.AudioMixerGroup mixerVorlage = null!;
        public ParticleScriptExplosion rauch = null!;
        /// <summary>
        /// Both values are passed unchanged to MimicAussehen.Erstellen when the copied model is
        /// built in ZeigenRPC.
        /// </summary>
        public float bodenY;
        public Vector3 mitte;
        public Zustand zustand = Zustand.Spawn;

        private Zustand vorBetaeubung;
        /// <summary>
        /// True means the current state's one-time setup has not run yet. Wechsel sets it and every
        /// state handler clears it on its first call. It starts true so ZSpawn sets its initial 1 s
        /// delay.
        /// </summary>
        private bool impuls = true;

        /// <summary>
        /// Shared countdown, lowered by deltaTime in every Update. Handlers add deltaTime back to
        /// freeze it, for example while fleeing, hiding, avoiding the original or not seeing the
        /// companion. Its meaning depends on the state: listen time in Lauschen, pretend time in
        /// Tarnen.
        /// </summary>
        private float zeit;
        private float pfadTimer, sprechTimer, stichTimer;
        /// <summary>
        /// -1 means no reply is pending; a value of 0 or more counts down to a spoken answer.
        /// </summary>
        private float antwortIn = -1f;
        /// <summary>
        /// duckenBis, verwandlungEnde and schritteBis hold absolute Time.time values; -1 marks them
        /// inactive, and code tests them with `&gt; 0f`.
        /// </summary>
        private float duckenBis = -1f;
        private float verwandlungEnde = -1f;
        private float schritteBis = -1f;

        private PlayerAvatar? vorbild;
        private PlayerAvatar? opfer;
        private int fremdSeed = -1;                       // -1 = echter Spieler, sonst "fremder Spieler"
        /// <summary>
        /// ViewIDs of players already listened to. HashSet.Add returning false marks a known voice
        /// and shortens the next Lauschen phase. A missing view is stored as -1.
        /// </summary>
        private readonly HashSet<int> belauscht = new HashSet<int>();
        private StimmRekorder? rekorder;
        private MimicAussehen? aussehen;
        private AudioSource? stimme;
        private float lebenAnteil = 1f;                    // 0..1

        /// <summary>
        /// Set when the mimic is exposed (knife drawn or fuse lit). LateUpdate feeds it to
        /// GreifbarSetzen every frame, so exposed mimics become light to grab. SachenLoslassen only
        /// throws loot away while it is false.
        /// </summary>
        private bool enttarnt;
        /// <summary>
        /// Records that VerwandelnRPC(true) was already sent, so Angreifen does not start a second
        /// morph.
        /// </summary>
        private bool verwandelt;
        private float tarnDauer;
        private float letzteSichtIrgendwer;
        private float opferZuletztGesehen;
        private float suchTimer;
        private Vector3 opferZuletztPos;

        // Begleiter, dem der Mimic hinterhergeht
        private PlayerAvatar? begleiter;
        /// <summary>
        /// Time.time of the last sighting of the companion, and where the companion was then. Both
        /// are used for following, searching and the Sprengling fallback target.
        /// </summary>
        private float begleiterGesehen;
        private Vector3 begleiterPos;
        /// <summary>
        /// Previous frame's talking flag; comparing it with the current flag finds the moment the
        /// companion stops speaking.
        /// </summary>
        private bool begleiterSprachZuletzt;
        private PhotonView pv = null!;

        // Alltagstätigkeiten: ducken, kurz etwas aufheben, Schritte, springen
        private float naechsteSache;
        /// <summary>
        /// Time until which Fliehen overrides Tarnen, Angriff and Rueckzug; it is set by
        /// ZuenderZuendet.
        /// </summary>
        private float fluchtBis = -1f;
        private float abzugBis = -1f;
        private float haltenBis;
        /// <summary>
        /// Number of further quick ducks still queued by the "ducks several times" action.
        /// </summary>
        private int nochmalDucken;
        private PhysGrabObject? gehalten;
        private float ruhigBis;
        private bool folgt;
        private bool vorbildDuckteZuletzt;
        private bool vorbildInLuftZuletzt;
        private string? fremdName;
        /// <summary>
        /// Time of the last explosion hit. It starts at -10 so the 0.6 s window in BeiTreffer
        /// cannot match before any explosion.
        /// </summary>
        private float explosionTreffer = -10f;
        private float rueckzugStart;
        private float unbeobachtetSeit = -1f;
        private Vector3 rueckzugZiel;
        private Vector3 fluchtVon;
        private float naechsterLockruf;
        private bool abzugLaeuft;
        /// <summary>
        /// Set when the mimic was hurt while stunned out of Tarnen. When the stun ends, the mimic
        /// resumes the disguise and then strikes at once.
        /// </summary>
        private bool getroffenGetarnt;
        private Transform? eigeneWurzel;
        private bool kriechtSelbst;
        /// <summary>
        /// While Time.time is below this value, a companion who ducked or crawled out of sight
        /// within 5 m still counts as seen.
        /// </summary>
        private float kriechSpurBis = -1f;
        private float meidenBis = -1f;
        private float meidenPfad;
        /// <summary>
        /// Avoid window end, next repath time, and flee target used by OriginalMeiden.
        /// </summary>
        private Vector3 meidenZiel;
        private bool sahZuletzt;
        /// <summary>
        /// Last logged target and visibility; SichtLog writes only when either changes.
        /// </summary>
        private PlayerAvatar? sahWen;
        /// <summary>
        /// Model materials added to EnemyHealth.instancedMaterials. They are kept here so the exact
        /// same objects can be removed again later.
        /// </summary>
        private List<Material>? trefferMats;

        /// <summary>
        /// Heavy grab settings, restored by GreifbarSetzen(false) while the mimic is disguised.
        /// </summary>
        public GrabForce griffNormal = null!;
        public float griffZeitNormal = 0.5f;
        public float griffMaxNormal = 3f;
        public float masseNormal = 3f;
        public bool schuettelnNormal = true;
        /// <summary>
        /// Zero-force grab setting, created once and shared by all mimics for the light state.
        /// </summary>
        static GrabForce griffLeicht = null!;
        /// <summary>
        /// Static layer mask caches shared by every instance; -1 means not computed yet.
        /// </summary>
        private static int sichtMaske = -1;
        private static int versteckMaske = -1;
        private EnemyRigidbody erb = null!;
        /// <summary>
        /// The cached mode lets GreifbarSetzen, which runs every LateUpdate, return early unless
        /// the mode actually changes.
        /// </summary>
        private int greifbar = -1;          // 0 = schwer wie Spieler, 1 = leicht, -1 = noch nie gesetzt
        private bool wegwerfen;
        private PhysGrabObject? greifObjekt;

        // Sprengling
        private bool sprengling;
        private bool explodiert;
        private PlayerAvatar? sprengZiel;
        /// <summary>
        /// Starts at -100 so the first target check treats the last sighting as long ago.
        /// </summary>
        private float sprengZielGesehen = -100f;
        private Vector3 sprengZielPos;
        private float wartenBis = -1f;
        private float zuendBeginn;
        /// <summary>
        /// Fuse length of the current ignition. Kettenreaktion can shorten it while the fuse is
        /// running.
        /// </summary>
        private float zuendDauer = 1.5f;
        /// <summary>
        /// When above 0, the next Zuenden uses this delay instead of FuseTime. ZZuenden resets it
        /// to 0 after use.
        /// </summary>
        private float kettenZuendung;
        private AudioSource? zischen;
        private Coroutine? zuendLauf;

        // Anderen Monstern ausweichen
        private float monsterPruefen;
        private float monsterAbstand;
        private float versteckPfad;
        private EnemyParent? naechstesMonster;
        private bool versteckt;
        private bool versteckZielDa;
        private Vector3 versteckZiel;
        /// <summary>
        /// Time when the last nearby monster disappeared, or -1. Hiding continues for 4 s after
        /// that time.
        /// </summary>
        private float monsterWegSeit = -1f;
        /// <summary>
        /// Running flag for HinterherRennen. Wechsel clears it, and so do the search and hiding
        /// branches.
        /// </summary>
        private bool rennt;

        /// <summary>
        /// True on the Photon master client or in singleplayer; only that machine runs the AI and
        /// deals damage.
        /// </summary>
        static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// Writes only when the DebugLog config entry is on, and prefixes each message with the
        /// game time.
        /// </summary>
        void Log(string s) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"[Mimic] [{Time.time:0.0}] {s}"); }

        /// <summary>
        /// Uses the PhotonView on this object and falls back to the enemy's view; pv is used for
        /// every RPC.
        /// </summary>
        void Awake() { pv = GetComponent<PhotonView>() ?? enemy.PhotonView; }

        void Start()
        {
            // Hooks the game's spawn, death and hurt events. Each hook is added only if its
            // component exists.
            if (enemy.StateSpawn != null) enemy.StateSpawn.OnSpawn.AddListener(BeiSpawn);
            if (enemy.Health != null)
            {
                enemy.Health.onDeath.AddListener(BeiTod);
                enemy.Health.onHurt.AddListener(BeiTreffer);
            }
        }

        void Update()
        {
            // Clients return here and never run the AI. Their `zustand` changes only through
            // ZustandRPC.
            if (!Host) return;

            if (zustand != Zustand.Weg)
            {
                // Stun interrupts every state except a lit fuse, and an existing stun is not
                // re-entered, so vorBetaeubung keeps the state from before the stun.
                if (enemy.IsStunned() && zustand != Zustand.Betaeubt && zustand != Zustand.Zuenden)
                { vorBetaeubung = zustand; Wechsel(Zustand.Betaeubt); }
                else if (enemy.CurrentState == EnemyState.Despawn)
                    Wechsel(Zustand.Weg);
                // Called every frame with 2 s outside Spawn, so the parent's pause is renewed for
                // as long as the mimic is active.
                if (zustand != Zustand.Spawn) enemy.EnemyParent.SpawnedTimerPause(2f);
            }

            zeit -= Time.deltaTime;

            // Fleeing from a nearby fuse takes priority over the state handler in the three
            // visible roaming states.
            if ((zustand == Zustand.Tarnen || zustand == Zustand.Angriff || zustand == Zustand.Rueckzug) && Fliehen()) return;

            switch (zustand)
            {
                case Zustand.Spawn: ZSpawn(); break;
                case Zustand.Lauschen: ZLauschen(); break;
                case Zustand.Umzug: ZUmzug(); break;
                case Zustand.Tarnen: ZTarnen(); break;
                case Zustand.Angriff: ZAngriff(); break;
                case Zustand.Rueckzug: ZRueckzug(); break;
                case Zustand.Anschleichen: ZAnschleichen(); break;
                case Zustand.Zuenden: ZZuenden(); break;
                case Zustand.Betaeubt:
                    if (!enemy.IsStunned())
                    {
                        // When the stun ends, an exposed mimic resumes attacking. A mimic hit
                        // while stunned returns to Tarnen and then strikes through Losschlagen. A
                        // disguised one resumes Tarnen with its timers kept, and any other state
                        // is re-entered through Wechsel.
                        if (enttarnt) Wechsel(Zustand.Angriff);
                        else if (getroffenGetarnt) { getroffenGetarnt = false; WeiterTarnen(); Losschlagen("wurde verletzt"); }
                        else if (vorBetaeubung == Zustand.Tarnen) WeiterTarnen();
                        else Wechsel(vorBetaeubung);
                    }
                    break;
                case Zustand.Weg: break;
            }
        }

        void ZSpawn()
        {
            // First call only: waits 1 s before choosing a player.
            if (impuls) { impuls = false; zeit = 1f; }
            if (zeit > 0f) return;

            var spieler = SemiFunc.PlayerGetList().Where(p => p != null && !p.isDisabled).ToList();
            // With no living player, checks again in 2 s.
            if (spieler.Count == 0) { zeit = 2f; return; }

            // Wer tot ist: manche Mimics übernehmen seine Identität
            var tote = SemiFunc.PlayerGetList().Where(p => p != null && p.isDisabled).ToList();
            PlayerAvatar? opfer = null;
            // With CopyDeadPlayers on and someone dead, there is a 70% chance of copying a random
            // dead player.
            if (Plugin.CopyDeadPlayers.Value && tote.Count > 0 && Random.value < 0.70f)
            {
                opfer = tote[Random.Range(0, tote.Count)];
                Log($"Macht den toten Spieler {SemiFunc.PlayerGetName(opfer)} nach.");
            }

            // Am liebsten einer, der allein umherwandert
            if (opfer == null)
            {
                // Excludes the previously copied player, unless that player is the only one alive.
                var abseits = spieler.Where(p => p != vorbild || spieler.Count == 1).ToList();

                // Keeps players whose every other living player is more than 12 m away. With a
                // single player, All over an empty set is true, but that case is not used below.
                var allein = abseits
                    .Where(p => spieler.Where(q => q != p).All(q => Vector3.Distance(q.transform.position, p.transform.position) > 12f))
                    .ToList();

                // Prefers lone players when there are at least two players, then anyone but the
                // previous copy, then any living player.
                var ziel = spieler.Count > 1 && allein.Count > 0 ? allein : abseits.Count > 0 ? abseits : spieler;

                opfer = ziel[Random.Range(0, ziel.Count)];
                if (spieler.Count > 1 && allein.Contains(opfer))
                    Log($"{SemiFunc.PlayerGetName(opfer)} ist allein unterwegs – wird nachgemacht.");
            }

            // Bei wenigen Spielern erscheint er manchmal als erfundener, fremder Spieler.
            int seed = Plugin.FakeCharacter.Value && spieler.Count <= Plugin.FakeCharacterMaxPlayers.Value ? Random.Range(1, int.MaxValue) : -1;

            // Sends the chosen player as a ViewID (-1 if the player has none) together with the
            // seed to every client.
            Netz(nameof(VorbildRPC), opfer.photonView != null ? opfer.photonView.ViewID : -1, seed);
            // In singleplayer the choice is also set directly, because VorbildRPC returns early
            // for ViewID -1 before calling VorbildSetzen.
            if (!SemiFunc.IsMultiplayer()) { VorbildSetzen(opfer); FremdSetzen(seed); }
            // fremdName was already filled by FremdSetzen, through the RPC or the direct call
            // above.
            if (seed >= 0) Log($"Nur {spieler.Count} Spieler – erscheint als fremder Spieler „{fremdName}“.");

            Log($"Lauscht jetzt {SemiFunc.PlayerGetName(opfer)}.");

            Wechsel(Zustand.Lauschen);
        }

        void ZLauschen()
        {
            // noch nicht sichtbar
            if (impuls)
            {
                impuls = false;
                enemy.NavMeshAgent.ResetPath();
                // -1 stands for a player without a PhotonView and is stored like any other ID.
                int stimmId = vorbild != null && vorbild.photonView != null ? vorbild.photonView.ViewID : -1;
                // The voice counts as known if this ID was heard before or if the game is
                // singleplayer. For example, with ListenTime 15 and ListenTimeRepeat 3, the first
                // round waits 15 s and later rounds 3 s. Min keeps the repeat from exceeding the
                // first wait.
                bool kennt = !belauscht.Add(stimmId) || !SemiFunc.IsMultiplayer();
                zeit = kennt ? Mathf.Min(Plugin.ListenTime.Value, Plugin.ListenTimeRepeat.Value) : Plugin.ListenTime.Value;
                Log($"Lauscht {zeit:0} s{(kennt ? " (Stimme schon bekannt / Einzelspieler)" : "")}.");
            }
            // Stops the agent again on every call, so nothing moves the hidden body while it
            // listens.
            enemy.NavMeshAgent.Stop(0.5f);
            if (zeit <= 0f) Wechsel(Zustand.Umzug);
        }

        void ZUmzug()
        {
            // Runs only once per entry, because the state changes at the end.
            if (!impuls) return;
            impuls = false;

            // Decides anew for every appearance whether this round explodes or bites.
            SprenglingWuerfeln();
            Vector3 ort = AuftauchOrt();
            // Teleports first, so the model ZeigenRPC builds appears at the new spot.
            enemy.EnemyTeleported(ort);
            Netz(nameof(ZeigenRPC));

            // Modell eines toten Spielers ließ sich nicht kopieren: einen lebenden nehmen
            if (aussehen == null && vorbild != null && vorbild.isDisabled)
            {
                var lebend = SemiFunc.PlayerGetList().Where(p => p != null && !p.isDisabled).ToList();
                if (lebend.Count > 0)
                {
                    var neu = lebend[Random.Range(0, lebend.Count)];
                    Log($"Modell des toten Spielers nicht kopierbar – nimmt {SemiFunc.PlayerGetName(neu)}.");
                    Netz(nameof(VorbildRPC), neu.photonView != null ? neu.photonView.ViewID : -1, -1);
                    if (!SemiFunc.IsMultiplayer()) VorbildSetzen(neu);
                    Netz(nameof(ZeigenRPC));
                }
            }

            // Sends the current health fraction so the new model's health display matches.
            LebenSenden();
            Log($"Taucht auf bei {ort}.");
            Wechsel(Zustand.Tarnen);
        }

        void ZTarnen()
        {
            if (impuls)
            {
                impuls = false;
                // A dead player's copy lasts DeadCopyTime and a living player's copy lasts
                // PretendTime. The countdown only runs while a companion is seen, not fleeing, not
                // hiding and not avoiding the original.
                zeit = tarnDauer > 0f ? tarnDauer : (vorbild != null && vorbild.isDisabled ? Plugin.DeadCopyTime.Value : Plugin.PretendTime.Value);
                // The first lure call comes 20 to 40 s into the disguise.
                naechsterLockruf = Time.time + Random.Range(20f, 40f);
                sprechTimer = Random.Range(2f, 5f);
                pfadTimer = 0f;
                suchTimer = 0f;
                verwandelt = false;
                verwandlungEnde = -1f;
                begleiter = null;
                antwortIn = -1f;
                folgt = false;
                naechsteSache = Time.time + Random.Range(2f, 8f);
                // Drops anything carried from an earlier phase before the disguise restarts.
                SachenLoslassen();
            }

            // Either the model's walking speed or the configured PretendSpeed.
            float tempo = Plugin.MatchPlayerSpeed.Value ? MimicAussehen.GehTempo : Plugin.PretendSpeed.Value;

            // Verwandlung läuft: langsam auf den Spieler zu, danach Angriff
            if (verwandlungEnde > 0f)
            {
                PlayerAvatar? kandidat = begleiter != null && !begleiter.isDisabled ? begleiter : SichtbarerNaechster(out _);
                bool siehtKandidat = kandidat != null && Sieht(kandidat);
                if (siehtKandidat)
                {
                    begleiter = kandidat;
                    begleiterGesehen = Time.time;
                    begleiterPos = kandidat!.transform.position;
                }
                enemy.NavMeshAgent.OverrideAgent(tempo * 0.45f, 4f, 0.2f);
                pfadTimer -= Time.deltaTime;
                // Repaths every 0.3 s, and only after some sighting has been recorded.
                if (pfadTimer <= 0f && begleiterGesehen > 0f)
                {
                    pfadTimer = 0.3f;
                    enemy.NavMeshAgent.SetDestination(begleiterPos);
                }
                if (siehtKandidat) Hindrehen(kandidat!.transform.position);
                if (Time.time >= verwandlungEnde)
                {
                    // An unseen candidate is dropped, so ZAngriff begins by searching.
                    opfer = siehtKandidat ? kandidat : null;
                    Angreifen("Verwandlung fertig");
                }
                return;
            }

            // Normal walking speed, acceleration 6, 0.2 s override.
            enemy.NavMeshAgent.OverrideAgent(tempo, 6f, 0.2f);

            if (Time.time < abzugBis)
            {
                begleiter = null;
                folgt = false;
                zeit += Time.deltaTime;
                if (!abzugLaeuft) { abzugLaeuft = true; enemy.NavMeshAgent.SetDestination(LeererRaum()); Log("Zieht sich zurück."); }
                return;
            }

            abzugLaeuft = false;
            // Hiding from a nearby monster takes priority over following.
            if (MonsterVerstecken(tempo)) return;

            if (begleiter != null && begleiter.isDisabled) begleiter = null;
            bool sieht = begleiter != null && Sieht(begleiter);

            // A recent crawling trace counts as seeing the companion.
            if (begleiter != null && KriechSpur(begleiter, sieht)) sieht = true;

            SichtLog(begleiter, sieht);

            // Avoiding the copied player also takes priority over watching a companion.
            if (OriginalMeiden(tempo)) return;

            if (!sieht)
            {
                // ohneOriginal keeps the copied player out of the choice while any other living
                // player exists.
                var neu = SichtbarerNaechster(out _, ohneOriginal: true);
                // A new companion is taken only if there is none, or the current one has not been
                // seen for more than 4 s.
                if (neu != null && (begleiter == null || Time.time - begleiterGesehen > 4f))
                {
                    if (begleiter != neu) Log($"Hat {SemiFunc.PlayerGetName(neu)} gefunden – bleibt stehen und beobachtet ihn.");
                    begleiter = neu;
                    sieht = true;
                }
            }

            if (sieht)
            {
                begleiterGesehen = Time.time;
                begleiterPos = begleiter!.transform.position;
            }

            pfadTimer -= Time.deltaTime;
            // Companion logic lasts 12 s after the last sighting; after that the search branch
            // takes over.
            if (begleiter != null && Time.time - begleiterGesehen < 12f)
            {
                float abstand = Vector3.Distance(transform.position, begleiterPos);

                // Hysteresis with the defaults WatchDistance 7 and WatchMaxDistance 15. Following
                // starts when the companion is unseen or farther than 15 m, and stops once the
                // companion is seen within 7 m. Between 7 and 15 m the current mode is kept.
                if (!folgt && (!sieht || abstand > Plugin.WatchMaxDistance.Value)) { folgt = true; pfadTimer = 0f; }
                if (folgt && sieht && abstand < Plugin.WatchDistance.Value) { folgt = false; enemy.NavMeshAgent.ResetPath(); }

                HinterherRennen(tempo, abstand, sieht);

                if (folgt && pfadTimer <= 0f)
                {
                    pfadTimer = 0.25f;
                    Vector3 guck = transform.position - begleiterPos;
                    guck.y = 0f;
                    // When the companion is seen, the target lies on the line from the companion
                    // toward the mimic, 0.8 × WatchDistance from the companion: 5.6 m with the
                    // default 7. When unseen, the target is the last known position.
                    Vector3 ziel = sieht
                        ? begleiterPos + guck.normalized * (Plugin.WatchDistance.Value * 0.8f)
                        : begleiterPos;
                    enemy.NavMeshAgent.SetDestination(ziel);
                }

                // Ends the step window once it has run out and the mimic is standing still.
                if (!folgt && schritteBis > 0f && Time.time > schritteBis) schritteBis = -1f;
                if (sieht && abstand < 12f) Hindrehen(begleiter!.transform.position);
                // Idle actions happen only while standing. While following, an item already held
                // is still carried along.
                if (!folgt) SpielerSachen(abstand); else if (gehalten != null) GegenstandHalten();

                // Antwort, wenn der Spieler aufhört zu sprechen
                bool sprichtJetzt = begleiter.voiceChat != null && begleiter.voiceChat.isTalking;
                // The moment the companion stops talking within 9 m schedules a reply 0.7 to 1.6 s
                // later.
                if (begleiterSprachZuletzt && !sprichtJetzt && abstand < 9f)
                    antwortIn = Random.Range(0.7f, 1.6f);
                begleiterSprachZuletzt = sprichtJetzt;

                if (antwortIn >= 0f)
                {
                    antwortIn -= Time.deltaTime;
                    if (antwortIn < 0f)
                    {
                        // The random index is picked on the host and sent to every client, so all
                        // clients pass the same index to their recorder.
                        Netz(nameof(SprechenRPC), Random.Range(0, 1000));
                        // A reply also pushes the next idle chatter out by a full pause.
                        sprechTimer = Random.Range(Plugin.VoiceMinPause.Value, Plugin.VoiceMaxPause.Value);
                    }
                }

                // ab und zu leise eigene Silben
                sprechTimer -= Time.deltaTime;
                // Idle chatter within 12 m, never while the companion is speaking.
                if (sprechTimer <= 0f && !sprichtJetzt && abstand < 12f)
                {
                    sprechTimer = Random.Range(Plugin.VoiceMinPause.Value, Plugin.VoiceMaxPause.Value);
                    Netz(nameof(SprechenRPC), Random.Range(0, 1000));
                }
                // While the companion is unseen, the disguise timer is frozen.
                if (!sieht) zeit += Time.deltaTime;
            }
            else
            {
                // Verloren: er sucht dort, wo er ihn zuletzt gesehen hat
                KriechenAus();
                if (Plugin.LureCalls.Value && Time.time > naechsterLockruf)
                {
                    naechsterLockruf = Time.time + Random.Range(25f, 50f);
                    // Naechster returns float.MaxValue when nobody is alive, so no lure is sent
                    // then.
                    Naechster(out float abstandLock);
                    if (abstandLock < 30f)
                    {
                        Netz(nameof(SprechenRPC), Random.Range(0, 1000));
                        Log($"Lockruf (nächster Spieler {abstandLock:0} m).");
                    }
                }

                if (begleiter != null) { Log($"{SemiFunc.PlayerGetName(begleiter)} aus den Augen verloren – sucht weiter."); begleiter = null; }
                folgt = false;
                rennt = false;
                // Searching also freezes the disguise timer.
                zeit += Time.deltaTime;
                suchTimer -= Time.deltaTime;
                // A new search target is picked every 6 to 10 s, or when the current path ends.
                if (suchTimer <= 0f || !enemy.NavMeshAgent.HasPath())
                {
                    suchTimer = Random.Range(6f, 10f);
                    Vector3 ziel = default;

                    // If the companion was seen within the last 40 s, the target is a random level
                    // point 3 to 12 m from that spot. Otherwise it is a roam point, and failing
                    // that the current position.
                    var punkte = Time.time - begleiterGesehen < 40f && begleiterGesehen > 0f
                        ? SemiFunc.LevelPointGetWithinDistance(begleiterPos, 3f, 12f) : null;
                    if (punkte != null && punkte.Count > 0)
                        ziel = punkte[Random.Range(0, punkte.Count)].transform.position;
                    else if (!SemiFunc.EnemyRoamPoint(enemy, ref ziel))
                        ziel = transform.position;

                    enemy.NavMeshAgent.SetDestination(ziel);
                }
            }

            // When the time is up, a Sprengling starts its approach instead of morphing.
            if (zeit <= 0f && sprengling)
            {
                SprengAnlauf("normale Zeit vorbei"); return;
            }
            if (zeit <= 0f)
            {
                SachenLoslassen();
                verwandelt = true;
                // The morph lasts at least 0.5 s (default 300 s) and is shown on all clients
                // through VerwandelnRPC.
                float morph = Mathf.Max(0.5f, Plugin.MorphTime.Value);
                verwandlungEnde = Time.time + morph;
                Netz(nameof(VerwandelnRPC), true, morph);
                Log($"Normale Zeit vorbei – verwandelt sich jetzt ({morph:0} s).");
            }
        }

        // ---------- Rückzug: sobald ihn keiner mehr sieht, verschwindet er
        void ZRueckzug()
        {
            if (impuls)
            {
                impuls = false;
                // Setup picks an empty room and resets the unobserved clock.
                rueckzugStart = Time.time;
                unbeobachtetSeit = -1f;
                rueckzugZiel = LeererRaum();
                enemy.NavMeshAgent.SetDestination(rueckzugZiel);
                Log($"Zieht sich in einen leeren Raum zurück ({Vector3.Distance(transform.position, rueckzugZiel):0} m).");
            }
            float tempo = Plugin.MatchPlayerSpeed.Value ? MimicAussehen.GehTempo : Plugin.PretendSpeed.Value;
            // Retreats 15% faster than walking and repaths every second.
            enemy.NavMeshAgent.OverrideAgent(tempo * 1.15f, 6f, 0.2f);
            pfadTimer -= Time.deltaTime;
            if (pfadTimer <= 0f) { pfadTimer = 1f; enemy.NavMeshAgent.SetDestination(rueckzugZiel); }

            // The mimic counts as arrived within 2 m of the target, or when the agent has no path.
            bool angekommen = Vector3.Distance(transform.position, rueckzugZiel) < 2f || !enemy.NavMeshAgent.HasPath();

            // Zu lange unterwegs: neues Ziel suchen
            if (Time.time - rueckzugStart > 35f) { Wechsel(Zustand.Rueckzug); return; }

            float naechster;
            // Being seen, or any player within 10 m, resets the unobserved clock.
            if (Beobachtet(out naechster) || naechster < 10f)
                unbeobachtetSeit = -1f;
            else if (unbeobachtetSeit < 0f)
                unbeobachtetSeit = Time.time;

            // After 1.5 s unobserved, the mimic vanishes, either at the target or when everyone is
            // more than 18 m away, and starts a fresh Spawn cycle.
            if (unbeobachtetSeit > 0f && Time.time - unbeobachtetSeit > 1.5f && (angekommen || naechster > 18f))
            {
                Log($"Unbeobachtet (nächster Spieler {naechster:0} m) – wird unsichtbar und sucht sich den nächsten Spieler.");
                Netz(nameof(VerschwindenRPC));
                verwandelt = false;
                enttarnt = false;
                tarnDauer = 0f;      // nächste Runde bekommt frische Zeit
                Wechsel(Zustand.Spawn);
            }
        }

        // Sieht irgendein lebender Spieler den Mimic?
        bool Beobachtet(out float naechster)
        {
            // Stays at float.MaxValue if no living player exists, so the result is then false.
            naechster = float.MaxValue;
            bool gesehen = false;
            Vector3 augen = aussehen != null ? aussehen.Augen : koerper.position + Vector3.up * 1.3f;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || p.isDisabled) continue;
                Vector3 kopf = p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
                    ? p.PlayerVisionTarget.VisionTransform.position
                    : p.transform.position + Vector3.up;
                float abstand = Vector3.Distance(augen, kopf);
                naechster = Mathf.Min(naechster, abstand);
                // A player counts as watching only within 30 m with a clear line from the player's
                // head to the mimic's eyes.
                if (abstand < 30f && FreieLinie(kopf, augen, p)) gesehen = true;
            }
            return gesehen;
        }

        /// <summary>
        /// Line of sight from a viewer's point to a target point. Solid layers and hide triggers
        /// are merged and walked nearest first. A first hit on the mimic or its model means
        /// visible, and the viewer's own body or tumble body is skipped. Any other first hit blocks
        /// unless it lies within 0.3 m of the end.
        /// </summary>
        bool FreieLinie(Vector3 von, Vector3 nach, PlayerAvatar betrachter)
        {
            Vector3 richtung = nach - von;
            float strecke = richtung.magnitude;
            // Points closer than 5 cm count as visible without a raycast.
            if (strecke < 0.05f) return true;

            var rays = Physics.RaycastAll(von, richtung / strecke, strecke, SichtMaske(), QueryTriggerInteraction.Ignore);
            // Hide triggers are queried separately with triggers enabled, so hiding spots block
            // sight even though the main query ignores triggers.
            if (VersteckMaske() != 0)
                rays = rays.Concat(Physics.RaycastAll(von, richtung / strecke, strecke, VersteckMaske(), QueryTriggerInteraction.Collide)).ToArray();

            foreach (var h in rays.OrderBy(t => t.distance))
            {
                if (h.transform.IsChildOf(EigeneWurzel)) return true;
                if (aussehen != null && h.transform.IsChildOf(aussehen.transform)) return true;

                var ps = h.transform.GetComponentInParent<PlayerAvatar>();
                if (ps != null && ps == betrachter) continue;     // der eigene Körper des Betrachters stört nicht

                var pt = h.transform.GetComponentInParent<PlayerTumble>();
                if (pt != null && pt.playerAvatar == betrachter) continue;

                return h.distance > strecke - 0.3f;
            }
            return true;
        }

        [PunRPC]
        public void LebenRPC(float anteil)
        {
            // Stores the fraction so a model built later (ZeigenRPC) starts with the right
            // display.
            lebenAnteil = anteil;
            if (aussehen != null) aussehen.Lebensanzeige(anteil);
        }

        void LebenSenden()
        {
            try
            {
                // Checks that maximum health is positive before dividing; for example 60 of 100
                // sends 0.6, clamped to 0..1.
                if (Host && enemy.Health != null && enemy.Health.health > 0)
                    Netz(nameof(LebenRPC), Mathf.Clamp01((float)enemy.Health.healthCurrent / enemy.Health.health));
            }
            catch { }
        }

        // ---------- Explosion in der Nähe ----------
        public void ZuenderZuendet(Vector3 wo)
        {
            if (!Host || zustand == Zustand.Lauschen || zustand == Zustand.Spawn || zustand == Zustand.Weg) return;
            fluchtVon = wo;
            fluchtBis = Time.time + 3.5f;
            Log("Ein Zünder zündet in der Nähe – rennt weg.");
        }

        /// <summary>
        /// Marks the time of an explosion hit so BeiTreffer ignores the damage event that follows
        /// within 0.6 s.
        /// </summary>
        public void ZuenderExplosion()
        {
            explosionTreffer = Time.time;
        }

        /// <summary>
        /// Runs while fluchtBis is in the future and the mimic is not stunned. Returning true tells
        /// Update to skip the state handler.
        /// </summary>
        bool Fliehen()
        {
            if (Time.time >= fluchtBis || zustand == Zustand.Betaeubt) return false;

            Vector3 weg = transform.position - fluchtVon;
            weg.y = 0f;
            // If the mimic is almost exactly at the source, it flees backwards.
            if (weg.sqrMagnitude < 0.01f) weg = -transform.forward;

            // The target is 8 m straight away, snapped to the NavMesh within 4 m if possible.
            Vector3 ziel = transform.position + weg.normalized * 8f;
            if (UnityEngine.AI.NavMesh.SamplePosition(ziel, out var hit, 4f, UnityEngine.AI.NavMesh.AllAreas)) ziel = hit.position;

            // Speed is the model's run speed, at least 4.
            enemy.NavMeshAgent.OverrideAgent(Mathf.Max(MimicAussehen.RennTempo, 4f), 12f, 0.2f);
            enemy.NavMeshAgent.SetDestination(ziel);
            if (zustand == Zustand.Tarnen) zeit += Time.deltaTime;   // Flucht zählt nicht auf die Tarnzeit
            return true;
        }

        [PunRPC]
        public void VerschwindenRPC()
        {
            // Resets exposure and crawl, stops the fuse display and destroys the model and voice
            // on every client.
            enttarnt = false;
            KriechZustandZuruecksetzen();
            ZuendenAnzeigen(false, 0f);
            AussehenEntfernen();
        }

        void KriechZustandZuruecksetzen()
        {
            kriechtSelbst = false;
            kriechSpurBis = -1f;
        }

        // ---------- Angriff ----------
        void ZAngriff()
        {
            // Setup keeps the victim handed over from the morph only if it is visible now. The
            // first stab is possible after 0.6 s.
            if (impuls)
            {
                impuls = false;
                pfadTimer = 0f;
                stichTimer = 0.6f;
                sprechTimer = Random.Range(3f, 6f);
                letzteSichtIrgendwer = Time.time;
                if (opfer != null && Sieht(opfer)) { opferZuletztGesehen = Time.time; opferZuletztPos = opfer.transform.position; }
                else opfer = null;
            }

            // Attack speed with acceleration 25.
            enemy.NavMeshAgent.OverrideAgent(Plugin.AttackSpeed.Value, 25f, 0.2f);

            PlayerAvatar? ziel = SichtbarerNaechster(out float abstandZiel);
            // Any visible player keeps the give-up clock fresh.
            if (ziel != null) letzteSichtIrgendwer = Time.time;

            if (opfer != null && opfer.isDisabled) opfer = null;
            bool opferSieht = opfer != null && Sieht(opfer);
            if (opfer != null && KriechSpur(opfer, opferSieht)) opferSieht = true;

            if (opferSieht)
            {
                opferZuletztGesehen = Time.time;
                opferZuletztPos = opfer!.transform.position;
                letzteSichtIrgendwer = Time.time;
            }
            else if (ziel != null && (opfer == null || Time.time - opferZuletztGesehen > 1.5f))
            {
                opfer = ziel;
                opferZuletztGesehen = Time.time;
                opferZuletztPos = ziel.transform.position;
            }

            Naechster(out float naechster);
            // Gives up when the nearest living player is farther than EscapeDistance (17 m by
            // default) or nobody was seen for GiveUpTime (25 s).
            if (naechster > Plugin.EscapeDistance.Value || Time.time - letzteSichtIrgendwer > Plugin.GiveUpTime.Value)
            {
                // naechster stays float.MaxValue when no living player is left; that picks the
                // first message.
                Log(float.IsInfinity(naechster) || naechster > 9000f
                    ? "Kein lebender Spieler mehr in der Nähe – zieht sich zurück."
                    : naechster > Plugin.EscapeDistance.Value
                        ? "Spieler sind entkommen – zieht sich zurück."
                        : "Niemanden mehr gesehen – zieht sich zurück.");
                Netz(nameof(EntspannenRPC));
                KriechenAus();
                enttarnt = false;
                verwandelt = false;
                // Marks the last companion sighting as stale, so the next Tarnen or Anschleichen
                // does not head back here.
                begleiterGesehen = -1000f;
                begleiterPos = transform.position;
                Wechsel(Zustand.Rueckzug);
                return;
            }

            // Without a victim, the mimic searches level points 2 to 9 m around the last seen
            // spot, picking a new one every 1.5 to 3 s.
            if (opfer == null)
            {
                KriechenAus();
                suchTimer -= Time.deltaTime;
                if (suchTimer <= 0f || !enemy.NavMeshAgent.HasPath())
                {
                    suchTimer = Random.Range(1.5f, 3f);
                    var punkte = opferZuletztGesehen > 0f ? SemiFunc.LevelPointGetWithinDistance(opferZuletztPos, 2f, 9f) : null;
                    if (punkte != null && punkte.Count > 0)
                        enemy.NavMeshAgent.SetDestination(punkte[Random.Range(0, punkte.Count)].transform.position);
                    else
                        enemy.NavMeshAgent.ResetPath();
                }
                return;
            }

            // "Fresh" means seen within the last 0.3 s; only a fresh victim can be stabbed or
            // faced.
            bool frisch = Time.time - opferZuletztGesehen < 0.3f;
            SichtLog(opfer, frisch);
            pfadTimer -= Time.deltaTime;
            if (pfadTimer <= 0f)
            {
                pfadTimer = 0.2f;
                // Chases the victim's live position when fresh, otherwise the last seen position,
                // repathing every 0.2 s.
                enemy.NavMeshAgent.SetDestination(frisch ? opfer.transform.position : opferZuletztPos);
            }

            // Standing on the last seen spot more than 3 s after the last sighting drops the
            // victim and restarts the search.
            if (!frisch && Vector3.Distance(transform.position, opferZuletztPos) < 1.2f && Time.time - opferZuletztGesehen > 3f)
            {
                Log($"{SemiFunc.PlayerGetName(opfer)} nicht mehr gefunden.");
                opfer = null;
                return;
            }

            if (frisch) Hindrehen(opfer.transform.position);

            stichTimer -= Time.deltaTime;
            Vector3 zuOpfer = opfer.transform.position - transform.position;
            float flach = new Vector2(zuOpfer.x, zuOpfer.z).magnitude;
            // Reach is AttackRange, or the larger of AttackRange and TongueRange when TongueAttack
            // is on (defaults give 8.5 m). A fresh crouching or crawling victim adds 1 m. It is
            // measured horizontally, with a vertical limit of 1.8 m.
            float reichweite = (Plugin.TongueAttack.Value ? Mathf.Max(Plugin.AttackRange.Value, Plugin.TongueRange.Value) : Plugin.AttackRange.Value)
                + (frisch && (opfer.isCrawling || opfer.isCrouching) ? 1f : 0f);
            if (frisch && flach <= reichweite && Mathf.Abs(zuOpfer.y) < 1.8f && stichTimer <= 0f)
            {
                // Cooldown is AttackCooldown, 2.6 s by default.
                stichTimer = Plugin.AttackCooldown.Value;
                Vector3 trefferPunkt = opfer.PlayerVisionTarget != null && opfer.PlayerVisionTarget.VisionTransform != null
                    ? opfer.PlayerVisionTarget.VisionTransform.position
                    : opfer.transform.position + Vector3.up * 1.2f;
                Netz(nameof(StichRPC), trefferPunkt);
                // Damage is applied once on the host; StichRPC only plays the effect on every
                // client.
                opfer.playerHealth.HurtOther(Plugin.KnifeDamage.Value, transform.position, false, SemiFunc.EnemyGetIndex(enemy), false);
                Log($"Sticht {SemiFunc.PlayerGetName(opfer)}.");
            }

            sprechTimer -= Time.deltaTime;
            if (sprechTimer <= 0f)
            {
                sprechTimer = Random.Range(5f, 11f);
                Netz(nameof(SprechenRPC), Random.Range(0, 1000));
            }
        }

        /// <summary>
        /// Does nothing if already attacking. It drops held items, marks the mimic exposed and
        /// sends a short 1.5 s morph if no morph has been sent yet.
        /// </summary>
        void Angreifen(string grund)
        {
            if (zustand == Zustand.Angriff) return;
            SachenLoslassen();
            enttarnt = true;
            Log($"Zieht das Messer ({grund}).");
            if (!verwandelt)
            {
                verwandelt = true;
                Netz(nameof(VerwandelnRPC), true, 1.5f);
            }
            Netz(nameof(MesserRPC));
            Wechsel(Zustand.Angriff);
        }

        /// <summary>
        /// Runs on every client when the game spawns the enemy and clears all per-life state. With
        /// CopyDeadPlayers on, it starts a voice recorder for every non-local player. Only the host
        /// moves to Spawn, and only if SemiFunc.EnemySpawn returns true.
        /// </summary>
        void BeiSpawn()
        {
            enttarnt = false;
            verwandelt = false;
            tarnDauer = 0f;
            lebenAnteil = 1f;
            explodiert = false;
            sprengling = false;
            ZuendenAnzeigen(false, 0f);
            AussehenEntfernen();
            if (Plugin.CopyDeadPlayers.Value)
            {
                try
                {
                    foreach (var p in SemiFunc.PlayerGetList())
                        if (p != null && !p.isLocal) StimmRekorder.Starten(p);
                }
                catch { }
            }
            if (enemy.Health != null) enemy.Health.spawnValuable = true;
            if (Host && SemiFunc.EnemySpawn(enemy)) Wechsel(Zustand.Spawn);
        }

        /// <summary>
        /// Host only. After sending the new health, it ignores hits within 0.6 s of an explosion. A
        /// hit in Tarnen or Rueckzug makes the mimic strike. A hit while stunned out of the
        /// disguise is stored for when the stun ends.
        /// </summary>
        void BeiTreffer()
        {
            if (!Host) return;
            LebenSenden();
            if (Time.time - explosionTreffer < 0.6f)
            {
                Log("Von einer Explosion getroffen.");
                return;
            }
            if (zustand == Zustand.Tarnen || zustand == Zustand.Rueckzug)
            {
                Losschlagen("wurde verletzt");
                return;
            }
            if (zustand == Zustand.Betaeubt && vorBetaeubung == Zustand.Tarnen && !enttarnt)
            {
                getroffenGetarnt = true;
                Log("Getroffen, während er betäubt ist – fliegt danach auf.");
            }
        }

        /// <summary>
        /// Smoke appears only if a visible model existed. The host switches to Weg and sets the
        /// spawned timer to 0.
        /// </summary>
        void BeiTod()
        {
            if (Host) SachenLoslassen();
            ZuendenAnzeigen(false, 0f);
            if (aussehen != null) ExplosionsHilfe.Effekt(rauch, transform.position + Vector3.up * 0.8f, 0.5f, 0.2f, 0.3f);
            AussehenEntfernen();
            if (Host)
            {
                Wechsel(Zustand.Weg);
                enemy.EnemyParent.SpawnedTimerSet(0f);
            }
        }

        /// <summary>
        /// Nearest living player by plain distance from the root, without a sight check; the
        /// distance is float.MaxValue if there is none.
        /// </summary>
        PlayerAvatar? Naechster(out float abstand)
        {
            PlayerAvatar? best = null;
            abstand = float.MaxValue;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || p.isDisabled) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d < abstand) { abstand = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Nearest living player the mimic can currently see, optionally skipping the copied player
        /// while others are alive.
        /// </summary>
        PlayerAvatar? SichtbarerNaechster(out float abstand, bool ohneOriginal = false)
        {
            PlayerAvatar? best = null;
            abstand = float.MaxValue;
            bool originalAuslassen = ohneOriginal && OriginalLebtUndAndereDa();
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (p == null || p.isDisabled) continue;
                if (originalAuslassen && p == vorbild) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d < abstand && Sieht(p)) { abstand = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Built once and cached statically for all mimics: the enemy's vision mask plus the listed
        /// layers that exist. Missing layer names return -1 and are skipped.
        /// </summary>
        int SichtMaske()
        {
            if (sichtMaske != -1) return sichtMaske;
            int maske = enemy.VisionMask;
            foreach (var name in new[] { "Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "StaticGrabObject", "LevelGeometry", "Wall", "Door" })
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) maske |= 1 << layer;
            }
            sichtMaske = maske;
            return maske;
        }

        /// <summary>
        /// Sight from the model's eyes (or 1.3 m above the body). Range depends on posture: 7 m
        /// crawling, 12 m crouching, 28 m otherwise. Under 1.2 m the target is always seen. Beyond
        /// 2.5 m it must lie within 60° of the horizontal facing. Then a ray to the head or to a
        /// torso point 55% of the way from feet to head must be clear.
        /// </summary>
        bool Sieht(PlayerAvatar p)
        {
            Vector3 augen = aussehen != null ? aussehen.Augen : koerper.position + Vector3.up * 1.3f;
            Vector3 kopf = p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
                ? p.PlayerVisionTarget.VisionTransform.position
                : p.transform.position + Vector3.up;
            float abstand = Vector3.Distance(augen, kopf);
            float reichweite = p.isCrawling ? 7f : p.isCrouching ? 12f : 28f;
            if (abstand > reichweite) return false;
            if (abstand < 1.2f) return true;

            Vector3 vorn = aussehen != null ? aussehen.transform.forward : transform.forward;
            vorn.y = 0f;
            Vector3 hin = kopf - augen;
            hin.y = 0f;
            if (vorn.sqrMagnitude > 0.01f && hin.sqrMagnitude > 0.01f && Vector3.Angle(vorn, hin) > 60f && abstand > 2.5f) return false;

            Vector3 rumpf = Vector3.Lerp(p.transform.position, kopf, 0.55f);
            return Strahl(augen, kopf, p) || Strahl(augen, rumpf, p);
        }

        /// <summary>
        /// Resolved lazily to the enemy parent, or this transform, and cached; used to skip the
        /// mimic's own colliders in raycasts.
        /// </summary>
        Transform EigeneWurzel
        {
            get
            {
                if (eigeneWurzel == null)
                    eigeneWurzel = enemy != null && enemy.EnemyParent != null ? enemy.EnemyParent.transform : transform;
                return eigeneWurzel!;
            }
        }

        /// <summary>
        /// Mask of the "HideTriggers" layer, or 0 if that layer does not exist. A value of 0
        /// disables the hide-trigger checks everywhere.
        /// </summary>
        internal static int VersteckMaske()
        {
            if (versteckMaske == -1)
            {
                int layer = LayerMask.NameToLayer("HideTriggers");
                versteckMaske = layer >= 0 ? 1 << layer : 0;
            }
            return versteckMaske;
        }

        /// <summary>
        /// Ray from the mimic toward a player, nearest hits first. Hits on the mimic and its model
        /// are skipped. A hit on the target player's body or tumble body means seen. Any other
        /// first hit blocks unless it lies within 0.3 m of the end.
        /// </summary>
        bool Strahl(Vector3 von, Vector3 nach, PlayerAvatar p)
        {
            Vector3 richtung = nach - von;
            float strecke = richtung.magnitude;
            if (strecke < 0.05f) return true;

            var rays = Physics.RaycastAll(von, richtung / strecke, strecke, SichtMaske(), QueryTriggerInteraction.Ignore);
            if (VersteckMaske() != 0)
                rays = rays.Concat(Physics.RaycastAll(von, richtung / strecke, strecke, VersteckMaske(), QueryTriggerInteraction.Collide)).ToArray();

            foreach (var h in rays.OrderBy(t => t.distance))
            {
                if (h.transform.IsChildOf(EigeneWurzel)) continue;
                if (aussehen != null && h.transform.IsChildOf(aussehen.transform)) continue;
                if (h.transform.GetComponentInParent<PlayerAvatar>() == p) return true;
                var pt = h.transform.GetComponentInParent<PlayerTumble>();
                if (pt != null && pt.playerAvatar == p) return true;
                return h.distance > strecke - 0.3f;
            }
            return true;
        }

        // Ort in der Nähe der anderen Spieler, den keiner gerade sieht
        Vector3 AuftauchOrt()
        {
            var lebend = SemiFunc.PlayerGetList().Where(p => p != null && !p.isDisabled).ToList();
            var andere = lebend.Where(p => p != vorbild).ToList();
            // With nobody but the original alive, there is no group to appear near.
            if (andere.Count == 0) return LeererRaum();

            var stellen = new List<Vector3>();
            foreach (var lp in SemiFunc.LevelPointsGetAll())
            {
                if (lp == null || lp.Truck || lp.inStartRoom) continue;
                Vector3 pos = lp.transform.position;
                float naechster = andere.Min(p => Vector3.Distance(p.transform.position, pos));
                if (naechster < 8f || naechster > 22f) continue;
                if (vorbild != null && !vorbild.isDisabled && Vector3.Distance(vorbild.transform.position, pos) < 15f) continue;
                if (!enemy.NavMeshAgent.OnNavmesh(pos, 2f, false)) continue;
                bool sichtbar = lebend.Any(p =>
                {
                    Vector3 kopf = p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
                        ? p.PlayerVisionTarget.VisionTransform.position
                        : p.transform.position + Vector3.up;
                    return FreieLinie(kopf, pos + Vector3.up * 1.2f, p);
                });
                if (!sichtbar) stellen.Add(pos);
            }

            if (stellen.Count > 0)
            {
                Log($"Taucht bei den anderen Spielern auf ({stellen.Count} mögliche Stellen außer Sicht).");
                return stellen[Random.Range(0, stellen.Count)];
            }
            return LeererRaum();
        }

        // Punkt in einem Raum, in dem gerade kein Spieler ist
        Vector3 LeererRaum()
        {
            var belegt = new HashSet<RoomVolume>();
            var lebend = SemiFunc.PlayerGetList().Where(p => p != null && !p.isDisabled).ToList();
            foreach (var spieler in lebend)
            {
                if (spieler.RoomVolumeCheck == null || spieler.RoomVolumeCheck.CurrentRooms == null) continue;
                foreach (var raum in spieler.RoomVolumeCheck.CurrentRooms)
                    if (raum != null) belegt.Add(raum);
            }

            var kandidaten = new List<(LevelPoint punkt, float abstand)>();
            foreach (var lp in SemiFunc.LevelPointsGetAll())
            {
                if (lp == null || lp.Truck || lp.inStartRoom) continue;
                if (lp.Room != null && belegt.Contains(lp.Room)) continue;
                // With no living players each point gets a distance of 99, so all pass the 10 m
                // test.
                float abstand = lebend.Count > 0 ? lebend.Min(p => Vector3.Distance(p.transform.position, lp.transform.position)) : 99f;
                if (abstand < 10f || !enemy.NavMeshAgent.OnNavmesh(lp.transform.position, 2f, false)) continue;
                kandidaten.Add((lp, abstand));
            }

            if (kandidaten.Count > 0)
            {
                var sortiert = kandidaten.OrderBy(k => k.abstand).ToList();
                int von = sortiert.Count / 4;
                int bis = Mathf.Max(von + 1, sortiert.Count * 3 / 4);
                return sortiert[Random.Range(von, bis)].punkt.transform.position;
            }

            var weit = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 10f);
            return weit != null ? weit.transform.position : transform.position;
        }

        /// <summary>
        /// Turns only around the vertical axis, smoothly at rate 6 per second; targets closer than
        /// 0.1 m horizontally are ignored.
        /// </summary>
        void Hindrehen(Vector3 ziel)
        {
            Vector3 richtung = ziel - transform.position;
            richtung.y = 0f;
            if (richtung.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(richtung), Time.deltaTime * 6f);
        }

        /// <summary>
        /// Returns to Tarnen without setting impuls, so the disguise timer and the other timers
        /// continue instead of being reset. Only other clients are told, because the host already
        /// set the state.
        /// </summary>
        void WeiterTarnen()
        {
            zustand = Zustand.Tarnen;
            impuls = false;
            if (SemiFunc.IsMultiplayer()) pv.RPC(nameof(ZustandRPC), RpcTarget.Others, (int)Zustand.Tarnen);
        }

        /// <summary>
        /// Central state change: it stops running, leaves a hiding spot when switching to any other
        /// state than Tarnen, and drops held items. It then arms the new state's setup and mirrors
        /// the state to other clients.
        /// </summary>
        void Wechsel(Zustand neu)
        {
            rennt = false;
            if (versteckt && neu != Zustand.Tarnen && Host)
            {
                versteckt = false;
                versteckZielDa = false;
                SelbstKriechen(false);
            }
            if (neu != Zustand.Tarnen && Host) SachenLoslassen();
            zustand = neu;
            impuls = true;
            if (SemiFunc.IsMultiplayer()) pv.RPC(nameof(ZustandRPC), RpcTarget.Others, (int)neu);
        }

        /// <summary>
        /// In multiplayer the RPC goes to all clients. In singleplayer the public method of the
        /// same name is found by reflection and invoked with the same arguments.
        /// </summary>
        void Netz(string rpc, params object[] werte)
        {
            if (SemiFunc.IsMultiplayer())
            {
                pv.RPC(rpc, RpcTarget.All, werte);
                return;
            }
            GetType().GetMethod(rpc).Invoke(this, werte);
        }

        /// <summary>
        /// A seed of 0 or more makes the stranger name from that seed; -1 clears it so the real
        /// player's name is used.
        /// </summary>
        void FremdSetzen(int seed)
        {
            fremdSeed = seed;
            fremdName = seed >= 0 ? MimicAussehen.FremdName(seed) : null;
        }

        /// <summary>
        /// No recorder for the local player, so SprechenRPC stays silent when the mimic copies the
        /// person at this machine.
        /// </summary>
        void VorbildSetzen(PlayerAvatar? p)
        {
            vorbild = p;
            rekorder = p != null && !p.isLocal ? StimmRekorder.Starten(p) : null;
        }

        // Kriecht der Spieler, kriecht er mit; kurz nachdem er ihn kriechend sah, "spürt" er ihn noch
        bool KriechSpur(PlayerAvatar p, bool sieht)
        {
            if (p == null || p.isDisabled) return false;
            float abstand = Vector3.Distance(transform.position, p.transform.position);
            if (sieht && (p.isCrawling || p.isCrouching) && abstand < 8f)
                kriechSpurBis = Time.time + 4f;

            bool spur = !sieht && Time.time < kriechSpurBis && abstand < 5f;
            if (spur && (p.isCrawling || p.isCrouching))
                kriechSpurBis = Mathf.Max(kriechSpurBis, Time.time + 1.5f);

            bool kriechen = p.isCrawling && abstand < 5f && (sieht || spur);
            // The posture RPC is sent only on a change, not every frame.
            if (kriechen != kriechtSelbst)
            {
                kriechtSelbst = kriechen;
                Netz(nameof(HaltungRPC), 3, kriechen);
                if (kriechen) Log($"Kriecht {SemiFunc.PlayerGetName(p)} hinterher.");
            }
            return spur;
        }

        void KriechenAus()
        {
            if (kriechtSelbst)
            {
                kriechtSelbst = false;
                Netz(nameof(HaltungRPC), 3, false);
            }
            kriechSpurBis = -1f;
        }

        /// <summary>
        /// True only with AvoidOriginal on, a living copied player, no stranger identity, and at
        /// least one other living player.
        /// </summary>
        bool OriginalLebtUndAndereDa()
        {
            if (!Plugin.AvoidOriginal.Value || vorbild == null || vorbild.isDisabled || fremdSeed >= 0) return false;
            return SemiFunc.PlayerGetList().Any(p => p != null && !p.isDisabled && p != vorbild);
        }

        bool OriginalMeiden(float gehTempo)
        {
            if (!OriginalLebtUndAndereDa()) return false;

            float abstand = Vector3.Distance(transform.position, vorbild!.transform.position);
            // Starts avoiding when the original is within 6 m, or within 14 m and visible. Each
            // window lasts 4 to 7 s and cannot restart while one is running.
            if ((abstand < 6f || abstand < 14f && Sieht(vorbild)) && Time.time > meidenBis)
            {
                meidenBis = Time.time + Random.Range(4f, 7f);
                meidenPfad = 0f;
                Vector3 weg = transform.position - vorbild.transform.position;
                weg.y = 0f;
                // The default target is 10 m straight away. A random level point 6 to 16 m from
                // the mimic that lies more than 4 m farther from the original than now replaces it
                // when one exists.
                meidenZiel = transform.position + weg.normalized * 10f;
                var punkte = SemiFunc.LevelPointGetWithinDistance(transform.position, 6f, 16f);
                if (punkte != null && punkte.Count > 0)
                {
                    var weiter = punkte.Where(lp => lp != null && Vector3.Distance(lp.transform.position, vorbild.transform.position) > abstand + 4f).ToList();
                    if (weiter.Count > 0) meidenZiel = weiter[Random.Range(0, weiter.Count)].transform.position;
                }
                SachenLoslassen();
                Log($"Das Original {SemiFunc.PlayerGetName(vorbild)} kommt näher ({abstand:0.0} m) – geht ihm aus dem Weg.");
            }

            if (Time.time >= meidenBis) return false;

            // Walks 10% faster and repaths every 0.5 s; the disguise timer is frozen meanwhile.
            enemy.NavMeshAgent.OverrideAgent(gehTempo * 1.1f, 6f, 0.2f);
            if (Time.time > meidenPfad)
            {
                meidenPfad = Time.time + 0.5f;
                enemy.NavMeshAgent.SetDestination(meidenZiel);
            }
            zeit += Time.deltaTime;
            return true;
        }

        void SichtLog(PlayerAvatar? p, bool sieht)
        {
            if (p == sahWen && sieht == sahZuletzt) return;
            if (p != null)
                Log($"{(sieht ? "Sieht" : "Verliert")} {SemiFunc.PlayerGetName(p)} ({Vector3.Distance(transform.position, p.transform.position):0.0} m{(p.isCrawling ? ", kriecht" : p.isCrouching ? ", geduckt" : "")}).");
            sahWen = p;
            sahZuletzt = sieht;
        }

        /// <summary>
        /// Takes the previously added materials out of the health component's list first. When
        /// turned on with a model present, it adds the model's materials with a red overlay colour
        /// at amount 0. Errors are only logged.
        /// </summary>
        void TrefferMaterialien(bool an)
        {
            try
            {
                EnemyHealth? health = enemy != null ? enemy.Health : null;
                if (health == null || health.instancedMaterials == null) return;

                if (trefferMats != null)
                    foreach (var m in trefferMats) health.instancedMaterials.Remove(m);
                trefferMats = null;

                if (!an || aussehen == null) return;

                trefferMats = aussehen.TrefferMaterialien();
                int farbe = Shader.PropertyToID("_ColorOverlay");
                int menge = Shader.PropertyToID("_ColorOverlayAmount");
                foreach (var m in trefferMats)
                {
                    m.SetColor(farbe, Color.red);
                    m.SetFloat(menge, 0f);
                    health.instancedMaterials.Add(m);
                }
                Log($"Treffer-Aufleuchten an {trefferMats.Count} Materialien des Modells.");
            }
            catch (System.Exception e)
            {
                Log("Treffer-Aufleuchten: " + e.Message);
            }
        }

        /// <summary>
        /// Switches between two grab profiles only on a change. The light profile uses zero grab
        /// force, a 0.15 s grab, a 600 s hold, no shake release, stun on grab and mass at most 1.6.
        /// The heavy profile restores the public normal values. The rigidbody is looked up once on
        /// the body or its parents; without one, nothing changes.
        /// </summary>
        void GreifbarSetzen(bool leicht)
        {
            if (greifbar == (leicht ? 1 : 0)) return;
            if (erb == null)
                erb = koerper != null ? (koerper.GetComponent<EnemyRigidbody>() ?? koerper.GetComponentInParent<EnemyRigidbody>()) : null!;
            if (erb == null) return;

            greifbar = leicht ? 1 : 0;
            if (griffLeicht == null)
            {
                griffLeicht = ScriptableObject.CreateInstance<GrabForce>();
                griffLeicht.name = "Mimic Griffkraft leicht";
                griffLeicht.amount = 0f;
            }
            erb.grabForceNeeded = leicht ? griffLeicht : griffNormal;
            erb.grabTimeNeeded = leicht ? 0.15f : griffZeitNormal;
            erb.grabTimeMax = leicht ? 600f : griffMaxNormal;
            erb.hasShakeRelease = !leicht && schuettelnNormal;
            erb.grabStun = leicht;

            // With the default masseNormal 3, light mode sets mass 1.6; the grab object's original
            // mass is changed too.
            float masse = leicht ? Mathf.Min(masseNormal, 1.6f) : masseNormal;
            var rb = erb.GetComponent<Rigidbody>();
            if (rb != null) rb.mass = masse;
            if (erb.physGrabObject != null) erb.physGrabObject.massOriginal = masse;

            Log(leicht ? "Jetzt leicht greifbar (aufgeflogen)." : "Schwer wie ein Spieler (getarnt).");
        }

        void AussehenEntfernen()
        {
            // Removes the hit materials before destroying the model that owns them. The hiss
            // source is only cleared, because it sits under the model and is destroyed with it.
            TrefferMaterialien(false);
            if (aussehen != null) Destroy(aussehen.gameObject);
            aussehen = null;
            zischen = null;
            if (stimme != null) Destroy(stimme.gameObject);
            stimme = null;
        }

        /// <summary>
        /// Idle behaviour while standing near the companion: it keeps carried loot in place, ends
        /// ducks and queues chained ducks. It copies the companion's crouch (45%) and jump (30%)
        /// when they start, then rolls a random action when one is due.
        /// </summary>
        void SpielerSachen(float abstand)
        {
            if (gehalten != null) GegenstandHalten();

            if (duckenBis > 0f && Time.time > duckenBis)
            {
                duckenBis = -1f;
                Netz(nameof(HaltungRPC), 0, false);
                if (nochmalDucken > 0)
                {
                    nochmalDucken--;
                    // A queued extra duck follows after 0.12 to 0.35 s.
                    naechsteSache = Time.time + Random.Range(0.12f, 0.35f);
                }
            }

            // Macht ab und zu nach, was sein Begleiter tut
            if (begleiter != null && duckenBis < 0f && gehalten == null)
            {
                bool duckt = begleiter.isCrouching;
                bool inLuft = !begleiter.isGrounded;
                if (duckt && !vorbildDuckteZuletzt && Random.value < 0.45f)
                    naechsteSache = Mathf.Min(naechsteSache, Time.time + Random.Range(0.25f, 1.1f));
                if (inLuft && !vorbildInLuftZuletzt && Random.value < 0.3f)
                {
                    Netz(nameof(HaltungRPC), 2, true);
                    Log("Springt mit.");
                }
                vorbildDuckteZuletzt = duckt;
                vorbildInLuftZuletzt = inLuft;
            }

            if (Time.time < naechsteSache || duckenBis > 0f || gehalten != null || schritteBis > 0f) return;

            float proMinute = Mathf.Max(0.5f, Plugin.ActionsPerMinute.Value);
            // Intervals are exponential with mean 60 / ActionsPerMinute, clamped to 1.2–40 s.
            // Example: 3 per minute and Random.value 0.5 give −ln(0.5) × 20 ≈ 13.9 s.
            naechsteSache = Time.time + Mathf.Clamp(-Mathf.Log(Mathf.Max(0.0001f, Random.value)) * 60f / proMinute, 1.2f, 40f);

            if (nochmalDucken > 0) { Ducken(Random.Range(0.12f, 0.3f)); return; }
            if (Time.time < ruhigBis) return;
            // One roll in five starts a quiet spell of 8 to 20 s with no actions.
            if (Random.value < 0.2f) { ruhigBis = Time.time + Random.Range(8f, 20f); return; }

            float wurf = Random.value;
            // If no loot is found, the roll still counts as below 0.42 and becomes a short duck.
            // Rolls of 0.9 and above do nothing.
            if (wurf < 0.18f && Plugin.HelpCarry.Value && BeuteSuchen()) return;
            if (wurf < 0.42f) { Ducken(Random.Range(0.15f, 0.6f)); Log("Duckt sich kurz."); return; }
            if (wurf < 0.52f) { Ducken(Random.Range(1.2f, 3.5f)); Log("Duckt sich länger."); return; }
            if (wurf < 0.62f)
            {
                nochmalDucken = Random.Range(1, 4);
                Ducken(Random.Range(0.12f, 0.3f));
                Log("Duckt sich mehrmals.");
                return;
            }
            if (wurf < 0.72f) { Netz(nameof(HaltungRPC), 2, true); Log("Springt."); return; }
            if (wurf < 0.9f) Schritte(abstand);
        }

        /// <summary>
        /// Steps 0.6 to 1.8 m to a random side. The mimic also moves up to 1 m toward the companion
        /// when farther than WatchDistance, otherwise up to 0.5 m back. The point is snapped to the
        /// NavMesh within 1.5 m, and further actions are blocked for 2.5 s.
        /// </summary>
        void Schritte(float abstand)
        {
            if (begleiter == null) return;
            Vector3 hin = begleiter.transform.position - transform.position;
            hin.y = 0f;
            Vector3 seite = Vector3.Cross(Vector3.up, hin.normalized) * (Random.value < 0.5f ? -1f : 1f);
            Vector3 vor = hin.normalized * (abstand > Plugin.WatchDistance.Value ? 1f : -0.5f);
            if (UnityEngine.AI.NavMesh.SamplePosition(transform.position + seite * Random.Range(0.6f, 1.8f) + vor * Random.Range(0f, 1f), out var hit, 1.5f, UnityEngine.AI.NavMesh.AllAreas))
            {
                enemy.NavMeshAgent.SetDestination(hit.position);
                schritteBis = Time.time + 2.5f;
                Log("Macht ein paar Schritte.");
            }
        }

        void Ducken(float dauer)
        {
            duckenBis = Time.time + dauer;
            Netz(nameof(HaltungRPC), 0, true);
        }

        /// <summary>
        /// Picks, in random order, a loose valuable within 4 m that no player holds. It must not be
        /// kinematic, an enemy, a player or a cart, and its mass must be at most 4. It is carried
        /// for 6 to 14 s, with a 40% chance of being thrown away at the end.
        /// </summary>
        bool BeuteSuchen()
        {
            try
            {
                foreach (var o in SemiFunc.PhysGrabObjectGetAllWithinRange(4f, transform.position, false, default, null).OrderBy(x => Random.value))
                {
                    if (o == null || o.rb == null || o.rb.isKinematic || o.isEnemy || o.isPlayer || o.grabbed || !o.isValuable) continue;
                    if (o.playerGrabbing != null && o.playerGrabbing.Count > 0) continue;
                    if (o.rb.mass > 4f || o.GetComponent<PhysGrabCart>() != null) continue;

                    gehalten = o;
                    haltenBis = Time.time + Random.Range(6f, 14f);
                    wegwerfen = Random.value < 0.4f;
                    Netz(nameof(HaltungRPC), 1, true);
                    Log($"Hilft mit: trägt „{o.name}“{(wegwerfen ? " (wird ihn wegwerfen)" : "")}.");
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Log("Beute suchen fehlgeschlagen: " + e.Message);
            }
            return false;
        }

        bool GegenstandSuchen()
        {
            try
            {
                foreach (var o in SemiFunc.PhysGrabObjectGetAllWithinRange(3f, transform.position, false, default, null).OrderBy(x => Random.value))
                {
                    if (o == null || o.rb == null || o.rb.isKinematic || o.isEnemy || o.isPlayer || o.grabbed) continue;
                    if (o.playerGrabbing != null && o.playerGrabbing.Count > 0) continue;
                    if (o.rb.mass > 3f || o.GetComponent<PhysGrabCart>() != null) continue;

                    gehalten = o;
                    haltenBis = Time.time + Random.Range(2.5f, 6f);
                    Netz(nameof(HaltungRPC), 1, true);
                    Log($"Hebt „{o.name}“ auf.");
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Log("Gegenstand suchen fehlgeschlagen: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Releases the item as soon as a player grabs it. Otherwise it steers the item to 1.1 m in
        /// front at 1.15 m height, lowering to 0.35 m over the last 0.7 s (0.35 s left gives 0.75
        /// m). Velocity is 8 × the offset, capped at 2.5 m/s. The item is let go when time runs out
        /// or it ends up more than 3 m away.
        /// </summary>
        void GegenstandHalten()
        {
            try
            {
                if (gehalten == null || gehalten.rb == null || gehalten.playerGrabbing != null && gehalten.playerGrabbing.Count > 0)
                {
                    SachenLoslassen();
                    return;
                }
                Transform halter = aussehen != null ? aussehen.transform : transform;
                float rest = haltenBis - Time.time;
                float hoehe = rest < 0.7f ? Mathf.Lerp(0.35f, 1.15f, rest / 0.7f) : 1.15f;
                Vector3 ziel = halter.position + halter.forward * 1.1f + Vector3.up * hoehe;
                Vector3 zug = (ziel - gehalten.rb.position) * 8f;
                gehalten.rb.velocity = Vector3.ClampMagnitude(zug, 2.5f);
                gehalten.rb.angularVelocity *= 0.85f;
                if (rest <= 0f || Vector3.Distance(gehalten.rb.position, ziel) > 3f) SachenLoslassen();
            }
            catch
            {
                SachenLoslassen();
            }
        }

        /// <summary>
        /// A held item is thrown forward at 5 to 8 m/s plus 2 to 4 upward only if marked for
        /// throwing and the mimic is not exposed; otherwise its speed is capped at 0.5. It also
        /// ends any duck and clears queued ducks.
        /// </summary>
        void SachenLoslassen()
        {
            if (gehalten != null)
            {
                try
                {
                    if (gehalten.rb != null)
                    {
                        if (wegwerfen && !enttarnt)
                        {
                            Transform halter = aussehen != null ? aussehen.transform : transform;
                            gehalten.rb.velocity = halter.forward * Random.Range(5f, 8f) + Vector3.up * Random.Range(2f, 4f);
                            Log("Wirft die Beute weg.");
                        }
                        else
                        {
                            gehalten.rb.velocity = Vector3.ClampMagnitude(gehalten.rb.velocity, 0.5f);
                        }
                    }
                }
                catch { }
                wegwerfen = false;
                gehalten = null;
                Netz(nameof(HaltungRPC), 1, false);
            }
            if (duckenBis > 0f)
            {
                duckenBis = -1f;
                Netz(nameof(HaltungRPC), 0, false);
            }
            nochmalDucken = 0;
        }

        // art: 0 = ducken, 1 = greifen, 2 = springen, 3 = kriechen
        [PunRPC]
        public void HaltungRPC(int art, bool an)
        {
            if (aussehen == null) return;
            if (art == 0) aussehen.Ducken(an);
            else if (art == 1) aussehen.Greifen(an);
            else if (art == 2) aussehen.Springen();
            else if (art == 3) aussehen.Kriechen(an);
        }

        [PunRPC]
        public void ZustandRPC(int neu)
        {
            // Clients only mirror the state value. Their handlers never run because Update returns
            // for non-hosts.
            zustand = (Zustand)neu;
        }

        [PunRPC]
        public void VorbildRPC(int viewId, int seed)
        {
            FremdSetzen(seed);
            if (viewId < 0) return;
            // Resolves the player through the PhotonView first, then by matching ViewID in the
            // player list.
            var view = PhotonView.Find(viewId);
            PlayerAvatar? p = view != null ? view.GetComponent<PlayerAvatar>() : null;
            if (p == null)
                p = SemiFunc.PlayerGetList().FirstOrDefault(x => x.photonView != null && x.photonView.ViewID == viewId);
            VorbildSetzen(p);
        }

        [PunRPC]
        public void ZeigenRPC()
        {
            // Rebuilds everything from scratch, so calling it again (as ZUmzug does) replaces the
            // old model and voice.
            AussehenEntfernen();
            if (vorbild == null)
            {
                Plugin.Log.LogWarning("[Mimic] Kein Vorbild bekannt – bleibt unsichtbar.");
                return;
            }

            // Builds the copied model on the mimic's body; the seed gives a stranger's look when
            // it is 0 or more.
            aussehen = MimicAussehen.Erstellen(vorbild, koerper, bodenY, mitte, fremdSeed);
            if (aussehen != null)
            {
                aussehen.mixer = mixerVorlage;
                aussehen.fehlerAn = Plugin.Tells.Value;
                aussehen.Lebensanzeige(lebenAnteil);
            }
            // Called even if no model was built; TrefferMaterialien then only removes old
            // materials.
            TrefferMaterialien(true);

            var go = new GameObject("MimicStimme");
            go.transform.SetParent(aussehen != null ? aussehen.transform : koerper, false);
            go.transform.localPosition = Vector3.up * 1.2f;
            stimme = go.AddComponent<AudioSource>();
            // The voice source copies mixer group, rolloff and distances from the copied player's
            // voice chat. Without one it uses the template mixer and a linear 2–25 m falloff.
            AudioSource? original = vorbild.voiceChat != null ? vorbild.voiceChat.audioSource : null;
            stimme.playOnAwake = false;
            stimme.spatialBlend = 1f;
            stimme.dopplerLevel = 0f;
            stimme.volume = Mathf.Clamp01(Plugin.VoiceVolume.Value);
            if (original != null)
            {
                stimme.outputAudioMixerGroup = original.outputAudioMixerGroup;
                stimme.rolloffMode = original.rolloffMode;
                stimme.minDistance = original.minDistance;
                stimme.maxDistance = original.maxDistance;
                if (original.rolloffMode == AudioRolloffMode.Custom)
                    stimme.SetCustomCurve(AudioSourceCurveType.CustomRolloff, original.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            else
            {
                stimme.outputAudioMixerGroup = mixerVorlage;
                stimme.minDistance = 2f;
                stimme.maxDistance = 25f;
                stimme.rolloffMode = AudioRolloffMode.Linear;
            }
            if (aussehen != null) aussehen.stimme = stimme;

            // Renames the enemy to the copied or stranger name. The localized name is cleared so
            // the plain name is used.
            if (enemy.EnemyParent != null && !string.IsNullOrEmpty(SpielerName))
            {
                enemy.EnemyParent.enemyNameLocalized = null;
                enemy.EnemyParent.enemyName = SpielerName;
            }
        }

        /// <summary>
        /// Disguised means a model exists and a player is being copied.
        /// </summary>
        internal bool Getarnt => aussehen != null && vorbild != null;

        internal string? SpielerName => fremdName ?? (vorbild != null ? vorbild.playerName : null);

        /// <summary>
        /// Maps a grabbed physics object back to its mimic; returns null for non-enemies.
        /// </summary>
        internal static MimicController? Von(PhysGrabObject o)
        {
            if (o == null || !o.isEnemy) return null;
            Enemy? e = o.enemyRigidbody != null ? o.enemyRigidbody.enemy : null;
            return e != null ? e.GetComponent<MimicController>() : null;
        }

        /// <summary>
        /// Runs on every client: each machine sets its own grab profile from enttarnt. While
        /// disguised, it colours each grabbing player's grab green for 0.2 s, renewed every frame.
        /// </summary>
        void LateUpdate()
        {
            GreifbarSetzen(enttarnt);
            if (!Getarnt) return;

            // Wer ihn greift, sieht die Farbe wie bei einem Spieler
            if (greifObjekt == null && koerper != null)
                greifObjekt = koerper.GetComponentInParent<PhysGrabObject>() ?? koerper.GetComponentInChildren<PhysGrabObject>();
            if (greifObjekt == null || greifObjekt.playerGrabbing == null) return;
            foreach (var g in greifObjekt.playerGrabbing)
                if (g != null) g.OverrideColorToGreen(0.2f);
        }

        [PunRPC]
        public void SprechenRPC(int index)
        {
            // Skips a line while the previous one is still playing, or when there is no voice or
            // recorder.
            if (stimme == null || rekorder == null || stimme.isPlaying) return;
            AudioClip? clip = rekorder.Clip(index);
            if (clip == null) return;
            stimme.clip = clip;
            // With Tells on, 12% of lines are pitched noticeably low (0.78–0.86) or high
            // (1.18–1.28); otherwise pitch varies only 0.97–1.03.
            stimme.pitch = Plugin.Tells.Value && Random.value < 0.12f
                ? (Random.value < 0.5f ? Random.Range(0.78f, 0.86f) : Random.Range(1.18f, 1.28f))
                : Random.Range(0.97f, 1.03f);
            stimme.Play();
        }

        [PunRPC]
        public void MesserRPC()
        {
            enttarnt = true;
            if (aussehen != null)
            {
                aussehen.MesserZiehen(true);
                aussehen.angriffsHaltung = true;
            }
        }

        [PunRPC]
        public void VerwandelnRPC(bool an, float dauer)
        {
            if (aussehen != null) aussehen.Verwandeln(an, dauer);
        }

        [PunRPC]
        public void EntspannenRPC()
        {
            enttarnt = false;
            if (aussehen != null)
            {
                aussehen.MesserZiehen(false);
                aussehen.Verwandeln(false, 2.5f);
                aussehen.angriffsHaltung = false;
            }
        }

        [PunRPC]
        public void StichRPC(Vector3 ziel)
        {
            if (aussehen == null) return;
            if (Plugin.TongueAttack.Value) aussehen.Zunge(ziel);
            else aussehen.Stich();
        }

        Vector3 KoerperPos => koerper != null ? koerper.position : transform.position;

        // ---------- Sprengling ----------
        void SprenglingWuerfeln()
        {
            // The chance is clamped to 0..1 before the roll.
            sprengling = Random.value < Mathf.Clamp01(Plugin.ExplodeChance.Value);
            Log(sprengling ? "Ist diesmal ein SPRENGLING (explodiert statt zu beißen)." : "Ist diesmal ein Beißer.");
        }

        /// <summary>
        /// Routes a reason to strike to the explosion approach or the knife attack, depending on
        /// this round's roll.
        /// </summary>
        void Losschlagen(string grund)
        {
            if (sprengling) SprengAnlauf(grund);
            else Angreifen(grund);
        }

        void SprengAnlauf(string grund)
        {
            // Ignored if an approach or fuse is already running or the mimic has exploded.
            if (zustand == Zustand.Anschleichen || zustand == Zustand.Zuenden || explodiert) return;
            SachenLoslassen();
            KriechenAus();
            // The current companion becomes the target only if alive; ZAnschleichen checks it
            // against sight again.
            sprengZiel = begleiter != null && !begleiter.isDisabled ? begleiter : null;
            Log($"Sprengling: schleicht sich an ({grund}).");
            Wechsel(Zustand.Anschleichen);
        }

        void ZAnschleichen()
        {
            if (impuls)
            {
                impuls = false;
                pfadTimer = 0f;
                wartenBis = -1f;
                sprechTimer = Random.Range(3f, 7f);
                if (sprengZiel != null && Sieht(sprengZiel))
                {
                    sprengZielGesehen = Time.time;
                    sprengZielPos = sprengZiel.transform.position;
                }
                else
                {
                    sprengZiel = null;
                    sprengZielGesehen = Time.time;
                    // Without a visible target, it heads for the companion's last position if that
                    // sighting is under 20 s old, otherwise it stays put.
                    sprengZielPos = begleiterGesehen > 0f && Time.time - begleiterGesehen < 20f ? begleiterPos : transform.position;
                }
            }

            float tempo = Plugin.MatchPlayerSpeed.Value ? MimicAussehen.GehTempo : Plugin.PretendSpeed.Value;
            enemy.NavMeshAgent.OverrideAgent(tempo, 6f, 0.2f);

            if (duckenBis > 0f && Time.time > duckenBis)
            {
                duckenBis = -1f;
                Netz(nameof(HaltungRPC), 0, false);
            }

            if (sprengZiel != null && sprengZiel.isDisabled) sprengZiel = null;
            bool sieht = sprengZiel != null && Sieht(sprengZiel);
            if (!sieht)
            {
                // Prefers any visible player except the copy's original, and falls back to any
                // visible player.
                var neu = SichtbarerNaechster(out _, true) ?? SichtbarerNaechster(out _, false);
                if (neu != null && (sprengZiel == null || Time.time - sprengZielGesehen > 1.5f))
                {
                    sprengZiel = neu;
                    sieht = true;
                }
            }
            if (sieht)
            {
                sprengZielGesehen = Time.time;
                sprengZielPos = sprengZiel!.transform.position;
            }
            SichtLog(sprengZiel, sieht);

            // Gives up after going unseen for max(4, 2 × GiveUpTime), 50 s with defaults, if there
            // is no target, it stands on the last position, or more than 15 s have passed. With
            // the defaults the last condition is always met once the first holds.
            if (Time.time - sprengZielGesehen > Mathf.Max(4f, Plugin.GiveUpTime.Value * 2f)
                && (sprengZiel == null || Vector3.Distance(transform.position, sprengZielPos) < 1.5f || Time.time - sprengZielGesehen > 15f))
            {
                Log("Sprengling: niemanden mehr gesehen – zieht sich zurück.");
                sprengZiel = null;
                wartenBis = -1f;
                Wechsel(Zustand.Rueckzug);
                return;
            }

            float abstand = sprengZiel != null ? Vector3.Distance(transform.position, sprengZiel.transform.position) : float.MaxValue;
            // Waiting distance is at least 0.8 m. With the default 1.6 m, waiting starts within
            // 1.9 m.
            float warteAbstand = Mathf.Max(0.8f, Plugin.WaitDistance.Value);

            // Steht er neben dem Spieler, wartet er kurz und zündet dann
            if (sieht && abstand <= warteAbstand + 0.3f)
            {
                enemy.NavMeshAgent.Stop(0.2f);
                if (wartenBis < 0f)
                {
                    // Wait time is WaitTime × 0.7 to 1.35, at least 0.2 s; the default 4.5 gives
                    // 3.15 to 6.08 s.
                    wartenBis = Time.time + Mathf.Max(0.2f, Plugin.WaitTime.Value * Random.Range(0.7f, 1.35f));
                    if (Random.value < 0.3f) Ducken(Random.Range(0.25f, 0.6f));
                    Log($"Sprengling steht neben {SemiFunc.PlayerGetName(sprengZiel)} und wartet.");
                }
                Hindrehen(sprengZiel!.transform.position);
                if (Time.time >= wartenBis) Wechsel(Zustand.Zuenden);
                return;
            }

            // Stepping more than 1.5 m past the waiting distance, 3.1 m by default, cancels the
            // wait so it starts over.
            if (wartenBis > 0f && abstand > warteAbstand + 1.5f) wartenBis = -1f;

            // Runs after a sprinting target that is more than 3 m beyond the waiting distance.
            if (sieht && sprengZiel!.isSprinting && abstand > warteAbstand + 3f)
                enemy.NavMeshAgent.OverrideAgent(Mathf.Max(MimicAussehen.RennTempo, tempo * 1.6f), 10f, 0.2f);

            pfadTimer -= Time.deltaTime;
            if (pfadTimer <= 0f)
            {
                pfadTimer = 0.25f;
                enemy.NavMeshAgent.SetDestination(sieht ? sprengZiel!.transform.position : sprengZielPos);
            }
            if (sieht && abstand < 12f) Hindrehen(sprengZiel!.transform.position);

            sprechTimer -= Time.deltaTime;
            if (sprechTimer <= 0f && sieht && abstand < 12f)
            {
                sprechTimer = Random.Range(Plugin.VoiceMinPause.Value, Plugin.VoiceMaxPause.Value);
                Netz(nameof(SprechenRPC), Random.Range(0, 1000));
            }
        }

        /// <summary>
        /// Setup ends any duck, picks the fuse length and shows it on all clients, then warns
        /// nearby enemies. After that the mimic stands still until the fuse time has passed and
        /// calls Sprengen.
        /// </summary>
        void ZZuenden()
        {
            if (impuls)
            {
                impuls = false;
                zuendBeginn = Time.time;
                if (duckenBis > 0f)
                {
                    duckenBis = -1f;
                    Netz(nameof(HaltungRPC), 0, false);
                }
                // A chain delay replaces the fuse time; otherwise FuseTime is used with a 0.3 s
                // minimum.
                zuendDauer = kettenZuendung > 0f ? kettenZuendung : Mathf.Max(0.3f, Plugin.FuseTime.Value);
                Netz(nameof(ZuendenRPC), true, zuendDauer);
                Log(kettenZuendung > 0f ? "Kettenreaktion – zündet sofort!" : "Zündet!");
                kettenZuendung = 0f;
                NachbarnWarnen();
            }
            enemy.NavMeshAgent.Stop(0.2f);
            if (Time.time - zuendBeginn >= zuendDauer) Sprengen();
        }

        // Andere Gegner in der Nähe erfahren von der Zündung
        void NachbarnWarnen()
        {
            try
            {
                var gewarnt = new HashSet<EnemyHealth>();
                foreach (var col in Physics.OverlapSphere(KoerperPos, 9f, -1, QueryTriggerInteraction.Collide))
                {
                    var eh = col.GetComponentInParent<EnemyHealth>();
                    if (eh != null && eh != enemy.Health && gewarnt.Add(eh))
                        eh.gameObject.SendMessage("ZuenderZuendet", KoerperPos, SendMessageOptions.DontRequireReceiver);
                }
            }
            catch { }
        }

        /// <summary>
        /// Host only, for an armed visible Sprengling outside the hidden phases. During a running
        /// fuse it can only shorten it: with 1.5 s fuse, 0.4 s elapsed and delay 0.5, the fuse
        /// becomes 0.9 s.
        /// </summary>
        public void Kettenreaktion(float verzoegerung)
        {
            if (!Host || !sprengling || explodiert || aussehen == null) return;
            if (zustand == Zustand.Weg || zustand == Zustand.Spawn || zustand == Zustand.Lauschen || zustand == Zustand.Umzug) return;
            if (zustand == Zustand.Zuenden)
            {
                zuendDauer = Mathf.Min(zuendDauer, Time.time - zuendBeginn + verzoegerung);
                return;
            }
            SachenLoslassen();
            kettenZuendung = verzoegerung;
            Wechsel(Zustand.Zuenden);
        }

        internal bool KannKettenreaktion => sprengling && !explodiert && aussehen != null;

        /// <summary>
        /// Runs once. It cancels the valuable drop, sends the blast to all clients, ends the AI and
        /// despawns the parent 0.4 s later.
        /// </summary>
        void Sprengen()
        {
            if (explodiert) return;
            explodiert = true;
            if (enemy.Health != null) enemy.Health.spawnValuable = false;
            Netz(nameof(ExplodierenRPC), KoerperPos + Vector3.up * 0.4f, Plugin.ExplosionSize.Value, Plugin.ExplosionDamage.Value, Plugin.ExplosionEnemyDamage.Value);
            Wechsel(Zustand.Weg);
            enemy.NavMeshAgent.ResetPath();
            Log("Explodiert.");
            StartCoroutine(NachExplosionWeg());
        }

        /// <summary>
        /// If Despawn throws, it sets the spawned timer to 0 instead.
        /// </summary>
        IEnumerator NachExplosionWeg()
        {
            yield return new WaitForSeconds(0.4f);
            try
            {
                enemy.EnemyParent.Despawn();
                Log("Nach der Explosion entfernt (taucht später wieder auf).");
            }
            catch (System.Exception e)
            {
                Log("Despawn fehlgeschlagen: " + e.Message + " – versuche Timer.");
                try { enemy.EnemyParent.SpawnedTimerSet(0f); } catch { }
            }
        }

        [PunRPC]
        public void ZuendenRPC(bool an, float dauer)
        {
            enttarnt = an;
            ZuendenAnzeigen(an, dauer);
        }

        /// <summary>
        /// Always stops a running glow coroutine and the hiss first, so a repeated call restarts
        /// cleanly. When turned on, it creates the hiss source under the model on first use and
        /// starts the ramp.
        /// </summary>
        void ZuendenAnzeigen(bool an, float dauer)
        {
            if (zuendLauf != null)
            {
                StopCoroutine(zuendLauf);
                zuendLauf = null;
            }
            if (aussehen != null) aussehen.gluehen = 0f;
            if (zischen != null) zischen.Stop();
            if (!an || aussehen == null) return;

            if (zischen == null)
            {
                var go = new GameObject("MimicZischen");
                go.transform.SetParent(aussehen.transform, false);
                go.transform.localPosition = Vector3.up * 1.1f;
                zischen = go.AddComponent<AudioSource>();
                zischen.playOnAwake = false;
                zischen.loop = false;
                zischen.spatialBlend = 1f;
                zischen.dopplerLevel = 0f;
                zischen.rolloffMode = AudioRolloffMode.Linear;
                zischen.minDistance = 2f;
                zischen.maxDistance = 22f;
                zischen.outputAudioMixerGroup = mixerVorlage;
                zischen.clip = ZuendGeraeusch.Clip;
            }
            zischen.volume = Mathf.Clamp01(Plugin.FuseSoundVolume.Value);
            zuendLauf = StartCoroutine(Zuendlauf(Mathf.Max(0.2f, dauer)));
        }

        /// <summary>
        /// Ramps glow from 0.25 to 1 and hiss pitch from 0.9 to 1.35 over the fuse time, then holds
        /// for 0.5 s more.
        /// </summary>
        IEnumerator Zuendlauf(float dauer)
        {
            if (zischen != null)
            {
                zischen.time = 0f;
                zischen.pitch = 0.9f;
                zischen.Play();
            }
            for (float t = 0f; t < dauer + 0.5f; t += Time.deltaTime)
            {
                float anteil = Mathf.Clamp01(t / dauer);
                if (aussehen != null) aussehen.gluehen = 0.25f + 0.75f * anteil;
                if (zischen != null) zischen.pitch = Mathf.Lerp(0.9f, 1.35f, anteil);
                yield return null;
            }
        }

        /// <summary>
        /// Every client shows the smoke and removes the model; only the host applies damage.
        /// </summary>
        [PunRPC]
        public void ExplodierenRPC(Vector3 pos, float groesse, int schaden, int gegnerSchaden)
        {
            explodiert = true;
            if (enemy.Health != null) enemy.Health.spawnValuable = false;
            ZuendenAnzeigen(false, 0f);
            enttarnt = false;
            AussehenEntfernen();
            ExplosionsHilfe.Effekt(rauch, pos, groesse, 1.3f, 1.6f);
            if (Host) SchadenMachen(pos, schaden, gegnerSchaden);
        }

        /// <summary>
        /// Damage candidates are all players plus any found by an overlap sphere. Each uses the
        /// smallest distance among head, belly and feet. Damage falls from full to 35% at the
        /// radius: 500 at 2.5 of 5 m gives round(337.5) = 338. Knockback is 18 × a 1 → 0.4 falloff
        /// outward plus 6 upward.
        /// </summary>
        void SchadenMachen(Vector3 pos, int schaden, int gegnerSchaden)
        {
            float radius = Mathf.Max(0.5f, Plugin.ExplosionRadius.Value);
            int index = -1;
            try { index = SemiFunc.EnemyGetIndex(enemy); } catch { }

            int getroffen = 0;
            var kandidaten = new List<PlayerAvatar>();
            try
            {
                foreach (var p in SemiFunc.PlayerGetList())
                    if (p != null && !kandidaten.Contains(p)) kandidaten.Add(p);
            }
            catch { }
            try
            {
                foreach (var col in Physics.OverlapSphere(pos, radius, -1, QueryTriggerInteraction.Collide))
                {
                    var p = col.GetComponentInParent<PlayerAvatar>();
                    if (p != null && !kandidaten.Contains(p)) kandidaten.Add(p);
                }
            }
            catch { }

            foreach (var p in kandidaten)
            {
                string wer = "?";
                try { wer = p.playerName; } catch { }
                if (p.isDisabled || p.playerHealth == null) continue;

                Vector3 kopf = p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null
                    ? p.PlayerVisionTarget.VisionTransform.position
                    : p.transform.position + Vector3.up;
                Vector3 bauch = p.transform.position + Vector3.up * 0.8f;
                float abstand = Mathf.Min(Vector3.Distance(pos, kopf), Vector3.Distance(pos, bauch), Vector3.Distance(pos, p.transform.position));
                if (abstand > radius)
                {
                    Log($"Explosion: {wer} zu weit weg ({abstand:0.0} m).");
                    continue;
                }

                int dmg = Mathf.RoundToInt(schaden * Mathf.Lerp(1f, 0.35f, abstand / radius));
                try
                {
                    SpielerTreffen(p, dmg, kopf, index);
                    getroffen++;
                    Log($"Explosion: {wer} ({abstand:0.0} m) bekommt {dmg} Schaden.");
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"[Mimic] Spieler-Schaden an {wer} fehlgeschlagen: {e}");
                }
                try { Wegstossen(p, (kopf - pos).normalized * 18f * Mathf.Lerp(1f, 0.4f, abstand / radius) + Vector3.up * 6f); } catch { }
            }

            var gegner = new HashSet<EnemyHealth>();
            var koerperSchon = new HashSet<Rigidbody>();
            // Each enemy health in the sphere is handled once. An armed mimic Sprengling chains
            // with a 0.3–0.7 s delay, and an object with a ZuenderController component gets a
            // Kettenreaktion message. Any other enemy is told about the explosion first, then
            // takes damage falling from 100% to 40% by its closest point: 45 at 2.5 of 5 m gives
            // 32.
            foreach (var col in Physics.OverlapSphere(pos, radius, -1, QueryTriggerInteraction.Collide))
            {
                var eh = col.GetComponentInParent<EnemyHealth>();
                if (eh != null && eh != enemy.Health && gegner.Add(eh))
                {
                    float abstand = Vector3.Distance(pos, col.ClosestPoint(pos));
                    var anderer = eh.GetComponent<MimicController>();
                    if (anderer != null && anderer.KannKettenreaktion)
                    {
                        anderer.Kettenreaktion(Random.Range(0.3f, 0.7f));
                        Log("Kettenreaktion ausgelöst.");
                        continue;
                    }
                    if (eh.GetComponent("ZuenderController") != null)
                    {
                        eh.gameObject.SendMessage("Kettenreaktion", Random.Range(0.3f, 0.7f), SendMessageOptions.DontRequireReceiver);
                        continue;
                    }
                    try { eh.gameObject.SendMessage("ZuenderExplosion", SendMessageOptions.DontRequireReceiver); } catch { }
                    try { GegnerTreffen(eh, Mathf.RoundToInt(gegnerSchaden * Mathf.Lerp(1f, 0.4f, abstand / radius)), (col.transform.position - pos).normalized); } catch { }
                }

                var rb = col.attachedRigidbody;
                // Each non-kinematic non-player rigidbody is pushed once, with 6 × ExplosionSize
                // clamped to 2–12 (12 at the default size 2).
                if (rb != null && !rb.isKinematic && koerperSchon.Add(rb) && col.GetComponentInParent<PlayerAvatar>() == null)
                    rb.AddExplosionForce(Mathf.Clamp(6f * Plugin.ExplosionSize.Value, 2f, 12f), pos, radius, 0.6f, ForceMode.VelocityChange);
            }

            Log($"Explosion: {getroffen} Spieler und {gegner.Count} Gegner getroffen (Radius {radius:0.0} m).");
        }

        /// <summary>
        /// The local player is hurt directly; remote players through HurtOther.
        /// </summary>
        static void SpielerTreffen(PlayerAvatar p, int dmg, Vector3 zielPunkt, int index)
        {
            if (p.isLocal) p.playerHealth.Hurt(dmg, false, index, false);
            else p.playerHealth.HurtOther(dmg, zielPunkt, false, index, false);
        }

        /// <summary>
        /// Forces a tumble before pushing, so the force acts on the tumble body.
        /// </summary>
        static void Wegstossen(PlayerAvatar p, Vector3 kraft)
        {
            if (p.tumble == null) return;
            p.tumble.TumbleRequest(true, false);
            p.tumble.TumbleForce(kraft);
        }

        static void GegnerTreffen(EnemyHealth eh, int dmg, Vector3 richtung)
        {
            eh.Hurt(dmg, richtung);
        }

        // ---------- Anderen Monstern aus dem Weg gehen ----------
        EnemyParent? MonsterInNaehe(float radius, out float abstand)
        {
            abstand = float.MaxValue;
            EnemyParent? naechstes = null;
            try
            {
                var director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null) return null;
                foreach (var ep in director.enemiesSpawned)
                {
                    if (ep == null || ep == enemy.EnemyParent || !ep.Spawned || ep.Enemy == null) continue;
                    if (ep.Enemy.CurrentState == EnemyState.Despawn || ep.Enemy.GetComponent<MimicController>() != null) continue;
                    float d = Vector3.Distance(transform.position, ep.Enemy.transform.position);
                    if (d < radius && d < abstand) { abstand = d; naechstes = ep; }
                }
            }
            catch { }
            return naechstes;
        }

        /// <summary>
        /// Looks at hide triggers within 14 m and snaps each centre to the NavMesh within 1.6 m,
        /// skipping spots closer than 3.5 m to the monster. Score = distance to the companion (or
        /// self) + 0.5 × distance to self − 0.4 × min(distance to monster, 12); the lowest score
        /// wins.
        /// </summary>
        bool VersteckSuchen(Vector3 monster, out Vector3 ziel)
        {
            ziel = transform.position;
            if (VersteckMaske() == 0) return false;

            Vector3 bezug = begleiter != null && !begleiter.isDisabled ? begleiter.transform.position : transform.position;
            float beste = float.MaxValue;
            bool gefunden = false;
            var schon = new HashSet<Collider>();
            foreach (var col in Physics.OverlapSphere(transform.position, 14f, VersteckMaske(), QueryTriggerInteraction.Collide))
            {
                if (col == null || !schon.Add(col)) continue;
                if (!UnityEngine.AI.NavMesh.SamplePosition(col.bounds.center, out var hit, 1.6f, UnityEngine.AI.NavMesh.AllAreas)) continue;
                Vector3 ort = hit.position;
                float zuMir = Vector3.Distance(transform.position, ort);
                float zuMonster = Vector3.Distance(monster, ort);
                if (zuMir > 14f || zuMonster < 3.5f) continue;
                float wert = Vector3.Distance(bezug, ort) + zuMir * 0.5f - Mathf.Min(zuMonster, 12f) * 0.4f;
                if (wert < beste)
                {
                    beste = wert;
                    ziel = ort;
                    gefunden = true;
                }
            }
            return gefunden;
        }

        /// <summary>
        /// Sends the posture only on a change.
        /// </summary>
        void SelbstKriechen(bool an)
        {
            if (kriechtSelbst == an) return;
            kriechtSelbst = an;
            Netz(nameof(HaltungRPC), 3, an);
        }

        /// <summary>
        /// Returns true while hiding, which makes ZTarnen skip following. Disabling the option ends
        /// any hiding in progress.
        /// </summary>
        bool MonsterVerstecken(float gehTempo)
        {
            if (!Plugin.HideFromMonsters.Value)
            {
                if (versteckt) VersteckEnde();
                return false;
            }

            if (Time.time > monsterPruefen)
            {
                monsterPruefen = Time.time + 0.4f;
                // While hidden, the search radius grows by 5 m (7 to 12 by default), so a monster
                // at the edge does not toggle hiding on and off.
                naechstesMonster = MonsterInNaehe(versteckt ? Plugin.MonsterHideDistance.Value + 5f : Plugin.MonsterHideDistance.Value, out monsterAbstand);
            }

            if (naechstesMonster == null)
            {
                if (!versteckt) return false;
                if (monsterWegSeit < 0f) monsterWegSeit = Time.time;
                // Stays hidden for 4 s after the last monster is gone, with the timer frozen.
                if (Time.time - monsterWegSeit < 4f)
                {
                    zeit += Time.deltaTime;
                    if (!versteckZielDa || Vector3.Distance(transform.position, versteckZiel) < 1.2f) enemy.NavMeshAgent.Stop(0.2f);
                    return true;
                }
                VersteckEnde();
                return false;
            }

            monsterWegSeit = -1f;
            Vector3 monster = naechstesMonster.Enemy != null ? naechstesMonster.Enemy.transform.position : transform.position;

            // First detection drops items, ends ducking and picks a hide spot. Without one, the
            // target is 6 m away from the monster, pulled 40% toward the companion and snapped to
            // the NavMesh.
            if (!versteckt)
            {
                versteckt = true;
                versteckPfad = 0f;
                rennt = false;
                SachenLoslassen();
                if (duckenBis > 0f)
                {
                    duckenBis = -1f;
                    Netz(nameof(HaltungRPC), 0, false);
                }
                versteckZielDa = VersteckSuchen(monster, out versteckZiel);
                if (!versteckZielDa)
                {
                    Vector3 weg = transform.position - monster;
                    weg.y = 0f;
                    Vector3 ziel = transform.position + weg.normalized * 6f;
                    if (begleiter != null && !begleiter.isDisabled) ziel = Vector3.Lerp(ziel, begleiter.transform.position, 0.4f);
                    if (UnityEngine.AI.NavMesh.SamplePosition(ziel, out var hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
                    {
                        versteckZiel = hit.position;
                        versteckZielDa = true;
                    }
                }
                string monsterName = naechstesMonster.enemyName ?? naechstesMonster.name;
                Log(versteckZielDa
                    ? $"Monster „{monsterName}“ in der Nähe ({monsterAbstand:0} m) – versteckt sich ({Vector3.Distance(transform.position, versteckZiel):0} m entfernt)."
                    : $"Monster „{monsterName}“ in der Nähe – kein Versteck, duckt sich.");
            }

            zeit += Time.deltaTime;
            float rest = versteckZielDa ? Vector3.Distance(transform.position, versteckZiel) : 0f;
            // Runs to the spot and crawls at 45% speed once within 2.5 m. At the spot, or with no
            // spot, it crawls in place facing the monster.
            if (versteckZielDa && rest > 1f)
            {
                if (rest < 2.5f) SelbstKriechen(true);
                enemy.NavMeshAgent.OverrideAgent(kriechtSelbst ? gehTempo * 0.45f : Mathf.Max(MimicAussehen.RennTempo, gehTempo * 1.6f), 10f, 0.2f);
                versteckPfad -= Time.deltaTime;
                if (versteckPfad <= 0f)
                {
                    versteckPfad = 0.3f;
                    enemy.NavMeshAgent.SetDestination(versteckZiel);
                }
            }
            else
            {
                SelbstKriechen(true);
                enemy.NavMeshAgent.Stop(0.2f);
                Hindrehen(monster);
            }
            return true;
        }

        void VersteckEnde()
        {
            versteckt = false;
            versteckZielDa = false;
            monsterWegSeit = -1f;
            naechstesMonster = null;
            SelbstKriechen(false);
            kriechSpurBis = -1f;
            Log("Monster weg – kommt aus dem Versteck.");
        }

        /// <summary>
        /// Starts running while following and not crawling, when the companion sprints more than
        /// WatchDistance + 2 m away (9 m) or is beyond WatchMaxDistance + 5 m (20 m). Stops when no
        /// longer following, when crawling, within WatchDistance + 0.5 m, or when the companion is
        /// seen walking within WatchMaxDistance + 1 m.
        /// </summary>
        void HinterherRennen(float gehTempo, float abstand, bool sieht)
        {
            bool sprintet = begleiter != null && begleiter.isSprinting;
            float nah = Plugin.WatchDistance.Value;
            float weit = Plugin.WatchMaxDistance.Value;

            if (!rennt && folgt && !kriechtSelbst && (sprintet && abstand > nah + 2f || abstand > weit + 5f))
            {
                rennt = true;
                Log($"Rennt {SemiFunc.PlayerGetName(begleiter)} hinterher ({abstand:0.0} m).");
            }
            else if (rennt && (!folgt || kriechtSelbst || abstand < nah + 0.5f || !sprintet && sieht && abstand < weit + 1f))
            {
                rennt = false;
            }

            if (rennt) enemy.NavMeshAgent.OverrideAgent(Mathf.Max(MimicAussehen.RennTempo, gehTempo * 1.6f), 10f, 0.2f);
        }
    }
}
