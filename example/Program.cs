using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TouhouMeltdownMusic.Example;

// Does the host's part: loads the plugin as BepInEx's loader does, runs the engine's frames and
// plays the game's round from commands typed one a line.
public static class Program
{
    /// <summary>
    /// The fixed length of each simulated frame; for example "wait 1" runs 1 / 0.02 = 50 frames.
    /// </summary>
    private const float FrameTime = 0.02f;

    public static void Main()
    {
        var pluginObject = Load();
        var round = new List<GameObject>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An empty line splits into no words and falls to default, which prints the command
            // list.
            switch (words.Length > 0 ? words[0] : "")
            {
                case "land":
                    var ship = new GameObject("StartOfRound");
                    // The static instance stands for a landed round; "menu" sets it back to null,
                    // and "leave" writes through it.
                    StartOfRound.Instance = ship.AddComponent<StartOfRound>();
                    var apparatus = new GameObject("LungApparatus");
                    var lung = apparatus.AddComponent<LungProp>();
                    // The apparatus starts docked and powered, as at landing; "pull" clears both
                    // flags on every LungProp still live.
                    lung.isLungDocked = lung.isLungPowered = true;
                    round.AddRange(new[] { ship, apparatus });
                    break;
                case "pull":
                    foreach (var pulled in Object.FindObjectsOfType<LungProp>())
                        pulled.isLungDocked = pulled.isLungPowered = false;
                    break;
                case "meltdown":
                    // Another mod's siren, which the plugin mutes while the song plays.
                    var siren = new GameObject("FacilityMeltdownSiren");
                    var source = siren.AddComponent<AudioSource>();
                    source.clip = new AudioClip { name = "siren" };
                    source.Play();
                    round.Add(siren);
                    break;
                case "leave":
                    // With no round landed the instance is null, and this does nothing.
                    StartOfRound.Instance?.shipIsLeaving = true;
                    break;
                case "menu":
                    // Destroy takes each object out of the live list, so it drops out of the
                    // printout and compares equal to null from then on.
                    round.ForEach(Object.Destroy);
                    round.Clear();
                    StartOfRound.Instance = null;
                    break;
                case "reload":
                    // Destroying the old object takes its Plugin out of the live list, so only the
                    // new one gets Update calls.
                    Object.Destroy(pluginObject);
                    pluginObject = Load();
                    break;
                // A missing or unparsable number falls to default. The invariant culture makes
                // "0.5" parse the same in every locale, and 0.5 s becomes 25 frames.
                case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds):
                    for (int frame = 0; frame < Math.Round(seconds / FrameTime); frame++)
                        MonoBehaviour.RunFrame(FrameTime);
                    break;
                default:
                    Console.WriteLine("Commands: land, pull, meltdown, leave, menu, reload, wait SECONDS");
                    // Skips the audio printout after an unrecognised command.
                    continue;
            }

            foreach (var source in Object.FindObjectsOfType<AudioSource>())
            {
                string state = source.isPlaying ? "playing" : "stopped";
                Console.WriteLine($"  {source.gameObject.name}: {state}, volume {source.volume:0.00}{(source.mute ? ", muted" : "")}");
            }
        }
    }

    private static GameObject Load()
    {
        // The plugin's music source is looked up through this object, as the tests' Music helper
        // does.
        var pluginObject = new GameObject("BepInEx_Manager");
        pluginObject.AddComponent<Plugin>();
        return pluginObject;
    }
}
