// Stands in for the Unity engine's animation types (Animator, Avatar, RuntimeAnimatorController,
// AnimatorStateInfo, HumanBodyBones, AvatarIKGoal/Hint). No clips, poses or blending: an Animator
// only keeps a current state and its time, parameters and the IK values it was given. Humanoid
// bones are found by name (a transform named like the HumanBodyBones value).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    public enum AvatarIKHint { LeftKnee, RightKnee, LeftElbow, RightElbow }

    public class Avatar : Object
    {
        private bool _isHuman;

        // Stand-in constructor (Unity builds avatars in its importer).
        public Avatar(string name, bool isHuman)
        {
            this.name = name;
            _isHuman = isHuman;
        }

        public bool isHuman => _isHuman;
    }

    public class RuntimeAnimatorController : Object
    {
        // One layer of states; the first one added is the default state.
        internal readonly List<string> StateNames = new List<string>();
        internal readonly List<float> StateLengths = new List<float>();

        // Stand-in constructor and builder (Unity builds controllers in its editor).
        public RuntimeAnimatorController(string name)
        {
            this.name = name;
        }

        public void AddState(string stateName, float lengthSeconds)
        {
            StateNames.Add(stateName);
            StateLengths.Add(lengthSeconds);
        }

        // Index of the state whose short or "Base Layer." hash is given, or -1.
        internal int FindState(int hash)
        {
            for (int i = 0; i < StateNames.Count; i++)
            {
                if (Animator.StringToHash(StateNames[i]) == hash
                    || Animator.StringToHash("Base Layer." + StateNames[i]) == hash)
                    return i;
            }
            return -1;
        }
    }

    public struct AnimatorStateInfo
    {
        private string _name;
        private float _length;
        private float _normalizedTime;

        internal AnimatorStateInfo(string name, float length, float normalizedTime)
        {
            _name = name;
            _length = length;
            _normalizedTime = normalizedTime;
        }

        public bool IsName(string name) =>
            _name != null && (name == _name || name == "Base Layer." + _name);

        public float length => _length;
        public float normalizedTime => _normalizedTime;
    }

    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> HashNames = new Dictionary<int, string>();

        private Avatar _avatar;
        private RuntimeAnimatorController _controller;

        // Runtime state: a clone starts afresh in the default state.
        [NonSerialized] private float _speed = 1f;
        [NonSerialized] private int _state;
        [NonSerialized] private float _time;
        [NonSerialized] private Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        [NonSerialized] private List<string> _triggers = new List<string>();
        [NonSerialized] private Vector3[] _ikPos = new Vector3[4];
        [NonSerialized] private float[] _ikPosWeight = new float[4];
        [NonSerialized] private Vector3 _lookAtPos;
        [NonSerialized] private float _lookAtWeight;

        public Avatar avatar
        {
            get => _avatar;
            set => _avatar = value;
        }

        public bool isHuman => _avatar != null && _avatar.isHuman;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                _state = 0;
                _time = 0f;
            }
        }

        public float speed
        {
            get => _speed;
            set => _speed = value;
        }

        // Stand-in read-outs for tests: every trigger set, oldest first, and the last one.
        public IReadOnlyList<string> Triggers => _triggers;
        public string LastTrigger => _triggers.Count > 0 ? _triggers[_triggers.Count - 1] : null;
        public Vector3 LookAtPosition => _lookAtPos;
        public float LookAtWeight => _lookAtWeight;

        // Deterministic FNV-1a hash; remembers names so triggers set by hash can be recorded.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "")
            {
                h = (h ^ c) * 16777619;
            }
            int hash = unchecked((int)h);
            lock (HashNames)
            {
                HashNames[hash] = name;
            }
            return hash;
        }

        private static string NameOf(int hash)
        {
            lock (HashNames)
            {
                return HashNames.TryGetValue(hash, out var n) ? n : hash.ToString();
            }
        }

        private bool HasStates => _controller != null && _controller.StateNames.Count > 0;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone)
                return null;
            return FindBone(transform, humanBoneId.ToString(), true);
        }

        // Depth-first by name; subtrees with their own Animator belong to that rig.
        private static Transform FindBone(Transform t, string boneName, bool isRoot)
        {
            if (!isRoot && t.GetComponent<Animator>() != null)
                return null;
            if (t.name == boneName)
                return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindBone(t.GetChild(i), boneName, false);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!HasStates)
                return;
            int index = _controller.FindState(stateNameHash);
            if (index < 0)
                return;
            // -Infinity keeps the time of a state that is already playing.
            if (float.IsNegativeInfinity(normalizedTime))
            {
                if (index != _state)
                    _time = 0f;
            }
            else
            {
                _time = normalizedTime * _controller.StateLengths[index];
            }
            _state = index;
        }

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void SetTrigger(int id)
        {
            _bools[id] = true;
            _triggers.Add(NameOf(id));
            if (HasStates && _controller.FindState(id) >= 0)
                Play(id, 0, 0f);
        }

        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;

        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;

        public void Rebind()
        {
            _state = 0;
            _time = 0f;
        }

        public void Update(float deltaTime) => Advance(deltaTime * _speed);

        // Called by the engine loop each frame for enabled Animators on active objects.
        internal void Tick(float dt) => Advance(dt * _speed);

        // A non-default state falls back to the default state when its length has run out;
        // the default state loops.
        private void Advance(float dt)
        {
            if (!HasStates || dt <= 0f)
                return;
            _time += dt;
            float length = _controller.StateLengths[_state];
            if (_state != 0 && _time >= length)
            {
                _time -= length;
                _state = 0;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!HasStates)
                return default;
            float length = _controller.StateLengths[_state];
            return new AnimatorStateInfo(_controller.StateNames[_state], length,
                length > 0f ? _time / length : 0f);
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => _ikPos[(int)goal] = goalPosition;
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => _ikPosWeight[(int)goal] = value;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => _ikPos[(int)goal];
        public float GetIKPositionWeight(AvatarIKGoal goal) => _ikPosWeight[(int)goal];

        // IK rotations and elbow hints are accepted and dropped: nothing reads them back.
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) { }
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) { }

        public void SetLookAtPosition(Vector3 lookAtPosition) => _lookAtPos = lookAtPosition;

        // Only the overall weight is kept; body/head/eyes/clamp weights are accepted and dropped.
        public void SetLookAtWeight(float weight) => _lookAtWeight = weight;
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight,
            float clampWeight) => _lookAtWeight = weight;
    }
}
