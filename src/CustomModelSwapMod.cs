using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// The plug-in that BepInEx creates: binds the config, loads the model bundle, applies every
    /// Harmony patch and routes the expression keys to the local player's model.
    /// </summary>
    [BepInPlugin(GUID, "UmamusumeSemiBots", "1.0.0")]
    public class CustomModelSwapMod : BaseUnityPlugin
    {
        public const string GUID = "umasemibots";
        const string BundleFileName = "umasemibots.bundle";

        static bool _patched;

        // One entry per flat index, in bundle order.
        public static List<string> ModelNames = new List<string>();
        static readonly List<GameObject> _prefabs = new List<GameObject>();
        public static List<Texture2D> Thumbnails = new List<Texture2D>();

        // One group per slot: the character's own model first, then its outfits.
        public static List<List<int>> ModelOutfitGroups = new List<List<int>>();
        // Slot -> the flat index that the slot shows now.
        public static Dictionary<int, int> ColorToModel = new Dictionary<int, int>();

        public static Dictionary<string, Sprite> StatIcons = new Dictionary<string, Sprite>();
        public static RuntimeAnimatorController SmolSpectateController;

        public static ConfigEntry<bool> DisableNonTailJiggle;
        public static ConfigEntry<bool> GrowthRatesEnabled;
        public static ConfigEntry<bool> DisableDeathRagdoll;
        // Flat index of the chosen model, -1 for none.
        public static ConfigEntry<int> SelectedModel;

        static readonly KeyCode[] ExpressionKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3,
            KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6
        };

        static readonly Regex OutfitName = new Regex(@"^(.+)Outfit(\d+)$");

        void Awake()
        {
            DisableNonTailJiggle = Config.Bind("General", "DisableNonTailJiggle", false,
                "Disable the jiggle physics of every bone but the tail.");
            GrowthRatesEnabled = Config.Bind("General", "GrowthRatesEnabled", true,
                "Show the model's growth rates on the Escape page.");
            DisableDeathRagdoll = Config.Bind("General", "DisableDeathRagdoll", false,
                "The smol on the death head idles instead of falling as a ragdoll.");
            SelectedModel = Config.Bind("Model", "SelectedModel", -1,
                "Flat index of the chosen model (-1 = none).");

            LoadBundle(Path.Combine(Path.GetDirectoryName(Info.Location), BundleFileName));

            if (!_patched)
            {
                _patched = true;
                new Harmony(GUID).PatchAll(typeof(CustomModelSwapMod).Assembly);
            }

            Debug.Log($"[UmaSemiBots] Loaded {ModelNames.Count} models in {ModelOutfitGroups.Count} slots, "
                + $"{Thumbnails.Count(t => t != null)} thumbnails, {StatIcons.Count} stat icons, "
                + $"spectate controller {(SmolSpectateController != null ? "found" : "missing")}");
        }

        void Update()
        {
            for (int i = 0; i < ExpressionKeys.Length; i++)
            {
                if (Input.GetKeyDown(ExpressionKeys[i]))
                    OnExpressionKey(i + 1);
            }
        }

        // Keys 1..6 go to the local player's model as input slots 1..6.
        static void OnExpressionKey(int slot)
        {
            if (PlayerAvatar.instance == null)
                return;
            var mod = PlayerAvatar.instance.GetComponent<ModdedModelPlayerAvatar>();
            if (mod == null || mod.currentModelInstance == null)
                return;
            var expr = mod.currentModelInstance.GetComponent<ModdedModelExpression>();
            if (expr != null)
                expr.OnLocalExpressionInput(slot);
        }

        static void LoadBundle(string path)
        {
            ModelNames.Clear();
            _prefabs.Clear();
            Thumbnails.Clear();
            ModelOutfitGroups.Clear();
            ColorToModel.Clear();
            StatIcons.Clear();

            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Debug.LogError("[UmaSemiBots] Could not load the bundle " + path);
                return;
            }

            // Models are the prefabs with an Animator, in bundle order.
            foreach (var prefab in bundle.LoadAllAssets<GameObject>())
            {
                if (prefab == null || prefab.GetComponent<Animator>() == null)
                    continue;
                _prefabs.Add(prefab);
                ModelNames.Add(prefab.name);
            }

            // Each model's thumbnail is the texture of its name.
            for (int i = 0; i < ModelNames.Count; i++)
            {
                var tex = bundle.LoadAsset<Texture2D>(ModelNames[i]);
                if (tex == null)
                    Debug.LogWarning("[UmaSemiBots] No thumbnail for " + ModelNames[i]);
                Thumbnails.Add(tex);
            }

            GroupOutfits();

            foreach (var sprite in bundle.LoadAllAssets<Sprite>())
            {
                if (sprite != null)
                    StatIcons[sprite.name] = sprite;
            }

            SmolSpectateController = bundle.LoadAsset<RuntimeAnimatorController>("SmolSpectateController");
        }

        // <Name>OutfitN joins the slot of <Name>; outfits follow the model in N order.
        static void GroupOutfits()
        {
            var slotOfName = new Dictionary<string, int>();
            for (int i = 0; i < ModelNames.Count; i++)
            {
                var m = OutfitName.Match(ModelNames[i]);
                if (m.Success && ModelNames.Contains(m.Groups[1].Value))
                    continue;
                slotOfName[ModelNames[i]] = ModelOutfitGroups.Count;
                ModelOutfitGroups.Add(new List<int> { i });
            }

            var outfits = new List<(int slot, int n, int flat)>();
            for (int i = 0; i < ModelNames.Count; i++)
            {
                var m = OutfitName.Match(ModelNames[i]);
                if (m.Success && slotOfName.TryGetValue(m.Groups[1].Value, out int slot)
                    && !slotOfName.ContainsKey(ModelNames[i]))
                    outfits.Add((slot, int.Parse(m.Groups[2].Value), i));
            }
            foreach (var o in outfits.OrderBy(o => o.n))
                ModelOutfitGroups[o.slot].Add(o.flat);

            for (int s = 0; s < ModelOutfitGroups.Count; s++)
                ColorToModel[s] = ModelOutfitGroups[s][0];
        }

        public static GameObject GetPrefabFlat(int flatIndex)
        {
            if (flatIndex < 0 || flatIndex >= _prefabs.Count)
                return null;
            return _prefabs[flatIndex];
        }

        // The flat index that the slot shows now, or -1.
        public static int SlotToFlatIndex(int slot)
        {
            if (slot < 0 || slot >= ModelOutfitGroups.Count)
                return -1;
            return ColorToModel.TryGetValue(slot, out int flat) ? flat : ModelOutfitGroups[slot][0];
        }

        // The slot whose group holds the flat index, or -1.
        static int SlotOfFlatIndex(int flatIndex)
        {
            for (int s = 0; s < ModelOutfitGroups.Count; s++)
            {
                if (ModelOutfitGroups[s].Contains(flatIndex))
                    return s;
            }
            return -1;
        }

        // True when a material of the model is named UmaEmission...
        public static bool NeedsDynEmission(int flatIndex)
        {
            var prefab = GetPrefabFlat(flatIndex);
            if (prefab == null)
                return false;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var mat in r.sharedMaterials)
                {
                    if (mat != null && mat.name.StartsWith("UmaEmission"))
                        return true;
                }
            }
            return false;
        }

        public static void SaveSelectedModel(int flatIndex)
        {
            if (SelectedModel != null)
                SelectedModel.Value = flatIndex;
        }

        public static bool IsPlayerCurrentlyDead(PlayerAvatar avatar)
        {
            if (avatar == null)
                return false;
            return Traverse.Create(avatar).Field("deadSet").GetValue<bool>();
        }

        // The avatar that wears this crown, or null.
        public static PlayerAvatar ResolveOwner(PlayerCrown crown)
        {
            if (crown == null)
                return null;
            var owner = crown.GetComponentInParent<PlayerAvatar>();
            return owner != null ? owner : null;
        }

        public static bool HasUmaModel(PlayerAvatar avatar)
        {
            if (avatar == null)
                return false;
            var mod = avatar.GetComponent<ModdedModelPlayerAvatar>();
            return mod != null && mod.currentModelID >= 0 && mod.currentModelInstance != null;
        }

        // Puts the saved model back on the local player.
        static void RestoreSavedModel()
        {
            int saved = SelectedModel != null ? SelectedModel.Value : -1;
            int slot = SlotOfFlatIndex(saved);
            if (saved < 0 || slot < 0)
                return;
            ModdedModelPlayerAvatar.LocalModelID = slot;
            ColorToModel[slot] = saved;
            ModdedModelPlayerAvatar.LocalPlayerAvatarSetModel();
        }

        /// <summary>
        /// Gives each PlayerAvatar its ModdedModelPlayerAvatar; the local one gets the saved model.
        /// </summary>
        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        internal class PlayerAvatarStartPatch
        {
            [HarmonyPostfix]
            static void Postfix(PlayerAvatar __instance)
            {
                if (__instance.GetComponent<ModdedModelPlayerAvatar>() == null)
                    __instance.gameObject.AddComponent<ModdedModelPlayerAvatar>();
                if (ModdedModelPlayerAvatar.IsLocalPlayer(__instance))
                    RestoreSavedModel();
            }
        }

        internal class PlayerAvatarRightArmPatch
        {
            // Points the arm's aim and its grab beam's origin at the model's right hand.
            internal static void RedirectArmTargets(PlayerAvatarRightArm rightArm, ModdedModelPlayerAvatar modAvatar)
            {
                if (rightArm == null || modAvatar == null || modAvatar.currentModelInstance == null)
                    return;
                var anim = modAvatar.currentModelInstance.GetComponent<Animator>();
                Transform hand = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.RightHand) : null;
                if (hand == null)
                    return;

                rightArm.grabberAimTarget = hand;
                var beam = rightArm.physGrabBeam != null ? rightArm.physGrabBeam.GetComponent<PhysGrabBeam>() : null;
                if (beam != null)
                    beam.PhysGrabPointOrigin = hand;
            }
        }

        /// <summary>
        /// Tracks the menu's player heads and shows their player's smol on them.
        /// </summary>
        [HarmonyPatch(typeof(MenuPlayerHead), "Start")]
        internal class MenuPlayerHeadPatch
        {
            internal static readonly List<MenuPlayerHead> _trackedHeads = new List<MenuPlayerHead>();

            [HarmonyPostfix]
            static void Postfix(MenuPlayerHead __instance)
            {
                _trackedHeads.RemoveAll(h => h == null);
                if (!_trackedHeads.Contains(__instance))
                    _trackedHeads.Add(__instance);
                TrySpawnSmol(__instance);
            }

            // Shows a copy of the player's smol in place of the head's own mesh, or the mesh again.
            internal static void TrySpawnSmol(MenuPlayerHead head)
            {
                if (head == null)
                    return;
                RemoveSmolCopies(head.transform);

                var fields = Traverse.Create(head);
                GameObject copy = SpawnSmolCopy(fields.Field("playerAvatar").GetValue<PlayerAvatar>(), head.transform);
                if (copy != null)
                    copy.layer = head.gameObject.layer;

                var mesh = fields.Field("headMesh").GetValue<GameObject>();
                if (mesh != null)
                    mesh.SetActive(copy == null);
            }
        }

        /// <summary>
        /// The smol on a dead player's head: a copy of the model's Smol part driven by a
        /// SmolSpectateAnimator (spectate, else ragdoll or idle after the fallback delay).
        /// </summary>
        [HarmonyPatch(typeof(PlayerDeathHead))]
        internal class PlayerDeathHeadPatch
        {
            // The head is shown for a dead player: the smol of the player's model sits on it.
            [HarmonyPatch("Trigger")]
            [HarmonyPostfix]
            static void Trigger_Postfix(PlayerDeathHead __instance)
            {
                RemoveSmolCopies(__instance.transform);
                var player = Traverse.Create(__instance).Field("playerAvatar").GetValue<PlayerAvatar>();
                var copy = SpawnSmolCopy(player, __instance.transform);
                if (copy == null)
                    return;

                var smol = copy.AddComponent<SmolSpectateAnimator>();
                smol.animator = copy.GetComponent<Animator>();
                if (smol.animator == null)
                    smol.animator = copy.GetComponentInChildren<Animator>(true);
                smol.deathHead = __instance;
                smol.Init();
                smol.StartFallbackTimer();
                if (IsSpectated(__instance))
                    smol.EnableSpectateMode();
            }

            [HarmonyPatch("SpectateStart")]
            [HarmonyPostfix]
            static void SpectateStart_Postfix(PlayerDeathHead __instance)
            {
                var smol = FindSmol(__instance);
                if (smol != null)
                    smol.EnableSpectateMode();
            }

            [HarmonyPatch("SpectateStop")]
            [HarmonyPrefix]
            static void SpectateStop_Prefix(PlayerDeathHead __instance, out bool __state)
            {
                __state = IsSpectated(__instance);
            }

            // Spectating ended: back through Reset and the fallback timer.
            [HarmonyPatch("SpectateStop")]
            [HarmonyPostfix]
            static void SpectateStop_Postfix(PlayerDeathHead __instance, bool __state)
            {
                var smol = FindSmol(__instance);
                if (!__state || smol == null)
                    return;
                smol.Reset();
                smol.StartFallbackTimer();
            }

            // The player revived: the copy goes with the head.
            [HarmonyPatch("Reset")]
            [HarmonyPostfix]
            static void Reset_Postfix(PlayerDeathHead __instance)
            {
                RemoveSmolCopies(__instance.transform);
            }

            static bool IsSpectated(PlayerDeathHead head)
            {
                return Traverse.Create(head).Field("spectated").GetValue<bool>();
            }

            static SmolSpectateAnimator FindSmol(PlayerDeathHead head)
            {
                return head.GetComponentsInChildren<SmolSpectateAnimator>(true)
                    .FirstOrDefault(s => s.name == SmolCopyName);
            }
        }

        const string SmolCopyName = "UmaSmol";

        // Destroy waits for the end of the frame, so the copies are renamed to be left out at once.
        static void RemoveSmolCopies(Transform parent)
        {
            foreach (Transform child in parent)
            {
                if (child.name == SmolCopyName)
                {
                    child.name = SmolCopyName + "_Old";
                    Object.Destroy(child.gameObject);
                }
            }
        }

        // A copy of the Smol part of the model that the player wears now, under parent; null
        // when the player wears none.
        internal static GameObject SpawnSmolCopy(PlayerAvatar player, Transform parent)
        {
            if (!HasUmaModel(player))
                return null;
            var mod = player.GetComponent<ModdedModelPlayerAvatar>();
            var prefab = GetPrefabFlat(mod.currentFlatModelID);
            var smol = prefab != null ? prefab.transform.Find("Smol") : null;
            if (smol == null)
                return null;

            var copy = Object.Instantiate(smol.gameObject, parent);
            copy.name = SmolCopyName;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);
            return copy;
        }
    }
}
