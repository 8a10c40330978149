/*
 * Drives a humanoid model's hands, fingers, head and eye blendshapes from the game's player
 * objects it is given. Update reads the tumbling and crawling flags through reflection fields held
 * on ModdedModelPlayerAvatar. It then picks the left-hand target (the flashlight follow point) and
 * the right-hand target (the map tool or the grab beam). It also moves the beam origin, the map
 * tool follow point and the grabber aim target between the main rig and a child rig named "Smol".
 * OnAnimatorIK blends the chosen targets in with ramped weights and sets the head look-at.
 * LateUpdate poses the wrists and fingers on top of the animation, and a coroutine sets the eye
 * blendshapes at the end of each frame. Initialize must run after Awake has found a humanoid
 * Animator and after the source fields are assigned, because the per-frame methods read the caches
 * and helper objects it creates.
 */
using System.Linq;
using UnityEngine;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// Awake searches this object and then its children for the Animator, so the component can sit
    /// on the model root or above it. Most work needs that Animator to be humanoid: Initialize and
    /// LateUpdate return at once without one.
    /// </summary>
    public class ModdedModelIK : MonoBehaviour
    {
        /// <summary>
        /// The four source references come from the caller and are read in Initialize and every
        /// frame. Changing them after Initialize does not refresh the values Initialize derived
        /// from them, such as _visuals or _rightArmVisuals.
        /// </summary>
        public PlayerAvatarLeftArm leftArmSource;
        public PlayerAvatarRightArm rightArmSource;
        public PlayerEyes eyesSource;
        public PlayerAvatarVisuals visualsSource;
        /// <summary>
        /// Selects local or client follow transforms, chooses the eye target source in UpdateEyes,
        /// and makes UpdateSmolBeamOrigin return at once for the local player.
        /// </summary>
        public bool isLocalPlayer = false;

        private Animator _animator;
        private SkinnedMeshRenderer _bodyMesh;
        /// <summary>
        /// Each index stays -1 until a matching blendshape name is found. UpdateEyes does nothing
        /// unless all four are found.
        /// </summary>
        private int _bsEyeXR = -1, _bsEyeXL = -1, _bsEyeYR = -1, _bsEyeYL = -1;
        private Transform _modelHead;
        private Transform _modelNeck;
        private PlayerAvatarVisuals _visuals;

        /// <summary>
        /// Target local rotations for the right fingers, paired by index with RightFingerBones: 15
        /// entries, three joints each for index, middle, ring, little and thumb. LateUpdate slerps
        /// each bone toward its entry by _fingerOpenWeight.
        /// </summary>
        private static readonly Quaternion[] FingerBoneRots = new Quaternion[]
        {
            Quaternion.Euler(8f, 22f, -20f),
            Quaternion.Euler(-9f, 0f, 4f),
            Quaternion.Euler(-7f, 92f, 67f),
            Quaternion.Euler(-3f, 4f, -11f),
            Quaternion.Euler(-1f, 10f, 0f),
            Quaternion.Euler(4f, 98f, 72f),
            Quaternion.Euler(-5f, -2f, 0f),
            Quaternion.Euler(-4f, 6f, -3f),
            Quaternion.Euler(11f, 109f, 87f),
            Quaternion.Euler(-4f, -6f, 8f),
            Quaternion.Euler(-15f, 2f, 0f),
            Quaternion.Euler(20f, 118f, 118f),
            Quaternion.Euler(-33f, -4f, -52f),
            Quaternion.Euler(6f, 5f, 24f),
            Quaternion.Euler(-139f, -68f, -48f),
        };

        /// <summary>
        /// Applied after a LookRotation built from the body root's forward and up axes, so the
        /// wrist target turns with the body and ignores the hand's animated orientation.
        /// </summary>
        private static readonly Quaternion WristPalmOffset = Quaternion.Euler(-55f, 180f, 20f);
        /// <summary>
        /// A 45 degree roll about the local z axis, composed onto the flashlight target's rotation
        /// when the left-hand proxy is placed.
        /// </summary>
        private static readonly Quaternion LeftIKProxyOffset = Quaternion.Euler(0f, 0f, 45f);

        private static readonly HumanBodyBones[] LeftFingerBones = new HumanBodyBones[]
        {
            HumanBodyBones.LeftIndexProximal,
            HumanBodyBones.LeftIndexIntermediate,
            HumanBodyBones.LeftIndexDistal,
            HumanBodyBones.LeftMiddleProximal,
            HumanBodyBones.LeftMiddleIntermediate,
            HumanBodyBones.LeftMiddleDistal,
            HumanBodyBones.LeftRingProximal,
            HumanBodyBones.LeftRingIntermediate,
            HumanBodyBones.LeftRingDistal,
            HumanBodyBones.LeftLittleProximal,
            HumanBodyBones.LeftLittleIntermediate,
            HumanBodyBones.LeftLittleDistal,
            HumanBodyBones.LeftThumbProximal,
            HumanBodyBones.LeftThumbIntermediate,
            HumanBodyBones.LeftThumbDistal,
        };

        /// <summary>
        /// Mirror of FingerBoneRots: every Euler component has its sign flipped. For example, (8,
        /// 22, -20) becomes (-8, -22, 20). The order matches LeftFingerBones.
        /// </summary>
        private static readonly Quaternion[] LeftFingerBoneRots = new Quaternion[]
        {
            Quaternion.Euler(-8f, -22f, 20f),
            Quaternion.Euler(9f, 0f, -4f),
            Quaternion.Euler(7f, -92f, -67f),
            Quaternion.Euler(3f, -4f, 11f),
            Quaternion.Euler(1f, -10f, 0f),
            Quaternion.Euler(-4f, -98f, -72f),
            Quaternion.Euler(5f, 2f, 0f),
            Quaternion.Euler(4f, -6f, 3f),
            Quaternion.Euler(-11f, -109f, -87f),
            Quaternion.Euler(4f, 6f, -8f),
            Quaternion.Euler(15f, -2f, 0f),
            Quaternion.Euler(-20f, -118f, -118f),
            Quaternion.Euler(33f, 4f, 52f),
            Quaternion.Euler(-6f, -5f, -24f),
            Quaternion.Euler(139f, 68f, 48f),
        };

        /// <summary>
        /// Paired by index with SmolRightFingerBones: thumb, index and ring joints, two each.
        /// </summary>
        private static readonly Quaternion[] SmolRightFingerBoneRots = new Quaternion[]
        {
            Quaternion.Euler(-28.792f, 13.271f, -39.382f),
            Quaternion.Euler(-130.415f, -84.483f, -38.841f),
            Quaternion.Euler(18.745f, 24.927f, -26.415f),
            Quaternion.Euler(-6.426f, 93.257f, 71.569f),
            Quaternion.Euler(14.019f, 19.227f, -13.157f),
            Quaternion.Euler(8.981f, 97.646f, 79.716f),
        };

        /// <summary>
        /// Built from LeftFingerBoneRots entries in the order of SmolLeftFingerBones: thumb
        /// proximal and intermediate (entries 12 and 13), index (0 and 1), then ring (6 and 7).
        /// </summary>
        private static readonly Quaternion[] SmolLeftFingerBoneRots = new Quaternion[]
        {
            Quaternion.Euler(33f, 4f, 52f),
            Quaternion.Euler(-6f, -5f, -24f),
            Quaternion.Euler(-8f, -22f, 20f),
            Quaternion.Euler(9f, 0f, -4f),
            Quaternion.Euler(5f, 2f, 0f),
            Quaternion.Euler(4f, -6f, 3f),
        };
        /// <summary>
        /// These offsets are static, so every instance shares them. They are written to the follow
        /// point only in Initialize and when UpdateMapToolFollowPoint reparents it, so editing them
        /// later moves an existing point only after its next reparent. The rotation values are
        /// Euler degrees.
        /// </summary>
        public static Vector3 mapToolPositionOffset = new Vector3(0.1f, -0.4f, 0.3f);
        public static Vector3 mapToolRotationOffset = new Vector3(300f, 20f, 0);
        public static Vector3 mapSmolToolPositionOffset = new Vector3(0f, 0.5f, -0.3f);
        public static Vector3 mapSmolToolRotationOffset = new Vector3(60f, 180f, 180f);

        private static readonly HumanBodyBones[] SmolRightFingerBones = new HumanBodyBones[]
        {
            HumanBodyBones.RightThumbProximal,
            HumanBodyBones.RightThumbIntermediate,
            HumanBodyBones.RightIndexProximal,
            HumanBodyBones.RightIndexIntermediate,
            HumanBodyBones.RightRingProximal,
            HumanBodyBones.RightRingIntermediate,
        };

        private static readonly HumanBodyBones[] SmolLeftFingerBones = new HumanBodyBones[]
        {
            HumanBodyBones.LeftThumbProximal,
            HumanBodyBones.LeftThumbIntermediate,
            HumanBodyBones.LeftIndexProximal,
            HumanBodyBones.LeftIndexIntermediate,
            HumanBodyBones.LeftRingProximal,
            HumanBodyBones.LeftRingIntermediate,
        };

        private static readonly HumanBodyBones[] RightFingerBones = new HumanBodyBones[]
        {
            HumanBodyBones.RightIndexProximal,
            HumanBodyBones.RightIndexIntermediate,
            HumanBodyBones.RightIndexDistal,
            HumanBodyBones.RightMiddleProximal,
            HumanBodyBones.RightMiddleIntermediate,
            HumanBodyBones.RightMiddleDistal,
            HumanBodyBones.RightRingProximal,
            HumanBodyBones.RightRingIntermediate,
            HumanBodyBones.RightRingDistal,
            HumanBodyBones.RightLittleProximal,
            HumanBodyBones.RightLittleIntermediate,
            HumanBodyBones.RightLittleDistal,
            HumanBodyBones.RightThumbProximal,
            HumanBodyBones.RightThumbIntermediate,
            HumanBodyBones.RightThumbDistal,
        };

        /// <summary>
        /// Same length and order as RightFingerBones. An entry is null when the rig lacks that
        /// bone, and LateUpdate skips such entries.
        /// </summary>
        private Transform[] _cachedFingerBones;
        /// <summary>
        /// Marks which entries of RightFingerBones are proximal joints, by the same index as
        /// _cachedFingerBones.
        /// </summary>
        private bool[] _isProximalBone;
        private Transform _leftIKTarget;
        private Transform _rightIKTarget;
        private Transform _rightElbowHint;
        private Transform _leftElbowHint;
        /// <summary>
        /// Hand IK weights in the range 0 to 1. OnAnimatorIK moves them toward 1 or 0 at
        /// WEIGHT_SPEED per second.
        /// </summary>
        private float _leftWeight = 0f;
        private float _rightWeight = 0f;
        /// <summary>
        /// Set to 1 by both the map and the beam branches of UpdateRightArm and to 0 on release.
        /// Update uses it to decide whether the right fingers open.
        /// </summary>
        private float _rightHintWeight = 0f;
        private Transform _leftIKProxy;
        private Transform _rightIKProxy;
        /// <summary>
        /// The Smol right hand found while the override beam origin is in use. It is cleared when
        /// leaving Smol and on disable, so it is looked up again the next time.
        /// </summary>
        private Transform _cachedSmolRightHandBone;
        private GameObject _beamOriginOverride;
        private Transform[] _cachedSmolRightFingerBones;
        private Transform[] _cachedSmolLeftFingerBones;
        /// <summary>
        /// Lets EnsureSmolFingerBonesCached search only once per Smol period. LateUpdate clears it
        /// outside Smol and OnDisable clears it too, so the bones are searched again the next time
        /// Smol begins.
        /// </summary>
        private bool _smolFingerBonesInitialized = false;
        private Transform _cachedSmolRightWristBone;
        private const float SMOL_MAP_PROXY_PULL = 0.4f;
        public bool skipFlashlightSetup = false;
        /// <summary>
        /// Added to the look-at target's height while tumbling or crawling. The default -0.4 lowers
        /// the gaze point by 0.4 m.
        /// </summary>
        public float smolLookAtOffset = -0.4f;
        /// <summary>
        /// The right hand's IK pose is chased through these values rather than set straight to the
        /// target.
        /// </summary>
        private Vector3 _rightIKSmoothedPos;
        private Quaternion _rightIKSmoothedRot = Quaternion.identity;
        /// <summary>
        /// Used as a per-second rate times Time.deltaTime in Lerp and Slerp. At 60 fps that is
        /// 15/60 = 0.25, so each frame covers a quarter of the remaining gap.
        /// </summary>
        private const float RIGHT_IK_SMOOTH = 15f;
        /// <summary>
        /// At 8 per second a weight goes from 0 to 1 in 0.125 s.
        /// </summary>
        private const float WEIGHT_SPEED = 8f;
        private Vector3 _headLookTarget;
        private float _fingerOpenWeight = 0f;
        private float _leftFingerOpenWeight = 0f;
        private const float FINGER_SPEED = 8f;
        private Transform[] _cachedLeftFingerBones;
        private Transform _cachedRightHandBone;
        /// <summary>
        /// Initialize points this at the RightHand bone, the same transform as
        /// _cachedRightHandBone.
        /// </summary>
        private Transform _cachedWristBone;

        private float _eyeXLeft = 0f;
        private float _eyeXRight = 0f;
        private float _eyeYLeft = 0f;
        private float _eyeYRight = 0f;
        /// <summary>
        /// Eye smoothing rate per second while a look target is active. UpdateEyes uses 6 when
        /// returning to centre.
        /// </summary>
        private const float EYE_SMOOTH = 12f;
        /// <summary>
        /// Scales the right-eye blendshape weights so that the right eye's movement per weight
        /// matches the left eye's. The value stays 1 unless all four eye shapes were found.
        /// </summary>
        private float _gainXR = 1f;
        private float _gainYR = 1f;
        private Coroutine _eyeCoroutine;

        private FlashlightController _flashlightController;
        private GameObject _flashlightFollowPoint;
        private MapToolController _mapToolController;
        private GameObject _mapToolFollowPoint;
        public bool ikDisabled = false;

        // ---- cached reflection fields ----
        private static System.Reflection.FieldInfo _fcStateField;
        /// <summary>
        /// These are static caches shared by all instances. Each is looked up only while it is
        /// still null, so the first instance that initializes fills them for all the others.
        /// </summary>
        private static System.Reflection.FieldInfo _animInCrawlField;
        private static System.Reflection.FieldInfo _mapActiveField;
        private static System.Reflection.FieldInfo _lookAtActiveField;

        private PlayerAvatarVisuals _leftArmVisuals;
        /// <summary>
        /// Read every Update for the animInCrawl flag, which suppresses the left-hand flashlight
        /// IK.
        /// </summary>
        private PlayerAvatarVisuals _rightArmVisuals;

        /// <summary>
        /// Runs before Initialize. GetComponentInChildren with true also finds an Animator on an
        /// inactive child.
        /// </summary>
        void Awake()
        {
            _animator = GetComponent<Animator>() ?? GetComponentInChildren<Animator>(true);
        }

        /// <summary>
        /// Returns early with no humanoid Animator and leaves every cache and helper null.
        /// Otherwise, each call creates four helper objects under this transform, plus follow
        /// points under the head bone when a flashlight or map tool is found. It also restarts the
        /// eye coroutine.
        /// </summary>
        public void Initialize()
        {
            if (_animator == null || !_animator.isHuman) return;

            // GetBoneTransform returns null for bones the avatar does not map. Later code checks
            // each of these before use.
            _modelHead = _animator.GetBoneTransform(HumanBodyBones.Head);
            _cachedRightHandBone = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            _cachedWristBone = _cachedRightHandBone;
            _modelNeck = _animator.GetBoneTransform(HumanBodyBones.Neck);

            _cachedFingerBones = new Transform[RightFingerBones.Length];
            _isProximalBone = new bool[RightFingerBones.Length];

            // The proxy flags are filled in the same pass that caches the bones, so the two arrays
            // always line up.
            for (int i = 0; i < RightFingerBones.Length; i++)
            {
                _cachedFingerBones[i] = _animator.GetBoneTransform(RightFingerBones[i]);
                _isProximalBone[i] =
                    RightFingerBones[i] == HumanBodyBones.RightIndexProximal ||
                    RightFingerBones[i] == HumanBodyBones.RightMiddleProximal ||
                    RightFingerBones[i] == HumanBodyBones.RightRingProximal ||
                    RightFingerBones[i] == HumanBodyBones.RightLittleProximal ||
                    RightFingerBones[i] == HumanBodyBones.RightThumbProximal;
            }

            _visuals = visualsSource;

            // ---- reflection fields via cached type ----
            if (_fcStateField == null)        _fcStateField        = typeof(FlashlightController).GetField("currentState",    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The private animInCrawl field is read later from _rightArmVisuals.
            if (_animInCrawlField == null)    _animInCrawlField    = typeof(PlayerAvatarVisuals).GetField("animInCrawl",      System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // This lookup uses the runtime type of the right arm's map tool. If there is none
            // here, the map tool section below fills the field from whichever tool it finds.
            if (_mapActiveField == null && rightArmSource?.mapToolController != null)
                _mapActiveField = rightArmSource.mapToolController.GetType().GetField("Active", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (_lookAtActiveField == null)   _lookAtActiveField   = typeof(PlayerEyes).GetField("lookAtActive",         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            // ---- cached arm & finger visual refs ----
            _leftArmVisuals  = leftArmSource?.playerAvatar?.playerAvatarVisuals;
            // Both chains use null-conditional access, so a missing arm source or avatar leaves
            // these null rather than throwing.
            _rightArmVisuals = rightArmSource?.playerAvatar?.playerAvatarVisuals;

            // The left finger cache follows LeftFingerBones order and pairs with
            // LeftFingerBoneRots.
            _cachedLeftFingerBones = new Transform[LeftFingerBones.Length];
            for (int i = 0; i < LeftFingerBones.Length; i++)
                _cachedLeftFingerBones[i] = _animator.GetBoneTransform(LeftFingerBones[i]);

            // ---- find body mesh (skip the Smol hierarchy) ----
            _bodyMesh = null;
            // The body mesh is searched in three steps. First comes a direct child named "Body".
            // Next comes any SkinnedMeshRenderer named "Body" that is not under a "Smol" ancestor.
            // Last comes the first SkinnedMeshRenderer not under "Smol". A direct child named
            // "Body" with no SkinnedMeshRenderer leaves _bodyMesh null.
            Transform bodyTransform = null;
            bodyTransform = transform.Find("Body");
            if (bodyTransform == null)
            {
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (IsUnderSmol(r.transform)) continue;
                    if (r.name == "Body") { bodyTransform = r.transform; break; }
                }
            }
            if (bodyTransform == null)
            {
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (IsUnderSmol(r.transform)) continue;
                    bodyTransform = r.transform;
                    break;
                }
            }

            if (bodyTransform != null)
            {
                _bodyMesh = bodyTransform.GetComponent<SkinnedMeshRenderer>();
                if (_bodyMesh != null)
                {
                    Mesh mesh = _bodyMesh.sharedMesh;
                    // Matching is by substring, and a later blendshape whose name contains the
                    // same key overwrites the earlier index. Eye_20 names map to the horizontal
                    // slots and Eye_21 names to the vertical ones.
                    for (int j = 0; j < mesh.blendShapeCount; j++)
                    {
                        string n = mesh.GetBlendShapeName(j);
                        if (n.Contains("Eye_20_R")) _bsEyeXR = j;
                        else if (n.Contains("Eye_20_L")) _bsEyeXL = j;
                        else if (n.Contains("Eye_21_L")) _bsEyeYL = j;
                        else if (n.Contains("Eye_21_R")) _bsEyeYR = j;
                    }
                }
            }

            // The gains are computed only when all four shapes exist. Otherwise they keep their
            // initial value of 1.
            if (_bsEyeXR >= 0 && _bsEyeXL >= 0 && _bsEyeYR >= 0 && _bsEyeYL >= 0)
            {
                Mesh mesh = _bodyMesh.sharedMesh;
                // Measure per-weight delta vector of each authored shape; the per-eye
                // projection gain matches the right eye to the left without
                // changing the shapes themselves.
                Vector3 dXL = DeltaPerWeight(mesh, _bsEyeXL);
                Vector3 dXR = DeltaPerWeight(mesh, _bsEyeXR);
                Vector3 dYL = DeltaPerWeight(mesh, _bsEyeYL);
                Vector3 dYR = DeltaPerWeight(mesh, _bsEyeYR);
                _gainXR = MatchGain(dXL, dXR);
                _gainYR = MatchGain(dYL, dYR);
            }

            // The look target starts 2 m in front of the head along the body's forward axis, so
            // the first Lerp in Update does not start from the origin.
            if (_modelHead != null)
                _headLookTarget = _modelHead.position + transform.forward * 2f;

            // The hints and proxies are parented without keeping world position, then placed in
            // world space each frame by UpdateLeftArm and UpdateRightArm.
            var rh = new GameObject("IK_RightElbowHint");
            rh.transform.SetParent(transform, false);
            _rightElbowHint = rh.transform;

            var lh = new GameObject("IK_LeftElbowHint");
            lh.transform.SetParent(transform, false);
            _leftElbowHint = lh.transform;

            var lp = new GameObject("LeftHandIKProxy");
            lp.transform.SetParent(transform, false);
            _leftIKProxy = lp.transform;

            var rp = new GameObject("RightHandIKProxy");
            rp.transform.SetParent(transform, false);
            _rightIKProxy = rp.transform;

            // A running loop is stopped first so that a second Initialize does not leave two eye
            // loops writing the same weights.
            if (_eyeCoroutine != null) StopCoroutine(_eyeCoroutine);
            _eyeCoroutine = StartCoroutine(EyeUpdateLoop());

            // ---- flashlight ----
            if (!skipFlashlightSetup)
            {
                // The search starts from the hierarchy root and includes inactive objects. A
                // flashlight anywhere under the root is therefore picked up, even when it is not
                // under this model.
                _flashlightController = transform.root.GetComponentInChildren<FlashlightController>(true);
                if (_flashlightController != null)
                {
                    _flashlightFollowPoint = new GameObject("FlashlightFollowPoint");
                    _flashlightFollowPoint.transform.SetParent(
                        _animator.GetBoneTransform(HumanBodyBones.Head), false);
                    var modAvatar = transform.root.GetComponent<ModdedModelPlayerAvatar>()
                                  ?? transform.root.GetComponentInChildren<ModdedModelPlayerAvatar>(true);
                    // Without a ModdedModelPlayerAvatar on the root, the local model ID is used to
                    // look up the offsets.
                    int mid = modAvatar != null ? modAvatar.currentModelID : ModdedModelPlayerAvatar.LocalModelID;
                    string modelName = GetModelDisplayName(mid);
                    Vector2 offset = UmaModelCrouchData.FlashlightOffsets.TryGetValue(modelName, out var o)
                                   ? o : new Vector2(-0.13f, 0.365f);
                    // The table's x goes to local y and its y goes to local z, while local x is
                    // fixed at -0.12. With the fallback (-0.13, 0.365), the point sits at (-0.12,
                    // -0.13, 0.365) in head space.
                    _flashlightFollowPoint.transform.localPosition = new Vector3(-0.12f, offset.x, offset.y);
                    // The client follow transform is always redirected. The local one is
                    // redirected only for the local player, matching the choice UpdateLeftArm
                    // makes.
                    _flashlightController.FollowTransformClient = _flashlightFollowPoint.transform;
                    if (isLocalPlayer)
                        _flashlightController.FollowTransformLocal = _flashlightFollowPoint.transform;
                }
            }

            // ---- map tool ----
            var mapTool = rightArmSource?.mapToolController
                       ?? transform.root.GetComponentInChildren<MapToolController>(true);
            // The right arm's map tool is preferred, and any MapToolController under the root is
            // the fallback. The follow point starts on the main head and is moved to the Smol head
            // by UpdateMapToolFollowPoint when needed.
            if (mapTool != null)
            {
                _mapToolFollowPoint = new GameObject("MapToolFollowPoint");
                _mapToolFollowPoint.transform.SetParent(
                    _animator.GetBoneTransform(HumanBodyBones.Head), false);
                _mapToolFollowPoint.transform.localPosition = mapToolPositionOffset;
                _mapToolFollowPoint.transform.localEulerAngles = mapToolRotationOffset;
                mapTool.FollowTransformClient = _mapToolFollowPoint.transform;
                // This fills the Active field lookup when the right arm had no map tool at the
                // earlier lookup.
                if (_mapActiveField == null)
                    _mapActiveField = mapTool.GetType().GetField("Active",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            }
        }

        /// <summary>
        /// Returns the mean vertex delta per unit of weight for the shape's last frame. Only
        /// vertices that move, with squared length above 1e-10, are counted, so unmoved vertices do
        /// not dilute the mean. For example, with a frame weight of 100 and a mean delta of (0.002,
        /// 0, 0), the result is (0.00002, 0, 0). The method returns zero when no vertex moves or
        /// the frame weight is 0.
        /// </summary>
        static Vector3 DeltaPerWeight(Mesh m, int shape)
        {
            int f = m.GetBlendShapeFrameCount(shape) - 1;
            float w = m.GetBlendShapeFrameWeight(shape, f);
            var v = new Vector3[m.vertexCount];
            m.GetBlendShapeFrameVertices(shape, f, v, null, null);
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < v.Length; i++)
                if (v[i].sqrMagnitude > 1e-10f) { sum += v[i]; n++; }
            if (n <= 0 || w == 0f) return Vector3.zero;
            return (sum / n) / w;
        }

        /// <summary>
        /// Gives the scalar g that makes g times right closest to left: dot(left, right) /
        /// dot(right, right). If the right shape moves twice as far per weight as the left, g is
        /// 0.5. When the right delta is near zero, the result is 1.
        /// </summary>
        static float MatchGain(Vector3 left, Vector3 right)
        {
            float r = Vector3.Dot(right, right);
            return r > 1e-12f ? Vector3.Dot(left, right) / r : 1f;
        }

        /// <summary>
        /// Returns null before Initialize or when no flashlight was found.
        /// </summary>
        public Transform GetFlashlightFollowPoint()
        {
            return _flashlightFollowPoint != null ? _flashlightFollowPoint.transform : null;
        }

        /// <summary>
        /// Returns null before Initialize or when no map tool was found.
        /// </summary>
        public Transform GetMapToolFollowPoint()
        {
            return _mapToolFollowPoint != null ? _mapToolFollowPoint.transform : null;
        }

        /// <summary>
        /// Returns the empty string for IDs outside the list and for null entries, instead of
        /// throwing.
        /// </summary>
        private static string GetModelDisplayName(int modelID)
        {
            if (modelID < 0 || modelID >= CustomModelSwapMod.ModelNames.Count) return "";
            return CustomModelSwapMod.ModelNames.ElementAtOrDefault(modelID) ?? "";
        }

        /// <summary>
        /// Walks up from t's parent and stops at this component's transform. Only ancestors in
        /// between are checked, so t's own name and any parent above this transform are ignored.
        /// </summary>
        private bool IsUnderSmol(Transform t)
        {
            Transform parent = t.parent;
            while (parent != null && parent != transform)
            {
                if (parent.name == "Smol") return true;
                parent = parent.parent;
            }
            return false;
        }

        /// <summary>
        /// On the first enable, Initialize has not yet found the mesh, so nothing starts. After a
        /// disable and re-enable, the eye loop resumes without calling Initialize again.
        /// </summary>
        void OnEnable()
        {
            if (_bodyMesh != null && _eyeCoroutine == null)
                _eyeCoroutine = StartCoroutine(EyeUpdateLoop());
        }

        /// <summary>
        /// Disabling also stops Unity coroutines on this behaviour, so the handle is cleared to let
        /// OnEnable restart the loop. The Smol caches are cleared so they are looked up again after
        /// re-enable.
        /// </summary>
        void OnDisable()
        {
            if (_eyeCoroutine != null)
            {
                StopCoroutine(_eyeCoroutine);
                _eyeCoroutine = null;
            }

            if (_beamOriginOverride != null)
            {
                Destroy(_beamOriginOverride);
                _beamOriginOverride = null;
            }
            _cachedSmolRightHandBone = null;
            _smolFingerBonesInitialized = false;
            _cachedSmolRightWristBone = null;
            _cachedSmolRightFingerBones = null;
            _cachedSmolLeftFingerBones = null;

            // Zero the eye blendshape weights so the eyes are not left offset
            // when IK is disabled.
            if (_bodyMesh != null)
            {
                if (_bsEyeXR >= 0) _bodyMesh.SetBlendShapeWeight(_bsEyeXR, 0f);
                if (_bsEyeXL >= 0) _bodyMesh.SetBlendShapeWeight(_bsEyeXL, 0f);
                if (_bsEyeYL >= 0) _bodyMesh.SetBlendShapeWeight(_bsEyeYL, 0f);
                if (_bsEyeYR >= 0) _bodyMesh.SetBlendShapeWeight(_bsEyeYR, 0f);
            }
        }

        /// <summary>
        /// The state is gathered first, then the targets are resolved before the finger weights are
        /// computed. In Unity's frame order, OnAnimatorIK and LateUpdate run after Update, so they
        /// see the targets picked here in the same frame.
        /// </summary>
        void Update()
        {
            // ---- cache per-frame state checks ----
            bool isTumbling = (ModdedModelPlayerAvatar._isTumblingField != null && visualsSource?.playerAvatar != null)
                              ? (bool)ModdedModelPlayerAvatar._isTumblingField.GetValue(visualsSource.playerAvatar) : false;
            bool isCrawling = (ModdedModelPlayerAvatar._isCrawlingField != null && visualsSource?.playerAvatar != null)
                              ? (bool)ModdedModelPlayerAvatar._isCrawlingField.GetValue(visualsSource.playerAvatar) : false;
            // "Smol" here means tumbling or crawling. Either reflection field being null counts as
            // false.
            bool isSmol = isTumbling || isCrawling;

            bool animInCrawl = (_rightArmVisuals != null && _animInCrawlField != null)
                               ? (bool)_animInCrawlField.GetValue(_rightArmVisuals) : false;

            // Beam origin, arm targets, map tool follow point and grabber aim are refreshed in
            // this order every frame.
            UpdateSmolBeamOrigin(isSmol);
            UpdateLeftArm(animInCrawl);
            UpdateRightArm(animInCrawl, isSmol);
            UpdateMapToolFollowPoint(isSmol);
            UpdateGrabberAimTarget(isSmol);

            // The right fingers open only while a right target exists and UpdateRightArm has set
            // the hint weight. They move at FINGER_SPEED, so a full open takes 0.125 s.
            bool targetFingerOpen = _rightIKTarget != null && _rightHintWeight > 0f;
            _fingerOpenWeight = Mathf.MoveTowards(_fingerOpenWeight,
                targetFingerOpen ? 1f : 0f, FINGER_SPEED * Time.deltaTime);

            if (_visuals != null && _visuals.headUpTransform != null && _modelHead != null)
            {
                // The look target eases toward a point 2 m along headUpTransform's forward axis,
                // at the same rate of 15 per second used for hand smoothing.
                Vector3 target = _modelHead.position + _visuals.headUpTransform.forward * 2f;
                _headLookTarget = Vector3.Lerp(_headLookTarget, target, RIGHT_IK_SMOOTH * Time.deltaTime);
            }

            // This reads _leftWeight from the previous OnAnimatorIK, and the 0.01 threshold keeps
            // the left fingers closed until the hand has begun to engage.
            bool targetLeftFingerOpen = _leftIKTarget != null && _leftWeight > 0.01f;
            _leftFingerOpenWeight = Mathf.MoveTowards(_leftFingerOpenWeight,
                targetLeftFingerOpen ? 1f : 0f, FINGER_SPEED * Time.deltaTime);
        }

        /// <summary>
        /// Reparents only when the parent actually changes, so the offsets are not reapplied every
        /// frame. If there is no Smol child or no humanoid Smol animator, the point stays on its
        /// current parent.
        /// </summary>
        private void UpdateMapToolFollowPoint(bool isSmol)
        {
            if (_mapToolFollowPoint == null) return;

            if (isSmol)
            {
                var smolObj = _animator.transform.Find("Smol");
                if (smolObj != null)
                {
                    Animator smolAnim = smolObj.GetComponent<Animator>() ?? smolObj.GetComponentInChildren<Animator>(true);
                    if (smolAnim != null && smolAnim.isHuman)
                    {
                        Transform smolHead = smolAnim.GetBoneTransform(HumanBodyBones.Head);
                        if (smolHead != null && _mapToolFollowPoint.transform.parent != smolHead)
                        {
                            _mapToolFollowPoint.transform.SetParent(smolHead, false);
                            _mapToolFollowPoint.transform.localPosition = mapSmolToolPositionOffset;
                            _mapToolFollowPoint.transform.localEulerAngles = mapSmolToolRotationOffset;
                        }
                    }
                }
            }
            else
            {
                Transform tgtHead = _animator?.GetBoneTransform(HumanBodyBones.Head);
                if (tgtHead != null && _mapToolFollowPoint.transform.parent != tgtHead)
                {
                    _mapToolFollowPoint.transform.SetParent(tgtHead, false);
                    _mapToolFollowPoint.transform.localPosition = mapToolPositionOffset;
                    _mapToolFollowPoint.transform.localEulerAngles = mapToolRotationOffset;
                }
            }
        }

        /// <summary>
        /// WaitForEndOfFrame resumes after the frame has rendered, so the weights set here appear
        /// in the next rendered frame, after that frame's animation and LateUpdate. The loop runs
        /// until it is stopped.
        /// </summary>
        System.Collections.IEnumerator EyeUpdateLoop()
        {
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                UpdateEyes();
            }
        }

        /// <summary>
        /// Points the right arm's aim at whichever right hand is visible. If the needed hand bone
        /// cannot be found, the previous aim target is kept.
        /// </summary>
        private void UpdateGrabberAimTarget(bool isSmol)
        {
            if (rightArmSource == null) return;

            if (isSmol)
            {
                var smolObj = _animator?.transform.Find("Smol");
                Animator smolAnim = smolObj?.GetComponent<Animator>()
                                  ?? smolObj?.GetComponentInChildren<Animator>(true);
                if (smolAnim != null && smolAnim.isHuman)
                {
                    Transform smolHand = smolAnim.GetBoneTransform(HumanBodyBones.RightHand);
                    if (smolHand != null) rightArmSource.grabberAimTarget = smolHand;
                }
            }
            else
            {
                Transform modelHand = _animator?.GetBoneTransform(HumanBodyBones.RightHand);
                if (modelHand != null) rightArmSource.grabberAimTarget = modelHand;
            }
        }

        /// <summary>
        /// Only remote players get their beam origin moved. The local player returns at once.
        /// </summary>
        private void UpdateSmolBeamOrigin(bool isSmol)
        {
            if (isLocalPlayer) return;

            var beam = rightArmSource?.physGrabBeam;
            if (beam == null) return;

            var pgBeam = beam.GetComponent<PhysGrabBeam>();
            if (pgBeam == null) return;

            // An origin that is inactive in the hierarchy is cleared first, so the beam never
            // keeps an origin that is hidden.
            if (pgBeam.PhysGrabPointOrigin != null && !pgBeam.PhysGrabPointOrigin.gameObject.activeInHierarchy)
            {
                pgBeam.PhysGrabPointOrigin = null;
            }

            if (isSmol)
            {
                if (_cachedSmolRightHandBone == null)
                {
                    var smolObj = _animator?.transform.Find("Smol");
                    Animator smolAnim = smolObj?.GetComponent<Animator>()
                                      ?? smolObj?.GetComponentInChildren<Animator>(true);
                    if (smolAnim != null && smolAnim.isHuman)
                        _cachedSmolRightHandBone = smolAnim.GetBoneTransform(HumanBodyBones.RightHand);
                }

                // One override object is created and reused. It is re-parented to the Smol hand
                // each frame at zero local offset.
                if (_cachedSmolRightHandBone != null)
                {
                    if (_beamOriginOverride == null)
                        _beamOriginOverride = new GameObject("SmolBeamOrigin");
                    _beamOriginOverride.transform.SetParent(_cachedSmolRightHandBone, false);
                    _beamOriginOverride.transform.localPosition = Vector3.zero;
                    pgBeam.PhysGrabPointOrigin = _beamOriginOverride.transform;
                }
            }
            else
            {
                // Outside Smol the origin goes back to the main model's hand, and the override
                // object is destroyed.
                Transform modelHand = _animator?.GetBoneTransform(HumanBodyBones.RightHand);
                if (modelHand != null)
                    pgBeam.PhysGrabPointOrigin = modelHand;

                if (_beamOriginOverride != null)
                {
                    Destroy(_beamOriginOverride);
                    _beamOriginOverride = null;
                }
                _cachedSmolRightHandBone = null;
            }
        }

        /// <summary>
        /// Runs after the Animator and its IK pass, so the rotations written here replace the
        /// animated wrist and finger pose for this frame. Each Slerp is weighted: at a weight of
        /// 0.5 a bone ends halfway between its animated rotation and its target.
        /// </summary>
        void LateUpdate()
        {
            if (_animator == null || !_animator.isHuman) return;

            bool isTumbling = (ModdedModelPlayerAvatar._isTumblingField != null && visualsSource?.playerAvatar != null)
                              ? (bool)ModdedModelPlayerAvatar._isTumblingField.GetValue(visualsSource.playerAvatar) : false;
            bool isCrawling = (ModdedModelPlayerAvatar._isCrawlingField != null && visualsSource?.playerAvatar != null)
                              ? (bool)ModdedModelPlayerAvatar._isCrawlingField.GetValue(visualsSource.playerAvatar) : false;
            bool isSmol = isTumbling || isCrawling;

            if (isSmol)
            {
                // Lookup is deferred to the first Smol frame and retried each frame until the Smol
                // humanoid is found.
                EnsureSmolFingerBonesCached();
                if (_fingerOpenWeight > 0f && _cachedSmolRightWristBone != null)
                {
                    // The wrist target is the body's facing with WristPalmOffset applied,
                    // independent of where the arm points.
                    Quaternion targetRot = Quaternion.LookRotation(transform.forward, transform.up) * WristPalmOffset;
                    _cachedSmolRightWristBone.rotation = Quaternion.Slerp(_cachedSmolRightWristBone.rotation, targetRot, _fingerOpenWeight);
                }
                if (_fingerOpenWeight > 0f && _cachedSmolRightFingerBones != null)
                {
                    for (int i = 0; i < _cachedSmolRightFingerBones.Length; i++)
                    {
                        if (_cachedSmolRightFingerBones[i] == null) continue;
                        _cachedSmolRightFingerBones[i].localRotation = Quaternion.Slerp(
                            _cachedSmolRightFingerBones[i].localRotation,
                            SmolRightFingerBoneRots[i],
                            _fingerOpenWeight);
                    }
                }
                if (_leftFingerOpenWeight > 0f && _cachedSmolLeftFingerBones != null)
                {
                    for (int i = 0; i < _cachedSmolLeftFingerBones.Length; i++)
                    {
                        if (_cachedSmolLeftFingerBones[i] == null) continue;
                        _cachedSmolLeftFingerBones[i].localRotation = Quaternion.Slerp(
                            _cachedSmolLeftFingerBones[i].localRotation,
                            SmolLeftFingerBoneRots[i],
                            _leftFingerOpenWeight);
                    }
                }
            }
            else
            {
                // Clearing the flag makes the Smol bones be searched again the next time Smol
                // begins.
                _smolFingerBonesInitialized = false;

                // The main wrist is posed only while a right IK target exists, unlike the Smol
                // branch, which needs only a finger weight.
                if (_fingerOpenWeight > 0f && _rightIKTarget != null && _cachedWristBone != null)
                {
                    Quaternion targetRot = Quaternion.LookRotation(transform.forward, transform.up) * WristPalmOffset;
                    _cachedWristBone.rotation = Quaternion.Slerp(_cachedWristBone.rotation, targetRot, _fingerOpenWeight);
                }

                // At a right finger weight of zero the loop below leaves the right fingers as they
                // are, so the left-hand pose after it still runs while the left weight is above zero.
                if (_fingerOpenWeight <= 0f && _leftFingerOpenWeight <= 0f) return;

                // The index pairs each cached bone with FingerBoneRots. Missing bones are skipped.
                for (int i = 0; i < _cachedFingerBones.Length; i++)
                {
                    if (_cachedFingerBones[i] == null) continue;
                    _cachedFingerBones[i].localRotation = Quaternion.Slerp(
                        _cachedFingerBones[i].localRotation,
                        FingerBoneRots[i],
                        _fingerOpenWeight);
                }

                if (_leftFingerOpenWeight > 0f)
                {
                    for (int i = 0; i < _cachedLeftFingerBones.Length; i++)
                    {
                        if (_cachedLeftFingerBones[i] == null) continue;
                        _cachedLeftFingerBones[i].localRotation = Quaternion.Slerp(
                            _cachedLeftFingerBones[i].localRotation,
                            LeftFingerBoneRots[i],
                            _leftFingerOpenWeight);
                    }
                }
            }
        }

        // ---- IK target resolution ----

        private void UpdateLeftArm(bool animInCrawl)
        {
            // The left hand is only driven by the flashlight. Without one, the target is cleared
            // and OnAnimatorIK ramps the weight down.
            if (leftArmSource == null || leftArmSource.flashlightController == null)
            {
                _leftIKTarget = null;
                return;
            }

            var flashlightController = leftArmSource.flashlightController;
            // The state is read through reflection as an int. If the field is missing, the state
            // counts as 0 and the flashlight never engages.
            int state = _fcStateField != null
                ? (int)_fcStateField.GetValue(flashlightController)
                : 0;

            // Only states 1 to 4 inclusive engage the hand, and never while the right arm's
            // visuals are in the crawl animation.
            bool active = state > 0 && state < 5 && !animInCrawl;
            _leftIKTarget = active
                ? (isLocalPlayer ? flashlightController.FollowTransformLocal
                                 : flashlightController.FollowTransformClient)
                : null;

            if (_leftIKTarget != null && _leftIKProxy != null)
            {
                // The proxy sits 5 cm along the target's negative right axis, with the 45 degree
                // roll added. The proxy then replaces the raw target, so IK reads the offset pose.
                _leftIKProxy.position = _leftIKTarget.position + _leftIKTarget.right * -0.05f;
                _leftIKProxy.rotation = _leftIKTarget.rotation * LeftIKProxyOffset;
                _leftIKTarget = _leftIKProxy;
            }

            if (_leftElbowHint != null && _leftIKTarget != null)
            {
                // The hint is placed at the midpoint between the body root and the hand target,
                // then 0.5 m to the body's left and 0.2 m back. With a target 1 m in front of the
                // root, the hint ends up 0.5 m forward, 0.5 m left and 0.2 m back, which is 0.3 m
                // forward of the root overall.
                Vector3 el = (transform.position + _leftIKTarget.position) * 0.5f;
                _leftElbowHint.position = el + transform.right * -0.5f
                                              + transform.forward * -0.2f;
            }
        }

        /// <summary>
        /// Picks the right-hand IK target from the map tool or the grab beam and places the elbow
        /// hint to suit. Both Smol branches clamp the hand near the Smol upper arm.
        /// </summary>
        private void UpdateRightArm(bool animInCrawl, bool isSmol)
        {
            if (rightArmSource == null)
            {
                _rightIKTarget = null;
                return;
            }

            var beam = rightArmSource.physGrabBeam;
            var mapTool = rightArmSource.mapToolController;

            // Map activity is read through the reflected Active field. Without that field the map
            // never counts as active.
            bool mapActive = mapTool != null
                             && _mapActiveField != null
                             && (bool)_mapActiveField.GetValue(mapTool);

            // An active map tool takes priority over the grab beam. With neither in use, or with
            // the beam but no proxy from Initialize, the right hand is released.
            if (mapActive)
            {
                // The local player reads FollowTransform here, while UpdateLeftArm reads
                // FollowTransformLocal for the flashlight.
                Transform mapPoint = isLocalPlayer ? mapTool.FollowTransform : mapTool.FollowTransformClient;
                if (mapPoint != null && _rightIKProxy != null)
                {
                    if (isSmol)
                    {
                        var smolObj = _animator?.transform.Find("Smol");
                        Animator smolAnim = smolObj?.GetComponent<Animator>()
                                          ?? smolObj?.GetComponentInChildren<Animator>(true);
                        Transform smolHand = smolAnim?.isHuman == true
                            ? smolAnim.GetBoneTransform(HumanBodyBones.RightHand) : null;
                        if (smolHand != null)
                        {
                            Transform upperArm = smolAnim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                            Vector3 targetPos = mapPoint.position;
                            // Clamps the target to within 0.3 m of the Smol upper arm along the
                            // same direction. A target 0.5 m away is pulled in to 0.3 m. Closer
                            // targets are kept.
                            if (upperArm != null)
                            {
                                float maxDist = 0.3f;
                                Vector3 toTarget = targetPos - upperArm.position;
                                if (toTarget.magnitude > maxDist)
                                    targetPos = upperArm.position + toTarget.normalized * maxDist;
                            }
                            // This shift is applied after the clamp, so the final point can lie a
                            // little more than 0.3 m from the shoulder.
                            targetPos += transform.right * 0.12f + transform.forward * 0.08f;
                            _rightIKProxy.position = targetPos;
                            _rightIKProxy.rotation = mapPoint.rotation;
                        }
                        else
                        {
                            // Without a Smol hand, the proxy is moved SMOL_MAP_PROXY_PULL (40%) of
                            // the way from the map point toward the body root. Example: a map
                            // point 1 m from the root puts the proxy 0.6 m from it.
                            _rightIKProxy.position = mapPoint.position
                                                   + (transform.position - mapPoint.position) * SMOL_MAP_PROXY_PULL;
                            _rightIKProxy.rotation = mapPoint.rotation;
                        }
                        // This branch sets its own hint far to the right and returns early, so the
                        // generic hint placement below does not overwrite it.
                        _rightIKTarget  = _rightIKProxy;
                        _rightHintWeight = 1f;
                        if (_rightElbowHint != null)
                        {
                            Vector3 elbow = (transform.position + _rightIKProxy.position) * 0.5f;
                            _rightElbowHint.position = elbow + transform.right * 2f + transform.forward * 0.3f + transform.up * -0.1f;
                        }
                        return;
                    }
                    else
                    {
                        // Outside Smol the proxy sits 5 cm along the map point's right axis and
                        // keeps its rotation.
                        _rightIKProxy.position = mapPoint.position + mapPoint.right * 0.05f;
                        _rightIKProxy.rotation = mapPoint.rotation;
                        _rightIKTarget = _rightIKProxy;
                    }
                }
                else
                {
                    // When there is no map point or proxy, the arm's grabber target is used
                    // directly. If that is null too, the hand is released and no hint is placed.
                    _rightIKTarget = rightArmSource.grabberTransformTarget;
                }
                _rightHintWeight = 1f;
                if (_rightElbowHint != null && _rightIKTarget != null)
                {
                    Vector3 elbow = (transform.position + _rightIKTarget.position) * 0.5f;
                    _rightElbowHint.position = elbow + transform.right * 0.5f + transform.forward * -0.2f;
                }
            }
            else if (beam != null && beam.lineRenderer != null && beam.lineRenderer.enabled && _rightIKProxy != null)
            {
                // In Smol the beam's puller point gets the same 0.3 m shoulder clamp and
                // body-space shift as the map tool case.
                if (isSmol)
                {
                    var smolObj = _animator?.transform.Find("Smol");
                    Animator smolAnim = smolObj?.GetComponent<Animator>()
                                      ?? smolObj?.GetComponentInChildren<Animator>(true);
                    Transform smolUpperArm = smolAnim?.isHuman == true
                        ? smolAnim.GetBoneTransform(HumanBodyBones.RightUpperArm) : null;
                    Vector3 targetPos = beam.PhysGrabPointPuller.position;
                    if (smolUpperArm != null)
                    {
                        float maxDist = 0.3f;
                        Vector3 toTarget = targetPos - smolUpperArm.position;
                        if (toTarget.magnitude > maxDist)
                            targetPos = smolUpperArm.position + toTarget.normalized * maxDist;
                    }
                    targetPos += transform.right * 0.12f + transform.forward * 0.08f;
                    _rightIKProxy.position = targetPos;
                    _rightIKProxy.rotation = beam.PhysGrabPointPuller.rotation;
                    _rightIKTarget         = _rightIKProxy;
                    _rightHintWeight       = 1f;
                    if (_rightElbowHint != null)
                    {
                        Vector3 elbow = (transform.position + _rightIKProxy.position) * 0.5f;
                        _rightElbowHint.position = elbow + transform.right * 2f + transform.forward * 0.3f + transform.up * -0.1f;
                    }
                }
                else
                {
                    // The hand is pulled 60% of the way from the beam point toward a fixed point
                    // 1.2 m up and 0.3 m forward of the root. Example: with the beam point at (0,
                    // 1.2, 2.3) in body axes, the hand goes to (0, 1.2, 1.1).
                    float aimBlend = 0.6f;
                    Vector3 beamTarget = beam.PhysGrabPointPuller.position;
                    Vector3 aimTarget = transform.position + transform.up * 1.2f + transform.forward * 0.3f;
                    Vector3 blended = Vector3.Lerp(beamTarget, aimTarget, aimBlend);
                    _rightIKProxy.position = blended;
                    _rightIKProxy.rotation = beam.PhysGrabPointPuller.rotation;
                    _rightIKTarget         = _rightIKProxy;
                    _rightHintWeight       = 1f;
                    if (_rightElbowHint != null)
                    {
                        // A hint 3 m to the right of the midpoint keeps the elbow swung out to the
                        // side while the beam is held.
                        Vector3 elbow = (transform.position + _rightIKTarget.position) * 0.5f;
                        _rightElbowHint.position = elbow + transform.right * 3f + transform.forward * -0.3f;
                    }
                }
            }
            else
            {
                // Release: with no target, OnAnimatorIK ramps the weight down and Update closes
                // the fingers.
                _rightIKTarget   = null;
                _rightHintWeight = 0f;
            }
        }

        // ---- IK solver ----

        void OnAnimatorIK(int layerIndex)
        {
            // Applies the targets chosen in Update to the Animator's IK goals and hints, then sets
            // the head look-at. When ikDisabled is set, it returns before touching any weight or
            // goal.
            if (_animator == null || ikDisabled) return;

            // The left goal ramps at WEIGHT_SPEED. Rotation follows at 60% of the position weight,
            // so the animated wrist still shows through.
            float leftTarget = _leftIKTarget != null ? 1f : 0f;
            _leftWeight = Mathf.MoveTowards(_leftWeight, leftTarget, WEIGHT_SPEED * Time.deltaTime);
            _animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, _leftWeight);
            _animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, _leftWeight * 0.6f);
            if (_leftIKTarget != null && _leftWeight > 0f)
            {
                _animator.SetIKPosition(AvatarIKGoal.LeftHand, _leftIKTarget.position);
                _animator.SetIKRotation(AvatarIKGoal.LeftHand, _leftIKTarget.rotation);
            }

            float rightTarget = _rightIKTarget != null ? 1f : 0f;
            if (_rightIKTarget != null && _rightWeight <= 0f)
            {
                // A hand that engages from zero weight, the first time or after a release, snaps
                // its smoothed pose to the target so that smoothing starts from it.
                _rightIKSmoothedPos = _rightIKTarget.position;
                _rightIKSmoothedRot = _rightIKTarget.rotation;
            }
            // The weight ramps before use, so the first engaged frame already applies a small
            // nonzero weight.
            _rightWeight = Mathf.MoveTowards(_rightWeight, rightTarget, WEIGHT_SPEED * Time.deltaTime);
            _animator.SetIKPositionWeight(AvatarIKGoal.RightHand, _rightWeight);
            // Right-hand rotation is applied at 80% of the position weight.
            _animator.SetIKRotationWeight(AvatarIKGoal.RightHand, _rightWeight * 0.8f);
            if (_rightIKTarget != null && _rightWeight > 0f)
            {
                // Position and rotation chase the target at 15 per second rather than snapping to
                // it, which damps jitter from moving beam and map points.
                _rightIKSmoothedPos = Vector3.Lerp(_rightIKSmoothedPos, _rightIKTarget.position, RIGHT_IK_SMOOTH * Time.deltaTime);
                _rightIKSmoothedRot = Quaternion.Slerp(_rightIKSmoothedRot, _rightIKTarget.rotation, RIGHT_IK_SMOOTH * Time.deltaTime);
                _animator.SetIKPosition(AvatarIKGoal.RightHand, _rightIKSmoothedPos);
                _animator.SetIKRotation(AvatarIKGoal.RightHand, _rightIKSmoothedRot);
            }

            // Each elbow hint weight follows its hand weight, so the hints fade in and out with
            // the hands.
            _animator.SetIKHintPositionWeight(AvatarIKHint.RightElbow, _rightWeight);
            if (_rightElbowHint != null)
                _animator.SetIKHintPosition(AvatarIKHint.RightElbow, _rightElbowHint.position);

            _animator.SetIKHintPositionWeight(AvatarIKHint.LeftElbow, _leftWeight);
            if (_leftElbowHint != null && _leftIKTarget != null)
                _animator.SetIKHintPosition(AvatarIKHint.LeftElbow, _leftElbowHint.position);

            if (_visuals != null && _visuals.headUpTransform != null)
            {
                // The tumbling and crawling flags are checked again here for menu-independent
                // avatars, using PlayerAvatar.instance when the source has no avatar. Menu avatars
                // never get the lowered look point.
                bool isSmolLook = visualsSource != null && !visualsSource.isMenuAvatar
                                  && ModdedModelPlayerAvatar._isTumblingField != null
                                  && ModdedModelPlayerAvatar._isCrawlingField != null
                                  && ((bool)ModdedModelPlayerAvatar._isTumblingField.GetValue(visualsSource.playerAvatar ?? PlayerAvatar.instance)
                                   || (bool)ModdedModelPlayerAvatar._isCrawlingField.GetValue(visualsSource.playerAvatar ?? PlayerAvatar.instance));
                Vector3 lookPos = isSmolLook
                    ? new Vector3(_headLookTarget.x, _headLookTarget.y + smolLookAtOffset, _headLookTarget.z)
                    : _headLookTarget;
                // Arguments are overall weight 1, body 0.1, head 0.8, eyes 0 and clamp 0.5. The
                // eyes are left at 0 because UpdateEyes drives them through blendshapes.
                _animator.SetLookAtWeight(1f, 0.1f, 0.8f, 0f, 0.5f);
                _animator.SetLookAtPosition(lookPos);
            }
            else
            {
                // Without a head-up source, the look-at is switched off entirely for this pass.
                _animator.SetLookAtWeight(0f);
            }
        }

        // ---- eye update ----

        private void UpdateEyes()
        {
            // Needs the mesh, the eye source, all four blendshape indices and a head bone. It
            // stops if any is missing or IK is disabled.
            if (_bodyMesh == null || eyesSource == null || ikDisabled) return;

            if (_bsEyeXR < 0 || _bsEyeXL < 0 || _bsEyeYL < 0 || _bsEyeYR < 0) return;
            if (_modelHead == null) return;

            Vector3 target;
            bool active = false;

            if (!isLocalPlayer)
            {
                // For remote players, the activity flag is read through reflection, and the eyes
                // follow the shared lookAt transform.
                active = _lookAtActiveField != null && (bool)_lookAtActiveField.GetValue(eyesSource);
                target = eyesSource.lookAt.position;
            }
            else
            {
                // For the local player, the eyes follow the grab point only while the beam's line
                // is drawn.
                var beam = rightArmSource?.physGrabBeam;
                if (beam != null && beam.lineRenderer != null && beam.lineRenderer.enabled && beam.PhysGrabPoint != null)
                {
                    target = beam.PhysGrabPoint.position;
                    active = true;
                }
                else
                {
                    // This fallback leaves active false, so the targets below stay 0 and the eyes
                    // drift back to centre.
                    target = _modelHead.position + _modelHead.forward * 2f;
                }
            }

            float tX = 0f, tY = 0f;
            if (active)
            {
                // The direction is taken in head space, and its x and y are scaled by 3, clamped
                // to ±1 and multiplied by 100. Example: local.x 0.2 gives 60, while 0.5 gives 1.5,
                // which is clamped to 100. The eyes saturate once the target is about 19.5 degrees
                // off axis.
                Vector3 local = _modelHead.InverseTransformDirection(
                    (target - _modelHead.position).normalized);
                tX = Mathf.Clamp(local.x * 3f, -1f, 1f) * 100f;
                tY = Mathf.Clamp(local.y * 3f, -1f, 1f) * 100f;
            }

            // Returning to centre uses the slower rate of 6, half of EYE_SMOOTH.
            float speed = active ? EYE_SMOOTH : 6f;
            // Both eyes follow the same target at the same rate, so their values match and differ
            // only by the gains applied below.
            _eyeXLeft = Mathf.Lerp(_eyeXLeft, tX, speed * Time.deltaTime);
            _eyeXRight = Mathf.Lerp(_eyeXRight, tX, speed * Time.deltaTime);
            _eyeYLeft = Mathf.Lerp(_eyeYLeft, tY, speed * Time.deltaTime);
            _eyeYRight = Mathf.Lerp(_eyeYRight, tY, speed * Time.deltaTime);

            // Only the right eye's weights are scaled by the gains measured in Initialize. The
            // left shapes are the reference.
            _bodyMesh.SetBlendShapeWeight(_bsEyeXR, _eyeXRight * _gainXR);
            _bodyMesh.SetBlendShapeWeight(_bsEyeYR, _eyeYRight * _gainYR);
            _bodyMesh.SetBlendShapeWeight(_bsEyeXL, _eyeXLeft);
            _bodyMesh.SetBlendShapeWeight(_bsEyeYL, _eyeYLeft);
        }

        /// <summary>
        /// Returns without setting the flag when the Smol child or its humanoid animator is
        /// missing, so LateUpdate retries on the next Smol frame.
        /// </summary>
        private void EnsureSmolFingerBonesCached()
        {
            if (_smolFingerBonesInitialized) return;

            var smolObj = _animator?.transform.Find("Smol");
            if (smolObj == null) return;
            Animator smolAnim = smolObj.GetComponent<Animator>()
                              ?? smolObj.GetComponentInChildren<Animator>(true);
            if (smolAnim == null || !smolAnim.isHuman) return;

            _cachedSmolRightFingerBones = new Transform[SmolRightFingerBones.Length];
            for (int i = 0; i < SmolRightFingerBones.Length; i++)
                _cachedSmolRightFingerBones[i] = smolAnim.GetBoneTransform(SmolRightFingerBones[i]);

            _cachedSmolLeftFingerBones = new Transform[SmolLeftFingerBones.Length];
            for (int i = 0; i < SmolLeftFingerBones.Length; i++)
                _cachedSmolLeftFingerBones[i] = smolAnim.GetBoneTransform(SmolLeftFingerBones[i]);

            // The Smol wrist is that rig's RightHand bone, posed by LateUpdate like the main
            // wrist.
            _cachedSmolRightWristBone = smolAnim.GetBoneTransform(HumanBodyBones.RightHand);

            _smolFingerBonesInitialized = true;
        }

        /// <summary>
        /// Returns null when Initialize found no body mesh.
        /// </summary>
        public SkinnedMeshRenderer GetBodyMesh() => _bodyMesh;
        /// <summary>
        /// The order is XR, XL, YL, YR. An entry of -1 marks a shape that was not found.
        /// </summary>
        public int[] GetEyeIndices() => new int[] { _bsEyeXR, _bsEyeXL, _bsEyeYL, _bsEyeYR };
    }
}
