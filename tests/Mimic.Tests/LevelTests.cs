/*
 * Exercises the Mimic in a hosted level: each test starts one with Game.NewLevel, which restores
 * every plug-in setting to its default, seeds Random with 3 and clears the log, so settings
 * changed afterwards hold for that test only. The Mimic is spawned at (20,0,36), and Until
 * advances the host in 0.1 s frames until zustand or a printed line shows the expected step. The
 * asserts read the logged RPCs, sounds and effects, the players' health and positions in the
 * world. Disguised brings a Mimic through listening into Tarnen, the starting point of most tests,
 * and a few tests call RPC methods directly to check one effect alone.
 */
using GameHost;
using UnityEngine;
using static Mimic.Tests.Game;

namespace Mimic.Tests;

// The Mimic in a level, through the host.
public class LevelTests
{
    /// <summary>
    /// Bob at (34,0,34) is about 36 units from Cara and 40 from Alice, who stand 4.5 apart, so he
    /// is the player picked and his 1 s of talk is what gets heard; ExplodeChance of 1 or 0 fixes
    /// the kind, and near waits until some player is within 7 units.
    /// </summary>
    static MimicController Disguised(bool exploder = false, bool near = true)
    {
        NewLevel(Three);
        Plugin.ListenTime.Value = 1f;
        Plugin.ExplodeChance.Value = exploder ? 1f : 0f;
        var m = Spawn(new Vector3(20, 0, 36));
        Until(() => m.zustand == MimicController.Zustand.Lauschen, 3f);
        Host.Talk(Player("Bob"), 1f);
        Until(() => m.zustand == MimicController.Zustand.Tarnen, 10f);
        if (near) Until(() => Game.Level.Players.Any(p => Vector3.Distance(p.transform.position, m.transform.position) < 7f), 30f);
        return m;
    }

    [Fact]
    public void Spawn_picks_the_lonely_player_and_tells_all_clients()
    {
        NewLevel(Three);
        var m = Spawn(new Vector3(20, 0, 36));
        Until("Lauscht jetzt Bob.", 3f);
        Assert.True(Logged("RPC VorbildRPC(" + Player("Bob").photonView.ViewID + ", -1) -> All"));
        Assert.Equal(MimicController.Zustand.Lauschen, m.zustand);
    }

    [Fact]
    public void Listening_records_the_players_voice_and_a_known_voice_shortens_it()
    {
        NewLevel(("Bob", new Vector3(34, 0, 34)));
        // An unknown voice is listened to for 6 s and a recorded one for 2 s; a RespawnTime of 1
        // brings the killed Mimic back inside the 5 s wait below.
        Plugin.ListenTime.Value = 6f;
        Plugin.ListenTimeRepeat.Value = 2f;
        Plugin.RespawnTime.Value = 1f;
        var m = Spawn(new Vector3(20, 0, 36));
        Until("Lauscht 6 s.", 3f);
        Host.Talk(Player("Bob"), 2f);
        Until("Aufnahme: 1 Sätze, 2.0 s", 3f);
        Assert.Equal(MimicController.Zustand.Lauschen, m.zustand);
        // Two seconds of talk make exactly one recorded segment on Bob's voice source.
        Assert.Single(Player("Bob").voiceChat.audioSource.GetComponent<StimmRekorder>().abschnitte);
        m.enemy.Health.Hurt(999, Vector3.forward);
        Until("Lauscht 2 s (Stimme schon bekannt", 5f);
    }

    [Fact]
    public void Moving_in_appears_out_of_sight_near_the_others_as_the_player()
    {
        var m = Disguised(near: false);
        Assert.True(Logged("Ist diesmal ein Beißer."));
        Assert.True(Logged("Taucht bei den anderen Spielern auf"));
        Assert.True(Logged("RPC ZeigenRPC() -> All"));
        float near = Mathf.Min(Vector3.Distance(m.transform.position, Player("Alice").transform.position), Vector3.Distance(m.transform.position, Player("Cara").transform.position));
        // 8 to 22 units from the nearer of Alice and Cara means near the group but not on top of
        // it.
        Assert.InRange(near, 8f, 22f);
        Assert.Equal("Bob", m.enemy.EnemyParent.enemyName);
        // SingleOrDefault throws on more than one active look, so together with NotNull this
        // asserts exactly one.
        Assert.NotNull(Resources.FindObjectsOfTypeAll<MimicAussehen>().SingleOrDefault(a => a.gameObject.activeInHierarchy));
    }

    [Fact]
    public void Disguise_follows_crawls_along_speaks_then_morphs_and_attacks()
    {
        var m = Disguised();
        Plugin.MorphTime.Value = 1f;
        Host.Talk(Player("Bob"), 2f);
        Until("Sieht Cara");
        var cara = Player("Cara");
        // A crawling Cara should be followed at a crawl; the 90 s wait below covers the speaking
        // that comes before the morph.
        cara.isCrawling = true;
        Until(() => Vector3.Distance(m.transform.position, cara.transform.position) < 5f);
        Until("Kriecht Cara hinterher.", 5f);
        Until("sound: MimicStimme plays");
        Until("RPC VerwandelnRPC(True, 1) -> All", 90f);
        Until("state -> Angriff", 3f);
    }

    [Fact]
    public void Attack_stabs_gives_up_when_players_escape_and_starts_over_invisible()
    {
        var m = Disguised();
        m.enemy.Health.Hurt(10, Vector3.forward);
        Until("Sticht ", 20f);
        Assert.True(Logged(" 100 -> 65"));
        var p = m.transform.position;
        // Sends every player to the corner of the 0 to 40 square opposite the Mimic: a Mimic at
        // (12,0,30) sends them to (38,0,2).
        foreach (var player in Game.Level.Players) player.transform.position = new Vector3(p.x < 20 ? 38 : 2, 0, p.z < 20 ? 38 : 2);
        Until("Spieler sind entkommen – zieht sich zurück.", 3f);
        Until("RPC VerschwindenRPC() -> All", 20f);
        Until("Lauscht jetzt", 5f);
    }

    [Fact]
    public void Stun_waits_and_a_hit_while_disguised_unmasks_it()
    {
        var m = Disguised();
        m.enemy.GetComponent<EnemyStateStunned>().Set(1f);
        Until(() => m.zustand == MimicController.Zustand.Betaeubt, 1f);
        // The hit during the stun is logged, the state stays Betaeubt for the next 0.5 s, and the
        // knife comes out within 2 s once the 1 s stun ends.
        m.enemy.Health.Hurt(10, Vector3.forward);
        Assert.True(Logged("Getroffen, während er betäubt ist"));
        Host.Frames(0.5f);
        Assert.Equal(MimicController.Zustand.Betaeubt, m.zustand);
        Until("Zieht das Messer (wurde verletzt).", 2f);
    }

    [Fact]
    public void Exploder_sneaks_up_ignites_and_blows_up_players_enemies_and_a_second_exploder()
    {
        var m = Disguised(exploder: true);
        // ExplodeChance is still 1, so this second Mimic is an exploder too and can be set off in
        // a chain reaction.
        var other = Spawn(new Vector3(20, 0, 36));
        Until(() => other.zustand == MimicController.Zustand.Tarnen, 10f);
        Until(() => Vector3.Distance(other.transform.position, m.transform.position) < 12f, 30f);
        // One point of damage to each sets them off; victim is taken as the player nearest to m
        // before the blast moves anyone.
        m.enemy.Health.Hurt(1, Vector3.forward);
        other.enemy.Health.Hurt(1, Vector3.forward);
        Until("Sprengling steht neben", 30f);
        var victim = Game.Level.Players.OrderBy(p => Vector3.Distance(p.transform.position, m.transform.position)).First();
        Until(() =>
        {
            // The second exploder is teleported next to m on every frame until m reaches Zuenden,
            // so it is inside the blast when m goes off.
            other.enemy.EnemyTeleported(m.transform.position + Vector3.right);
            return m.zustand == MimicController.Zustand.Zuenden;
        }, 5f);
        // This Runner, placed on m, must lose health to the blast, next to the victim's pushed
        // Rigidbody and m ending despawned.
        var monster = Game.Level.Spawn(Assets.Runner, m.transform.position);
        Until("sound: MimicZischen plays \"ZuenderZischen\"", 1f);
        Assert.True(Logged("Ein Zünder zündet in der Nähe – rennt weg."));
        Until("Explodiert.", 3f);
        Assert.True(Logged("Explosion: " + victim.playerName));
        Assert.True(monster.Enemy.Health.healthCurrent < 100);
        Assert.True(Logged("Kettenreaktion ausgelöst."));
        Assert.NotEqual(Vector3.zero, victim.GetComponent<Rigidbody>().velocity);
        Until("Nach der Explosion entfernt", 1f);
        Assert.False(m.enemy.EnemyParent.Spawned);
    }

    [Fact]
    public void Death_smokes_removes_the_look_and_despawns_until_the_capped_respawn()
    {
        var m = Disguised();
        Plugin.RespawnTime.Value = 5f;
        m.enemy.Health.Hurt(999, Vector3.forward);
        Host.Frames(0.2f);
        Assert.True(Logged("effect: explosion at"));
        Assert.Empty(Resources.FindObjectsOfTypeAll<MimicAussehen>());
        Assert.False(m.enemy.EnemyParent.Spawned);
        // DespawnedTimer should read RespawnTime to within 0.2 after 0.2 s of frames, and the
        // Mimic must be back within 6 s.
        Assert.Equal(5f, m.enemy.EnemyParent.DespawnedTimer, 0.2f);
        Until(() => m.enemy.EnemyParent.Spawned, 6f);
    }

    [Fact]
    public void Look_follows_the_body_walks_moves_the_jaw_and_draws_the_knife()
    {
        var m = Disguised();
        Plugin.TongueAttack.Value = false;
        var look = Resources.FindObjectsOfTypeAll<MimicAussehen>().Single();
        Until(() => look.tempo > 1f, 20f);
        Assert.True(look.animator.GetBool("Moving"));
        var body = m.koerper.position;
        // Only x and z are compared: horizontally, the look stays within 0.5 of koerper.
        Assert.True(new Vector2(look.transform.position.x - body.x, look.transform.position.z - body.z).magnitude < 0.5f);
        var jaw = look.kiefer.localRotation;
        // Calling the RPC methods directly on this instance runs what each client runs: the jaw
        // moves, the knife shows and the morph sound plays.
        m.SprechenRPC(0);
        Host.Frames(0.5f);
        Assert.NotEqual(jaw, look.kiefer.localRotation);
        m.MesserRPC();
        Assert.True(look.messer.gameObject.activeSelf);
        m.VerwandelnRPC(true, 1f);
        Host.Frames(0.2f);
        Assert.True(Logged("sound: MimicVerwandlungTon plays \"MimicVerwandlung\""));
    }

    [Fact]
    public void Target_is_a_dead_player_when_allowed_and_a_stranger_with_few_players()
    {
        // Three rounds: with defaults, one of three spawns copies the disabled Cara; with
        // CopyDeadPlayers off, no VorbildRPC names her view id within 2 s; with two players and
        // FakeCharacter on, it appears as a stranger.
        NewLevel(Three);
        Player("Cara").isDisabled = true;
        for (int i = 0; i < 3; i++) Spawn(new Vector3(20, 0, 36));
        Until("Macht den toten Spieler Cara nach.", 3f);

        NewLevel(Three);
        Plugin.CopyDeadPlayers.Value = false;
        Player("Cara").isDisabled = true;
        for (int i = 0; i < 3; i++) Spawn(new Vector3(20, 0, 36));
        Host.Frames(2f);
        Assert.False(Logged("toten Spieler"));
        Assert.DoesNotContain(Game.Log, l => l.Contains("RPC VorbildRPC(" + Player("Cara").photonView.ViewID + ","));

        NewLevel(("Alice", new Vector3(6, 0, 6)), ("Bob", new Vector3(34, 0, 34)));
        Plugin.FakeCharacter.Value = true;
        Spawn(new Vector3(20, 0, 36));
        Until("Nur 2 Spieler – erscheint als fremder Spieler", 3f);
    }

    [Fact]
    public void Attack_gives_up_after_GiveUpTime_without_sight()
    {
        var m = Disguised();
        m.enemy.Health.Hurt(1, Vector3.forward);
        Until(() => m.zustand == MimicController.Zustand.Angriff, 1f);
        float start = Time.time;
        Until(() =>
        {
            // Repeated on every frame so the players stay crawling 12 units away whatever the
            // Mimic does; the window of 4.9 to 5.6 s expects the GiveUpTime that NewLevel restored
            // to be about 5 s, with the frame steps as slack.
            foreach (var p in Game.Level.Players)
            {
                p.isCrawling = true;
                p.transform.position = m.transform.position + new Vector3(12, 0, 0);
            }
            return m.zustand != MimicController.Zustand.Angriff;
        }, 8f);
        Assert.True(Logged("Niemanden mehr gesehen – zieht sich zurück."));
        Assert.InRange(Time.time - start, 4.9f, 5.6f);
    }

    [Fact]
    public void Explosion_damage_falls_off_with_distance_to_the_radius()
    {
        NewLevel(("Alice", new Vector3(10, 0, 10)), ("Bob", new Vector3(12.5f, 0, 10)), ("Cara", new Vector3(16, 0, 10)));
        var m = Spawn(new Vector3(20, 0, 36));
        Host.Frames(0.2f);
        // Health of 300 keeps every player alive, so each loss counts in full: Alice is 0.4 from
        // the blast point, Bob about 2.53 and Cara about 6.01, and they must lose 110 to 120, 70
        // to 80 and nothing.
        foreach (var p in Game.Level.Players) p.playerHealth.health = 300;
        m.ExplodierenRPC(new Vector3(10, 0.4f, 10), 1.6f, 120, 150);
        int Lost(string who) => 300 - Player(who).playerHealth.health;
        Assert.InRange(Lost("Alice"), 110, 120);
        Assert.InRange(Lost("Bob"), 70, 80);
        Assert.Equal(0, Lost("Cara"));
    }

    [Fact]
    public void Respawn_wait_is_capped_at_RespawnTime_and_zero_keeps_the_games_wait()
    {
        var m = Disguised(near: false);
        Plugin.RespawnTime.Value = 0f;
        // With RespawnTime 0 the game's own wait, over 40 s here, stands; with 5 it is cut to 5,
        // less the 0.2 s already run, hence 4.7 to 5.
        m.enemy.Health.Hurt(999, Vector3.forward);
        Host.Frames(0.2f);
        Assert.True(m.enemy.EnemyParent.DespawnedTimer > 40f);

        m = Disguised(near: false);
        Plugin.RespawnTime.Value = 5f;
        m.enemy.Health.Hurt(999, Vector3.forward);
        Host.Frames(0.2f);
        Assert.InRange(m.enemy.EnemyParent.DespawnedTimer, 4.7f, 5f);
    }
}
