using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Sedimented;

/// <summary>
/// Her clips, read from WAV files next to the plugin DLL. A clip whose file is missing or
/// unreadable stays null, and every use checks it first.
/// </summary>
internal static class Sounds
{
    public static AudioClip Shh, Detected, Clap, Music, Hurt, Death, Teleport, Stun;

    public static IEnumerator LoadAll(string dir)
    {
        yield return Load(dir, "shh", c => Shh = c);
        yield return Load(dir, "detected", c => Detected = c);
        yield return Load(dir, "clap", c => Clap = c);
        yield return Load(dir, "music", c => Music = c);
        yield return Load(dir, "hurt", c => Hurt = c);
        yield return Load(dir, "death", c => Death = c);
        yield return Load(dir, "teleport", c => Teleport = c);
        yield return Load(dir, "stun", c => Stun = c);
    }

    private static IEnumerator Load(string dir, string file, Action<AudioClip> set)
    {
        string path = Path.Combine(dir, file + ".wav");
        using var www = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV);
        yield return www.SendWebRequest();
        // One failure only loses its own clip; the others still load.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning("sound not loaded: " + path + " (" + www.error + ")");
            yield break;
        }
        AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
        clip.name = "Sedimented " + file;
        set(clip);
        Plugin.Log.LogInfo("sound loaded: " + file + " (" + clip.length.ToString("0.0") + " s)");
    }
}
