/*
 * Turns simulation events and game-state calls into sound. One-shot effects go through fixed-size
 * pools of players, one pool per mixer bus, plus a single priority player for cues that must not
 * be dropped. Looping music, ambience and engine players run alongside and are crossfaded every
 * frame in _Process. Loaded streams live in a static cache shared by every director, so Prewarm
 * and ClearCache affect all instances. _Ready must run before any cue method, because it creates
 * the players and pools those methods index into.
 */
using Godot;
using Stormbreak.Core.Sim;
using Stormbreak.Game.Flow;
using System.Collections.Generic;

namespace Stormbreak.Game.Presentation;

// All mixer buses are created in code by AudioSetup.
public partial class AudioDirector : Node
{
    // One music set per theater of conflict; set before the director enters the tree.
    public Biome Biome { get; set; } = Biome.Tropical;

    /// <summary>
    /// Static cache keyed by full resource path and shared by Sfx, Music and Looped, so every
    /// player using a file holds the same stream object. Only ClearCache empties it.
    /// </summary>
    private static readonly Dictionary<string, AudioStream> Streams = new();
    /// <summary>
    /// Keyed by the names passed to AddPool ("weapons", "impacts", "ui"); Play with any other name
    /// throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Pool> _pools = new();

    public bool AmbienceEnabled { get; set; } = true;
    /// <summary>
    /// Counts pooled voices only, recounted each frame in _Process. The priority, music, ambience
    /// and engine players are not included.
    /// </summary>
    public int VoicesPlaying { get; private set; }
    /// <summary>
    /// A single player on the Impacts bus that sits outside every pool, so Take never hands it out.
    /// </summary>
    private AudioStreamPlayer _priority;

    // Music and ambience players, faded from the present situation.
    private AudioStreamPlayer _musicCalm, _musicIntense, _musicVictory;
    /// <summary>
    /// Swapped into _musicIntense when the non-looping boss intro finishes.
    /// </summary>
    private AudioStream _bossLoop;
    private AudioStreamPlayer _ambCalm, _ambStorm, _engine, _thunder;
    /// <summary>
    /// RequestIntense sets _intense and _pendingIntense together. _victory only ever becomes true.
    /// </summary>
    private bool _intense, _pendingIntense, _victory;
    /// <summary>
    /// Each blend runs 0..1. _Process eases the music and victory blends, while SetStorm writes the
    /// storm blend directly.
    /// </summary>
    private float _musicBlend, _stormBlend, _victoryBlend;
    private int _playerShotThrottle;
    /// <summary>
    /// Flipped on each player shot, so the two gun samples alternate.
    /// </summary>
    private bool _altShot;

    private static AudioStream Sfx(string name)
    {
        string path = "res://Audio/Sfx/" + name + ".ogg";
        if (!Streams.TryGetValue(path, out AudioStream s)) Streams[path] = s = GD.Load<AudioStream>(path);
        return s;
    }

    private static AudioStream Music(string name, bool loop)
    {
        string path = "res://Audio/Music/" + name + ".ogg";
        // Loop is written on the cached instance on every call, so the latest caller's flag
        // applies to every player sharing that track.
        if (!Streams.TryGetValue(path, out AudioStream s)) Streams[path] = s = GD.Load<AudioStreamOggVorbis>(path);
        ((AudioStreamOggVorbis)s).Loop = loop;
        return s;
    }

    public override void _Ready()
    {
        // The buses must exist before any player is assigned to one.
        AudioSetup.EnsureBuses();
        Prewarm();
        // Every simultaneous voice a bus may carry, each with its own instance.
        AddPool("weapons", AudioSetup.Weapons, 6);
        AddPool("impacts", AudioSetup.Impacts, 8);
        AddPool("ui", AudioSetup.UI, 2);
        _priority = Player(AudioSetup.Impacts);

        _musicCalm = Player(AudioSetup.Music);
        _musicIntense = Player(AudioSetup.Music);
        _musicVictory = Player(AudioSetup.Music);
        _thunder = Player(AudioSetup.Ambience);
        _ambCalm = Player(AudioSetup.Ambience);
        _ambStorm = Player(AudioSetup.Ambience);
        _engine = Player(AudioSetup.Engines);

        // The calm track starts at once and keeps looping.
        _musicCalm.Stream = Music(Biome.Music, loop: true);
        // Without an intro, the intense player loops the boss music directly. With one, it plays
        // the intro once, and the Finished handler switches to the loop.
        if (Biome.BossIntro == null)
            _musicIntense.Stream = Music(Biome.BossMusic, loop: true);
        else
        {
            _musicIntense.Stream = Music(Biome.BossIntro, loop: false);
            _bossLoop = Music(Biome.BossMusic, loop: true);
            // After the swap the stream stays _bossLoop, so a later RequestIntense(true) resumes
            // the loop rather than replaying the intro.
            _musicIntense.Finished += () =>
            {
                _musicIntense.Stream = _bossLoop;
                _musicIntense.Play();
            };
        }
        _ambCalm.Stream = Looped("amb_calm");
        _ambStorm.Stream = Looped("amb_storm");
        _engine.Stream = Looped("engine_loop");

        // _musicIntense is not started here; RequestIntense starts it. _Process overwrites these
        // volumes on the first frame.
        _musicIntense.VolumeDb = -80f;
        _ambStorm.VolumeDb = -80f;
        // SetEngine eases from this starting level.
        _engine.VolumeDb = -18f;
        _musicCalm.Play();
        _ambCalm.Play();
        _ambStorm.Play();
        _engine.Play();
    }

    private static AudioStream Looped(string name)
    {
        // The cast requires this effect to be Ogg Vorbis.
        var s = (AudioStreamOggVorbis)Sfx(name);
        s.Loop = true;
        return s;
    }

    /// <summary>
    /// Seconds timestamp of the last EnemyHit that actually sounded.
    /// </summary>
    private double _lastHit;

    private AudioStreamPlayer Player(string bus)
    {
        // Parenting the player under the director lets _ExitTree reach it through GetChildren.
        var player = new AudioStreamPlayer { Bus = bus };
        AddChild(player);
        return player;
    }

    private void AddPool(string name, string bus, int count)
    {
        var pool = new Pool();
        // Each voice is a separate player, so up to count sounds overlap on the bus.
        for (int i = 0; i < count; i++) pool.Voices.Add(Player(bus));
        _pools[name] = pool;
    }

    private void Play(string pool, AudioStream stream, float db = 0f, float pitch = 1f, bool steal = false)
    {
        // Take returns an idle voice if one exists. Otherwise, with steal it cuts off a voice in
        // rotation; without steal it returns null.
        AudioStreamPlayer player = _pools[pool].Take(steal);
        if (player == null) return; // a burst yields rather than stealing the surviving voices
        player.Stream = stream;
        player.VolumeDb = db;
        player.PitchScale = pitch;
        player.Play();
    }

    // Destruction and boss cues never lose to ambient combat traffic.
    private void PlayPriority(AudioStream stream, float db = 0f, float pitch = 1f)
    {
        // Assigning a stream and calling Play restarts the one priority player, cutting off any
        // cue it was still playing.
        _priority.PitchScale = pitch;
        _priority.Stream = stream;
        _priority.VolumeDb = db;
        _priority.Play();
    }

    public void Touchdown()
    {
        // The priority clank is layered with two stolen impact voices at low pitch.
        PlayPriority(Sfx("clank"), -2f, 0.55f);
        Play("impacts", Sfx("hit_wood"), -6f, 0.6f, steal: true);
        Play("impacts", Sfx("hit_2"), -8f, 0.7f, steal: true);
    }
    public void Whoosh() => Play("weapons", Sfx("roll"), -4f, 0.8f, steal: true);
    public void UiClick() => Play("ui", Sfx("ui_click"), -8f, steal: true);
    public void Thunder(float db)
    {
        // About a 35% chance of the near variant.
        _thunder.Stream = Sfx(GD.Randf() < 0.35f ? "thunder_near" : "thunder");
        // There is only one thunder player, so a new strike restarts it.
        _thunder.VolumeDb = db - 3f;
        _thunder.PitchScale = (float)GD.RandRange(0.85, 1.08);
        _thunder.Play();
    }

    // The victory cue stands clear of the calm/intense pair and is started only once.
    public void Victory()
    {
        // Because the flag is never cleared, every later call returns here.
        if (_victory) return;
        _victory = true;
        _musicVictory.Stream = Music("victory", loop: true);
        // It starts silent. _Process raises it over about 1.8 s while scaling calm and intense
        // down by the same blend.
        _musicVictory.VolumeDb = -80f;
        _musicVictory.Play();
    }

    public void Handle(in GameEvent e, MissionSession s)
    {
        // One random pitch of ±7% per event, shared by every layer of that event.
        float pitch = (float)GD.RandRange(0.93, 1.07);
        switch (e.Type)
        {
            case GameEventType.PlayerFired:
                _altShot = !_altShot;
                // When e.A is 1 the shot plays at -15 dB with pitch ×0.9; otherwise at -16 dB with
                // ×1.05. Stealing keeps player shots from being dropped.
                Play("weapons", Sfx(_altShot ? "gun_player" : "gun_player2"), e.A == 1 ? -15f : -16f,
                    pitch * (e.A == 1 ? 0.9f : 1.05f), steal: true);
                break;
            case GameEventType.EnemyFired:
                // Enemy shots do not steal, so they are dropped while all six weapon voices are
                // busy.
                Play("weapons", Sfx("gun_enemy"), e.Surface ? -12f : -14f, pitch * (e.Surface ? 0.7f : 0.85f), steal: false);
                break;
            case GameEventType.EnemyHit:
                // Hits arriving within 55 ms of the previous one are not repeated.
                double now = Time.GetTicksMsec() / 1000.0;
                // For example, a sounded hit at 10.000 s followed by one at 10.040 s is skipped. A
                // skip leaves _lastHit unchanged, so the window counts from the last audible hit.
                if (now - _lastHit < 0.055) break;
                _lastHit = now;
                // Randi() % 4 gives 0..3, selecting hit_1..hit_4.
                AudioStream impact = Sfx($"hit_{1 + (GD.Randi() % 4)}");
                if (e.Surface)
                {
                    Play("impacts", impact, -11f, pitch * 0.85f);
                    Play("impacts", Sfx("hit_wood"), -17f, pitch);
                }
                else Play("impacts", impact, -10f, pitch * (0.95f + 0.1f * (float)GD.Randf()));
                break;
            case GameEventType.ArmourDeflect:
                Play("impacts", Sfx($"ricochet_{1 + (GD.Randi() % 3)}"), -10f, pitch);
                break;
            case GameEventType.EnemyDestroyed:
                // Branch order: surface targets first, then EffectSize.Medium or larger, then
                // everything smaller.
                if (e.Surface)
                {
                    // A water surface overturns in white water and hull collapse, not a fireball.
                    Play("impacts", Sfx("explode_boat"), -3f, pitch, steal: true);
                    Play("impacts", Sfx("splash"), -10f, pitch);
                }
                else if (e.Size >= EffectSize.Medium)
                {
                    // Gun cruisers break up with a deep hull-rupture report above the fire.
                    Play("impacts", Sfx("explode_ship"), -2f, pitch * 0.85f, steal: true);
                    Play("impacts", Sfx("explosion_big"), -8f, pitch * 0.8f);
                }
                else Play("impacts", Sfx("explode_plane"), -4f, pitch * 1.05f, steal: true);
                break;
            case GameEventType.PlayerDestroyed:
                PlayPriority(Sfx("explode_huge"), 2f, 0.95f);
                Play("impacts", Sfx("explode_ship"), -4f, 0.8f, steal: true);
                break;
            case GameEventType.BossDefeated:
                PlayPriority(Sfx("explode_huge"), 3f, 0.8f);
                Play("impacts", Sfx("explosion_big"), -4f, 0.6f, steal: true);
                break;
            case GameEventType.PlayerHit:
                PlayPriority(Sfx("player_hit"), -3f, pitch);
                Play("impacts", Sfx("clank"), -6f, 0.8f, steal: true);
                break;
            case GameEventType.RollStarted:
                Play("weapons", Sfx("roll"), -7f, pitch, steal: true);
                break;
            case GameEventType.PickupCollected:
                Play("ui", Sfx("pickup"), -6f, steal: true);
                break;
            // Other BossWarning events match no case and stay silent. This guard reads s.Boss, so
            // the session must supply one.
            case GameEventType.BossWarning when e.A == -1 && s.Boss.Phase == BossPhase.Arrival:
                PlayPriority(Sfx("alarm"), 2f, 1f);
                break;
            case GameEventType.BossPhaseChanged:
                // e.A carries the phase as an integer.
                var phase = (BossPhase)e.A;
                if (phase == BossPhase.Arrival) RequestIntense(true);
                // All other phases leave the music state as it is.
                if (phase == BossPhase.Defeat || phase == BossPhase.Escaping) RequestIntense(false);
                break;
        }
    }

    public void RequestIntense(bool intense)
    {
        // A request for the current state is ignored.
        if (intense == _pendingIntense) return;
        _pendingIntense = _intense = intense;
        // Only the incoming track is started. The outgoing one keeps sounding until _Process
        // finishes the fade and stops it.
        if (intense && !_musicIntense.Playing) _musicIntense.Play();
        if (!intense && !_musicCalm.Playing) _musicCalm.Play();
    }

    public void SetEngine(float throttle, bool alive)
    {
        // Throttle 0..1 maps to -17..-10 dB, so 0.5 gives -13.5 dB. A dead player targets -80 dB.
        float db = alive ? Mathf.Lerp(-17f, -10f, throttle) : -80f;
        // Each call closes 10% of the gap, so volume changes glide rather than jump.
        _engine.VolumeDb = Mathf.Lerp(_engine.VolumeDb, db, 0.1f);
        // The pitch target runs from 0.92 at zero throttle to 1.10 at full.
        _engine.PitchScale = Mathf.Lerp(_engine.PitchScale, 0.92f + throttle * 0.18f, 0.08f);
    }

    // 0..1 storm intensity drives the calm/storm ambience blend.
    public void SetStorm(float storm) => _stormBlend = storm;

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // Moving by dt/2.5 per frame makes a full calm-to-intense crossfade take 2.5 s.
        _musicBlend = Mathf.MoveToward(_musicBlend, _intense ? 1f : 0f, dt / 2.5f);
        _victoryBlend = Mathf.MoveToward(_victoryBlend, _victory ? 1f : 0f, dt / 1.8f);
        float battle = 1f - _victoryBlend;
        // Max floors the gain at 0.0001 (-80 dB) so LinearToDb never sees zero. The -4 dB is
        // shared headroom.
        _musicCalm.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, (1f - _musicBlend) * battle)) - 4f;
        _musicIntense.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, _musicBlend * battle)) - 4f;
        if (_victory) _musicVictory.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, _victoryBlend)) - 4f;
        // A fully faded track is stopped, and RequestIntense restarts it when needed.
        if (_musicBlend >= 1f && _musicCalm.Playing) _musicCalm.Stop();
        if (_musicBlend <= 0f && _musicIntense.Playing) _musicIntense.Stop();
        // Disabling ambience drops both beds to the floor level while they keep running.
        float ambLevel = AmbienceEnabled ? 1f : 1e-4f;
        _ambCalm.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, (1f - _stormBlend) * ambLevel)) - 4f;
        // The storm bed sits 5 dB below the calm bed at equal blend.
        _ambStorm.VolumeDb = Mathf.LinearToDb(Mathf.Max(0.0001f, _stormBlend * ambLevel)) - 9f;

        int playing = 0;
        foreach (Pool pool in _pools.Values)
            foreach (AudioStreamPlayer v in pool.Voices)
                if (v.Playing) playing++;
        VoicesPlaying = playing;
    }

    public static void ClearCache()
    {
        // After this, the next Sfx or Music call reloads the file.
        foreach (AudioStream stream in Streams.Values) stream.Dispose();
        Streams.Clear();
    }

    /// <summary>
    /// Stops each child player and clears its stream, so none of them keeps holding a cached
    /// stream.
    /// </summary>
    public override void _ExitTree()
    {
        // Stop every voice and release its stream.
        foreach (Node child in GetChildren())
            if (child is AudioStreamPlayer player) { player.Stop(); player.Stream = null; }
    }

    // Pull every sound-effect file into memory before the first contact, so no weapon report
    // parses its container during combat.
    public static void Prewarm()
    {
        // Names not listed here, such as engine_loop and every music track, load on first use
        // instead.
        var all = new[] {
            "explosion_big","hit_1","hit_2","hit_3","hit_4","hit_wood",
            "ricochet_1","ricochet_2","ricochet_3","clank","splash",
            "gun_player","gun_player2","gun_enemy",
            "explode_plane","explode_boat","explode_ship","explode_huge","alarm","roll","pickup","ui_click",
            "thunder","thunder_near","player_hit","amb_calm","amb_storm" };
        // Only the cache fill matters, so the result is discarded.
        foreach (string name in all) _ = Sfx(name);
    }

    /// <summary>
    /// A fixed set of players for one bus, which hands out idle voices first and steals in rotation
    /// when asked.
    /// </summary>
    private sealed class Pool
    {
        public readonly List<AudioStreamPlayer> Voices = new();
        /// <summary>
        /// Rotation index for stealing.
        /// </summary>
        private int _next;

        public AudioStreamPlayer Take(bool steal)
        {
            // The first idle voice in list order wins.
            foreach (AudioStreamPlayer voice in Voices)
                if (!voice.Playing) return voice;
            if (!steal) return null;
            // The index advances before use, so with six voices successive steals take 1, 2, 3, 4,
            // 5, 0.
            _next = (_next + 1) % Voices.Count;
            return Voices[_next];
        }
    }
}
