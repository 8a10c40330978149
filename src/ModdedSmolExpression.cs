/*
 * Drives a face built from a texture atlas by shifting the UV offset of three material slots
 * (eyes, eyebrows, mouth) rather than weighting blend shapes. ReceiveExpression picks the active
 * face data, or falls back to the default offsets, and sets the eyebrows at once. Update then
 * keeps the mouth and eyes current each frame. Talking is detected from the avatar's voice chat
 * loudness, read through cached reflection, and the blink state comes from the attached
 * ModdedModelExpression. Materials are fetched lazily, and the instanced copies are destroyed with
 * the component.
 */
using UnityEngine;
using System;
using System.Reflection;

namespace UmamusumeSemiBots;

public class ModdedSmolExpression : MonoBehaviour {
    public Renderer meshRenderer;
    public PlayerAvatar avatar;

    // 각 블렌드셰이프의 UV를 이동시키는 방식 (Smol은 텍스처 아틀라스 방식)
    // 대상이 되는 블렌드셰이프는 eyes(index: 1), eyebrows(index: 2), mouth(index: 3) 세 개

    public Vector2 defaultEyeOffset = Vector2.zero;
    public Vector2 defaultEyebrowOffset = Vector2.zero;
    public Vector2 defaultMouthOffset = Vector2.zero;
    /// <summary>
    /// A non-zero value here is shown while talking when no face is active; Vector2.zero turns the
    /// talking frame off, so the plain default mouth stays.
    /// </summary>
    public Vector2 defaultTalkingMouthOffset = new(0.5f, 0f);

    /// <summary>
    /// Becomes true only once slots 1 to 3 exist; until then every Apply method returns without any
    /// effect.
    /// </summary>
    bool _matsInitialized = false;
    BlendShapeExpression.SmolFaceData _currentFace = null;
    bool _isTalking = false;

    private Material _matEyes;
    private Material _matEyebrows;
    private Material _matMouth;
    public ModdedModelExpression modelExpression;
    private Material _matBlink;
    private Material[] _instancedMats;
    public Vector2 defaultBlinkOffset = new(0f, -0.25f);
    /// <summary>
    /// Starts at -1, outside the 0 to 1 blink range, so the first ApplyBlinkOffset always writes.
    /// </summary>
    float _lastBlinkWeight = -1f; // 마지막 적용 시 weight 저장 (변하지 않을 시 업데이트 생략)

    static readonly int OffsetID = Shader.PropertyToID("_MainTex_ST"); // 텍스처 속성의 ID
    /// <summary>
    /// Emission texture tiling and offset, moved in step with the main texture when the shader has
    /// it.
    /// </summary>
    static readonly int EmissionOffsetID = Shader.PropertyToID("_Emissive_Tex_ST");

    private void EnsureMaterials()
    {
        if (_matsInitialized || meshRenderer == null) return;
        
        // Reading materials gives this renderer its own copies, so offset changes do not reach
        // other objects that share the originals; the copies are kept for OnDestroy.
        var mats = _instancedMats = meshRenderer.materials;
        // Index 0: Real model, 1: Eyes, 2: Eyebrows, 3: Mouth
        if (mats.Length > 3)
        {
            // Eyes and blink share slot 1: blinking swaps the atlas cell of the eye material
            // rather than using a separate one.
            _matEyes = mats[1];
            _matEyebrows = mats[2];
            _matMouth = mats[3];
            _matBlink = mats[1];
            // With three or fewer materials the flag stays false, so later calls retry the lookup.
            _matsInitialized = true;
        }
    }



    static FieldInfo _voiceChatFetchedField; // 음성 감지를 위한 리플렉션
    static FieldInfo _voiceChatField;
    static FieldInfo _clipLoudnessField;

    private void Update()
    {
        if (avatar == null) return;
        // 유저가 로컬 플레이어로 스폰 된 후에 모델이 초기화되므로 Update에서 초기화
        EnsureMaterials();
        // 음성 입력 감지 (Talking Test)
        if (_voiceChatFetchedField == null)
            _voiceChatFetchedField = typeof(PlayerAvatar).GetField("voiceChatFetched", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (_voiceChatField == null)
            _voiceChatField = typeof(PlayerAvatar).GetField("voiceChat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (_clipLoudnessField == null)
            _clipLoudnessField = typeof(PlayerVoiceChat).GetField("clipLoudness", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // If a field lookup failed, fetched is false and loudness stays 0, so the avatar is
        // treated as silent.
        bool fetched = _voiceChatFetchedField != null && (bool)_voiceChatFetchedField.GetValue(avatar);
        float loudness = 0f;
        if (fetched && _voiceChatField != null)
        {
            var vc = (PlayerVoiceChat)_voiceChatField.GetValue(avatar);
            if (vc != null && _clipLoudnessField != null)
                loudness = (float)_clipLoudnessField.GetValue(vc);
        }
        
        // Loudness above 0.02 counts as talking, and the mouth is rewritten only when this flag
        // flips; going from 0.01 to 0.05 switches to the talking offset once.
        bool newTalking = loudness > 0.02f;
        if (newTalking != _isTalking)
        {
            _isTalking = newTalking;
            ApplyMouth();
        }
        
        // Runs every frame, but ApplyBlinkOffset skips the write itself when the weight barely
        // moves.
        ApplyBlinkOffset();
    }

    private void OnDestroy()
    {
        // The instances read from materials belong to this component, so they go with it.
        if (_instancedMats != null)
            foreach (var m in _instancedMats)
                if (m != null) Destroy(m);
    }

    /// <summary>
    /// The array itself must not be null, since its Length is read.
    /// </summary>
    public void ReceiveExpression(int index, BlendShapeExpression[] expressions)
    {
        if (meshRenderer == null) return;
        EnsureMaterials();
        // Without the face slots, the current face is left unchanged.
        if (!_matsInitialized) return;

        // index out of range or expression is null (e.g., Death) -> reset to default
        if (index < 0 || index >= expressions.Length || expressions[index]?.smolFace == null)
        {
            _currentFace = null;
            SetOffset(_matEyebrows, defaultEyebrowOffset);
        }
        else
        {
            _currentFace = expressions[index].smolFace;
            SetOffset(_matEyebrows, _currentFace.eyebrowOffset);
        }

        // 블렌드셰이프 초기화
        _lastBlinkWeight = -1f;
        // The mouth is refreshed now for the new face; the eyes follow on the next Update because
        // the stored blink weight was just invalidated.
        ApplyMouth();
    }

    void ApplyBlinkOffset()
    {
        if (modelExpression == null || !_matsInitialized) return;

        var closedValue = modelExpression.DefaultBlinkClosedValue;
        var currentValue = modelExpression.BlinkCurrentWeight;
        // Normalises the blink weight against the fully closed value: closed 100 and current 60
        // give 0.6. A closed value of 0 or less counts as open.
        var blinkT = closedValue > 0f ? Mathf.Clamp01(currentValue / closedValue) : 0f;
        if (Mathf.Abs(blinkT - _lastBlinkWeight) < 0.005f) return; // 변하지 않았다면 생략
        _lastBlinkWeight = blinkT;

        var baseOffset = _currentFace != null ? _currentFace.eyeOffset : defaultEyeOffset;
        var blinkOffset = _currentFace != null ? _currentFace.blinkOffset : defaultBlinkOffset;
        // The eye is a two-state swap: at 0.6 the blink cell shows, and at 0.4 the open eye cell
        // shows.
        var result = blinkT >= 0.5f ? blinkOffset : baseOffset;
        SetOffset(_matEyes, result);
    }

    void ApplyMouth()
    {
        if (!_matsInitialized) return;

        Vector2 result;
        if (_currentFace == null) // 기본 모델의 입 모양
        {
            result = _isTalking && defaultTalkingMouthOffset != Vector2.zero
                ? defaultTalkingMouthOffset
                : defaultMouthOffset;
            SetOffset(_matMouth, result);
            return;
        }

        // A zero talking offset on the face means it has no talking frame, so mouthOffset is used
        // while talking too.
        if (_isTalking && _currentFace.talkingMouthOffset != Vector2.zero)
            result = _currentFace.talkingMouthOffset;
        else
            result = _currentFace.mouthOffset;

        SetOffset(_matMouth, result);
    }

    private void SetOffset(Material mat, Vector2 offset)
    {
        if (mat == null) return;
        // Keeps the existing tiling in x and y and replaces only the offset in z and w.
        var currentVector = mat.GetVector(OffsetID);

        // X, Y = Tiling(타일링 스케일), Z, W = Offset(픽셀 이동 거리)
        mat.SetVector(OffsetID, new Vector4(currentVector.x, currentVector.y, offset.x, offset.y));
        // The emission offset is moved too, so glowing parts stay aligned with the shown atlas
        // cell; shaders without this property are left alone.
        if (mat.HasProperty(EmissionOffsetID))
        {
            var currentEmissionOffset = mat.GetVector(EmissionOffsetID);
            mat.SetVector(EmissionOffsetID, new Vector4(currentEmissionOffset.x, currentEmissionOffset.y, offset.x, offset.y));
        }
    }
}
