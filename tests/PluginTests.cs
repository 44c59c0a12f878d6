using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin and the stand-ins keep static state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouhouMeltdownMusic.Tests;

// Joins the plugin as the example does: a GameObject with Plugin, the game's stand-in objects and
// frames of 0.02 s run by the stand-in's frame method.
public class PluginTests : IDisposable
{
    /// <summary>
    /// The song sits next to the plugin's assembly; the log assertions check this exact path.
    /// </summary>
    private static readonly string Song = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "NuclearFusion.mp3");
    private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "com.obdedor.touhounuclearmeltdownmusic.cfg");

    private readonly byte[] song = File.ReadAllBytes(Song);
    /// <summary>
    /// Null records that no config existed, so Dispose deletes whatever the test caused to be
    /// written.
    /// </summary>
    private readonly string config = File.Exists(Config) ? File.ReadAllText(Config) : null;
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly List<GameObject> made = new List<GameObject>();
    private GameObject plugin;

    public PluginTests()
    {
        Console.SetOut(log);
    }

    public void Dispose()
    {
        // The made objects include the plugin's object, so no Plugin from this test keeps getting
        // Update calls in the next one.
        made.ForEach(Object.Destroy);
        StartOfRound.Instance = null;
        Console.SetOut(console);
        // This is restored after every test because some tests delete the song or overwrite it
        // with text.
        File.WriteAllBytes(Song, song);
        if (config == null) File.Delete(Config);
        else File.WriteAllText(Config, config);
    }

    [Fact]
    public void Load_WritesDefaultVolumeAndPreloadsSong()
    {
        // Deleting the config first makes the plugin write its default volume.
        File.Delete(Config);
        Load();
        Assert.Contains("Volume = 0.8", File.ReadAllText(Config));
        Assert.Contains("Found music file at " + Song, log.ToString());
        Assert.Matches(@"Preloaded NuclearFusion\.mp3 \(3\.\d+s, 2ch\)", log.ToString());
    }

    [Fact]
    public void Load_WithoutSong_ReportsItMissing()
    {
        File.Delete(Song);
        Load();
        Assert.Contains("Music file not found at " + Song, log.ToString());
    }

    [Fact]
    public void Load_OfNoMp3_FailsAndPullPlaysNothing()
    {
        File.WriteAllText(Song, "not an mp3");
        Load();
        Land(docked: false, powered: false);
        // This gives 5 frames, enough for a pull to be seen if the clip had loaded.
        Run(0.1f);
        Assert.Contains("Audio preload failed, state: Failed", log.ToString());
        Assert.Contains("Cannot play: audio clip not loaded (clip null: False)", log.ToString());
        Assert.Null(Music());
    }

    [Fact]
    public void Pull_StartsMusicOnceLoopingOnPluginObject()
    {
        Load();
        Land(docked: false, powered: false);
        Run(0.5f);
        var music = Music();
        Assert.True(music.isPlaying);
        Assert.True(music.loop);
        Assert.Equal(0f, music.spatialBlend);
        // Splitting on the message gives one more part than it has occurrences, so one part after
        // Skip(1) means the pull was logged once across all 25 frames while the apparatus stayed
        // out.
        Assert.Single(log.ToString().Split("Apparatus pull detected!").Skip(1));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Pull_OfDockedOrPoweredApparatus_DoesNothing(bool docked, bool powered)
    {
        Load();
        Land(docked, powered);
        Run(0.5f);
        Assert.DoesNotContain("Apparatus pull detected!", log.ToString());
        Assert.Null(Music());
    }

    [Fact]
    public void Music_FadesInToVolumeReadFromExistingConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.WriteAllText(Config, "[General]\nVolume = 0.5\n");
        Load();
        Land(docked: false, powered: false);
        Run(0.5f);
        // At 0.5 s the fade toward 0.5 is only partway, and after 1 s more it must sit exactly on
        // the configured value.
        Assert.InRange(Music().volume, 0.1f, 0.4f);
        Run(1f);
        Assert.Equal(0.5f, Music().volume);
    }

    [Fact]
    public void Music_SuppressesOnlyMeltdownSources()
    {
        Load();
        var siren = Source("FacilityMeltdownSiren", "siren");
        var radio = Source("Radio", "song");
        Land(docked: false, powered: false);
        Run(0.1f);
        Assert.True(siren.mute);
        Assert.Equal(0f, siren.volume);
        // A siren started later is caught by the check every 0.5 s, here by its clip's name.
        var alarm = Source("Speaker", "MeltdownAlarm");
        Run(0.6f);
        Assert.True(alarm.mute);
        // The radio's object and clip names hold nothing about a meltdown, so its mute and volume
        // stay as set.
        Assert.False(radio.mute);
        Assert.Equal(1f, radio.volume);
    }

    [Fact]
    public void ShipLeaving_FadesOutAndStops()
    {
        Load();
        Land(docked: false, powered: false);
        // 1.5 s lets the fade-in finish before the ship leaves.
        Run(1.5f);
        StartOfRound.Instance.shipIsLeaving = true;
        Run(1f);
        Assert.True(Music().isPlaying);
        Assert.InRange(Music().volume, 0.2f, 0.6f);
        Run(1.1f);
        Assert.False(Music().isPlaying);
        // After the stop the volume reads 0.8, the default config value, not the faded-out level.
        Assert.Equal(0.8f, Music().volume);
        Assert.Contains("Meltdown music stopped", log.ToString());
        // The menu after the fade-out re-arms the trigger, so the next round's pull plays again.
        StartOfRound.Instance = null;
        Run(0.02f);
        Land(docked: false, powered: false);
        Run(0.1f);
        Assert.True(Music().isPlaying);
    }

    [Fact]
    public void MainMenu_StopsAtOnceAndRearms()
    {
        Load();
        Land(docked: false, powered: false);
        Run(0.5f);
        // Clearing the instance stands for going back to the main menu; one frame later the music
        // must already be stopped, with no fade.
        StartOfRound.Instance = null;
        Run(0.02f);
        Assert.False(Music().isPlaying);
        Land(docked: false, powered: false);
        Run(0.1f);
        Assert.True(Music().isPlaying);
    }

    [Fact]
    public void Unload_LetsNextPluginPlayOnPull()
    {
        Load();
        Land(docked: false, powered: false);
        Run(0.5f);
        // The apparatus stays pulled, so the freshly loaded plugin detects the pull again. Music()
        // then finds the new plugin's source because Load reassigns the plugin field.
        Object.Destroy(plugin);
        Load();
        Run(0.1f);
        Assert.True(Music().isPlaying);
    }

    private void Load()
    {
        plugin = Make("BepInEx_Manager");
        plugin.AddComponent<Plugin>();
        Run(0.1f);
    }

    private void Land(bool docked, bool powered)
    {
        // Dispose sets this static instance back to null so the next test starts at the menu.
        StartOfRound.Instance = Make("StartOfRound").AddComponent<StartOfRound>();
        var lung = Make("LungApparatus").AddComponent<LungProp>();
        lung.isLungDocked = docked;
        lung.isLungPowered = powered;
    }

    private AudioSource Source(string name, string clip)
    {
        var source = Make(name).AddComponent<AudioSource>();
        source.clip = new AudioClip { name = clip };
        // The source is already playing before any pull, as a siren would be when the music
        // starts.
        source.Play();
        return source;
    }

    private GameObject Make(string name)
    {
        var gameObject = new GameObject(name);
        made.Add(gameObject);
        return gameObject;
    }

    // The plugin's own source, null while it has none.
    private AudioSource Music() => Object.FindObjectsOfType<AudioSource>().SingleOrDefault(s => s.gameObject == plugin);

    private static void Run(float seconds)
    {
        // This uses the same rounding as the example, so 0.5 s runs 25 frames and 0.02 s runs one.
        for (int frame = 0; frame < Math.Round(seconds / 0.02f); frame++)
            MonoBehaviour.RunFrame(0.02f);
    }
}
