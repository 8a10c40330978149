/*
 * Turns the model's head toward a target during the Animator's IK pass. For the local player the
 * target is a point ahead along the camera's view; for others it is the target the game's eye
 * component is looking at, read through reflection. Initialize must run first so the Animator and
 * the reflected fields are set.
 */
using UnityEngine;
using System.Reflection;

namespace UmamusumeSemiBots;

public class ModdedSmolIK : MonoBehaviour
{
    public PlayerAvatarVisuals visualsSource;
    public PlayerEyes eyesSource;
    public bool isLocalPlayer;

    Animator _animator;

    public void Initialize()
    {
        // The Animator must be on the same GameObject; without it OnAnimatorIK does nothing.
        _animator = GetComponent<Animator>();

        if (_lookAtActiveField == null)
            _lookAtActiveField = typeof(PlayerEyes).GetField("lookAtActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (_lookAtField == null)
            _lookAtField = typeof(PlayerEyes).GetField("lookAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    static FieldInfo _lookAtActiveField;
    static FieldInfo _lookAtField;

    void OnAnimatorIK(int layerIndex)
    {
        if (_animator == null) return;
        UpdateHeadLookAt();
    }

    void UpdateHeadLookAt()
    {
        if (visualsSource == null) return;

        Vector3 lookTarget;

        if (isLocalPlayer)
        {
            if (CameraAim.Instance == null) return;

            var head = _animator.GetBoneTransform(HumanBodyBones.Head);
            // Falls back to the object's own position when there is no humanoid head bone.
            var headPos = head != null ? head.position : transform.position;
            var camFwd = CameraAim.Instance.transform.forward;
            var flatFwd = new Vector3(camFwd.x, 0, camFwd.z).normalized;
            // Blends 30% of the camera pitch into the flat forward direction, so the head follows
            // aim mostly sideways; the target is then 3 units ahead of the head.
            var dir = Vector3.Lerp(flatFwd, camFwd, 0.3f).normalized;
            lookTarget = headPos + dir * 3f;
        }
        else
        {
            if (eyesSource == null || _lookAtActiveField == null || _lookAtField == null) return;
            
            bool lookAtActive = (bool)_lookAtActiveField.GetValue(eyesSource);
            if (!lookAtActive) return;

            var eyeLookAt = (Transform)_lookAtField.GetValue(eyesSource);
            if (eyeLookAt == null) return;

            lookTarget = eyeLookAt.position;
        }

        _animator.SetLookAtPosition(lookTarget);
        // Weights: full look-at, 0.1 body, 0.8 head, no eyes, 0.5 clamp. The early returns above
        // skip both calls, so no look-at is set in that pass.
        _animator.SetLookAtWeight(1.0f, 0.1f, 0.8f, 0f, 0.5f);
    }
}
