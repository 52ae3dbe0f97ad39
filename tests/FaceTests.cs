using System;
using System.IO;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test loads the plugin into the example host afresh, with a new player and the project's bundle.</summary>
public class FaceTests
{
    private readonly StringWriter log = new StringWriter();

    public FaceTests()
    {
        Console.SetOut(log);
        Program.Out = log;
        if (Program.Player != null)
            UnityEngine.Object.Destroy(Program.Player.gameObject);
        Assets.MainAssetBundle = null;
        Program.Load();
    }

    private static GameObject Model { get { return Program.Player.GetComponent<BodyReplacementBase>().replacementModel; } }

    private static string Shows(string eyes, string mouth)
    {
        return "MM_Link_Skin=-, MM_Link_Eyes=MM_Link_Eyes_" + eyes + ", MM_Link_Mouth=MM_Link_Mouth_" + mouth;
    }

    [Fact]
    public void DanceShowsDanceEyesUntilTheEmoteStops()
    {
        Program.Run("suit", "Link", "wait", "0.1", "emote", "1", "wait", "0.1");
        Assert.Equal(Shows("Dance", "Dance"), Program.Face(Model));
        Program.Run("stop", "wait", "0.1");
        Assert.Equal(Shows("Open", "Neutral"), Program.Face(Model));
    }
}
