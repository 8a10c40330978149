using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// Each expression owns a list of named blendshape FLOAT VALUES authored by the
    /// model maker. Selecting expression N lerps every blendshape toward its authored
    /// value; selecting another expression (or none) lerps them all back toward 0.
    ///
    /// Per-model configurable system:
    ///   - Per-expression: talkingBlendShape / talkingMaxValue / blinkBlendShapeLeft /
    ///     blinkBlendShapeRight / blinkClosedValue.
    ///   - Per-model fallbacks: defaultTalkingBlendShape / defaultTalkingMaxValue /
    ///     defaultBlinkBlendShapeLeft / defaultBlinkBlendShapeRight /
    ///     defaultBlinkClosedValue.
    ///
    /// Input slots 1..6 map to expressions[0..5] and are sent as `SetExpressionRPC(index)`.
    /// </summary>
    public class ModdedModelExpression : MonoBehaviour
    {
        public BlendShapeExpression[] expressions = new BlendShapeExpression[6];

        public string defaultTalkingBlendShape = "";
        public float defaultTalkingMaxValue = 100f;

        public string defaultBlinkBlendShapeLeft = "";
        public string defaultBlinkBlendShapeRight = "";
        public float defaultBlinkClosedValue = 100f;

        public bool isLocalPlayer = false;
        public PlayerAvatar avatar;
        public PlayerAvatar avatarForVoice;

        /// <summary>
        /// -1 means no expression is active.
        /// </summary>
        private int _activeIndex = -1;
        public int ActiveIndex => _activeIndex;
        public float BlinkCurrentWeight => _blinkCurrentWeight;
        public float DefaultBlinkClosedValue => _blinkClosedValue;

        private SkinnedMeshRenderer _bodyMesh;
        private Dictionary<string, int> _blendShapeMap = new Dictionary<string, int>();

        /// <summary>
        /// Per-mesh-index current value. Mirrors what we've written so the loop
        /// can lerp from existing to target and skip writes once a value has settled.
        /// </summary>
        private Dictionary<int, float> _currentWeights = new Dictionary<int, float>();

        /// <summary>
        /// Scratch of target values this frame. Allocated once per Initialize
        /// and reused. Indices not in the current expression's shape set stay 0.
        /// </summary>
        private float[] _targetWeights;
        private int[] _allIndices;

        private HashSet<int> _reservedIndices = new HashSet<int>();

        private int _talkingBsIndex = -1;
        private float _talkingMaxValue = 100f;
        private float _talkingCurrentWeight = 0f;

        private int _blinkBsIndexLeft = -1;
        private int _blinkBsIndexRight = -1;
        private float _blinkClosedValue = 100f;
        private float _blinkCurrentWeight = 0f;
        private float _blinkTimer = 0f;
        private bool _isBlinking = false;

        // Cached reflection access for the voice data: voiceChatFetched and
        // voiceChat on PlayerAvatar, clipLoudness and overrideNoTalkAnimationTimer
        // on PlayerVoiceChat.
        private static FieldInfo _voiceChatFetchedField;
        private static FieldInfo _voiceChatField;
        private static FieldInfo _clipLoudnessField;
        private static FieldInfo _overrideNoTalkField;
        private PlayerVoiceChat _cachedVoiceChat = null;
        private bool _voiceCacheResolved = false;

        /// <summary>
        /// Speeds are per second and scaled by dt each frame, capped at a full step when the
        /// product reaches 1.
        /// </summary>
        private const float TALK_SPEED = 25f;
        private const float BLINK_SPEED = 25f;

        // Per-frame fade speed for ALL active expression shapes (not just talking/
        // blinking). Tune down for slower fades, up for snappier ones.
        private const float EXPR_SPEED = 20f;

        private Coroutine _applyCoroutine;

        /// <summary>
        /// Mesh indices owned by sub-systems (talking, blinking).
        /// ApplyBlendShapes skips these — it doesn't fight them for control of
        /// the same indices.
        /// </summary>

        public void ReserveBlendShapeIndices(params int[] indices)
        {
            // Negative values are skipped because -1 marks an unresolved shape.
            foreach (var idx in indices)
                if (idx >= 0) _reservedIndices.Add(idx);
        }

        private void OnEnable()
        {
            // Before Initialize, _bodyMesh is null and nothing starts. Initialize starts the loop
            // itself.
            if (_bodyMesh != null && _applyCoroutine == null)
            {
                // Re-sync _currentWeights from the *current* mesh state so the
                // lerp doesn't restart from stale values that don't match what's
                // on the body right now.
                if (_allIndices != null)
                {
                    for (int i = 0; i < _allIndices.Length; i++)
                    {
                        int idx = _allIndices[i];
                        _currentWeights[idx] = _bodyMesh.GetBlendShapeWeight(idx);
                    }
                }
                _applyCoroutine = StartCoroutine(ApplyLoop());
            }
        }

        /// <summary>
        /// One-time index resolution. Maps each BlendShapeExpression once so
        /// the per-frame loop just applies precomputed (mesh-index, value) pairs.
        /// </summary>
        private struct BakedExpression
        {
            public int[] indices;
            public float[] values;
        }
        private BakedExpression[] _bakedExpressions;

        private void BakeExpressions()
        {
            _bakedExpressions = new BakedExpression[expressions.Length];
            for (int e = 0; e < expressions.Length; e++)
            {
                if (expressions[e] == null || expressions[e].shapes == null)
                {
                    // A null slot bakes to nothing, so selecting it fades every unreserved shape
                    // back to 0.
                    _bakedExpressions[e] = new BakedExpression { indices = Array.Empty<int>(), values = Array.Empty<float>() };
                    continue;
                }

                var idxList = new List<int>();
                var valList = new List<float>();
                foreach (var kv in expressions[e].shapes)
                {
                    if (_blendShapeMap.TryGetValue(kv.Key, out var meshIdx))
                    {
                        idxList.Add(meshIdx);
                        valList.Add(kv.Value);
                    }
                    else
                    {
                        // Fuzzy by substring
                        foreach (var kvm in _blendShapeMap)
                        {
                            // Partial names match the first map key containing them, in dictionary
                            // enumeration order. With several candidates, only one shape is
                            // driven.
                            if (kvm.Key.Contains(kv.Key))
                            {
                                idxList.Add(kvm.Value);
                                valList.Add(kv.Value);
                                break;
                            }
                        }
                    }
                }

                _bakedExpressions[e] = new BakedExpression
                {
                    indices = idxList.ToArray(),
                    values = valList.ToArray(),
                };
            }
        }

        private void OnDisable()
        {
            if (_applyCoroutine != null)
            {
                StopCoroutine(_applyCoroutine);
                _applyCoroutine = null;
            }
            // With the timer at 0 and no blink running, a blink starts on the first frame after
            // re-enabling.
            _blinkTimer = 0f;
            _isBlinking = false;
        }

        private void OnDestroy()
        {
            if (_applyCoroutine != null)
            {
                StopCoroutine(_applyCoroutine);
                _applyCoroutine = null;
            }
            if (_bodyMesh != null)
            {
                // Reset everything to 0 so the body model doesn't keep any expression
                // weights after the component is gone.
                foreach (var kv in _currentWeights)
                    if (!_reservedIndices.Contains(kv.Key))
                        _bodyMesh.SetBlendShapeWeight(kv.Key, 0f);

                // Talking and blink indices are reserved, so the loop above skips them and they
                // are zeroed here explicitly.
                if (_talkingBsIndex >= 0) _bodyMesh.SetBlendShapeWeight(_talkingBsIndex, 0f);
                if (_blinkBsIndexLeft >= 0) _bodyMesh.SetBlendShapeWeight(_blinkBsIndexLeft, 0f);
                if (_blinkBsIndexRight >= 0) _bodyMesh.SetBlendShapeWeight(_blinkBsIndexRight, 0f);
            }
            _blinkTimer = 0f;
            _isBlinking = false;
            _blinkCurrentWeight = 0f;
        }

        public void Initialize(SkinnedMeshRenderer bodyMesh)
        {
            _bodyMesh = bodyMesh;
            if (_bodyMesh == null) return;

            // Resolve voice/talking reflection fields once.
            if (_voiceChatFetchedField == null)
                _voiceChatFetchedField = typeof(PlayerAvatar).GetField("voiceChatFetched", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_voiceChatField == null)
                _voiceChatField = typeof(PlayerAvatar).GetField("voiceChat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_clipLoudnessField == null)
                _clipLoudnessField = typeof(PlayerVoiceChat).GetField("clipLoudness", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_overrideNoTalkField == null)
                _overrideNoTalkField = typeof(PlayerVoiceChat).GetField("overrideNoTalkAnimationTimer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            Mesh mesh = _bodyMesh.sharedMesh;
            int count = mesh.blendShapeCount;
            _targetWeights = new float[count];
            _allIndices = new int[count];
            // A second Initialize drops the entries of the previous mesh.
            _blendShapeMap.Clear();
            _currentWeights.Clear();

            for (int i = 0; i < count; i++)
            {
                string name = mesh.GetBlendShapeName(i);
                // If two mesh shapes share a name, the later index overwrites the earlier one, so
                // only that index is reachable by name.
                _blendShapeMap[name] = i;
                // Tracking starts from an assumed weight of 0 for every shape. OnEnable re-reads
                // the real mesh weights instead.
                _currentWeights[i] = 0;
                _allIndices[i] = i;
            }

            ResolveTalkingBlendShape();
            ResolveBlinkBlendShape();
            BakeExpressions();

            // Re-initializing stops the previous loop first, so only one ApplyLoop writes to the
            // mesh.
            if (_applyCoroutine != null) StopCoroutine(_applyCoroutine);
            _applyCoroutine = StartCoroutine(ApplyLoop());
        }

        /// <summary>
        /// Selects expressions[index]. Toggle: receiving the active index again
        /// deactivates it.
        /// </summary>
        public void ReceiveExpression(int index)
        {
            // Receiving the active index again clears it. SetExpression ignores a repeat, and
            // ForceSetExpression re-resolves anyway.
            if (_activeIndex == index)
                _activeIndex = -1;          // toggle off
            else
                _activeIndex = index;

            ResolveTalkingBlendShape();
            ResolveBlinkBlendShape();
        }

        private void ResolveTalkingBlendShape()
        {
            int prevIdx = _talkingBsIndex;
            // The old index is unreserved before the lookup. An index reserved through
            // ReserveBlendShapeIndices is also released if it was the same index.
            if (_talkingBsIndex >= 0) _reservedIndices.Remove(_talkingBsIndex);
            _talkingBsIndex = -1;

            // Resolution order: per-expression first, fall back to
            // model-wide defaults. If neither is set, don't reserve anything; the
            // expression system will own all indices.
            string name = (_activeIndex >= 0 && _activeIndex < 6 && expressions[_activeIndex] != null && !string.IsNullOrEmpty(expressions[_activeIndex].talkingBlendShape))
                ? expressions[_activeIndex].talkingBlendShape
                : defaultTalkingBlendShape;

            // When the active expression exists, its talkingMaxValue is used even if the shape
            // name above fell back to defaultTalkingBlendShape.
            float maxValue = (_activeIndex >= 0 && _activeIndex < 6 && expressions[_activeIndex] != null)
                ? expressions[_activeIndex].talkingMaxValue
                : defaultTalkingMaxValue;

            if (string.IsNullOrEmpty(name)) return;

            if (_blendShapeMap.TryGetValue(name, out int idx))
            {
                _talkingBsIndex = idx;
                _talkingMaxValue = maxValue;
            }
            else
            {
                foreach (var kv in _blendShapeMap)
                {
                    if (kv.Key.Contains(name))
                    {
                        _talkingBsIndex = kv.Value;
                        _talkingMaxValue = maxValue;
                        break;
                    }
                }
            }

            if (_talkingBsIndex >= 0) _reservedIndices.Add(_talkingBsIndex);

            // If the talking shape changed mid-flight, zero out the old one so the
            // discarded index doesn't keep its last value frozen on the body.
            if (_talkingBsIndex != prevIdx)
            {
                if (prevIdx >= 0) _bodyMesh.SetBlendShapeWeight(prevIdx, 0f);
                _talkingCurrentWeight = 0f;
            }
        }

        private void ResolveBlinkBlendShape()
        {
            int prevLeft = _blinkBsIndexLeft;
            int prevRight = _blinkBsIndexRight;

            if (_blinkBsIndexLeft >= 0) _reservedIndices.Remove(_blinkBsIndexLeft);
            if (_blinkBsIndexRight >= 0) _reservedIndices.Remove(_blinkBsIndexRight);
            _blinkBsIndexLeft = _blinkBsIndexRight = -1;

            // An expression replaces all three blink settings only when its left name is set. Its
            // right name is then used even if empty, which leaves the right eye unblinked.
            bool hasExpr = (_activeIndex >= 0 && _activeIndex < 6 && expressions[_activeIndex] != null && !string.IsNullOrEmpty(expressions[_activeIndex].blinkBlendShapeLeft));
            string leftName = hasExpr ? expressions[_activeIndex].blinkBlendShapeLeft : defaultBlinkBlendShapeLeft;
            string rightName = hasExpr ? expressions[_activeIndex].blinkBlendShapeRight : defaultBlinkBlendShapeRight;
            _blinkClosedValue = hasExpr ? expressions[_activeIndex].blinkClosedValue : defaultBlinkClosedValue;

            if (!string.IsNullOrEmpty(leftName))
            {
                if (_blendShapeMap.TryGetValue(leftName, out int idx)) _blinkBsIndexLeft = idx;
                else
                {
                    foreach (var kv in _blendShapeMap) if (kv.Key.Contains(leftName)) { _blinkBsIndexLeft = kv.Value; break; }
                }
            }

            if (!string.IsNullOrEmpty(rightName))
            {
                if (_blendShapeMap.TryGetValue(rightName, out int idx)) _blinkBsIndexRight = idx;
                else
                {
                    foreach (var kv in _blendShapeMap) if (kv.Key.Contains(rightName)) { _blinkBsIndexRight = kv.Value; break; }
                }
            }

            if (_blinkBsIndexLeft >= 0) _reservedIndices.Add(_blinkBsIndexLeft);
            if (_blinkBsIndexRight >= 0) _reservedIndices.Add(_blinkBsIndexRight);

            // Same stale-index zeroing as the talking shape — when the active
            // expression changes the blink target index, the previous one needs a 0
            // or the eye stays permanently closed at its last weight.
            if (_blinkBsIndexLeft != prevLeft || _blinkBsIndexRight != prevRight)
            {
                if (prevLeft >= 0) _bodyMesh.SetBlendShapeWeight(prevLeft, 0f);
                if (prevRight >= 0) _bodyMesh.SetBlendShapeWeight(prevRight, 0f);
                _blinkCurrentWeight = 0f;
                _isBlinking = false;
                // A new eye shape waits 1–3 s before its first blink. This also sets the first
                // delay after Initialize, since the indices change from -1 there.
                _blinkTimer = UnityEngine.Random.Range(1f, 3f);
            }
        }

        // ───── Owner-side input routing ─────
        //
        // Slot 1..6 maps to expressions[0..5]. Singleplayer calls SetExpressionRPC
        // directly; multiplayer broadcasts it to all clients.

        public void OnLocalExpressionInput(int expressionSlot)
        {
            // Slots outside 1..6 are ignored.
            int index = expressionSlot - 1;          // input slots are 1..6
            if (index < 0 || index >= 6) return;

            // Empty slot → no-op (the player can safely press 1..6 even if only a
            // few slots are filled).
            if (expressions[index] == null) return;

            if (!GameManager.Multiplayer())
            {
                // The avatar must carry a ModdedModelPlayerAvatar component for this path.
                avatar.GetComponent<ModdedModelPlayerAvatar>().SetExpressionRPC(index);
            }
            else
            {
                // RpcTarget.All includes the sender, so the local player also applies the
                // expression through this RPC.
                avatar.photonView.RPC("SetExpressionRPC", Photon.Pun.RpcTarget.All, index);
            }
        }

        private IEnumerator ApplyLoop()
        {
            var eof = new WaitForEndOfFrame();
            while (true)
            {
                // Runs once per frame after all Update and LateUpdate work. Values written here
                // are the ones used for the next rendered frame.
                yield return eof;
                ApplyBlendShapes();
            }
        }

        private void ApplyBlendShapes()
        {
            if (_bodyMesh == null || _targetWeights == null) return;
            float dt = Time.deltaTime;

            // 1. Clear targets to 0 (default = nothing active).
            for (int i = 0; i < _targetWeights.Length; i++) _targetWeights[i] = 0f;

            // 2. Stamp the active expression's authored shapes into targets.
            if (_activeIndex >= 0 && _activeIndex < 6 && _bakedExpressions != null)
            {
                // The index is checked against 6, not the array length, so expressions must hold
                // at least six entries. Baked indices all come from _blendShapeMap, so they lie
                // within _targetWeights.
                ref var bake = ref _bakedExpressions[_activeIndex];
                for (int i = 0; i < bake.indices.Length; i++)
                    _targetWeights[bake.indices[i]] = bake.values[i];
            }

            // 3. Lerp every mesh index toward its target. Reserved indices (talking,
            //    blinking) are skipped — they own those meshes exclusively. Indices
            //    not in either set get the lerp-to-0 path, which is what handles the
            //    "previous expression's value drains back down" behavior.
            for (int i = 0; i < _allIndices.Length; i++)
            {
                int idx = _allIndices[i];
                // Reserved indices are left entirely to talking and blinking, and their
                // _currentWeights entries are not updated here.
                if (_reservedIndices.Contains(idx)) continue;

                float current = _currentWeights[idx];
                float target = _targetWeights[idx];
                // Lerp only approaches its target and never lands on it, so within 0.01 the value
                // is snapped exactly once. After that, current == target and the mesh is not
                // written again until the target moves.
                if (Mathf.Abs(current - target) < 0.01f)
                {
                    if (current != target)
                    {
                        _currentWeights[idx] = target;
                        _bodyMesh.SetBlendShapeWeight(idx, target);
                    }
                    continue;
                }
                // Mathf.Lerp clamps its t to 0..1, so each frame closes the fraction EXPR_SPEED *
                // dt of the gap. At 60 fps (dt ≈ 0.0167) that is a third, so 100 → 67 → 44 and so
                // on. At 20 fps or lower, t reaches 1 and the shape snaps straight to its target.
                float newWeight = Mathf.Lerp(current, target, EXPR_SPEED * dt);
                _currentWeights[idx] = newWeight;
                _bodyMesh.SetBlendShapeWeight(idx, newWeight);
            }

            // 4. Talking — once voiceChatFetched is set, cache the avatar's
            //    PlayerVoiceChat and drive the talking shape from its clipLoudness,
            //    unless overrideNoTalkAnimationTimer is running.
            if (_talkingBsIndex >= 0 && avatarForVoice != null)
            {
                // The PlayerVoiceChat lookup is retried every frame until voiceChatFetched is set
                // and voiceChat is non-null. It is then cached for the life of this component.
                if (!_voiceCacheResolved)
                {
                    bool fetched = _voiceChatFetchedField != null &&
                        (bool)_voiceChatFetchedField.GetValue(avatarForVoice);
                    if (fetched)
                    {
                        _cachedVoiceChat = _voiceChatField != null
                            ? (PlayerVoiceChat)_voiceChatField.GetValue(avatarForVoice)
                            : null;
                        _voiceCacheResolved = _cachedVoiceChat != null;
                    }
                }

                float targetTalk = 0f;
                if (_cachedVoiceChat != null && _clipLoudnessField != null && _overrideNoTalkField != null)
                {
                    float loudness = (float)_clipLoudnessField.GetValue(_cachedVoiceChat);
                    float overrideTimer = (float)_overrideNoTalkField.GetValue(_cachedVoiceChat);

                    if (loudness > 0.005f && overrideTimer <= 0f)
                        targetTalk = Mathf.Clamp01(loudness * 5f) * _talkingMaxValue;
                }

                _talkingCurrentWeight = Mathf.Lerp(_talkingCurrentWeight, targetTalk, TALK_SPEED * dt);
                _bodyMesh.SetBlendShapeWeight(_talkingBsIndex, _talkingCurrentWeight);
            }

            // 5. Blink.
            if (_blinkBsIndexLeft >= 0 || _blinkBsIndexRight >= 0)
            {
                _blinkTimer -= dt;
                // The timer keeps counting down during a blink, and it is only reloaded when the
                // eye reaches the closed threshold.
                if (_blinkTimer <= 0f && !_isBlinking) _isBlinking = true;

                if (_isBlinking)
                {
                    _blinkCurrentWeight = Mathf.Lerp(_blinkCurrentWeight, _blinkClosedValue, BLINK_SPEED * dt);
                    // The lerp never reaches _blinkClosedValue exactly, so 95% counts as closed.
                    // Reopening then happens in the else branch while the new 3–6 s timer runs
                    // down. With a closed value of 0, the blink ends on its first frame.
                    if (_blinkCurrentWeight >= _blinkClosedValue * 0.95f)
                    {
                        _isBlinking = false;
                        _blinkTimer = UnityEngine.Random.Range(3f, 6f);
                    }
                }
                else
                {
                    _blinkCurrentWeight = Mathf.Lerp(_blinkCurrentWeight, 0f, BLINK_SPEED * dt);
                }
                if (_blinkBsIndexLeft >= 0) _bodyMesh.SetBlendShapeWeight(_blinkBsIndexLeft, _blinkCurrentWeight);
                if (_blinkBsIndexRight >= 0) _bodyMesh.SetBlendShapeWeight(_blinkBsIndexRight, _blinkCurrentWeight);
            }
        }

        public void SetExpression(int index)
        {
            if (_activeIndex == index) return;
            _activeIndex = index;
            // ApplyLoop does the lerp; no explicit fade kick needed.
            ResolveTalkingBlendShape();
            ResolveBlinkBlendShape();
        }

        public void ForceSetExpression(int index)
        {
            // Unlike SetExpression, this re-runs talking and blink resolution even when the index
            // is unchanged.
            _activeIndex = index;
            ResolveTalkingBlendShape();
            ResolveBlinkBlendShape();
        }
    }
}
