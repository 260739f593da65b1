using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SpellStone.Game;

/// Music and sound effects. Music lives on a `Music` bus, sound on a `SFX` bus, so
/// one fader controls each and nothing else.
///
/// Pauses with the game, scene cues included.
public partial class AudioService : Node
{
    private readonly List<AudioStreamPlayer> pool = new();
    private readonly List<AudioStreamPlayer> sceneCues = new();
    private readonly Dictionary<string, AudioStream?> streams = new();
    private readonly Dictionary<string, List<double>> recent = new();
    private readonly RandomNumberGenerator rng = new();

    private AudioStreamPlayer musicA = null!, musicB = null!;
    private Tween? musicTween;
    private string? currentMusic;
    private int nextVoice;
    private bool introPlayed;
    private string introThen = "home";

    private const int Voices = 20;
    private const int MaxSameSound = 3;

    public override void _Ready()
    {
        // Pausable, so pooled voices and music stop with the game tree's pause.
        ProcessMode = ProcessModeEnum.Pausable;
        EnsureBus("Music");
        EnsureBus("SFX");
        for (var i = 0; i < Voices; i++)
        {
            var p = new AudioStreamPlayer { Bus = "SFX" };
            AddChild(p);
            pool.Add(p);
        }
        musicA = new AudioStreamPlayer { Bus = "Music", VolumeDb = -80f };
        musicB = new AudioStreamPlayer { Bus = "Music", VolumeDb = -80f };
        AddChild(musicA);
        AddChild(musicB);
    }

    /// Stops everything now. Scene changes pull a node out of the tree immediately,
    /// so an in-flight tween or detached player would keep the old scene's sound
    /// going over the new one.
    public void Silence()
    {
        // Clearing the stream as well as stopping keeps the next Play or crossfade from resuming
        // old audio.
        foreach (var p in pool.Concat(sceneCues).Append(musicA).Append(musicB))
        { p.Stop(); p.Stream = null; }
        // A crossfade still running would stop the player the next Music call starts.
        musicTween?.Kill();
        // Forgetting the current track lets the next Music call start even if it repeats the old
        // name.
        currentMusic = null;
    }

    /// Bus indices must be stable across launches, so new buses are appended and
    /// never reordered.
    private static void EnsureBus(string name)
    {
        if (AudioServer.GetBusIndex(name) >= 0) return;
        // The new bus goes at the end, so its index is BusCount - 1.
        AudioServer.AddBus();
        var i = AudioServer.BusCount - 1;
        AudioServer.SetBusName(i, name);
        AudioServer.SetBusSend(i, "Master");
    }

    public void Apply(Meta.Settings settings)
    {
        var music = AudioServer.GetBusIndex("Music");
        var sfx = AudioServer.GetBusIndex("SFX");
        // Volumes at or below 0.01 mute the bus outright instead of relying on a very low dB
        // value.
        AudioServer.SetBusMute(music, !settings.Music || settings.MusicVolume <= 0.01f);
        AudioServer.SetBusMute(sfx, !settings.Sfx || settings.SfxVolume <= 0.01f);
        // Clamped to 0.01 so LinearToDb never gets zero; 0.01 maps to -40 dB and 1 to 0 dB.
        AudioServer.SetBusVolumeDb(music, Mathf.LinearToDb(Math.Clamp(settings.MusicVolume, 0.01f, 1f)));
        AudioServer.SetBusVolumeDb(sfx, Mathf.LinearToDb(Math.Clamp(settings.SfxVolume, 0.01f, 1f)));
    }

    // ---- Sound effects ---------------------------------------------------

    /// Plays a registered sound. Unregistered names are silent because the event
    /// vocabulary is richer than the ear budget needs; see
    /// `audio/source_assets/manifest.md`.
    public void Play(string name, float volumeDb = 0f, float pitchVariance = 0.06f,
                     float minInterval = 0f, int maxConcurrent = 0)
    {
        var stream = Stream($"res://audio/sfx/{name}.ogg") ?? Stream($"res://audio/sfx/{name}.wav");
        if (stream == null) return;
        var now = Time.GetTicksMsec() / 1000.0;
        if (!recent.TryGetValue(name, out var times)) recent[name] = times = new List<double>();
        // Keeps at least 0.12 s of history so MaxSameSound caps bursts; e.g. three hits of one
        // name within 0.12 s drop a fourth.
        times.RemoveAll(t => now - t > Math.Max(0.12, minInterval));
        if (times.Count >= MaxSameSound || times.Count > 0 && now - times[^1] < minInterval) return;
        // Compares by stream, so the cap counts only voices playing this exact sound.
        if (maxConcurrent > 0 && pool.Count(p => p.Playing && p.Stream == stream) >= maxConcurrent) return;
        times.Add(now);
        var voice = pool[nextVoice];
        // Round-robin voice choice: with 20 voices the 21st sound cuts off the oldest, still
        // playing or not.
        nextVoice = (nextVoice + 1) % pool.Count;
        voice.Stream = stream;
        voice.VolumeDb = volumeDb;
        // The default 0.06 gives a pitch between 0.94 and 1.06 to avoid identical repeats.
        voice.PitchScale = 1f + rng.RandfRange(-pitchVariance, pitchVariance);
        voice.Play();
    }

    /// A one-shot tied to a scene's lifetime rather than the shared pool, for the
    /// significant moments a scene wants to punctuate (splash, enthronement) that a
    /// pooled voice could steal or that needs to start slightly after `_Ready`.
    public AudioStreamPlayer? PlaySceneCue(Node owner, string name, float volumeDb = -10f)
    {
        if (Stream($"res://audio/sfx/{name}.ogg") is not { } stream) return null;
        var player = new AudioStreamPlayer
        {
            Name = "SceneCue", Stream = stream, Bus = "SFX",
            VolumeDb = volumeDb, ProcessMode = ProcessModeEnum.Pausable
        };
        owner.AddChild(player);
        sceneCues.Add(player);
        // Unregistering on tree exit keeps Silence from touching players freed with their scene.
        player.TreeExiting += () => sceneCues.Remove(player);
        player.Play();
        return player;
    }

    private AudioStream? Stream(string path)
    {
        if (streams.TryGetValue(path, out var s)) return s;
        s = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
        // Misses are cached as null too, so a missing file is checked only once per path.
        return streams[path] = s;
    }

    // ---- Music -----------------------------------------------------------

    /// The opening story-book page: a crisp lead-in that hands off to whatever the
    /// next screen plays, slightly before the track ends so there is no silence.
    public void Intro(string then)
    {
        if (introPlayed)
        {
            // Don't restart on a settings return, but don't strand the caller on
            // intro either: that caller has nothing else to call.
            if (currentMusic == "intro") { introThen = then; return; }
            // Later calls switch straight to the requested track instead of replaying the intro.
            Music(then);
            return;
        }
        introThen = then;
        introPlayed = true;
        Music("intro", fade: 0.05f, loop: false);
        var length = Stream("res://audio/music/intro.ogg")?.GetLength() ?? 0;
        // Only hands off if nothing else has taken over the music since.
        GetTree().CreateTimer(Math.Max(0.5, length - 1.5)).Timeout += () =>
        { if (currentMusic == "intro") Music(introThen, 2.5f); };
    }

    /// Crossfades to a named track; calling the current name again is a no-op.
    public void Music(string name, float fade = 1.2f, bool loop = true)
    {
        // The map screen shares the home track.
        if (name == "map") name = "home";
        // Set before loading, so a missing track still counts as current and repeated calls don't
        // refade.
        if (currentMusic == name) return;
        currentMusic = name;
        var next = Stream($"res://audio/music/{name}.ogg") ?? Stream($"res://audio/music/{name}.wav");
        // If neither player is playing, B fades in and A is the source.
        var from = musicA.Playing ? musicA : musicB;
        var to = from == musicA ? musicB : musicA;
        // A crossfade still running is dropped, so its callback cannot stop the player this call
        // starts; the fade below takes over from the volumes it reached.
        musicTween?.Kill();
        var tween = musicTween = CreateTween().SetParallel();
        if (from.Playing) tween.TweenProperty(from, "volume_db", -60f, fade);
        if (next != null)
        {
            // Loop mode is set on the shared cached resource, so it applies to every later use of
            // that track.
            if (next is AudioStreamWav wav) wav.LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled;
            if (next is AudioStreamOggVorbis ogg) ogg.Loop = loop;
            to.Stream = next;
            to.VolumeDb = -60f;
            to.Play();
            tween.TweenProperty(to, "volume_db", -8f, fade);
        }
        // The callback runs after both parallel fades, stopping the old player only once it is
        // silent.
        tween.Chain().TweenCallback(Callable.From(() => { if (from != to) from.Stop(); }));
    }
}
