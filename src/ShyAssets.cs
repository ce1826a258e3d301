/*
 * Loads his sounds from OGG files in the sounds folder next to the plugin and reads textures from
 * resources embedded in the assembly. LoadSounds resets the load state and starts a coroutine that
 * loads the twelve clips one after another into static fields. A missing or failed file is logged
 * and leaves its field null, so any code playing these clips has to cope with null.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ShyGuy;

/// <summary>
/// His sounds, loaded as OGG files from the mod's sounds folder, and the
/// textures embedded in the assembly.
/// </summary>
internal static class ShyAssets
{
    public static AudioClip? Crying, DocileToRage, RageLoop,
        RageToDocile, Jumpscare,
        EnragingTarget, EnragingNonTarget,
        ChaseTarget, ChaseNonTarget, Hit, Hurt, Killed;

    /// <summary>
    /// Starting at -100 keeps Loading false before LoadSounds is ever called, since the elapsed
    /// time is already over 100 seconds.
    /// </summary>
    private static float loadStarted = -100f;
    private static bool loadDone;

    /// <summary>The file's own bytes, to hand to the texture loader.</summary>
    public static byte[] Embedded(string name)
    {
        // Resource names are prefixed with the assembly's namespace, so Texture("x.png") looks up
        // "ShyGuy.x.png".
        using var stream = typeof(ShyAssets).Assembly.GetManifestResourceStream("ShyGuy." + name);
        if (stream == null)
            throw new FileNotFoundException("Embedded resource missing: " + name);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static Texture2D Texture(string name)
    {
        // The 2x2 size is a placeholder; LoadImage replaces it with the decoded image's size and
        // pixels.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "ShyGuy " + name };
        t.LoadImage(Embedded(name));
        t.wrapMode = TextureWrapMode.Repeat;
        // Keeps Resources.UnloadUnusedAssets from freeing the texture while nothing references it.
        t.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    /// <summary>
    /// True only within 15 seconds of the start and before completion: started at 10 s and
    /// unfinished, it is true at 20 s and false at 26 s.
    /// </summary>
    public static bool Loading =>
        Time.realtimeSinceStartup - loadStarted < 15f && !loadDone;

    public static void LoadSounds(MonoBehaviour host)
    {
        loadStarted = Time.realtimeSinceStartup;
        loadDone = false;
        host.StartCoroutine(LoadAll());
    }

    private static IEnumerator LoadAll()
    {
        var dir = Path.Combine(Plugin.Folder, "sounds");
        // Each yield waits for the previous file to finish, so the clips load in this order, one
        // at a time.
        yield return Load(dir, "crying.ogg", c => Crying = c);
        yield return Load(dir, "sl_docile_to_rage.ogg", c => DocileToRage = c);
        yield return Load(dir, "sl_rage_loop.ogg", c => RageLoop = c);
        yield return Load(dir, "sl_rage_to_docile.ogg", c => RageToDocile = c);
        yield return Load(dir, "sl_target_jumpscare.ogg", c => Jumpscare = c);
        yield return Load(dir, "sl_enraging_target.ogg", c => EnragingTarget = c);
        yield return Load(dir, "sl_enraging_nontarget.ogg", c => EnragingNonTarget = c);
        yield return Load(dir, "sl_chase_target.ogg", c => ChaseTarget = c);
        yield return Load(dir, "sl_chase_nontarget.ogg", c => ChaseNonTarget = c);
        yield return Load(dir, "sl_hit.ogg", c => Hit = c);
        yield return Load(dir, "sl_hurt.ogg", c => Hurt = c);
        yield return Load(dir, "sl_killed.ogg", c => Killed = c);
        loadDone = true;
        // Count(c => c) relies on Unity's implicit bool conversion for objects, so it counts only
        // the clips that loaded.
        Plugin.Log.LogDebug("Sounds loaded: " +
                            new[] { Crying, DocileToRage, RageLoop, RageToDocile, Jumpscare,
                                EnragingTarget, EnragingNonTarget, ChaseTarget, ChaseNonTarget, Hit, Hurt, Killed }
                                .Count(c => c) + " of 12.");
    }

    private static IEnumerator Load(string dir, string file, System.Action<AudioClip?> set)
    {
        var path = Path.Combine(dir, file);
        if (!File.Exists(path))
        {
            Plugin.Log.LogWarning("Sound missing: " + path);
            yield break;
        }

        // A file URI with forward slashes lets the web request read a local path on Windows too.
        using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS);
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning("Could not load " + file + ": " + req.error);
            yield break;
        }

        var clip = DownloadHandlerAudioClip.GetContent(req);
        clip.name = "ShyGuy " + file;
        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        set(clip);
    }
}
