using BepInEx;

namespace ModelReplacement
{
    /// <summary>
    /// The class the mod loader starts: loads the bundle and registers the body replacements, MRMMCLINK for
    /// suit "Link" and the plain variant MRMMCLINK_ for suit "Link_".
    /// </summary>
    [BepInPlugin("LinkMM", "LinkMM", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Assets.PopulateAssets();
            ModelReplacementAPI.RegisterSuitModelReplacement("Link", typeof(MRMMCLINK));
            ModelReplacementAPI.RegisterSuitModelReplacement("Link_", typeof(MRMMCLINK_));
        }
    }
}
