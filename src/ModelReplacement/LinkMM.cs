/*
 * Swaps a player's body for a model from an embedded asset bundle and drives that model's face:
 * the eye and mouth textures change for two emotes, for death and for idle blinking, and a one-off
 * 3D death cry plays. The settings class binds four config entries once, in its static
 * constructor, and every check reads their live values. The body replacement class adds or finds
 * the face controller and forwards emote and death events to it. The controller also polls the
 * player's emote state each frame, so it works without those events. Assets.PopulateAssets must
 * have loaded the bundle before any model, material, texture or clip is loaded.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ModelReplacement
{
    internal static class LinkMMExpressionSettings
    {
        internal static readonly ManualLogSource Log;
        private static readonly ConfigEntry<bool> enableExpressions;
        private static readonly ConfigEntry<bool> enableBlink;
        private static readonly ConfigEntry<bool> enableDeathSound;
        private static readonly ConfigEntry<float> deathVolume;

        /// <summary>
        /// Runs once, before first use of any member. The config file is created under the BepInEx
        /// config folder, and the volume entry is limited to the range 0 to 1.
        /// </summary>
        static LinkMMExpressionSettings()
        {
            Log = BepInEx.Logging.Logger.CreateLogSource("LinkMMExpressions");
            ConfigFile config = new ConfigFile(Path.Combine(Paths.ConfigPath, "LinkMM.Expressions.cfg"), true);
            enableExpressions = config.Bind<bool>("Link", "Ativar expressões", true, "Liga/desliga a troca de expressão do rosto (apontar, dançar, morrer).");
            enableBlink = config.Bind<bool>("Link", "Ativar piscada", true, "Liga/desliga a piscada quando o Link está parado.");
            enableDeathSound = config.Bind<bool>("Link", "Ativar som de morte", true, "Liga/desliga o grito do Link quando ele morre.");
            deathVolume = config.Bind<float>("Link", "Volume do som de morte", 1f, new ConfigDescription("Volume do grito (0 a 1).", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// These read the entry's current value on every call, so config changes made at runtime
        /// take effect at the next check.
        /// </summary>
        internal static bool Expressions { get { return enableExpressions.Value; } }
        internal static bool Blink { get { return enableBlink.Value; } }
        internal static bool DeathSoundEnabled { get { return enableDeathSound.Value; } }
        internal static float DeathVolume { get { return deathVolume.Value; } }
    }

    public class MRMMCLINK : BodyReplacementBase
    {
        /// <summary>
        /// The face controller is added only when expressions or the death sound are enabled, and
        /// only if the model lacks one, so a model that already carries one does not get a second.
        /// A missing asset is returned as null unchanged.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel()
        {
            GameObject model = Assets.MainAssetBundle.LoadAsset<GameObject>("MMCLink");
            if (model != null
                && (LinkMMExpressionSettings.Expressions || LinkMMExpressionSettings.DeathSoundEnabled)
                && model.GetComponent<LinkMMFaceController>() == null)
            {
                model.AddComponent<LinkMMFaceController>();
            }
            return model;
        }

        /// <summary>
        /// The emote id is forwarded unchanged. The controller ignores a repeat of the emote it is
        /// already showing, so this event and its own polling can both report the same start.
        /// </summary>
        protected override void OnEmoteStart(int emoteId)
        {
            LinkMMFaceController face = this.GetFace(this.replacementModel);
            if (face != null)
            {
                face.StartEmote(emoteId);
            }
        }

        protected override void OnEmoteEnd()
        {
            LinkMMFaceController face = this.GetFace(this.replacementModel);
            if (face != null)
            {
                face.EndEmote();
            }
        }

        /// <summary>
        /// The dead body is a separate object from the live model, so it needs its own controller,
        /// and one is added there when missing. Nothing happens when both expressions and the death
        /// sound are turned off.
        /// </summary>
        protected override void OnDeath()
        {
            if (this.replacementDeadBody == null)
                return;

            if (!LinkMMExpressionSettings.Expressions && !LinkMMExpressionSettings.DeathSoundEnabled)
                return;

            LinkMMFaceController face = this.GetFace(this.replacementDeadBody);
            if (face == null)
            {
                face = this.replacementDeadBody.AddComponent<LinkMMFaceController>();
            }
            face.SetDead();
        }

        /// <summary>
        /// Searches the object and its inactive children. On first find, it links the controller to
        /// the PlayerControllerB on this object so the controller's per-frame polling can run.
        /// Returns null for a null object or when no controller exists.
        /// </summary>
        private LinkMMFaceController GetFace(GameObject obj)
        {
            if (obj == null)
                return null;
            LinkMMFaceController component = obj.GetComponentInChildren<LinkMMFaceController>(true);
            if (component != null && component.Player == null)
            {
                component.Player = this.GetComponent<GameNetcodeStuff.PlayerControllerB>();
            }
            return component;
        }
    }

    /// <summary>
    /// Face driver for one model. The face state lives in isDead, isEmoting and emoteId, and
    /// ApplyCurrentFace maps that state to assets. Blinking changes only the eyes and is paused
    /// while the face is locked or dead.
    /// </summary>
    public class LinkMMFaceController : MonoBehaviour
    {
        public GameNetcodeStuff.PlayerControllerB Player;

        private const string EyesMaterialName = "MM_Link_Eyes";
        private const string MouthMaterialName = "MM_Link_Mouth";
        private const string EyesKeyword = "eye";
        private const string MouthKeyword = "mouth";
        private const string TextureProperty = "_BaseColorMap";
        private const string EyesOpen = "MM_Link_Eyes_Open";
        private const string EyesBlink = "MM_Link_Eyes_Blink";
        private const string EyesPoint = "MM_Link_Eyes_Point";
        private const string EyesDance = "MM_Link_Eyes_Dance";
        private const string EyesDead = "MM_Link_Eyes_Dead";
        private const string MouthNeutral = "MM_Link_Mouth_Neutral";
        private const string MouthPoint = "MM_Link_Mouth_Point";
        private const string MouthDance = "MM_Link_Mouth_Dance";
        private const string MouthDead = "MM_Link_Mouth_Dead";
        private const string DeathClipName = "MM_Link_Death";

        /// <summary>
        /// Last player state seen by PollPlayer, which reacts only when either of these values
        /// changes.
        /// </summary>
        private bool lastPerforming;
        private int lastNumber;
        /// <summary>
        /// animChecked makes the animator parameter lookup happen once, and hasEmoteNumber holds
        /// its result.
        /// </summary>
        private bool animChecked;
        private bool hasEmoteNumber;
        private bool deathSoundPlayed;

        private bool partsSearched;
        private bool isEmoting;
        private bool isDead;
        private bool isBlinking;
        private int emoteId;
        private float nextBlinkTime;
        private float blinkEndTime;
        /// <summary>
        /// Static, so the renderer dump after a failed part search happens at most once per
        /// process, across all controllers.
        /// </summary>
        private static bool dumped;

        /// <summary>
        /// A controller added by OnDeath may already have run SetDead before this. In that case
        /// EnsureParts is skipped as already searched and the dead face is applied again; the blink
        /// timer is set, but Update returns early.
        /// </summary>
        private void Start()
        {
            if (Player == null)
                Player = GetComponentInParent<GameNetcodeStuff.PlayerControllerB>(true);
            EnsureParts();
            ApplyCurrentFace();
            ScheduleNextBlink();
        }

        /// <summary>
        /// Emote 1 (dance) and emote 2 (point) have their own eyes, so blinking is held off. Any
        /// other emote id shows the normal face and keeps blinking.
        /// </summary>
        private bool FaceLocked { get { return isEmoting && (emoteId == 1 || emoteId == 2); } }

        private void Update()
        {
            if (isDead)
                return;

            if (Player != null)
                PollPlayer();

            // Fallback for a missed end. It covers an emote started by an event while the player
            // flag stays false, which PollPlayer sees as no change. Once the player has reported
            // no emote for more than 0.5 seconds in a row, the face is reset; notEmotingSince is
            // -1 while no such span is being timed.
            if (isEmoting && Player != null)
            {
                if (Player.performingEmote)
                    notEmotingSince = -1f;
                else if (notEmotingSince < 0f)
                    notEmotingSince = Time.time;
                else if (Time.time - notEmotingSince > 0.5f)
                {
                    LinkMMExpressionSettings.Log.LogInfo("Emote terminou sem aviso; voltando ao rosto normal.");
                    EndEmote();
                }
            }

            // Blinking needs both settings on, eyes that were found, and a face that is not
            // locked.
            if (!LinkMMExpressionSettings.Expressions || !LinkMMExpressionSettings.Blink)
                return;

            if (!eyes.IsValid || FaceLocked)
                return;

            float now = Time.time;
            // A blink shows the closed-eyes asset for 0.12 seconds, then restores open eyes and
            // picks the next blink 2 to 6 seconds later. For example, a blink starting at time
            // 10.0 runs until 10.12.
            if (isBlinking)
            {
                if (now >= blinkEndTime)
                {
                    isBlinking = false;
                    SetPart(eyes, EyesOpen);
                    ScheduleNextBlink();
                }
            }
            else if (now >= nextBlinkTime)
            {
                isBlinking = true;
                blinkEndTime = now + 0.12f;
                SetPart(eyes, EyesBlink);
            }
        }

        /// <summary>
        /// A repeat of the current emote is ignored before logging, so polling and the event path
        /// do not re-apply the face. When expressions are off or the model is dead, the state is
        /// left as it was.
        /// </summary>
        public void StartEmote(int id)
        {
            if (isEmoting && emoteId == id)
                return;
            LinkMMExpressionSettings.Log.LogInfo("Emote iniciado (id " + id + ").");
            if (!LinkMMExpressionSettings.Expressions || isDead)
                return;
            isEmoting = true;
            // Clearing isBlinking drops any blink in progress, so the emote face replaces the
            // closed eyes.
            isBlinking = false;
            notEmotingSince = -1f;
            emoteId = id;
            ApplyCurrentFace();
        }

        /// <summary>
        /// State is reset even when expressions are off or the model is dead, so a later StartEmote
        /// with the same id is not taken as a repeat. Only the face update and the new blink time
        /// depend on those checks.
        /// </summary>
        public void EndEmote()
        {
            LinkMMExpressionSettings.Log.LogInfo("Emote terminado.");
            isEmoting = false;
            isBlinking = false;
            emoteId = 0;
            notEmotingSince = -1f;
            if (!LinkMMExpressionSettings.Expressions || isDead)
                return;
            ApplyCurrentFace();
            ScheduleNextBlink();
        }

        /// <summary>
        /// Death is permanent for this controller: Update stops, and StartEmote and EndEmote no
        /// longer change the face. The cry plays whatever the expression setting is.
        /// </summary>
        public void SetDead()
        {
            isDead = true;
            isBlinking = false;
            PlayDeathSound();
            if (!LinkMMExpressionSettings.Expressions)
                return;
            ApplyCurrentFace();
        }

        /// <summary>
        /// Plays at most one cry per controller. It is marked as played before loading, so a
        /// missing clip is not retried. The source is fully 3D with a linear fade between 4 and 45
        /// units, and it is removed half a second after the clip's length.
        /// </summary>
        private void PlayDeathSound()
        {
            if (deathSoundPlayed || !LinkMMExpressionSettings.DeathSoundEnabled)
                return;
            deathSoundPlayed = true;
            AudioClip clip = GetClip(DeathClipName);
            if (clip == null)
                return;
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = LinkMMExpressionSettings.DeathVolume;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = 45f;
            source.playOnAwake = false;
            source.Play();
            Destroy(source, clip.length + 0.5f);
        }

        /// <summary>
        /// Static cache keyed by asset name. A missing clip is cached as null, so its warning is
        /// logged only once per name.
        /// </summary>
        private static AudioClip GetClip(string name)
        {
            AudioClip cached;
            if (clipCache.TryGetValue(name, out cached))
                return cached;
            AudioClip loaded = Assets.MainAssetBundle.LoadAsset<AudioClip>(name);
            if (loaded == null)
                LinkMMExpressionSettings.Log.LogWarning("AudioClip '" + name + "' não encontrado no AssetBundle.");
            clipCache[name] = loaded;
            return loaded;
        }

        /// <summary>
        /// The emote number is read only while an emote runs, so the stored state is (false, 0)
        /// when idle. For example, going from (false, 0) to (true, 2) calls StartEmote(2), a change
        /// to (true, 1) then switches faces, and a return to (false, 0) ends the emote.
        /// </summary>
        private void PollPlayer()
        {
            bool performing = Player.performingEmote;
            int number = performing ? ReadEmoteNumber() : 0;
            if (performing == lastPerforming && number == lastNumber)
                return;
            lastPerforming = performing;
            lastNumber = number;
            LinkMMExpressionSettings.Log.LogInfo("Estado do jogador mudou: performingEmote=" + performing + ", emoteNumber=" + number);

            if (performing)
                StartEmote(number);
            else if (isEmoting)
                EndEmote();
        }

        /// <summary>
        /// The parameter list is scanned once, the first time an animator exists. Returns 0 when
        /// the animator has no parameter named emoteNumber, and a 0 shows the normal face.
        /// </summary>
        private int ReadEmoteNumber()
        {
            Animator anim = Player.playerBodyAnimator;
            if (anim == null)
                return 0;
            if (!animChecked)
            {
                animChecked = true;
                foreach (AnimatorControllerParameter p in anim.parameters)
                    if (p.name == "emoteNumber") hasEmoteNumber = true;
            }
            return hasEmoteNumber ? anim.GetInteger("emoteNumber") : 0;
        }

        /// <summary>
        /// Priority is death, then emote 1, then emote 2, and otherwise open eyes with a neutral
        /// mouth. SetPart skips any part that was not found.
        /// </summary>
        private void ApplyCurrentFace()
        {
            if (!LinkMMExpressionSettings.Expressions)
                return;
            EnsureParts();

            if (isDead)
            {
                SetPart(eyes, EyesDead);
                SetPart(mouth, MouthDead);
            }
            else if (isEmoting && emoteId == 1)
            {
                SetPart(eyes, EyesDance);
                SetPart(mouth, MouthDance);
            }
            else if (isEmoting && emoteId == 2)
            {
                SetPart(eyes, EyesPoint);
                SetPart(mouth, MouthPoint);
            }
            else
            {
                SetPart(eyes, EyesOpen);
                SetPart(mouth, MouthNeutral);
            }
        }

        /// <summary>
        /// Searches only once per controller, even when the search fails, so a model without face
        /// materials is not rescanned on every call.
        /// </summary>
        private void EnsureParts()
        {
            if (partsSearched)
                return;
            partsSearched = true;

            bool eyesFound = FindPart(gameObject, eyes);
            bool mouthFound = FindPart(gameObject, mouth);
            if (!eyesFound)
                LinkMMExpressionSettings.Log.LogWarning("Material 'MM_Link_Eyes' não encontrado no modelo.");
            if (!mouthFound)
                LinkMMExpressionSettings.Log.LogWarning("Material 'MM_Link_Mouth' não encontrado no modelo.");

            if ((!eyesFound || !mouthFound) && !dumped)
            {
                dumped = true;
                DumpRenderers(gameObject);
            }
        }

        /// <summary>
        /// Logs every renderer under root with its shared material names, showing which names the
        /// part search could have matched.
        /// </summary>
        private static void DumpRenderers(GameObject root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                string names = "";
                foreach (Material m in r.sharedMaterials)
                    names += (m != null ? m.name : "null") + " | ";
                LinkMMExpressionSettings.Log.LogInfo("Renderer '" + r.gameObject.name + "' (" + r.GetType().Name + ") materiais: " + names);
            }
        }

        private void ScheduleNextBlink()
        {
            nextBlinkTime = Time.time + UnityEngine.Random.Range(2f, 6f);
        }

        /// <summary>
        /// Prefers a Material asset with the given name and puts it into the part's slot. The
        /// sharedMaterials array is a copy, so it is written back, and only when the slot differs.
        /// Without such a material, the slot's texture is overridden through a property block
        /// instead.
        /// </summary>
        private static void SetPart(FacePart part, string assetName)
        {
            if (part == null || !part.IsValid)
                return;

            Material mat = GetMaterial(assetName);
            if (mat != null)
            {
                Material[] mats = part.renderer.sharedMaterials;
                // Guards against a renderer whose material count has shrunk since the part was
                // found.
                if (part.index >= mats.Length)
                    return;
                if (mats[part.index] != mat)
                {
                    mats[part.index] = mat;
                    part.renderer.sharedMaterials = mats;
                }
                part.current = assetName;
            }
            else
            {
                // Only the texture path uses current to skip work; the material path compares the
                // slot itself.
                if (part.current == assetName)
                    return;
                Texture2D tex = GetTexture(assetName);
                if (tex == null)
                    return;
                // Reading the existing block first keeps other per-slot overrides. The block is
                // scoped to this material index, so the renderer's other slots keep their
                // textures.
                part.renderer.GetPropertyBlock(part.block, part.index);
                part.block.SetTexture(part.textureProperty ?? TextureProperty, tex);
                part.renderer.SetPropertyBlock(part.block, part.index);
                part.current = assetName;
            }
        }

        /// <summary>
        /// A missing material is cached as null without a warning, because SetPart then tries a
        /// texture, and GetTexture warns for both.
        /// </summary>
        private static Material GetMaterial(string name)
        {
            Material cached;
            if (materialCache.TryGetValue(name, out cached))
                return cached;
            Material loaded = Assets.MainAssetBundle.LoadAsset<Material>(name);
            materialCache[name] = loaded;
            return loaded;
        }

        private static Texture2D GetTexture(string name)
        {
            Texture2D cached;
            if (textureCache.TryGetValue(name, out cached))
                return cached;
            Texture2D loaded = Assets.MainAssetBundle.LoadAsset<Texture2D>(name);
            if (loaded == null)
                LinkMMExpressionSettings.Log.LogWarning("Nem material nem textura '" + name + "' encontrados no AssetBundle.");
            textureCache[name] = loaded;
            return loaded;
        }

        /// <summary>
        /// Picks the texture property used for property-block swaps: _BaseColorMap, then _MainTex,
        /// then _BaseMap, then the first texture property not prefixed unity_. Falls back to
        /// _BaseColorMap if none match.
        /// </summary>
        private static string ResolveTextureProperty(Material mat)
        {
            if (mat.HasProperty(TextureProperty))
                return TextureProperty;
            string[] candidates = new string[] { TextureProperty, "_MainTex", "_BaseMap" };
            foreach (string c in candidates)
                if (mat.HasProperty(c)) return c;
            foreach (string n in mat.GetTexturePropertyNames())
                if (!n.StartsWith("unity_")) return n;
            return TextureProperty;
        }

        /// <summary>
        /// Runs two passes, and the first match wins. Pass one wants a material whose name starts
        /// with the part's material name, such as 'MM_Link_Eyes (Instance)'. Only if no renderer
        /// has one does pass two take the first slot whose material or object name contains the
        /// keyword, compared in lower case.
        /// </summary>
        private static bool FindPart(GameObject root, FacePart part)
        {
            if (root == null)
                return false;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer r in renderers)
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].name.StartsWith(part.materialName))
                        return Assign(part, r, i, mats[i]);
                }
            }

            foreach (Renderer r in renderers)
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    string matName = mats[i].name.ToLowerInvariant();
                    string objName = r.gameObject.name.ToLowerInvariant();
                    if (matName.Contains(part.keyword) || objName.Contains(part.keyword))
                        return Assign(part, r, i, mats[i]);
                }
            }
            return false;
        }

        /// <summary>
        /// Always returns true, so FindPart can return its result directly.
        /// </summary>
        private static bool Assign(FacePart part, Renderer r, int index, Material mat)
        {
            part.renderer = r;
            part.index = index;
            part.textureProperty = ResolveTextureProperty(mat);
            LinkMMExpressionSettings.Log.LogInfo("'" + part.materialName + "' ligado ao material '" + mat.name + "' (objeto '" + r.gameObject.name + "', propriedade '" + part.textureProperty + "').");
            return true;
        }

        /// <summary>
        /// One face region: the name and keyword used to find it, the renderer and slot it was
        /// bound to, the last asset applied, and a reusable property block. index stays -1 until
        /// the part is bound.
        /// </summary>
        private sealed class FacePart
        {
            public string materialName;
            public string keyword;
            public Renderer renderer;
            public int index = -1;
            public string current;
            public string textureProperty;
            public MaterialPropertyBlock block = new MaterialPropertyBlock();
            public bool IsValid { get { return renderer != null && index >= 0; } }

            public FacePart(string name, string key)
            {
                materialName = name;
                keyword = key;
            }
        }

        /// <summary>
        /// Each controller has its own parts, since each model has its own renderers.
        /// </summary>
        private FacePart eyes = new FacePart(EyesMaterialName, EyesKeyword);
        private FacePart mouth = new FacePart(MouthMaterialName, MouthKeyword);
        /// <summary>
        /// -1 means no span without an emote is currently being timed.
        /// </summary>
        private float notEmotingSince = -1f;

        /// <summary>
        /// Static caches shared by every controller. They also hold null for missing assets, so the
        /// bundle is asked only once per name.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();
    }

    /// <summary>
    /// Loads the same model without adding the face controller and without the emote and death
    /// hooks.
    /// </summary>
    public class MRMMCLINK_ : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Assets.MainAssetBundle.LoadAsset<GameObject>("MMCLink");
        }
    }

    /// <summary>
    /// PopulateAssets must run before any LoadAsset call through MainAssetBundle. It loads the
    /// bundle once and leaves it loaded.
    /// </summary>
    public static class Assets
    {
        public static string mainAssetBundleName = "linkmmdbundle";
        public static AssetBundle MainAssetBundle = null;

        /// <summary>
        /// Builds the resource prefix from the assembly name with spaces replaced by underscores;
        /// for example, 'My Mod' gives the resource 'My_Mod.linkmmdbundle'.
        /// </summary>
        private static string GetAssemblyName()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.Replace(" ", "_");
        }

        public static void PopulateAssets()
        {
            // Later calls do nothing once the bundle is loaded.
            if (MainAssetBundle == null)
            {
                System.Console.WriteLine(GetAssemblyName() + "." + mainAssetBundleName);
                using (Stream manifestResourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(GetAssemblyName() + "." + mainAssetBundleName))
                {
                    MainAssetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
                }
            }
        }
    }
}
