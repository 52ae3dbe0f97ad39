/*
 * Drives the plugin through the example host: each test sends Program.Run steps, then checks
 * Program.Face strings, components on the models and the lines captured in log. The constructor
 * resets the shared statics by redirecting Console and Program.Out to log, destroying the last
 * player, clearing the bundle and every dictionary held in the face controller's non-public static
 * fields, and then calling Program.Load. Dispose puts the four settings back to the values the
 * config file holds, since they sit in static fields shared by every test. Because all of this
 * state is static, the assembly attribute turns off parallel test runs. Non-public settings and
 * fields are reached by reflection with the Hidden flags.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test loads the plugin into the example host afresh, with a new player and the project's bundle, and
/// the settings as the user wrote them in BepInEx/config/LinkMM.Expressions.cfg (volume 0.5).
/// </summary>
public class FaceTests : IDisposable
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Found by name through reflection, since the tests don't refer to this type directly.
    /// </summary>
    private static readonly Type Settings = typeof(Assets).Assembly.GetType("ModelReplacement.LinkMMExpressionSettings");
    /// <summary>
    /// The face string with none of the three slots given a texture, which is what an untouched
    /// model shows.
    /// </summary>
    private const string Blank = "MM_Link_Skin=-, MM_Link_Eyes=-, MM_Link_Mouth=-";
    private readonly StringWriter log = new StringWriter();

    public FaceTests()
    {
        // Log lines from ManualLogSource go to the console, so redirecting both it and Program.Out
        // lets Count see the plugin's warnings as well as the host's prints.
        Console.SetOut(log);
        Program.Out = log;
        // Null only before the first test; the stub destroys at once and takes the object out of
        // the scene, so the old player's behaviours stop updating.
        if (Program.Player != null)
            UnityEngine.Object.Destroy(Program.Player.gameObject);
        // Cleared so that a bundle swapped in by Bundle in an earlier test doesn't remain; Load
        // has to fill it again, as the first test checks.
        Assets.MainAssetBundle = null;
        // Any static field that isn't an IDictionary gives null from the as cast and is skipped,
        // so a flag such as dumped keeps its value; the last test resets that flag itself.
        foreach (FieldInfo cache in typeof(LinkMMFaceController).GetFields(Hidden))
            (cache.GetValue(null) as IDictionary)?.Clear();
        Program.Load();
    }

    public void Dispose()
    {
        Set("enableExpressions", true);
        Set("enableBlink", true);
        Set("enableDeathSound", true);
        Set("deathVolume", 0.5f);
    }

    private static void Set(string entry, object value)
    {
        // The value must be exactly the entry's type, for example 0.5f and not 0.5, or
        // PropertyInfo.SetValue throws ArgumentException.
        object e = Settings.GetField(entry, Hidden).GetValue(null);
        e.GetType().GetProperty("Value").SetValue(e, value);
    }

    /// <summary>
    /// The component appears as soon as the suit is set, but replacementModel is filled only by its
    /// Start on the next frame, which is why every test waits after a suit step.
    /// </summary>
    private static BodyReplacementBase Body { get { return Program.Player.GetComponent<BodyReplacementBase>(); } }

    /// <summary>
    /// Null when the model carries no controller, as with suit Link_ or with expressions and the
    /// death sound both off.
    /// </summary>
    private static LinkMMFaceController Face(GameObject model) { return model.GetComponentInChildren<LinkMMFaceController>(true); }

    private static string Shows(string eyes, string mouth)
    {
        // Expected face with the skin slot left bare, for example Shows("Open", "Neutral") for the
        // idle face.
        return "MM_Link_Skin=-, MM_Link_Eyes=MM_Link_Eyes_" + eyes + ", MM_Link_Mouth=MM_Link_Mouth_" + mouth;
    }

    /// <summary>
    /// Counts the captured lines that contain the text, from both the plugin's log and the host's
    /// prints.
    /// </summary>
    private int Count(string text) { return log.ToString().Split('\n').Count(l => l.Contains(text)); }

    /// <summary>The project's bundle with one piece of text replaced, loaded in its place.</summary>
    private static void Bundle(string from, string to)
    {
        // Reads the embedded bundle as text, replaces every occurrence of from with to, and loads
        // the result in place of the bundle Load set.
        string text = new StreamReader(typeof(Assets).Assembly.GetManifestResourceStream("LinkMM.linkmmdbundle")).ReadToEnd();
        Assets.MainAssetBundle = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(text.Replace(from, to))));
    }

    [Fact]
    public void LoadRegistersBothSuitsFromTheEmbeddedBundle()
    {
        Assert.NotNull(Assets.MainAssetBundle.LoadAsset<GameObject>("MMCLink"));
        Program.Run("suit", "Link", "wait", "0.1");
        Assert.IsType<MRMMCLINK>(Body);
        Program.Run("suit", "Link_", "wait", "0.1");
        Assert.IsType<MRMMCLINK_>(Body);
    }

    [Fact]
    public void LinkGetsOneFaceControllerEvenWhenLoadedTwiceAndLinkUnderscoreNone()
    {
        Program.Run("suit", "Link_", "wait", "0.1");
        // PlaceUnderPlayer in the stub parents the clone directly to the player object.
        Assert.Same(Program.Player.gameObject, Body.replacementModel.parent);
        Assert.Null(Face(Body.replacementModel));
        Program.Run("suit", "Link", "wait", "0.1", "suit", "Link", "wait", "0.1");
        // The second suit step replaces the first body, and its model is a clone of the bundle
        // model, not a clone of a clone.
        Assert.Equal("MMCLink(Clone)", Body.replacementModel.name);
        Assert.Single(Body.replacementModel.GetComponentsInChildren<LinkMMFaceController>(true));
    }

    [Fact]
    public void EmotesShowTheirFacesAndTheEndBringsBackTheOpenFace()
    {
        Program.Run("suit", "Link", "wait", "0.1", "emote", "1", "wait", "0.1");
        Assert.Equal(Shows("Dance", "Dance"), Program.Face(Body.replacementModel));
        Program.Run("stop", "wait", "0.1", "emote", "2", "wait", "0.1");
        Assert.Equal(Shows("Point", "Point"), Program.Face(Body.replacementModel));
        Program.Run("emote", "3", "wait", "0.1");
        Assert.Equal(Shows("Open", "Neutral"), Program.Face(Body.replacementModel));
        // Emote 1 is started and then stopped, and the face must return to open eyes and a neutral
        // mouth.
        Program.Run("emote", "1", "wait", "0.1", "stop", "wait", "0.1");
        Assert.Equal(Shows("Open", "Neutral"), Program.Face(Body.replacementModel));
    }

    [Fact]
    public void RepeatedReportsOfOneEmoteAreIgnoredAndASwitchShowsTheNewFace()
    {
        Program.Run("suit", "Link", "wait", "0.1", "emote", "1", "wait", "0.1");
        Assert.Equal(1, Count("Emote iniciado (id 1)"));
        // Emote 2 comes while performingEmote is still true, so the stub raises no second
        // OnEmoteStart; the assertion still expects the pointing face.
        Program.Run("emote", "2", "wait", "0.1");
        Assert.Equal(Shows("Point", "Point"), Program.Face(Body.replacementModel));
    }

    [Fact]
    public void AnEmoteWhoseEndNeverArrivesEndsAfterHalfASecond()
    {
        Program.Run("suit", "Link", "wait", "0.1");
        // Started directly, with performingEmote never set, so OnEmoteEnd never comes; the face is
        // expected to hold through 0.5 s and revert by 0.6 s.
        Face(Body.replacementModel).StartEmote(1);
        Program.Run("wait", "0.5");
        Assert.Equal(Shows("Dance", "Dance"), Program.Face(Body.replacementModel));
        Program.Run("wait", "0.1");
        Assert.Equal(Shows("Open", "Neutral"), Program.Face(Body.replacementModel));
    }

    [Fact]
    public void IdleEyesBlinkForAFewFramesEveryTwoToSixSeconds()
    {
        // Taken before the suit step, so the 2 to 6.2 s range is measured from the start of the
        // run.
        float start = Time.time;
        Program.Run("suit", "Link", "wait", "6.2");
        string[] lines = log.ToString().Split('\n').Where(l => l.Contains("MM_Link_Eyes=")).ToArray();
        int blink = Array.FindIndex(lines, l => l.Contains("Eyes_Blink"));
        // The time is read from the two-decimal prefix that Print writes, for the first blink line
        // and for the next eye line.
        float closed = float.Parse(lines[blink].Split(' ')[0], CultureInfo.InvariantCulture), open = float.Parse(lines[blink + 1].Split(' ')[0], CultureInfo.InvariantCulture);
        Assert.InRange(closed - start, 2f, 6.2f);
        Assert.Contains("Eyes_Open", lines[blink + 1]);
        // 0.11 to 0.15 s is six or seven frames of 0.02 s.
        Assert.InRange(open - closed, 0.11f, 0.15f);
    }

    /// <summary>
    /// Emotes 1 and 2 set their own eyes and mouth, so no blink is expected; emote 3 leaves the
    /// face free.
    /// </summary>
    [Theory]
    [InlineData("1", true, false)]
    [InlineData("2", true, false)]
    [InlineData("3", true, true)]
    [InlineData("3", false, false)]
    public void BlinksOnlyWhileTheFaceIsFreeAndBlinkingIsOn(string emote, bool blinkSetting, bool blinks)
    {
        Set("enableBlink", blinkSetting);
        Program.Run("suit", "Link", "wait", "0.1", "emote", emote, "wait", "6.2");
        Assert.Equal(blinks, Count("Eyes_Blink") > 0);
    }

    [Fact]
    public void TheDeadBodyShowsTheDeadFaceAndScreamsOnce()
    {
        Program.Run("suit", "Link", "wait", "0.1", "die", "wait", "0.1");
        GameObject dead = Body.replacementDeadBody;
        // The dead body is a separate clone with a controller of its own.
        Assert.NotSame(Face(Body.replacementModel), Face(dead));
        Assert.Equal(Shows("Dead", "Dead"), Program.Face(dead));
        AudioSource scream = dead.GetComponent<AudioSource>();
        Assert.Equal("MM_Link_Death", scream.clip.name);
        Assert.Equal(0.5f, scream.volume);
        // The expected spatial settings are a fully 3D sound with linear rolloff from 4 to 45.
        Assert.Equal(new object[] { 1f, AudioRolloffMode.Linear, 4f, 45f }, new object[] { scream.spatialBlend, scream.rolloffMode, scream.minDistance, scream.maxDistance });
        Assert.Equal(1, Count("plays MM_Link_Death"));
    }

    [Fact]
    public void TheDeadFaceIsFinalAndTheScreamIsRemovedHalfASecondAfterItEnds()
    {
        Program.Run("suit", "Link", "wait", "0.1", "die", "wait", "0.1");
        GameObject dead = Body.replacementDeadBody;
        // After SetDead, emote 1 must not change the dead face, which is checked 6.3 s later.
        Face(dead).SetDead();
        Face(dead).StartEmote(1);
        Program.Run("stop", "wait", "1.8");
        // The source is still present 1.8 s after the stop step and gone 0.2 s later.
        Assert.Single(dead.GetComponentsInChildren<AudioSource>(true));
        Program.Run("wait", "0.2");
        Assert.Empty(dead.GetComponentsInChildren<AudioSource>(true));
        Program.Run("wait", "4.3");
        Assert.Equal(Shows("Dead", "Dead"), Program.Face(dead));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithExpressionsOffTheFaceStaysAndOnlyTheScreamCanPlay(bool deathSound)
    {
        Set("enableExpressions", false);
        Set("enableDeathSound", deathSound);
        Program.Run("suit", "Link", "wait", "0.1", "emote", "1", "wait", "0.1", "die", "wait", "0.1");
        Assert.Equal(Blank, Program.Face(Body.replacementModel));
        Assert.Equal(Blank, Program.Face(Body.replacementDeadBody));
        // With expressions off, the controller is still expected on both models when the death
        // sound is on, so that the scream can play.
        Assert.Equal(deathSound, Count("plays MM_Link_Death") == 1);
        Assert.Equal(deathSound, Face(Body.replacementModel) != null);
        Assert.Equal(deathSound, Face(Body.replacementDeadBody) != null);
    }

    [Fact]
    public void SettingsAreReadFromTheConfigFileAndTheVolumeKeptWithinZeroToOne()
    {
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "LinkMM.Expressions.cfg"));
        Assert.Contains("[Link]", cfg);
        foreach (string key in new[] { "Ativar expressões = true", "Ativar piscada = true", "Ativar som de morte = true", "Volume do som de morte = 0.5" })
            Assert.Contains(key, cfg);
        // 0.5 comes from the user's file; setting 5 must read back as 1.
        Assert.Equal(0.5f, Settings.GetProperty("DeathVolume", Hidden).GetValue(null));
        Set("deathVolume", 5f);
        Assert.Equal(1f, Settings.GetProperty("DeathVolume", Hidden).GetValue(null));
    }

    [Fact]
    public void WithoutMaterialNamesTheFaceIsFoundByKeywordAndItsTextureProperty()
    {
        // Renames the eye slot's material and gives it three texture properties, and moves the
        // mouth to a new MeshRenderer on child Mouth with a material named Lips, so neither part
        // can be found by its usual material name.
        Bundle("MM_Link_Eyes:_BaseColorMap MM_Link_Mouth:_BaseColorMap", "LinkEyeMat:unity_Lightmaps:_BaseMap:_MainTex\nRenderer MMCLink/Mouth MeshRenderer Lips:_BaseColorMap");
        Program.Run("suit", "Link", "wait", "0.1");
        Renderer[] renderers = Body.replacementModel.GetComponentsInChildren<Renderer>(true);
        var block = new MaterialPropertyBlock();
        renderers[0].GetPropertyBlock(block, 1);
        // renderers[0] is the model's first renderer, whose slot 1 now holds the renamed eye
        // material; the texture is expected under _MainTex, the last of its listed properties.
        Assert.Equal("MM_Link_Eyes_Open", block.GetTexture("_MainTex").name);
        renderers[1].GetPropertyBlock(block, 0);
        Assert.Equal("MM_Link_Mouth_Neutral", block.GetTexture("_BaseColorMap").name);
    }

    [Fact]
    public void ABundledMaterialIsSwappedIntoItsSlot()
    {
        // Adds a bundled material named like the Dance eye texture ahead of every AudioClip line.
        Bundle("AudioClip", "Material MM_Link_Eyes_Dance _BaseColorMap\nAudioClip");
        Program.Run("suit", "Link", "wait", "0.1", "emote", "1", "wait", "0.1");
        Material[] slots = Body.replacementModel.GetComponentInChildren<Renderer>(true).sharedMaterials;
        Assert.Same(Assets.MainAssetBundle.LoadAsset<Material>("MM_Link_Eyes_Dance"), slots[1]);
    }

    [Fact]
    public void MissingPartsAndAssetsWarnOnceAndLeaveTheModelAsItIs()
    {
        // The constructor clears only dictionaries, so the flag is reset here to let the renderer
        // dump appear again.
        typeof(LinkMMFaceController).GetField("dumped", Hidden).SetValue(null, false);
        Bundle(" MM_Link_Eyes:_BaseColorMap MM_Link_Mouth:_BaseColorMap", "");
        // Two loads of suit Link give two material warnings, while the dump naming renderer Body
        // is expected only once.
        Program.Run("suit", "Link", "wait", "0.1", "suit", "Link", "emote", "1", "wait", "0.1");
        Assert.Equal("MM_Link_Skin=-", Program.Face(Body.replacementModel));
        Assert.Equal(2, Count("[Warning:LinkMMExpressions] Material 'MM_Link_Eyes' não encontrado"));
        Assert.Equal(1, Count("Renderer 'Body'"));

        // Removes the Dance eye texture, so emote 1 keeps the open eyes while the mouth still
        // changes; the warning is expected once across two emotes.
        Bundle("Texture2D MM_Link_Eyes_Dance\n", "");
        Program.Run("stop", "suit", "Link", "wait", "0.1", "emote", "1", "wait", "0.1", "stop", "wait", "0.1", "emote", "1", "wait", "0.1");
        Assert.Equal(Shows("Open", "Dance"), Program.Face(Body.replacementModel));
        Assert.Equal(1, Count("[Warning:LinkMMExpressions] Nem material nem textura 'MM_Link_Eyes_Dance'"));
    }
}
