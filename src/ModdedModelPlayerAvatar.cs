/*
 * Replaces a player's vanilla avatar mesh with a prefab model and keeps that model in step with
 * the game's own avatar state. A model change goes through ModdedSetModelRPC.
 * LocalPlayerAvatarSetModel usually sends it to every client, and the local player resends it to
 * anyone who joins. The RPC destroys any old clone, spawns the new prefab under the visuals, wires
 * up IK, expressions, camera offsets, shadow casters and tool follow points, and hands the
 * prefab's Animator to PlayerAvatarVisuals through reflection. Each frame, Update puts that
 * animator back if it was changed, toggles the Smol and Body children, and swaps the animator
 * avatar while the player tumbles or crawls; LateUpdate pins the health grab point to the neck
 * bone. Menu avatars get a separate copy through ApplyModelToVisual and ClearMenuModel, and
 * SetExpressionRPC mirrors expressions onto the Smol and menu copies.
 */
using System.Diagnostics;
using System;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// Per-player component that sits beside PlayerAvatar. Awake reads the PlayerAvatar on the same
    /// GameObject and its playerAvatarVisuals without null checks, so both must exist when this
    /// component is added.
    /// </summary>
    public class ModdedModelPlayerAvatar : MonoBehaviourPunCallbacks, IPunObservable
    {
        /// <summary>
        /// UI slot the local player picked, or -1 for none. LocalPlayerAvatarSetModel converts it
        /// to a flat asset index before anything is sent.
        /// </summary>
        public static int LocalModelID = -1;

        public static bool ColorLock = false;

        /// <summary>
        /// Setting either flag makes ModdedSetModelRPC activate the local player's clone
        /// immediately, instead of leaving it to the shadow-layer coroutine.
        /// </summary>
        public static bool DebugAlwaysShowLocalModel = false;
        public static bool ForceShowLocalModel = false;

        // Third-person check cache — consulted on every ApplyShadowLayerNextFrame call.
        // RepoThirdPerson sets Plugin.Instance._thirdPersonActive (private bool).
        private static bool _cachedThirdPersonActive = false;
        /// <summary>
        /// Seconds left before IsThirdPersonActive scans again. It starts at zero, so the first
        /// call always scans.
        /// </summary>
        private static float _thirdPersonCheckTimer = 0f;
        private const float THIRD_PERSON_CHECK_INTERVAL = 0.2f;

        public PlayerAvatar avatar;
        public PlayerAvatarVisuals visuals;
        /// <summary>
        /// After a spawn, both IDs hold the same flat asset index. Both drop to -1 when the model
        /// is cleared, and -1 means the vanilla mesh is showing.
        /// </summary>
        public int currentFlatModelID = -1;
        public int currentModelID = -1;
        /// <summary>
        /// Every Renderer of the live clone, inactive ones included. ApplyShadowLayerNextFrame
        /// walks this list, and it is set to null whenever the clone is destroyed or cleared.
        /// </summary>
        public List<Renderer> _cachedModelRenderers = null;
        /// <summary>
        /// Renderers, transform and original avatar of the copy spawned for a menu visual by
        /// ApplyModelToVisual. ClearMenuModel resets all of them.
        /// </summary>
        public List<Renderer> _cachedMenuRenderers = null;
        public Transform _cachedMenuModelTransform = null;
        public Avatar _cachedMenuOriginalAvatar = null;

        /// <summary>
        /// Vanilla skinned meshes under the visuals, inactive ones included, collected once in
        /// Awake.
        /// </summary>
        List<SkinnedMeshRenderer> originalRenderers = new List<SkinnedMeshRenderer>();

        /// <summary>
        /// Flat ID of the model last instantiated for a menu visual. ApplyModelToVisual reuses an
        /// existing copy only when this equals currentModelID.
        /// </summary>
        internal int _cachedMenuFlatModelID = -1;
        /// <summary>
        /// Model instance Update saw last frame. When it differs from currentModelInstance, Update
        /// drops the cached Smol animator and avatar so they are looked up again.
        /// </summary>
        GameObject lastModelInstanceChecked = null;
        public GameObject currentModelInstance;

        /// <summary>
        /// Animator on the clone's root. Update writes it back into the visuals' private animator
        /// field whenever that field points elsewhere.
        /// </summary>
        internal Animator _currentModelAnimator;
        /// <summary>
        /// Black material shared by the Smol shadow-caster clones. It is destroyed along with the
        /// clone and in OnDestroy.
        /// </summary>
        Material _smolShadowMaterial;

        /// <summary>
        /// Local position given to the Smol child while tumbling. A spawn replaces this default
        /// with the Smol child's own prefab localPosition.
        /// </summary>
        Vector3 smolTumblingOffset = new Vector3(0, 0.1636f, 0);

        /// <summary>
        /// Neck bone of the current clone, found by path or by humanoid lookup. While it is set,
        /// LateUpdate moves the health grab point every frame.
        /// </summary>
        private Transform _cachedNeckBone;

        /// <summary>
        /// Reflected members resolved once in Start and shared by all instances. If a member is not
        /// found its field stays null, and every reader then treats that state as false.
        /// </summary>
        private static FieldInfo _visualsAnimatorField;
        public static FieldInfo _isTumblingField;
        public static FieldInfo _isCrawlingField;
        public static FieldInfo _isCrouchingField;

        /// <summary>
        /// Animator whose avatar Update swaps between the body and Smol rigs.
        /// </summary>
        private Animator visualsAnimator;

        /// <summary>
        /// Seconds spent standing still in an idle state. Reaching TIME_TO_SPECIAL fires the
        /// special idle trigger and resets this to zero.
        /// </summary>
        private float standTimer = 0f;
        private const float TIME_TO_SPECIAL = 4f;
        /// <summary>
        /// Position from the previous HandleSpecialIdleTimer call, used to detect movement between
        /// frames.
        /// </summary>
        private Vector3 lastPosition;

        /// <summary>
        /// Default crouch camera offset, used when UmaModelCrouchData has no entry for the model's
        /// file name. crawlCameraOffset is added to the crawl camera position.
        /// </summary>
        public float crouchCameraOffset = 0.8f;
        public float crawlCameraOffset = 0.05f;

        /// <summary>
        /// Body avatar of the current animator. Update restores it whenever the player is neither
        /// tumbling nor crawling.
        /// </summary>
        Avatar originalAvatar;
        Animator smolAnimator;
        Avatar smolAvatar;
        GameObject smolGO;
        GameObject bodyGO;

        /// <summary>
        /// Trigger capsule on the PlayerVisuals layer, built only for remote players. Its height
        /// follows the smol state: the measured body height, or SMOL_NAME_TARGET_HEIGHT.
        /// </summary>
        private CapsuleCollider _nameTargetCollider;
        private float _nameTargetBodyHeight = 1.5f;
        private const float SMOL_NAME_TARGET_HEIGHT = 0.6f;
        /// <summary>
        /// Smol state last applied to the capsule, so UpdateNameTargetCollider resizes it only on a
        /// change.
        /// </summary>
        private bool _nameTargetLastSmol = false;

        /// <summary>
        /// Head bones, or the SmolEyePosition child, that GetNameAnchor returns for the body and
        /// Smol rigs.
        /// </summary>
        private Transform _nameAnchorBody;
        private Transform _nameAnchorSmol;

        /// <summary>
        /// Bonus values keyed as steamID + "_" + stat. A key that was never stored reads back as 0
        /// or 0f.
        /// </summary>
        private readonly Dictionary<string, int> _appliedBonuses = new Dictionary<string, int>();
        private readonly Dictionary<string, float> _appliedBonusesFloat = new Dictionary<string, float>();

        /// <summary>
        /// Decides ownership: offline it compares against the singleton PlayerAvatar.instance,
        /// online it uses Photon's IsMine. A null avatar is never local.
        /// </summary>
        public static bool IsLocalPlayer(PlayerAvatar avatar)
        {
            if (avatar == null)
                return false;

            if (!GameManager.Multiplayer())
                return avatar == PlayerAvatar.instance;

            // Online, a missing photonView counts as not local rather than throwing.
            return avatar.photonView != null && avatar.photonView.IsMine;
        }

        void Awake()
        {
            // PlayerAvatar must be on this GameObject; the next line dereferences it without a
            // check.
            avatar = GetComponent<PlayerAvatar>();
            visuals = avatar.playerAvatarVisuals;
            // true includes inactive children, so meshes that are hidden at startup are collected
            // too.
            originalRenderers.AddRange(visuals.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        }

        /// <summary>
        /// Destroys the generated shadow material, which is not an asset and would otherwise
        /// outlive the component.
        /// </summary>
        public void OnDestroy()
        {
            _currentModelAnimator = null;
            if (_smolShadowMaterial != null) Destroy(_smolShadowMaterial);
        }

        /// <summary>
        /// Resets every menu avatar in the scene, not only this player's. It removes spawned
        /// ModdedModel_ copies, re-enables the vanilla mesh, renderers and animator, and clears
        /// this instance's menu cache so the next ApplyModelToVisual spawns a fresh copy.
        /// </summary>
        public void ClearMenuModel()
        {
            PlayerAvatarVisuals[] allVisuals = FindObjectsOfType<PlayerAvatarVisuals>();

            foreach (var v in allVisuals)
            {
                // Only menu avatars are touched; gameplay visuals keep their clone.
                if (!v.isMenuAvatar) continue;

                // Matching children are collected first and destroyed in a second pass, so the
                // transform enumeration is never mixed with destruction.
                List<Transform> toDestroy = new List<Transform>();

                foreach (Transform child in v.transform)
                    if (child.name.StartsWith("ModdedModel_")) toDestroy.Add(child);

                foreach (var t in toDestroy)
                    Destroy(t.gameObject);

                if (v.meshParent != null)
                {
                    v.meshParent.SetActive(true);

                    foreach (Renderer r in v.meshParent.GetComponentsInChildren<Renderer>(true))
                        r.enabled = true;

                    // The vanilla Animator under meshParent is written back into the visuals'
                    // private animator field, replacing the modded copy's animator.
                    var animator = v.meshParent.GetComponentInChildren<Animator>(true);
                    if (animator != null)
                        Traverse.Create(v).Field("animator").SetValue(animator);
                }

                // This covers skinned meshes outside meshParent that ApplyModelToVisual disabled.
                foreach (SkinnedMeshRenderer smr in v.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    smr.enabled = true;
            }

            _cachedMenuModelTransform = null;
            _cachedMenuRenderers = null;
            _cachedMenuOriginalAvatar = null;
            _cachedMenuFlatModelID = -1;
        }

        /// <summary>
        /// Caches the visuals' current animator and its avatar, then resolves the reflected fields
        /// once for all instances. Any exception is swallowed, so a field that could not be
        /// resolved simply stays null.
        /// </summary>
        void Start()
        {
            try
            {
                // The private animator field is tried first. If it is null, the first Animator
                // under the visuals, inactive ones included, is used.
                visualsAnimator = Traverse.Create(visuals).Field("animator").GetValue<Animator>()
                                  ?? visuals.GetComponentInChildren<Animator>(true);
                if (visualsAnimator != null) originalAvatar = visualsAnimator.avatar;

                // Each lookup runs only while its static is still null, so later instances reuse
                // the first result.
                if (_isTumblingField == null)
                    _isTumblingField = typeof(PlayerAvatar).GetField(
                        "isTumbling",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (_isCrawlingField == null)
                    _isCrawlingField = typeof(PlayerAvatar).GetField(
                        "isCrawling",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (_isCrouchingField == null)
                    _isCrouchingField = typeof(PlayerAvatar).GetField(
                        "isCrouching",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (_visualsAnimatorField == null)
                    _visualsAnimatorField = typeof(PlayerAvatarVisuals).GetField(
                        "animator",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch { }
        }

        /// <summary>
        /// Runs every frame in a fixed order. It keeps the visuals' animator pointed at the clone,
        /// refreshes the cached Smol references after a model change, runs the idle timer, toggles
        /// Smol and Body, resizes the name capsule, positions the Smol child, and switches the
        /// animator avatar. An early return when no animator is found skips every later step.
        /// </summary>
        void Update()
        {
            if (avatar == null || visuals == null) return;

            // ── Guard against PlayerAvatarVisuals.Update() resetting our animator ──
            if (currentModelInstance != null && _currentModelAnimator != null)
            {
                // If the visuals animator was changed out from under us, force it back.
                Animator current = _visualsAnimatorField?.GetValue(visuals) as Animator;
                // Only writes when the value differs, so the reflection write is skipped on most
                // frames.
                if (current != _currentModelAnimator)
                    _visualsAnimatorField?.SetValue(visuals, _currentModelAnimator);
            }

            // ── Reset cached smol globals if model instance changed ──
            if (lastModelInstanceChecked != currentModelInstance)
            {
                // Also null smolAvatar so the rebind check at the bottom
                // of Update() correctly picks up the new smol Animator avatar.
                smolAnimator = null;
                // The update to lastModelInstanceChecked happens here, before
                // Update_SmolBodyToggle runs. That method therefore re-resolves only when both of
                // its cached objects compare equal to null, which destroyed Unity objects do.
                smolAvatar = null;
                lastModelInstanceChecked = currentModelInstance;
            }

            // Drive animator every frame — lightweight reference refresh only
            if (visualsAnimator == null ||
                (currentModelInstance != null &&
                 !ReferenceEquals(visualsAnimator, _currentModelAnimator)))
            {
                // The clone's animator wins. Without a clone, the animator is read from the
                // visuals' private field. originalAvatar is captured only when it is unset, so a
                // body avatar cached at spawn is kept.
                visualsAnimator = _currentModelAnimator ??
                                  _visualsAnimatorField?.GetValue(visuals) as Animator;
                if (visualsAnimator != null && originalAvatar == null)
                    originalAvatar = visualsAnimator.avatar;
            }
            if (visualsAnimator == null) return;

            // Runs before the smol checks, so the special idle can fire even in frames when the
            // Smol child is absent.
            HandleSpecialIdleTimer();

            // ===== Ensure smol references are correct =====
            if (smolAnimator == null)
            {
                // Search order: the clone's direct Smol child, then one on the visuals, then one
                // under meshParent. The first one found wins.
                var smolTransform = currentModelInstance?.transform.Find("Smol")
                                    ?? visuals.transform.Find("Smol")
                                    ?? visuals.meshParent?.transform.Find("Smol");

                if (smolTransform != null)
                {
                    smolAnimator = smolTransform.GetComponent<Animator>() ??
                                   smolTransform.GetComponentInChildren<Animator>(true);
                    if (smolAnimator != null)
                    {
                        smolAvatar = smolAnimator.avatar;
                    }
                }
            }

            // Unboxing casts the reflected values; each flag is false when its field could not be
            // resolved.
            bool isTumbling = _isTumblingField != null &&
                              (bool)_isTumblingField.GetValue(avatar);

            bool isCrawling = _isCrawlingField != null &&
                              (bool)_isCrawlingField.GetValue(avatar);

            // Tumbling and crawling both count as the smol state. The name capsule uses the
            // combined flag, while the Smol position below uses each flag separately.
            bool isSmol = isTumbling || isCrawling;

            // ===== here is where we smolified =====
            Update_SmolBodyToggle(isTumbling, isCrawling);

            UpdateNameTargetCollider(isSmol);

            if (smolAnimator != null)
            {
                // Crawling puts the Smol child at the clone's origin. Tumbling lifts it by
                // smolTumblingOffset, which is 0.1636 on y by default or the prefab's Smol
                // localPosition after a spawn.
                if (isCrawling)
                    smolAnimator.gameObject.transform.localPosition = Vector3.zero;

                if (isTumbling)
                    smolAnimator.gameObject.transform.localPosition = smolTumblingOffset;
            }

            // In the smol state the Smol avatar is used, falling back to the body avatar when no
            // Smol avatar was found. Otherwise the body avatar is used. For example, starting to
            // crawl changes the avatar once, and the block below rebinds a single time.
            Avatar targetAvatar = (isTumbling || isCrawling)
                ? (smolAvatar ?? originalAvatar)
                : originalAvatar;

            if (visualsAnimator.avatar != targetAvatar)
            {
                visualsAnimator.avatar = targetAvatar;
                // Rebind and a zero-time Update make the animator reapply its bindings to the new
                // skeleton at once. A failure is only logged, and the avatar stays assigned.
                try { visualsAnimator.Rebind(); visualsAnimator.Update(0f); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning($"[ModelSwap] Rebind failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Keeps the health grab point at the neck's height, just ahead of it on world z, every
        /// frame after animation has run. It needs a live clone and a cached neck bone. For
        /// example, a neck at y 1.4, z 2.0 puts the grab point at y 1.4, z 2.05 with x unchanged.
        /// </summary>
        void LateUpdate()
        {
            if (avatar == null || visuals == null) return;

            if (avatar.healthGrab == null || currentModelInstance == null) return;
            if (_cachedNeckBone == null) return;

            Vector3 patchLocation = avatar.healthGrab.transform.position;

            patchLocation.y = _cachedNeckBone.position.y;
            patchLocation.z = _cachedNeckBone.position.z + 0.05f;
            avatar.healthGrab.transform.position = patchLocation;
        }

        /// <summary>
        /// When someone joins, only the owner of a chosen model resends it. This way each client
        /// announces only its own avatar.
        /// </summary>
        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (!IsLocalPlayer(avatar))
                return;

            if (currentModelID < 0)
                return;

            StartCoroutine(ReBroadcastModelDelayed());
        }

        /// <summary>
        /// Waits 1.5 seconds, then sends the current model to the other clients only, because this
        /// client already shows it. It checks the ID again after the wait, so clearing the model
        /// during the wait sends nothing.
        /// </summary>
        IEnumerator ReBroadcastModelDelayed()
        {
            yield return new WaitForSeconds(1.5f);

            if (currentModelID >= 0)
                avatar.photonView.RPC(
                    nameof(ModdedSetModelRPC),
                    RpcTarget.Others,
                    currentModelID
                );
        }

        /// <summary>
        /// Finds the Smol and Body objects under the clone, or under the visuals when there is no
        /// clone. An exact direct-child name match is tried first, then a case-insensitive search
        /// of all descendants, inactive ones included; the first descendant in hierarchy order
        /// wins.
        /// </summary>
        void ResolveSmolAndBody()
        {
            smolGO = null;
            bodyGO = null;

            Transform root = currentModelInstance?.transform ?? visuals?.transform;
            if (root == null) return;

            // First try direct children, then fall back to searching all descendants
            Transform smol = root.Find("Smol") 
                             ?? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, "Smol", StringComparison.OrdinalIgnoreCase));

            Transform body = root.Find("Body") 
                             ?? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, "Body", StringComparison.OrdinalIgnoreCase));

            if (smol != null) smolGO = smol.gameObject;
            if (body != null) bodyGO = body.gameObject;
        }
        /// <summary>
        /// Shows Smol and hides Body while tumbling or crawling, and the reverse otherwise. It
        /// calls SetActive only when the state differs.
        /// </summary>
        void Update_SmolBodyToggle(bool isTumbling, bool isCrawling)
        {
            if (avatar == null) return;

            bool isSmol = isTumbling || isCrawling;

            // Re-resolve only when needed
            if (lastModelInstanceChecked != currentModelInstance || (smolGO == null && bodyGO == null))
                ResolveSmolAndBody();

            // Apply state
            if (smolGO != null && smolGO.activeSelf != isSmol)
                smolGO.SetActive(isSmol);

            if (bodyGO != null && bodyGO.activeSelf != !isSmol)
                bodyGO.SetActive(!isSmol);
        }

        /// <summary>
        /// Counts how long the owner or menu avatar stands still in a Stand or SpecialIdle state.
        /// After four seconds it fires the SpecialIdle trigger on every client, or directly when
        /// offline, and then starts counting again.
        /// </summary>
        void HandleSpecialIdleTimer()
        {
            // This logic should only run for the local player or menu avatars
            if (!visuals.isMenuAvatar && !IsLocalPlayer(avatar))
                return;

            Animator anim = _currentModelAnimator ?? visualsAnimator;
            if (anim == null) return;

            // Movement means more than 0.01 units between two consecutive calls, so a slow drift
            // below that per frame still counts as standing.
            bool isMoving = Vector3.Distance(transform.position, lastPosition) > 0.01f;
            lastPosition = transform.position;

            AnimatorStateInfo state = anim.GetCurrentAnimatorStateInfo(0);
            // Both the short state name and the Base Layer path are accepted. The SpecialIdle
            // state also counts, so the timer keeps running through the special animation and can
            // fire again four seconds later.
            bool isIdle = state.IsName("Stand") || state.IsName("Base Layer.Stand") || state.IsName("SpecialIdle") || state.IsName("Base Layer.SpecialIdle");

            if (isIdle && !isMoving)
            {
                standTimer += Time.deltaTime;
                if (standTimer >= TIME_TO_SPECIAL)
                {
                    if (!GameManager.Multiplayer())
                        TriggerSpecialIdleRPC();
                    else
                        avatar.photonView.RPC(nameof(TriggerSpecialIdleRPC), RpcTarget.All);

                    standTimer = 0f;
                }
            }
            else if (standTimer > 0)
            {
                standTimer = 0f;
            }
        }

        // ---- Third-person check (cached, reflection-free fast path) ----------------

        /// <summary>
        /// REPOThirdpersonmod Thirdperson check
        /// </summary>
        static bool IsThirdPersonActive()
        {
            // Rate-limit the reflection scan.
            _thirdPersonCheckTimer -= Time.deltaTime;
            if (_thirdPersonCheckTimer > 0f)
                return _cachedThirdPersonActive;

            _thirdPersonCheckTimer = THIRD_PERSON_CHECK_INTERVAL;

            // Step 1: is the third-person camera object present?
            if (GameObject.Find("EmpressTPC") != null)
            {
                _cachedThirdPersonActive = true;
                return true;
            }

            // Step 2: fall through to reflection only if the fast path says no.
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var pluginType = asm.GetType("RepoThirdPerson.Plugin");
                if (pluginType == null) continue;

                var instProp = pluginType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                if (instProp == null) continue;

                var inst = instProp.GetValue(null);
                if (inst == null) { _cachedThirdPersonActive = false; return false; }

                var actFld = pluginType.GetField("_thirdPersonActive", BindingFlags.Instance | BindingFlags.NonPublic);
                if (actFld == null) continue;

                _cachedThirdPersonActive = (bool)actFld.GetValue(inst);
                return _cachedThirdPersonActive;
            }

            // No assembly provided an answer, so third person is treated as off.
            _cachedThirdPersonActive = false;
            return false;
        }

        // ---- Shadow-clone layer + renderer fixup (third-person aware) ---------------------

        IEnumerator ApplyShadowLayerNextFrame(GameObject modelInstance)
        {
            // Wait two frames so the freshly-spawned model finishes its setup.
            yield return null;
            yield return null;

            // A later model change replaces currentModelInstance. A coroutine started for an older
            // clone then stops here without touching the new one.
            if (modelInstance == null || modelInstance != currentModelInstance)
                yield break;

            int shadowLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
            if (shadowLayer == -1)
                shadowLayer = LayerMask.NameToLayer("Default");

            modelInstance.layer = shadowLayer;

            foreach (Transform child in modelInstance.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = shadowLayer;

            // Cached third-person check
            bool thirdPersonActive = IsThirdPersonActive();

            // The list was filled when this clone spawned. It is still set because a model change
            // nulls the list and the instance together, and the check above rejects an older
            // instance.
            foreach (Renderer r in _cachedModelRenderers)
            {
                if (r == null) continue;
                r.enabled = true;
                // The third-person state is read once, when the coroutine runs. Changing the
                // camera mode afterwards leaves these modes as they are.
                r.shadowCastingMode = thirdPersonActive
                    ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }

            modelInstance.SetActive(true);

            if (_currentModelAnimator != null)
            {
                try
                {
                    // Rebind, a zero-time Update and Play at time 0 start the body animator from
                    // Stand after activation.
                    _currentModelAnimator.Rebind();
                    _currentModelAnimator.Update(0f);
                    _currentModelAnimator.Play("Stand", 0, 0f);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[ModelSwap] Shadow animator kickstart failed: {ex.Message}");
                }
            }

            if (_currentModelAnimator != null)
                _currentModelAnimator.enabled = true;
        }

        // ---- Special idle ---------------------------------------------------------------

        [PunRPC]
        public void TriggerSpecialIdleRPC()
        {
            Animator anim = _currentModelAnimator ?? visualsAnimator;
            anim?.SetTrigger("SpecialIdle");

            if (currentModelInstance != null)
            {
                Transform smol = currentModelInstance.transform.Find("Smol");
                if (smol != null)
                {
                    Animator smolAnim = smol.GetComponent<Animator>() ??
                                       smol.GetComponentInChildren<Animator>(true);
                    smolAnim?.SetTrigger("SpecialIdle");
                }
            }
        }
        
        /// <summary>
        /// Entry point for the local player's choice. It converts the UI slot to a flat index, with
        /// -1 meaning clear, skips a choice that is already showing, applies it to every client or
        /// directly when offline, and saves the flat index.
        /// </summary>
        public static void LocalPlayerAvatarSetModel()
        {
            var modelController = PlayerAvatar.instance?.GetComponent<ModdedModelPlayerAvatar>();
            if (modelController == null) return;

            // Convert the UI slot to the flat asset index used by
            // ModdedSetModelRPC and everything downstream.
            int flatIndex = LocalModelID >= 0
                ? CustomModelSwapMod.SlotToFlatIndex(LocalModelID)
                : -1;

            if (modelController.currentFlatModelID == flatIndex)
                return;

            // The RPC is sent to All, so the sender also runs ModdedSetModelRPC. Offline, the
            // method is called directly instead.
            if (!GameManager.Multiplayer())
                modelController.ModdedSetModelRPC(flatIndex);
            else
                PlayerAvatar.instance.photonView.RPC(
                    "ModdedSetModelRPC",
                    RpcTarget.All,
                    flatIndex);

            CustomModelSwapMod.SaveSelectedModel(flatIndex);
        }

        // ================= SMOL HELPERS =================

        public bool IsSmolNow()
        {
            if (avatar == null) return false;
            bool isTumbling = _isTumblingField != null &&
                              (bool)_isTumblingField.GetValue(avatar);
            bool isCrawling = _isCrawlingField != null &&
                              (bool)_isCrawlingField.GetValue(avatar);
            return isTumbling || isCrawling;
        }

        /// <summary>
        /// In the smol state this returns the Smol anchor, or the body anchor when the Smol rig has
        /// none. Either can be null when the rigs are not humanoid.
        /// </summary>
        public Transform GetNameAnchor(bool smol) => smol
            ? (_nameAnchorSmol ?? _nameAnchorBody)
            : _nameAnchorBody;

        /// <summary>
        /// Rebuilds both name anchors from the current clone. The body anchor is the root
        /// animator's humanoid head. The Smol anchor is the Smol animator's head, or the
        /// SmolEyePosition child when that animator is missing or not humanoid.
        /// </summary>
        void CacheNameAnchors()
        {
            _nameAnchorBody = null;
            _nameAnchorSmol = null;
            if (currentModelInstance == null) return;

            var animator = currentModelInstance.GetComponent<Animator>();
            if (animator != null && animator.isHuman)
                _nameAnchorBody = animator.GetBoneTransform(HumanBodyBones.Head);

            var smolModel = currentModelInstance.transform.Find("Smol");
            if (smolModel != null)
            {
                var smolAnimator = smolModel.GetComponent<Animator>()
                                    ?? smolModel.GetComponentInChildren<Animator>(true);
                if (smolAnimator != null && smolAnimator.isHuman)
                    _nameAnchorSmol = smolAnimator.GetBoneTransform(HumanBodyBones.Head);

                if (_nameAnchorSmol == null)
                    _nameAnchorSmol = smolModel.Find("SmolEyePosition");
            }
        }

        /// <summary>
        /// Applies a model on every client. It first tears down any existing clone, releasing arm,
        /// beam, flashlight, map tool and expression references into it. Then it spawns the prefab
        /// for a valid flat index, or restores the vanilla visuals for -1 or any out-of-range
        /// value. Finally it refreshes the menu head and hides or shows the vanilla cosmetics.
        /// </summary>
        [PunRPC]
        public void ModdedSetModelRPC(int modelID)
        {
            // ---- Destroy the current clone -----------------------------------------------
            if (currentModelInstance != null)
            {
                // Point arm aim and grab beam origin back at the visuals before the clone goes away
                var ik = currentModelInstance.GetComponent<ModdedModelIK>();
                if (ik != null)
                {
                    // The arm aim target and grab beam origin go back to the visuals transform
                    // only when the clone has an IK component, since that component is what
                    // redirected them.
                    var rightArmSource = visuals.GetComponent<PlayerAvatarRightArm>();
                    if (rightArmSource != null)
                        rightArmSource.grabberAimTarget = visuals.transform;

                    var grabberBeam = rightArmSource?.physGrabBeam;
                    var beam = grabberBeam?.GetComponent<PhysGrabBeam>();
                    if (beam != null) beam.PhysGrabPointOrigin = visuals.transform;
                }

                // Release flashlight/maptool references that point into the dying clone
                var flashlight = avatar.GetComponentInChildren<FlashlightController>(true);
                if (flashlight != null)
                {
                    // Both follow transforms are cleared here. SafeReassignToolTransforms later
                    // fills only the ones that are null, so this clearing is what lets the new
                    // clone take them over.
                    flashlight.FollowTransformClient = null;
                    flashlight.FollowTransformLocal  = null;
                }
                var maptool = avatar.GetComponentInChildren<MapToolController>(true);
                if (maptool != null) maptool.FollowTransformClient = null;

                // Clear expression references
                var expr = currentModelInstance.GetComponent<ModdedModelExpression>();
                // -1 clears the active expression on the clone being removed.
                if (expr != null) expr.ForceSetExpression(-1);

                // Deactivate BEFORE Destroy so nothing can read stale transforms this frame
                currentModelInstance.SetActive(false);
                // Destroy is deferred to the end of the frame; the deactivation above is what
                // hides the clone immediately.
                Destroy(currentModelInstance);
                if (_smolShadowMaterial != null) Destroy(_smolShadowMaterial);
                currentModelInstance = null;
                _cachedModelRenderers = null;
            }

            // ---- Spawn the new clone ----------------------------------------------------
            if (modelID >= 0 && modelID < CustomModelSwapMod.ModelNames.Count)
            {
                currentModelID = modelID;
                int flatIndex = modelID;
                currentFlatModelID = flatIndex;

                // The vanilla mesh is hidden before the prefab lookup. If the lookup fails, the
                // clearing path below turns it back on.
                if (visuals.meshParent != null)
                    visuals.meshParent.SetActive(false);

                GameObject prefab = CustomModelSwapMod.GetPrefabFlat(modelID);
                if (prefab == null)
                {
                    UnityEngine.Debug.LogError($"Failed to load prefab for model {modelID}");
                    // The vanilla avatar comes back, and the same model can be chosen again.
                    ModdedSetModelRPC(-1);
                    return;
                }

                Transform originalParent = visuals.transform;
                currentModelInstance = Instantiate(prefab, originalParent);

                // If the model has jiggle physics, disable them for non-tail bones
                if (CustomModelSwapMod.DisableNonTailJiggle.Value)
                {
                    // Every rig builder whose GameObject name lacks "Tail", in any letter case, is
                    // disabled. For example, "TailRoot" stays enabled and "HairRoot" does not.
                    foreach (var jiggleRig in
                        currentModelInstance.GetComponentsInChildren
                            <JigglePhysicsPlugin.JiggleRigBuilder>(true))
                    {
                        if (jiggleRig.gameObject.name.IndexOf("Tail", StringComparison.OrdinalIgnoreCase) < 0)
                            jiggleRig.enabled = false;
                    }
                }

                // Move the health grab point relative to the neck bone
                if (avatar.healthGrab != null)
                {
                    // Initial placement 0.3 below and 0.7 behind the neck on the world axes. While
                    // _cachedNeckBone is set, LateUpdate overwrites y and z each frame.
                    Transform neck = currentModelInstance.transform.Find("Armature/Hips/Spine/Chest/Neck");
                    if (neck != null)
                    {
                        Vector3 healthGrabPatchLocation = avatar.healthGrab.transform.position;
                        healthGrabPatchLocation.y =  neck.position.y - 0.3f;
			            healthGrabPatchLocation.z = neck.position.z - 0.7f;
                        avatar.healthGrab.transform.position = healthGrabPatchLocation;
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning($"[ModelSwap] Could not find Neck bone for model {modelID}");
                    }
                }
                // General usage Cached link to Neck bone
                _cachedNeckBone = currentModelInstance.transform.Find("Armature/Hips/Spine/Chest/Neck");
                if (_cachedNeckBone == null)
                {
                    var anim = currentModelInstance.GetComponent<Animator>();
                    if (anim != null && anim.isHuman)
                        _cachedNeckBone = anim.GetBoneTransform(HumanBodyBones.Neck);
                }

                // Collected before the Smol shadow casters are cloned below, so those clones are
                // not in this list.
                _cachedModelRenderers = new List<Renderer>(
                    currentModelInstance.GetComponentsInChildren<Renderer>(true));

                _currentModelAnimator = currentModelInstance.GetComponent<Animator>();

                // The IK reads the vanilla arms, visuals and eyes, and is initialized only after
                // all of its sources are assigned. The right arm's targets are redirected only
                // when that arm exists.
                var modelIK = currentModelInstance.AddComponent<ModdedModelIK>();
                modelIK.isLocalPlayer = IsLocalPlayer(avatar);
                modelIK.leftArmSource  = visuals.GetComponent<PlayerAvatarLeftArm>();
                var rightArmComp = visuals.GetComponent<PlayerAvatarRightArm>();
                if (rightArmComp != null)
                {
                    modelIK.rightArmSource = rightArmComp;
                    CustomModelSwapMod.PlayerAvatarRightArmPatch.RedirectArmTargets(rightArmComp, this);
                }
                modelIK.visualsSource  = visuals;
                modelIK.eyesSource     = visuals.GetComponent<PlayerEyes>();
                // When the player is dead, the IK skips flashlight setup, and
                // SafeReassignToolTransforms also stops early.
                modelIK.skipFlashlightSetup = CustomModelSwapMod.IsPlayerCurrentlyDead(avatar);
                modelIK.Initialize();
                StartCoroutine(SafeReassignToolTransforms());

                bool isTumbling = _isTumblingField != null &&
                                  (bool)_isTumblingField.GetValue(avatar);
                bool isCrawling = _isCrawlingField != null &&
                                  (bool)_isCrawlingField.GetValue(avatar);
                bool isSmol = isTumbling || isCrawling;

                // The model's file name without its extension keys the crouch offset lookup. For
                // example, "a/b.ext" gives "b", and an index past the list gives an empty path.
                string path         = CustomModelSwapMod.ModelNames.ElementAtOrDefault(flatIndex) ?? "";
                string baseFileName = Path.GetFileNameWithoutExtension(path);

                if (IsLocalPlayer(avatar) && CameraPosition.instance != null)
                {
                    Animator anim = currentModelInstance.GetComponent<Animator>();
                    Transform smolModel   = currentModelInstance.transform.Find("Smol");
                    Transform normalModel = currentModelInstance.transform.Find("Body");

                    // Body is forced on and Smol off so the eye and head bones are measured on the
                    // standing body rig. The real smol state is restored below, after the camera
                    // values are written.
                    if (smolModel   != null) smolModel.gameObject.SetActive(false);
                    if (normalModel != null) normalModel.gameObject.SetActive(true);

                    if (anim != null)
                    {
                        // The same avatar is assigned back, then Rebind and a zero-time Update put
                        // the bones in their bind pose before the eye positions are read.
                        var av = anim.avatar; anim.avatar = av;
                        try { anim.Rebind(); anim.Update(0f); } catch { }
                    }

                    Transform leftEye  = anim?.GetBoneTransform(HumanBodyBones.LeftEye);
                    Transform rightEye = anim?.GetBoneTransform(HumanBodyBones.RightEye);

                    if (leftEye != null && rightEye != null)
                    {
                        // Eye height is the average of both eyes relative to the avatar root,
                        // minus 0.05. For example, eyes at 1.35 and 1.37 over a root at 0 give
                        // eyeY 1.36 and a camera y of 1.31. The standing camera changes only when
                        // the player is not smol.
                        float eyeY     = (leftEye.position.y + rightEye.position.y) * 0.5f;
                        float localPosY = eyeY - avatar.transform.position.y - 0.05f;

                        if (!isSmol)
                        {
                            var camOffset = CameraPosition.instance.playerOffset;
                            camOffset.y = localPosY;
                            CameraPosition.instance.playerOffset = camOffset;
                        }

                        if (CameraCrouchPosition.instance != null)
                        {
                            float crouchOffset = UmaModelCrouchData.CrouchOffsets.TryGetValue(baseFileName, out float o)
                                ? o : crouchCameraOffset;

                            float worldEyeY = eyeY - avatar.transform.position.y;
                            // localPosY and worldEyeY always differ by 0.05, so cameraFix equals
                            // 0.05 minus crouchOffset. With the default 0.8 that gives -0.75.
                            float cameraFix  = -(localPosY - worldEyeY) - crouchOffset;

                            CameraCrouchPosition.instance.Position = cameraFix;
                        }
                    }
                    else
                    {
                        // Without both eye bones, the head bone plus 0.1 sets the standing camera
                        // height. The crouch camera is left unchanged in this case.
                        Transform headBone = anim?.GetBoneTransform(HumanBodyBones.Head);
                        if (headBone != null && !isSmol)
                        {
                            Vector3 camOffset = CameraPosition.instance.playerOffset;
                            camOffset.y = headBone.position.y - avatar.transform.position.y + 0.1f;
                            CameraPosition.instance.playerOffset = camOffset;
                        }
                    }

                    if (smolModel   != null) smolModel.gameObject.SetActive(isSmol);
                    if (normalModel != null) normalModel.gameObject.SetActive(!isSmol);
                }

                Transform smol = currentModelInstance.transform.Find("Smol");
                if (smol != null)
                {
                    // The prefab's own Smol position becomes the tumbling offset that Update
                    // applies.
                    smolTumblingOffset = smol.localPosition;

                    // Each clone gets its own Smol expression component. It is linked to the body
                    // expression component further down, once that component exists.
                    var smolExpr = smol.gameObject.AddComponent<ModdedSmolExpression>();
                    smolExpr.avatar = avatar;
                    smolExpr.defaultMouthOffset = smolExpr.defaultEyebrowOffset =
                        smolExpr.defaultEyeOffset = Vector2.zero;
                    smolExpr.defaultTalkingMouthOffset = new Vector2(0.5f, 0);
                    smolExpr.defaultBlinkOffset        = new Vector2(0,    -0.25f);

                    Transform meshObj = smol.Find("Mesh");
                    if (meshObj != null)
                        smolExpr.meshRenderer = meshObj.GetComponent<Renderer>();

                    Animator smolAnimator = smol.GetComponent<Animator>()
                                            ?? smol.GetComponentInChildren<Animator>(true);
                    if (smolAnimator != null)
                    {
                        // The Smol IK goes on the Smol animator's GameObject and is initialized
                        // after its sources are set.
                        var smolIK = smolAnimator.gameObject.AddComponent<ModdedSmolIK>();
                        smolIK.visualsSource = visuals;
                        smolIK.eyesSource    = visuals.GetComponent<PlayerEyes>();
                        smolIK.isLocalPlayer = IsLocalPlayer(avatar);
                        smolIK.Initialize();
                    }
                }

                // The crawl camera sits at the negated height of the SmolEyePosition above the
                // root, plus crawlCameraOffset. For example, an eye point 0.4 up with the default
                // 0.05 gives -0.35.
                if (IsLocalPlayer(avatar) && CameraCrouchPosition.instance != null)
                {
                    CameraCrawlPosition crawlPos =
                        CameraCrouchPosition.instance.GetComponentInChildren<CameraCrawlPosition>();

                    if (crawlPos != null)
                    {
                        Transform smolRoot = currentModelInstance.transform.Find("Smol");
                        if (smolRoot != null)
                        {
                            Transform eyePos = smolRoot.Find("SmolEyePosition");
                            if (eyePos != null)
                            {
                                float eyeWorldY = eyePos.position.y - avatar.transform.position.y;
                                crawlPos.Position = -eyeWorldY + crawlCameraOffset;
                            }
                        }
                    }
                }

                Transform body = currentModelInstance.transform.Find("Body");

                // Sets the real smol state for remote players too, and again for the local player
                // after the measurements above.
                if (smol != null) smol.gameObject.SetActive(isSmol);
                if (body != null) body.gameObject.SetActive(!isSmol);

                if (CustomModelSwapMod.NeedsDynEmission(flatIndex) && body != null)
                {
                    // The component is added only once per Body object.
                    if (body.GetComponent<DynEmissionStepper>() == null)
                        body.gameObject.AddComponent<DynEmissionStepper>();
                }

                var expressionComp = currentModelInstance.AddComponent<ModdedModelExpression>();
                expressionComp.isLocalPlayer = IsLocalPlayer(avatar);
                SetupExpressions(expressionComp, avatar);

                // The eye blend shape indices that the IK drives are reserved before Initialize,
                // and the last chosen expression is applied again to the new clone.
                int[] eyeIndices = modelIK.GetEyeIndices();
                expressionComp.ReserveBlendShapeIndices(eyeIndices);
                expressionComp.Initialize(modelIK.GetBodyMesh());

                if (_lastExpressionIndex >= 0)
                    expressionComp.SetExpression(_lastExpressionIndex);

                if (smol != null)
                {
                    var smolExprComp = smol.GetComponent<ModdedSmolExpression>();
                    if (smolExprComp != null)
                        smolExprComp.modelExpression = expressionComp;
                }

                // A remembered expression is also pushed to the Smol face so both rigs start out
                // matching.
                if (smol != null && _lastExpressionIndex >= 0)
                {
                    var smolExprComp = smol.GetComponent<ModdedSmolExpression>();
                    if (smolExprComp != null)
                        smolExprComp.ReceiveExpression(
                            expressionComp.ActiveIndex, expressionComp.expressions);
                }

                if (smol != null)
                {
                    // One black Standard material is shared by every shadow-caster clone of this
                    // smol model; it is destroyed with the clone.
                    Material shadowMat = _smolShadowMaterial = new Material(Shader.Find("Standard"));
                    shadowMat.color = Color.black;

                    // The renderer array is built before the loop, so the clones added to the same
                    // parents are never visited again.
                    foreach (var originalRend in smol.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        GameObject clone = GameObject.Instantiate(originalRend.gameObject, originalRend.transform.parent);
                        clone.name = originalRend.gameObject.name + "_ShadowCaster";
                        clone.transform.localPosition = originalRend.transform.localPosition;
                        clone.transform.localRotation = originalRend.transform.localRotation;
                        clone.transform.localScale    = originalRend.transform.localScale;

                        // Everything except SkinnedMeshRenderer and Transform is stripped from the
                        // clone and its children, immediately, so no copied behaviour runs on it.
                        foreach (Component comp in clone.GetComponentsInChildren<Component>(true))
                        {
                            if (comp is SkinnedMeshRenderer || comp is Transform) continue;
                            GameObject.DestroyImmediate(comp);
                        }

                        SkinnedMeshRenderer cloneRend = clone.GetComponent<SkinnedMeshRenderer>();
                        // The clone shares the original's bones and root bone, so it deforms with
                        // the same skeleton.
                        cloneRend.bones = originalRend.bones;
                        cloneRend.rootBone = originalRend.rootBone;

                        // One shadow material per original material slot. For example, a mesh with
                        // three sub-meshes gets three references to the same black material.
                        Material[] mats = new Material[originalRend.sharedMaterials.Length];
                        for (int i = 0; i < mats.Length; i++) mats[i] = shadowMat;
                        cloneRend.materials = mats;
                        cloneRend.shadowCastingMode =
                            UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                        cloneRend.enabled = true;

                        // The local player's shadow clones go on the same layer as the rest of the
                        // local clone. They stay on their copied layer when that layer does not
                        // exist.
                        if (IsLocalPlayer(avatar))
                        {
                            int shadowLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
                            if (shadowLayer != -1) clone.layer = shadowLayer;
                        }
                    }
                }

                // Set the body animator as the main player visuals animator
                // leave the smol one for specialised roles, preventing dual-animator stutter
                // Also assign this new animator back to PlayerAvatarVisuals
                Animator animator = currentModelInstance.GetComponent<Animator>();
                if (animator != null)
                {
                    // The clone's root Animator becomes the visuals' animator through reflection,
                    // and its avatar becomes the body avatar that Update restores outside the smol
                    // state.
                    Traverse.Create(visuals).Field("animator").SetValue(animator);
                    visualsAnimator = animator;

                    // Update the cached originalAvatar reference
                    originalAvatar = animator.avatar;
                }

                Transform head = animator?.GetBoneTransform(HumanBodyBones.Head);
                CacheNameAnchors();
                // Moves the visuals' head-up transform to the clone's head when the rig is
                // humanoid.
                if (head != null) visuals.headUpTransform.position = head.position;

                // When the model spawns in the smol state, the body animator takes the Smol avatar
                // at once, and the Smol animator is forced into "Stand to Crouch" on the next
                // frame. A standing spawn plays SpecialIdle on the next frame instead.
                if (isSmol && animator != null)
                {
                    Animator smolAnim = smol?.GetComponent<Animator>()
                                        ?? smol?.GetComponentInChildren<Animator>(true);

                    if (smolAnim?.avatar != null)
                    {
                        animator.avatar = smolAnim.avatar;
                        try { animator.Rebind(); animator.Update(0f); } catch { }
                    }

                    if (smolAnim != null)
                        StartCoroutine(ForceAnimationNextFrame(smolAnim, "Stand to Crouch"));
                }

                if (!isSmol && animator != null)
                {
                    StartCoroutine(ForceAnimationNextFrame(animator, "SpecialIdle"));
                }

                currentModelInstance.transform.localPosition = Vector3.zero;
                // The local player's clone sits at (-0.1, -0.05, -0.2) under the visuals; other
                // players' clones sit at the origin.
                currentModelInstance.transform.localPosition =  IsLocalPlayer(avatar) ? new Vector3(-0.1f, -0.05f, -0.2f) : Vector3.zero;
                currentModelInstance.transform.localRotation = Quaternion.identity;
                currentModelInstance.transform.localScale    = Vector3.one;

                // Only remote players get a name target capsule; the local player never gets one.
                if (!IsLocalPlayer(avatar))
                    CreateNameTargetCollider(currentModelInstance.GetComponent<Animator>());

                visualsAnimator = _currentModelAnimator;

                // ---- Shadow-clone rendering -----------------------------------------------
                // Local player, gameplay scene: the shadow coroutine sets up layers and
                // shadow casting before the clone is shown.
                // Menu avatars and forced display: show the clone right away.
                // ------------------------------------------------------------------------
                if (!visuals.isMenuAvatar && IsLocalPlayer(avatar) &&
                    !DebugAlwaysShowLocalModel && !ForceShowLocalModel)
                {
                    StartCoroutine(ApplyShadowLayerNextFrame(currentModelInstance));
                }
                else
                {
                    currentModelInstance.SetActive(true);
                }
            }
            else
            {
                // Clearing the model resets the IDs, the renderers and the remembered expression,
                // and gives the visuals back their vanilla mesh and animator. Update then takes the
                // vanilla animator and its own avatar again.
                currentModelID = -1;
                currentFlatModelID = -1;
                _cachedModelRenderers = null;
                _lastExpressionIndex = -1;
                _currentModelAnimator = null;
                originalAvatar = null;

                if (visuals.meshParent != null)
                {
                    visuals.meshParent.SetActive(true);

                    Animator anim = visuals.meshParent.GetComponentInChildren<Animator>(true);
                    if (anim != null)
                        Traverse.Create(visuals).Field("animator").SetValue(anim);
                }
            }

            // ---- Spawn smol for MenuPlayerHead --------------------------------------------
            foreach (var tracked in CustomModelSwapMod.MenuPlayerHeadPatch._trackedHeads)
            {
                var headOwner = Traverse.Create(tracked).Field("playerAvatar").GetValue<PlayerAvatar>();
                if (headOwner == avatar)
                {
                    CustomModelSwapMod.MenuPlayerHeadPatch.TrySpawnSmol(tracked);
                    break;
                }
            }

            // ---- Vanilla cosmetics: hide when modded model is active ----
            SetVanillaCosmeticsVisible(currentModelID < 0);
        }

        // -----------------------------------------------------------------------
        // SetVanillaCosmeticsVisible
        // -----------------------------------------------------------------------
        // Shows or hides all equipped vanilla cosmetics on this player.
        // -----------------------------------------------------------------------
        internal void SetVanillaCosmeticsVisible(bool visible)
        {
            foreach (var cosmetics
                in avatar.GetComponentsInChildren<PlayerCosmetics>(true))
            {
                var list = Traverse.Create(cosmetics)
                    .Field("cosmeticEquipped")
                    .GetValue<List<Cosmetic>>();
                if (list == null) continue;

                foreach (var cosmetic in list)
                    if (cosmetic != null)
                        cosmetic.gameObject.SetActive(visible);
            }
        }

        // ---- Tool-transform reassignment (deferred) -------------------------------------

        public IEnumerator SafeReassignToolTransforms()
        {
            yield return null;
            yield return null;

            if (currentModelInstance == null || avatar == null) yield break;
            if (CustomModelSwapMod.IsPlayerCurrentlyDead(avatar)) yield break;

            ModdedModelIK ik = currentModelInstance.GetComponent<ModdedModelIK>();
            if (ik == null) yield break;

            var flashlight = avatar.GetComponentInChildren<FlashlightController>(true);
            if (flashlight != null && flashlight.FollowTransformClient == null)
            {
                flashlight.enabled = true;
                flashlight.FollowTransformClient = ik.GetFlashlightFollowPoint();

                // Clears the PlayerVisualsLocal bit from the light's culling mask, so the
                // flashlight no longer lights objects on that layer. If the layer does not exist,
                // the mask stays unchanged.
                UnityEngine.Light flashlightLight = flashlight.GetComponentInChildren<UnityEngine.Light>(true);
                if (flashlightLight != null)
                {
                    int shadowLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
                    if (shadowLayer != -1)
                        flashlightLight.cullingMask &= ~(1 << shadowLayer);
                }
            }

            var mapTool = avatar.GetComponentInChildren<MapToolController>(true);
            if (mapTool != null && mapTool.FollowTransformClient == null)
                mapTool.FollowTransformClient = ik.GetMapToolFollowPoint();
        }

        /// <summary>
        /// The key is the two strings joined with an underscore. For example, "7" and "speed" make
        /// "7_speed", and a missing key returns 0f.
        /// </summary>
        float GetStoredBonusFloat(string steamID, string stat)
        {
            string key = steamID + "_" + stat;
            return _appliedBonusesFloat.TryGetValue(key, out float v) ? v : 0f;
        }

        /// <summary>
        /// Overwrites any earlier value stored under the same key.
        /// </summary>
        void StoreBonusFloat(string steamID, string stat, float bonus)
        {
            _appliedBonusesFloat[steamID + "_" + stat] = bonus;
        }
        /// <summary>
        /// Same key scheme as the float version; a missing key returns 0.
        /// </summary>
        int GetStoredBonus(string steamID, string stat)
        {
            string key = steamID + "_" + stat;
            return _appliedBonuses.TryGetValue(key, out int val) ? val : 0;
        }

        void StoreBonus(string steamID, string stat, int bonus)
        {
            _appliedBonuses[steamID + "_" + stat] = bonus;
        }


        /// <summary>
        /// Waits one frame, then starts the state from time 0 on layer 0. An animator destroyed in
        /// the meantime is skipped.
        /// </summary>
        IEnumerator ForceAnimationNextFrame(Animator anim, string stateName)
        {
            yield return null; // wait one frame
            if (anim != null)
                anim.Play(stateName, 0, 0f); // force immediately
        }

        // ---- Expression system ----------------------------------------------------------

        int _lastExpressionIndex = -1;

        /// <summary>
        /// Applies an expression on the clone's body component, and records the index that
        /// component reports as active, which may differ from the requested one. It then copies
        /// that state to the clone's Smol face and to this player's menu copy and its Smol face.
        /// </summary>
        [PunRPC]
        public void SetExpressionRPC(int index)
        {
            if (currentModelInstance == null) return;

            ModdedModelExpression expr =
                currentModelInstance.GetComponent<ModdedModelExpression>();
            if (expr != null)
            {
                expr.ReceiveExpression(index);
                _lastExpressionIndex = expr.ActiveIndex;
            }

            Transform smol = currentModelInstance.transform.Find("Smol");
            if (smol != null)
            {
                ModdedSmolExpression smolExpr =
                    smol.GetComponent<ModdedSmolExpression>();
                if (smolExpr != null && expr != null)
                    smolExpr.ReceiveExpression(expr.ActiveIndex, expr.expressions);
            }

            if (_cachedMenuModelTransform != null)
            {
                ModdedModelExpression menuExpr =
                    _cachedMenuModelTransform.GetComponent<ModdedModelExpression>();
                if (menuExpr != null)
                {
                    // With no clone expression component, this passes -1 to the menu copy.
                    menuExpr.SetExpression(expr?.ActiveIndex ?? -1);

                    Transform menuSmol = _cachedMenuModelTransform.Find("Smol");
                    if (menuSmol != null)
                    {
                        ModdedSmolExpression menuSmolExpr =
                            menuSmol.GetComponent<ModdedSmolExpression>();
                        if (menuSmolExpr != null)
                            menuSmolExpr.ReceiveExpression(
                                menuExpr.ActiveIndex, menuExpr.expressions);
                    }
                }
            }
        }

        /// <summary>
        /// Builds or reuses the copy of the current model shown on a menu visual. An existing copy
        /// named ModdedModel_ plus the ID is reused only when the cached menu ID matches, and it
        /// gets the remembered expression again. Otherwise old copies are destroyed and a new one
        /// is spawned with IK, expressions and the Smol state.
        /// </summary>
        public void ApplyModelToVisual(PlayerAvatarVisuals menuVisual)
        {
            if (currentModelID < 0 || currentModelID >= CustomModelSwapMod.ModelNames.Count) return;

            // The name encodes the flat ID, for example "ModdedModel_3". Both this lookup and
            // ClearMenuModel rely on that naming.
            string modelInstanceName = $"ModdedModel_{currentModelID}";
            Transform existing = menuVisual.transform.Find(modelInstanceName);

            if (existing != null && _cachedMenuFlatModelID == currentModelID)
            {
                existing.gameObject.SetActive(true);
                _cachedMenuModelTransform = existing;

                ModdedModelExpression cachedExpr = existing.GetComponent<ModdedModelExpression>();
                if (cachedExpr != null)
                {
                    cachedExpr.ForceSetExpression(_lastExpressionIndex);
                    SyncMenuSmolExpression(existing, cachedExpr);
                }
                return;
            }

            // Destroy is deferred, so the old copies still exist for the rest of this frame next
            // to the new one.
            foreach (Transform child in menuVisual.transform)
            {
                if (child.name.StartsWith("ModdedModel_"))
                {
                    _cachedMenuOriginalAvatar = null;
                    Destroy(child.gameObject);
                }
            }

            // Hides the vanilla skinned meshes of the menu visual; ClearMenuModel turns them back
            // on.
            foreach (SkinnedMeshRenderer smr in
                menuVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.enabled = false;

            GameObject prefab = CustomModelSwapMod.GetPrefabFlat(currentModelID);
            if (prefab == null) return;

            GameObject menuModel = Instantiate(prefab, menuVisual.transform);
            menuModel.name = modelInstanceName;
            menuModel.transform.localPosition = Vector3.zero;
            menuModel.transform.localRotation = Quaternion.identity;
            menuModel.transform.localScale    = Vector3.one;

            _cachedMenuModelTransform = menuModel.transform;
            _cachedMenuFlatModelID = currentModelID;
            _cachedMenuRenderers = new List<Renderer>(
                menuModel.GetComponentsInChildren<Renderer>(true));

            Animator menuAnimator = menuModel.GetComponent<Animator>();
            if (menuAnimator != null)
                _cachedMenuOriginalAvatar = menuAnimator.avatar;

            bool isSmol = false;
            // The smol state is read only when both reflected fields resolved and the avatar
            // exists; otherwise the menu copy stands.
            if (_isTumblingField != null && _isCrawlingField != null && avatar != null)
            {
                bool tumbling = (bool)_isTumblingField.GetValue(avatar);
                bool crawling = (bool)_isCrawlingField.GetValue(avatar);
                isSmol = tumbling || crawling;
            }

            Transform smolModel   = menuModel.transform.Find("Smol");
            Transform normalModel = menuModel.transform.Find("Body");
            if (smolModel   != null) smolModel.gameObject.SetActive(isSmol);
            if (normalModel != null) normalModel.gameObject.SetActive(!isSmol);

            if (CustomModelSwapMod.NeedsDynEmission(currentModelID) && normalModel != null)
            {
                if (normalModel.GetComponent<DynEmissionStepper>() == null)
                    normalModel.gameObject.AddComponent<DynEmissionStepper>();
            }

            // A smol menu copy takes the Smol avatar on its root animator and rebinds at once. Any
            // exception from the rebind is swallowed.
            if (menuAnimator != null && isSmol && smolModel != null)
            {
                Animator smolAnimator = smolModel.GetComponent<Animator>()
                                        ?? smolModel.GetComponentInChildren<Animator>(true);
                if (smolAnimator?.avatar != null)
                {
                    menuAnimator.avatar = smolAnimator.avatar;
                    try { menuAnimator.Rebind(); menuAnimator.Update(0f); } catch { }
                }
            }

            var modelIK = menuModel.AddComponent<ModdedModelIK>();
            // The menu copy is never treated as the local player, and its eyes source is set only
            // when the menu visual has PlayerEyes.
            modelIK.isLocalPlayer  = false;
            modelIK.visualsSource  = menuVisual;

            var eyesSource = menuVisual.GetComponent<PlayerEyes>();
            if (eyesSource != null)
                modelIK.eyesSource = eyesSource;

            modelIK.Initialize();

            var expressionComp = menuModel.AddComponent<ModdedModelExpression>();
            expressionComp.isLocalPlayer = false;
            // Voice and expression input come from the menu visual's player, or from the local
            // singleton when the visual has none.
            var menuAvatarRef = menuVisual.playerAvatar
                                ?? PlayerAvatar.instance;
            SetupExpressions(expressionComp, menuAvatarRef);
            expressionComp.Initialize(modelIK.GetBodyMesh());
            expressionComp.ReserveBlendShapeIndices(modelIK.GetEyeIndices());
            expressionComp.ForceSetExpression(_lastExpressionIndex);

            SyncMenuSmolExpression(menuModel.transform, expressionComp);
        }

        /// <summary>
        /// Links a model root's Smol face to the given body expression component and copies its
        /// current state. The Smol expression and Smol IK components are added only when missing,
        /// so reused menu copies do not collect duplicates.
        /// </summary>
        void SyncMenuSmolExpression(Transform modelRoot, ModdedModelExpression expr)
        {
            Transform smolModel = modelRoot.Find("Smol");
            if (smolModel == null) return;

            var smolExpr = smolModel.GetComponent<ModdedSmolExpression>();
            if (smolExpr == null)
            {
                smolExpr = smolModel.gameObject.AddComponent<ModdedSmolExpression>();
                smolExpr.avatar = avatar;
                smolExpr.defaultMouthOffset = smolExpr.defaultEyebrowOffset =
                    smolExpr.defaultEyeOffset = Vector2.zero;

                Transform meshObj = smolModel.Find("Mesh");
                if (meshObj != null)
                    smolExpr.meshRenderer = meshObj.GetComponent<Renderer>();
            }

            smolExpr.modelExpression = expr;
            smolExpr.ReceiveExpression(expr.ActiveIndex, expr.expressions);

            Animator smolAnim = smolModel.GetComponent<Animator>()
                                ?? smolModel.GetComponentInChildren<Animator>(true);
            if (smolAnim != null)
            {
                var smolIK = smolAnim.GetComponent<ModdedSmolIK>();
                if (smolIK == null)
                {
                    smolIK = smolAnim.gameObject.AddComponent<ModdedSmolIK>();
                    // The Smol IK of a menu copy reads this player's gameplay visuals and eyes,
                    // not those of the menu visual.
                    smolIK.visualsSource = visuals;
                    smolIK.eyesSource    = visuals.GetComponent<PlayerEyes>();
                    smolIK.isLocalPlayer = false;
                    smolIK.Initialize();
                }
            }
        }

        /// <summary>
        /// Adds a trigger capsule on the PlayerVisuals layer under a remote player's clone. Without
        /// that layer or a clone it does nothing.
        /// </summary>
        void CreateNameTargetCollider(Animator anim)
        {
            int playerLayer = LayerMask.NameToLayer("PlayerVisuals");
            if (playerLayer == -1 || currentModelInstance == null) return;

            Transform headBone = anim != null && anim.isHuman
                ? anim.GetBoneTransform(HumanBodyBones.Head)
                : null;
            // Body height is the head's height above the root plus 0.15, at least 0.5. It is 1.5
            // when there is no humanoid head. For example, a head at 1.3 gives 1.45.
            _nameTargetBodyHeight = headBone != null
                ? Mathf.Max(0.5f, (headBone.position.y - avatar.transform.position.y) + 0.15f)
                : 1.5f;

            GameObject go = new GameObject("UmaNameTarget") { layer = playerLayer };
            go.transform.SetParent(currentModelInstance.transform, false);

            _nameTargetCollider = go.AddComponent<CapsuleCollider>();
            _nameTargetCollider.isTrigger = true;
            // Direction 1 is the y axis, so the capsule stands upright.
            _nameTargetCollider.direction = 1;
            _nameTargetCollider.radius = 0.3f;

            bool isSmol = (_isTumblingField != null && (bool)_isTumblingField.GetValue(avatar))
                       || (_isCrawlingField != null && (bool)_isCrawlingField.GetValue(avatar));
            // Storing the opposite state makes the following call see a change and apply the first
            // size.
            _nameTargetLastSmol = !isSmol;
            UpdateNameTargetCollider(isSmol);
        }

        /// <summary>
        /// Sizes the capsule only when the smol state flips. The center sits at half the height, so
        /// the base stays at the clone's origin. For example, the smol height of 0.6 gives a center
        /// of 0.3.
        /// </summary>
        void UpdateNameTargetCollider(bool smol)
        {
            if (_nameTargetCollider == null || smol == _nameTargetLastSmol) return;
            _nameTargetLastSmol = smol;

            float h = smol ? SMOL_NAME_TARGET_HEIGHT : _nameTargetBodyHeight;
            _nameTargetCollider.height = h;
            _nameTargetCollider.center = new Vector3(0f, h * 0.5f, 0f);
        }

        /// <summary>
        /// Fills expression slots 0 through 5 by index, so the component's expressions array must
        /// already hold at least six entries. Every slot uses the same blink shape pair, and each
        /// also gets its own Smol face offsets.
        /// </summary>
        void SetupExpressions(ModdedModelExpression expr, PlayerAvatar avatarRef)
        {
            expr.avatar = avatarRef;
            expr.avatarForVoice = avatarRef;

            expr.defaultTalkingBlendShape  = "Mouth_24_0";
            expr.defaultTalkingMaxValue    = 100f;

            expr.defaultBlinkBlendShapeLeft  = "Eye_2_L";
            expr.defaultBlinkBlendShapeRight = "Eye_2_R";
            expr.defaultBlinkClosedValue     = 100f;

            // Each entry pairs a name and a set of blend shape weights with a talking shape, the
            // blink pair and a final value. The smolFace data that follows gives the Smol face's
            // texture offsets for that expression.
            expr.expressions[0] = new BlendShapeExpression(
                "Happy",
                new Dictionary<string, float>
                {
                    { "EyeBrow_8_L", 100f }, { "EyeBrow_8_R", 100f },
                    { "Eye_11_L",    100f }, { "Eye_11_R",    100f },
                    { "Mouth_13",    100f },
                    { "Ear_3_L",     100f }, { "Ear_3_R",     100f }
                },
                "Mouth_24_0", 100f, "Eye_2_L", "Eye_2_R", 80f);
            expr.expressions[0].smolFace = new BlendShapeExpression.SmolFaceData
            {
                eyeOffset            = new Vector2(0f, 0f),
                eyebrowOffset        = new Vector2(0.25f, 0f),
                mouthOffset          = new Vector2(0.25f, 0f),
                talkingMouthOffset   = new Vector2(0.5f, 0f),
                blinkOffset          = new Vector2(0f, -0.25f)
            };

            expr.expressions[1] = new BlendShapeExpression(
                "Sad",
                new Dictionary<string, float>
                {
                    { "EyeBrow_6_L", 100f }, { "EyeBrow_6_R", 100f },
                    { "Eye_17_L",    100f }, { "Eye_17_R",    100f },
                    { "Eye_4_L",      25f }, { "Eye_4_R",       25f },
                    { "Mouth_11",    100f },
                    { "Ear_2_L",     100f }, { "Ear_2_R",     100f }
                },
                "Mouth_34_0", 100f, "Eye_2_L", "Eye_2_R", 80f);
            expr.expressions[1].smolFace = new BlendShapeExpression.SmolFaceData
            {
                eyeOffset            = new Vector2(0.5f, 0f),
                eyebrowOffset        = new Vector2(0.5f, 0f),
                mouthOffset          = new Vector2(0.25f, 0.625f),
                talkingMouthOffset   = new Vector2(0.25f, -0.125f),
                blinkOffset          = new Vector2(0f, -0.25f)
            };

            expr.expressions[2] = new BlendShapeExpression(
                "Angry",
                new Dictionary<string, float>
                {
                    { "EyeBrow_5_L", 100f }, { "EyeBrow_5_R", 100f },
                    { "Eye_9_L",     100f }, { "Eye_9_R",     100f },
                    { "Eye_10_L",    100f }, { "Eye_10_R",    100f },
                    { "Mouth_9",     100f },
                    { "Ear_7_L",     100f }, { "Ear_7_R",     100f }
                },
                "Mouth_32_0", 100f, "Eye_2_L", "Eye_2_R", 100f);
            expr.expressions[2].smolFace = new BlendShapeExpression.SmolFaceData
            {
                eyeOffset            = new Vector2(0.5f, -0.125f),
                eyebrowOffset        = new Vector2(0.25f, -0.25f),
                mouthOffset          = new Vector2(0f, -0.25f),
                talkingMouthOffset   = new Vector2(0.5f, -0.375f),
                blinkOffset          = new Vector2(0f, -0.25f)
            };

            expr.expressions[3] = new BlendShapeExpression(
                "Surprised",
                new Dictionary<string, float>
                {
                    { "EyeBrow_9_L", 85f  }, { "EyeBrow_9_R", 85f  },
                    { "Eye_14_L",    40f  }, { "Eye_14_R",    40f  },
                    { "Mouth_14",    26f  },
                    { "Ear_12_L",    25f  }, { "Ear_12_R",    25f  }
                },
                "Mouth_24_0", 100f, "Eye_2_L", "Eye_2_R", 100f);
            expr.expressions[3].smolFace = new BlendShapeExpression.SmolFaceData
            {
                eyeOffset            = new Vector2(0f, -0.375f),
                eyebrowOffset        = new Vector2(0f, -0.25f),
                mouthOffset          = new Vector2(0.25f, -0.375f),
                talkingMouthOffset   = new Vector2(0.75f, -0.25f),
                blinkOffset          = new Vector2(0f, -0.25f)
            };

            expr.expressions[4] = new BlendShapeExpression(
                "Ecstatic",
                new Dictionary<string, float>
                {
                    { "EyeBrow_4_L", 100f }, { "EyeBrow_4_R", 100f },
                    { "Eye_8_L",     100f }, { "Eye_8_R",     100f },
                    { "Mouth_6",     100f }
                },
                "Mouth_25_0", 100f, "Eye_2_L", "Eye_2_R", 0f);
            expr.expressions[4].smolFace = new BlendShapeExpression.SmolFaceData
            {
                eyeOffset            = new Vector2(0.25f, -0.25f),
                eyebrowOffset        = new Vector2(0.25f, 0f),
                mouthOffset          = new Vector2(0.25f, -0.5f),
                talkingMouthOffset   = new Vector2(0.25f, -0.25f),
                blinkOffset          = new Vector2(0.25f, -0.25f)
            };

            expr.expressions[5] = new BlendShapeExpression(
                "Smug",
                new Dictionary<string, float>
                {
                    { "EyeBrow_7_L", 100f }, { "EyeBrow_7_R", 100f },
                    { "Eye_23_L",    100f }, { "Eye_23_R",    100f },
                    { "Mouth_12",    100f }
                },
                "Mouth_25_0", 100f, "Eye_2_L", "Eye_2_R", 85f);
            expr.expressions[5].smolFace = new BlendShapeExpression.SmolFaceData
            {
                eyeOffset            = new Vector2(0.75f, 0f),
                eyebrowOffset        = new Vector2(0f, -0.25f),
                mouthOffset          = new Vector2(0f,  -0.5f),
                talkingMouthOffset   = new Vector2(0.25f, -0.125f),
                blinkOffset          = new Vector2(0f, -0.25f)
            };
        }

        // -------------------------------------------------------------------------

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) { }
    }
}
