using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

public class FaceTests
{
    private static string Eyes(GameObject model)
    {
        Renderer r = model.GetComponentsInChildren<Renderer>(true)[0];
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block, 1);
        Texture t = block.GetTexture("_BaseColorMap");
        return t != null ? t.name : null;
    }

    private static void Wait(float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end;)
            Time.RunFrame(0.02f);
    }

    [Fact]
    public void DanceShowsDanceEyesUntilTheEmoteStops()
    {
        string textures = string.Concat(new[] { "Open", "Blink", "Dance", "Point", "Dead" }.Select(n => "Texture2D MM_Link_Eyes_" + n + "\n"));
        Assets.MainAssetBundle = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(
            "Renderer MMCLink/Body SkinnedMeshRenderer MM_Link_Skin:_BaseColorMap MM_Link_Eyes:_BaseColorMap\n" + textures)));
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.gameObject.AddComponent<MRMMCLINK>();
        Wait(0.1f);
        GameObject model = player.GetComponent<MRMMCLINK>().replacementModel;
        Assert.Equal("MM_Link_Eyes_Open", Eyes(model));

        player.performingEmote = true;
        player.playerBodyAnimator = player.gameObject.AddComponent<Animator>();
        player.playerBodyAnimator.parameters = new[] { new AnimatorControllerParameter { name = "emoteNumber" } };
        player.playerBodyAnimator.SetInteger("emoteNumber", 1);
        Wait(0.1f);
        Assert.Equal("MM_Link_Eyes_Dance", Eyes(model));

        player.performingEmote = false;
        Wait(0.1f);
        Assert.Equal("MM_Link_Eyes_Open", Eyes(model));
    }
}
