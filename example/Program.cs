// The example host: plays BepInEx and the game around the plugin, on the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Set by Load; every step of Run and every Frame act on this one player.
    /// </summary>
    public static PlayerControllerB Player;
    /// <summary>
    /// Where Print writes; the tests swap in a StringWriter to read the output back.
    /// </summary>
    public static TextWriter Out = Console.Out;
    /// <summary>
    /// The last Face string printed for each model, so a model's line is printed only when its face
    /// changes.
    /// </summary>
    private static readonly Dictionary<GameObject, string> shown = new Dictionary<GameObject, string>();
    /// <summary>
    /// Each audio source is printed once, on the first frame it is found playing; a source that
    /// plays again later is not printed again.
    /// </summary>
    private static readonly HashSet<AudioSource> heard = new HashSet<AudioSource>();

    public static void Main(string[] args)
    {
        Load();
        Run(args);
    }

    /// <summary>Adds the plugin to a manager object, as BepInEx does, and makes a player with an emoteNumber animator.</summary>
    public static void Load()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var body = new GameObject("Player");
        Player = body.AddComponent<PlayerControllerB>();
        Player.playerBodyAnimator = body.AddComponent<Animator>();
        // The stub's SetInteger ignores names not listed here, so without this parameter the emote
        // steps would set nothing.
        Player.playerBodyAnimator.parameters = new[] { new AnimatorControllerParameter { name = "emoteNumber" } };
    }

    /// <summary>Runs the steps: suit NAME, emote N, stop, wait SECONDS (frames of 0.02 s), die.</summary>
    public static void Run(params string[] steps)
    {
        for (int i = 0; i < steps.Length; i++)
        {
            switch (steps[i])
            {
                // A step that takes an argument consumes the next element with ++i; a missing
                // argument throws IndexOutOfRangeException.
                case "suit": ModelReplacementAPI.SetPlayerSuit(Player, steps[++i]); break;
                case "emote":
                    Player.performingEmote = true;
                    Player.playerBodyAnimator.SetInteger("emoteNumber", int.Parse(steps[++i]));
                    break;
                case "stop": Player.performingEmote = false; break;
                case "die": Player.isPlayerDead = true; break;
                case "wait":
                    // Runs 0.02 s frames until the given time is reached; the 0.001 s slack keeps
                    // float rounding from adding a frame, so wait 0.1 runs five frames.
                    for (float end = Time.time + float.Parse(steps[++i], CultureInfo.InvariantCulture); Time.time < end - 0.001f;)
                        Frame();
                    break;
                default: throw new ArgumentException("Unknown step: " + steps[i]);
            }
        }
    }

    private static void Frame()
    {
        Time.RunFrame(0.02f);
        // Null before any suit is set; the null-conditionals then give two nulls, which Where
        // drops.
        BodyReplacementBase body = Player.GetComponent<BodyReplacementBase>();
        foreach (GameObject model in new[] { body?.replacementModel, body?.replacementDeadBody }.Where(m => m != null))
        {
            string face = Face(model);
            if (!shown.TryGetValue(model, out string last) || last != face)
                Print(model.name + (model == body.replacementDeadBody ? " (dead body)" : "") + ": " + face);
            shown[model] = face;
            // Because && stops early, heard.Add runs only for sources that are playing.
            foreach (AudioSource source in model.GetComponentsInChildren<AudioSource>(true).Where(s => s.isPlaying && heard.Add(s)))
                Print(model.name + " plays " + source.clip.name + " at volume " + source.volume.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void Print(string text)
    {
        // Prefixes the time with two decimals, for example 0.10; the blink test parses this
        // prefix.
        Out.WriteLine(Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " " + text);
    }

    /// <summary>Each material slot of each renderer: the material's name, then the texture set on that slot, or "-".</summary>
    public static string Face(GameObject model)
    {
        var block = new MaterialPropertyBlock();
        var slots = new List<string>();
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = r.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // Overwrites the block with slot i's values, so one block can serve every slot.
                r.GetPropertyBlock(block, i);
                // Only the property block is read, not the material's own textures, and the first
                // texture property that has a texture set wins.
                Texture texture = materials[i].GetTexturePropertyNames().Select(block.GetTexture).FirstOrDefault(t => t != null);
                slots.Add(materials[i].name + "=" + (texture != null ? texture.name : "-"));
            }
        }
        return string.Join(", ", slots);
    }
}
