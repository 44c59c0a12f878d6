/*
 * Plays a bundled MP3 as looping music once an object of the game's LungProp type is seen neither
 * docked nor powered, and mutes any other playing audio whose object or clip name contains
 * "meltdown". Awake reads the volume setting and starts PreloadAudio, and Update then polls every
 * frame: it finds the LungProp type once, scans its instances and starts PlayMusic on the first
 * match. While music is armed, Update stops it at once when no StartOfRound instance is found,
 * re-runs suppression every half second and fades out when the ship is leaving. The static flags
 * wasTriggered and isPlaying carry this state between Update and the coroutines, and all game
 * members are read by name through reflection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace TouhouMeltdownMusic;

[BepInPlugin("com.obdedor.touhounuclearmeltdownmusic", "Touhou Nuclear Meltdown Music", "1.0.3")]
public class Plugin : BaseUnityPlugin
{
    private static Plugin instance;
    /// <summary>
    /// Filled only by a successful PreloadAudio and stays null otherwise; PlayMusic waits on it and
    /// refuses to play unless it reports Loaded.
    /// </summary>
    private static AudioClip meltdownClip;

    /// <summary>
    /// Created lazily by the first PlayMusic on this plugin's GameObject and reused by every later
    /// trigger.
    /// </summary>
    private static AudioSource audioSource;
    private static bool isPlaying;
    /// <summary>
    /// Set on the first detected pull and left true after a fade-out, so music starts once per
    /// mission; only a missing StartOfRound or OnDestroy clears it.
    /// </summary>
    private static bool wasTriggered;

    // Config
    private static ConfigEntry<float> volumeConfig;

    private string musicPath;

    // Reflection types (found at runtime)
    private Type lungPropType;
    /// <summary>
    /// Exactly one of these two flags is set after the first search, so the assembly scan runs
    /// once; after a failure Update returns early for the rest of the plugin's life.
    /// </summary>
    private bool typesResolved;
    private bool typesFailed;

    private float suppressCheckTimer;
    /// <summary>
    /// Seconds between suppression scans, about every 30 frames at 60 fps.
    /// </summary>
    private const float SUPPRESS_INTERVAL = 0.5f;

    private void Awake()
    {
        instance = this;

        volumeConfig = Config.Bind("General", "Volume", 0.8f, "Music volume (0.0 - 1.0)");

        // The MP3 is expected in the same folder as the plugin DLL.
        string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        musicPath = Path.Combine(dllDir, "NuclearFusion.mp3");

        if (File.Exists(musicPath))
        {
            Logger.LogInfo("Found music file at " + musicPath);
            StartCoroutine(PreloadAudio());
        }
        else
        {
            Logger.LogError("Music file not found at " + musicPath);
        }

        Logger.LogInfo("Touhou Nuclear Meltdown Music v1.0.3 loaded! (polling mode, audio suppression)");
    }

    private IEnumerator PreloadAudio()
    {
        string fileUri = $"file:///{musicPath.Replace("\\", "/")}";
        using (UnityWebRequest request = UnityWebRequest.Get(fileUri))
        {
            request.downloadHandler = new DownloadHandlerAudioClip(fileUri, AudioType.MPEG);
            yield return request.SendWebRequest();

            if (request.isNetworkError || request.isHttpError)
            {
                Logger.LogError("Failed to preload audio: " + request.error);
                yield break;
            }

            meltdownClip = DownloadHandlerAudioClip.GetContent(request);
        }

        if (meltdownClip == null)
        {
            Logger.LogError("Audio clip is null after preload");
            yield break;
        }

        // Waits up to five seconds of frame time for decoding; a clip still loading after that is
        // logged as an error but kept, and PlayMusic waits on it again.
        float timeout = 5f, waited = 0f;
        while (meltdownClip.loadState == AudioDataLoadState.Loading && waited < timeout)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        if (meltdownClip.loadState == AudioDataLoadState.Loaded)
            Logger.LogInfo($"Preloaded NuclearFusion.mp3 ({meltdownClip.length}s, {meltdownClip.channels}ch)");
        else
            Logger.LogError($"Audio preload failed, state: {meltdownClip.loadState}");
    }

    private void ResolveTypes()
    {
        if (typesResolved || typesFailed) return;

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // A simple name matches only a type outside any namespace, and the first assembly that
            // has it wins.
            lungPropType = asm.GetType("LungProp");
            if (lungPropType != null) break;
        }

        if (lungPropType == null)
        {
            typesFailed = true;
            Logger.LogError("LungProp type not found!");
            return;
        }

        typesResolved = true;
        Logger.LogInfo("Types resolved successfully");
    }

    private void Update()
    {
        ResolveTypes();
        if (typesFailed) return;

        if (!wasTriggered)
        {
            var allLungs = FindObjectsOfType(lungPropType);
            if (allLungs != null)
            {
                foreach (var lung in allLungs)
                {
                    bool docked = GetBool(lung, "isLungDocked");
                    bool powered = GetBool(lung, "isLungPowered");

                    // GetBool returns false for a member it cannot find, so a lung lacking both
                    // members also passes this test.
                    if (!docked && !powered)
                    {
                        Logger.LogInfo("Apparatus pull detected! Starting music...");
                        wasTriggered = true;
                        StartCoroutine(PlayMusic());
                        break;
                    }
                }
            }
        }

        // Stop if we left the game (main menu)
        if (isPlaying || wasTriggered)
        {
            // A null StartOfRound instance is taken to mean the round is gone, so the music stops
            // at once without a fade and the trigger is re-armed for the next mission, also after
            // a fade-out has already stopped it.
            var sor = GetStartOfRound();
            if (sor == null)
            {
                Logger.LogInfo("StartOfRound gone (main menu?), stopping music.");
                if (audioSource != null) audioSource.Stop();
                isPlaying = false;
                wasTriggered = false;
                return;
            }
        }

        // Suppress other audio while playing
        if (isPlaying && audioSource != null)
        {
            // Accumulates frame time and resets on each scan, so the scan cost is paid at most
            // once per interval.
            suppressCheckTimer += Time.deltaTime;
            if (suppressCheckTimer >= SUPPRESS_INTERVAL)
            {
                suppressCheckTimer = 0f;
                SuppressOtherAudio();
            }
        }

        // Fade out when ship is leaving
        if (isPlaying && audioSource != null)
        {
            var sor = GetStartOfRound();
            if (sor != null)
            {
                // Read by reflection every frame while playing; false if the member is absent.
                bool leaving = GetBool(sor, "shipIsLeaving");
                if (leaving)
                {
                    // StartCoroutine runs FadeOutAndStop up to its first yield, clearing isPlaying
                    // before this frame ends, so later frames do not start a second fade.
                    StartCoroutine(FadeOutAndStop(2f));
                }
            }
        }
    }

    private void SuppressOtherAudio()
    {
        // Scans every loaded AudioSource on each call, which is why Update throttles it.
        var allSources = FindObjectsOfType<AudioSource>();
        if (allSources == null) return;

        foreach (var src in allSources)
        {
            if (src == null || src == audioSource) continue;
            if (!src.isPlaying) continue;

            // Names are lowered first, so the match ignores case.
            string srcName = src.gameObject != null ? src.gameObject.name.ToLower() : "";
            string clipName = src.clip != null && src.clip.name != null ? src.clip.name.ToLower() : "";

            bool isMeltdown = srcName.Contains("meltdown") || srcName.Contains("facilitymeltdown") ||
                              clipName.Contains("meltdown");

            if (isMeltdown)
            {
                // Volume and mute are both set and nothing shown restores them, so a muted source
                // stays silent after the music stops.
                src.volume = 0f;
                src.mute = true;
                Logger.LogInfo($"Suppressed FacilityMeltdown audio: {src.gameObject.name}/{clipName}");
            }
        }
    }

    private void OnDestroy()
    {
        // The flags are static and would otherwise outlive this component.
        wasTriggered = false;
        isPlaying = false;
    }

    private IEnumerator PlayMusic()
    {
        // Guards against a second start while the music is already running.
        if (isPlaying) yield break;

        // A pull seen before preload finishes waits up to ten seconds for the clip.
        float timeout = 10f, waited = 0f;
        while ((meltdownClip == null || meltdownClip.loadState == AudioDataLoadState.Loading) && waited < timeout)
        {
            waited += Time.deltaTime;
            yield return null;
        }

        if (meltdownClip == null || meltdownClip.loadState != AudioDataLoadState.Loaded)
        {
            Logger.LogError($"Cannot play: audio clip not loaded (clip null: {meltdownClip == null})");
            yield break;
        }

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            // A spatial blend of zero plays the clip as 2D sound, and priority zero is the
            // highest, so it is never culled for distance or priority.
            audioSource.spatialBlend = 0f;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            audioSource.priority = 0;
        }

        audioSource.clip = meltdownClip;
        // Starts silent so the loop below can fade it in.
        audioSource.volume = 0f;
        audioSource.Play();
        isPlaying = true;

        // Suppress any existing meltdown audio
        SuppressOtherAudio();

        Logger.LogInfo($"Playing meltdown music! (clip: {meltdownClip.length}s, {meltdownClip.channels}ch)");

        // Fade in
        float elapsed = 0f;
        // The setting is read once, so a change during play applies only to the next trigger.
        float targetVol = volumeConfig.Value;
        // Linear one-second fade: with a target of 0.8, after 0.5 s the volume is 0.4.
        while (elapsed < 1f)
        {
            elapsed += Time.deltaTime;
            if (audioSource != null)
                audioSource.volume = Mathf.Lerp(0f, targetVol, elapsed / 1f);
            yield return null;
        }
        if (audioSource != null) audioSource.volume = targetVol;
    }

    private IEnumerator FadeOutAndStop(float duration)
    {
        if (!isPlaying || audioSource == null) yield break;
        // Cleared before fading so Update stops suppression and fade checks at once.
        isPlaying = false;

        float startVol = audioSource.volume;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            if (audioSource != null)
                audioSource.volume = Mathf.Lerp(startVol, 0f, elapsed / duration);
            yield return null;
        }

        if (audioSource != null)
        {
            audioSource.Stop();
            // Restores the pre-fade volume on the stopped source; PlayMusic resets it to zero
            // before the next play anyway.
            audioSource.volume = startVol;
        }

        Logger.LogInfo("Meltdown music stopped");
    }

    // === Reflection helpers ===

    private static object GetStartOfRound()
    {
        // The assembly search is repeated on every call, and Update calls this each frame while
        // music is armed.
        Type sorType = null;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            sorType = asm.GetType("StartOfRound");
            if (sorType != null) break;
        }
        if (sorType == null) return null;

        // Looks for a public static Instance first as a property, then as a field.
        var prop = sorType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        if (prop != null) return prop.GetValue(null);

        var field = sorType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
        if (field != null) return field.GetValue(null);

        return null;
    }

    private static bool GetBool(object obj, string name)
    {
        if (obj == null) return false;
        var type = obj.GetType();
        var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        // Returns the member's value cast to bool; a non-bool member would throw here, while a
        // null object or missing member gives false.
        if (prop != null) return (bool)prop.GetValue(obj);

        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (field != null) return (bool)field.GetValue(obj);

        return false;
    }
}
