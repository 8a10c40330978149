/*
 * Puts a model that sits on a death head into one of three display modes: spectate, idle or
 * ragdoll. Init binds reflective handles to the death head's private jump fields and records the
 * starting local position, then turns the component on. Each frame, Update counts down an optional
 * fallback timer that picks idle or ragdoll from config if no mode was chosen in time. While
 * spectating, it maps the death head's charging flag and charge fraction onto Animator parameters.
 * The Enable methods and Reset switch the mode flags, cancel the pending freeze, and remove or
 * build the ragdoll physics components.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UmamusumeSemiBots;

// =============================================================================
// SmolSpectateAnimator
// =============================================================================

/// <summary>
/// Drives a smol model's Animator from the spectated jump state of a
/// PlayerDeathHead (charging, charge amount, jump release). Can instead idle
/// and freeze on the first SpecialIdle pose, or fall into a physics ragdoll.
/// </summary>
public class SmolSpectateAnimator : MonoBehaviour
{
    /// <summary>
    /// Assigned from outside; every mode method and Update tolerate it being null.
    /// </summary>
    public Animator animator;
    public PlayerDeathHead deathHead;
    /// <summary>
    /// Hashed once; these names must match the parameters of the controller assigned in spectate
    /// and idle modes.
    /// </summary>
    private static readonly int ParamIdle = Animator.StringToHash("Idle");
    private static readonly int ParamCharge = Animator.StringToHash("Charging");
    private static readonly int ParamJump = Animator.StringToHash("Jump");
    private static readonly int ParamChargePct = Animator.StringToHash("ChargeAmount");

    /// <summary>
    /// Bound in Init, so Init must run before spectate mode is enabled, since Update reads these
    /// handles without a null check.
    /// </summary>
    private Traverse<bool> _spectatedField;
    private Traverse<bool> _chargingField;
    private Traverse<float> _chargeAmtField;
    private Traverse<float> _chargeMaxField;

    /// <summary>
    /// Remembers whether the previous spectating frame was charging, so the release edge fires Jump
    /// exactly once.
    /// </summary>
    private bool _wasCharging;
    private bool _ragdollActivated;
    private bool _spectateActivated;
    private bool _idleActivated;
    /// <summary>
    /// A value of -1 means the timer is off and a positive value counts down; only
    /// StartFallbackTimer arms it.
    /// </summary>
    private float _fallbackTimer = -1f;
    private const float FallbackDelay = 0.1f;

    /// <summary>
    /// Every Enable method sets one flag and clears the other two (ragdoll mode leaves _wasCharging
    /// and the timer alone), so in practice this tracks _idleActivated.
    /// </summary>
    public bool IsIdling => _idleActivated && !_spectateActivated && !_ragdollActivated;
    /// <summary>
    /// Kept so a mode switch can stop the coroutine before it sets the animator speed to zero.
    /// </summary>
    private UnityEngine.Coroutine _freezeCoroutine;
    /// <summary>
    /// Spectate mode restores this position, and idle mode offsets from it.
    /// </summary>
    private Vector3 _originalLocalPosition;

    public void Init()
    {
        var dhTraverse = Traverse.Create(deathHead);
        _spectatedField = dhTraverse.Field<bool>("spectated");
        _chargingField = dhTraverse.Field<bool>("spectatedJumpCharging");
        _chargeAmtField = dhTraverse.Field<float>("spectatedJumpChargeAmount");
        _chargeMaxField = dhTraverse.Field<float>("spectatedJumpChargeAmountMax");
        _originalLocalPosition = gameObject.transform.localPosition;

        // Turning the component on here means Update only starts once the handles exist.
        enabled = true;
    }

    private void Update()
    {
        // Unity's null check counts a destroyed death head as null too, so the component then
        // does nothing.
        if (deathHead == null) return;

        // Fallback: if no mode was activated within the delay, idle or ragdoll.
        if (_fallbackTimer > 0f) {
            // Armed at 0.1, at 60 frames per second (about 0.0167 s each) this reaches zero on the
            // sixth frame.
            _fallbackTimer -= Time.deltaTime;
            if (_fallbackTimer <= 0f) {
                // Switched off before choosing, so the choice is made only once.
                _fallbackTimer = -1f;
                // A mode chosen during the delay wins, and the fallback then does nothing.
                if (!_spectateActivated && !_ragdollActivated && !_idleActivated) {
                    // The config toggle picks the frozen lying pose instead of physics.
                    if (CustomModelSwapMod.DisableDeathRagdoll.Value)
                        EnableIdleMode();
                    else
                        EnableRagdollMode();
                }
            }
        }

        if (!_spectateActivated || _ragdollActivated) return;
        if (animator == null) return;

        // Read fresh from the death head each frame; for example, an amount of 0.5 with a max of 2
        // gives ChargeAmount 0.25, and a max of 0 sends 0 rather than dividing by zero.
        bool charging = _chargingField.Value;
        float chargeAmt = _chargeAmtField.Value;
        float chargeMax = _chargeMaxField.Value;

        // Drive charge % every frame, not just on transitions.
        animator.SetFloat(ParamChargePct, chargeMax > 0f ? chargeAmt / chargeMax : 0f);

        // Three cases: holding a charge, the first frame after release, and resting.
        if (charging)
        {
            animator.SetBool(ParamCharge, true);
            animator.SetBool(ParamIdle, false);
            _wasCharging = true;
        }
        else if (_wasCharging)
        {
            // Released charge - fire jump
            animator.SetBool(ParamCharge, false);
            // Idle stays false on this frame, and clearing _wasCharging sends the next
            // non-charging frame to the resting branch.
            animator.SetTrigger(ParamJump);
            _wasCharging = false;
        }
        else
        {
            // Resting sets Idle and clears Charging, which undoes the charging branch.
            animator.SetBool(ParamIdle, true);
            animator.SetBool(ParamCharge, false);
        }
    }

    public void EnableSpectateMode()
    {
        _spectateActivated = true;
        _ragdollActivated = false;
        _idleActivated = false;
        _wasCharging = false;
        // Clearing the timer stops a pending fallback from overriding this mode.
        _fallbackTimer = -1f;
        CancelFreezeCoroutine();
        // Any earlier ragdoll joints and bodies are queued for destruction so physics does not
        // fight the animated pose.
        TearDownRagdoll();

        if (animator != null)
        {
            // Speed 1 undoes the freeze that idle mode leaves behind.
            animator.speed = 1f;
            animator.runtimeAnimatorController =
                CustomModelSwapMod.SmolSpectateController;
            animator.enabled = true;
        }

        // A zero rotation and the recorded position undo idle mode's lying pose.
        gameObject.transform.localRotation =
            Quaternion.Euler(0f, 0f, 0f);
        gameObject.transform.localPosition = _originalLocalPosition;
    }

    public void EnableIdleMode()
    {
        _idleActivated = true;
        _ragdollActivated = false;
        _spectateActivated = false;
        _wasCharging = false;
        _fallbackTimer = -1f;
        CancelFreezeCoroutine();
        TearDownRagdoll();

        if (animator == null) return;

        animator.speed = 1f;
        animator.runtimeAnimatorController =
            CustomModelSwapMod.SmolSpectateController;
        animator.enabled = true;
        // Force a fresh start of SpecialIdle on the new controller.
        try {
            // Rebind resets the bones to the new controller's defaults, Update(0) applies them,
            // and Play starts SpecialIdle at normalized time 0; the catch means a failure here
            // still leaves the pose and freeze steps to run.
            animator.Rebind();
            animator.Update(0f);
            animator.Play("SpecialIdle", 0, 0f);
        }
        catch { }

        // Lie on the ground, play SpecialIdle once, then freeze.
        gameObject.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        // Raised 0.01 and moved 0.3 forward along the parent's axes from the recorded position.
        gameObject.transform.localPosition =
            _originalLocalPosition + new Vector3(0f, 0.01f, 0.3f);

        // Stored so later mode switches and Reset can stop it.
        _freezeCoroutine = StartCoroutine(FreezeAfterSpecialIdle());
    }

    /// <summary>
    /// Waits (up to a timeout) for the Animator to enter SpecialIdle, then waits
    /// the remaining clip length and stops the Animator.
    /// </summary>
    private System.Collections.IEnumerator FreezeAfterSpecialIdle()
    {
        // Waiting two frames lets the controller swap and Play take effect before the state is
        // sampled.
        yield return null;
        yield return null;
        if (animator == null) yield break;

        // After three seconds without reaching SpecialIdle, it falls through and freezes whatever
        // state is current once that state's remaining time has passed.
        float timeout = 3f;
        float elapsed = 0f;
        while (elapsed < timeout)
        {
            var info = animator.GetCurrentAnimatorStateInfo(0);
            if (info.IsName("SpecialIdle") || info.IsName("Base Layer.SpecialIdle"))
            {
                break;
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (animator == null) yield break;

        var stateInfo = animator.GetCurrentAnimatorStateInfo(0);
        // For example, a 2 s clip at normalizedTime 0.25 leaves 1.5 s; a looped state past 1 gives
        // a negative value, which the clamp turns into 0.
        float remaining = stateInfo.length * (1f - stateInfo.normalizedTime);
        yield return new UnityEngine.WaitForSeconds(Mathf.Max(0f, remaining));

        // Speed 0 holds the last pose while the Animator stays enabled.
        if (animator != null)
            animator.speed = 0f;
        _freezeCoroutine = null;
    }
    public bool IsRagdolling => _ragdollActivated && !_spectateActivated;

    /// <summary>
    /// Removes joints, rigidbodies and capsule colliders left by a previous
    /// ragdoll activation.
    /// </summary>
    private void TearDownRagdoll()
    {
        // Searches inactive children too, and removes every such component under this object, not
        // only the ones that ActivateRagdoll added; Destroy takes effect at the end of the frame.
        var joints = gameObject.GetComponentsInChildren<CharacterJoint>(true);
        foreach (var j in joints) UnityEngine.Object.Destroy(j);
        var configurableJoints = gameObject.GetComponentsInChildren<ConfigurableJoint>(true);
        foreach (var j in configurableJoints) UnityEngine.Object.Destroy(j);
        var rbs = gameObject.GetComponentsInChildren<Rigidbody>(true);
        foreach (var rb in rbs) UnityEngine.Object.Destroy(rb);
        var caps = gameObject.GetComponentsInChildren<CapsuleCollider>(true);
        foreach (var cap in caps) UnityEngine.Object.Destroy(cap);
    }

    private void CancelFreezeCoroutine()
    {
        if (_freezeCoroutine != null)
        {
            StopCoroutine(_freezeCoroutine);
            _freezeCoroutine = null;
        }
    }

    /// <summary>
    /// The guard makes repeat calls no-ops; no teardown happens here, so bodies from an earlier
    /// ragdoll are removed only by the other modes or Reset.
    /// </summary>
    public void EnableRagdollMode()
    {
        if (_ragdollActivated) return;
        _ragdollActivated = true;
        _spectateActivated = false;
        _idleActivated = false;
        CancelFreezeCoroutine();

        if (animator != null)
        {
            animator.speed = 1f;
            // Disabling the Animator and clearing its controller stops it from writing bone
            // transforms over the physics.
            animator.enabled = false;
            animator.runtimeAnimatorController = null;
        }

        ActivateRagdoll();
    }

    /// <summary>
    /// Adds physics bodies to the smol. Humanoid rigs get per-bone rigidbodies,
    /// capsules and character joints; other models get a single rigidbody.
    /// </summary>
    private void ActivateRagdoll()
    {
        // Looks up the Animator again on this object or its children, inactive ones included,
        // which need not be the animator field.
        var smolAnim = gameObject.GetComponent<Animator>() ??
            gameObject.GetComponentInChildren<Animator>(true);
        if (smolAnim != null) smolAnim.enabled = false;
        // GetBoneTransform needs a humanoid rig, so other rigs take the single-body branch.
        if (smolAnim != null && smolAnim.isHuman)
        {
            var activeBones = new HumanBodyBones[]
            {
                HumanBodyBones.Hips,
                HumanBodyBones.Spine, HumanBodyBones.Chest,
                HumanBodyBones.Head,
                HumanBodyBones.LeftUpperArm,  HumanBodyBones.LeftLowerArm,
                HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
                HumanBodyBones.LeftUpperLeg,  HumanBodyBones.LeftLowerLeg,
                HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg,
            };
            // Moves the limb bones to the Default layer, so their capsules follow that layer's
            // collision settings.
            int defLayer = LayerMask.NameToLayer("Default");
            foreach (var boneType in activeBones)
            {
                var bone = smolAnim.GetBoneTransform(boneType);
                if (bone != null) bone.gameObject.layer = defLayer;
            }

            // Holds only bones the rig actually maps, so the joint and hips steps skip missing
            // bones.
            var rigidbodies = new Dictionary<HumanBodyBones, Rigidbody>();
            foreach (var boneType in activeBones)
            {
                var bone = smolAnim.GetBoneTransform(boneType);
                if (bone == null) continue;
                var rb = bone.gameObject.AddComponent<Rigidbody>();
                // The hips weigh five times as much as each limb piece.
                rb.mass = (boneType == HumanBodyBones.Hips) ? 0.05f : 0.01f;
                rb.drag = 2;
                rb.angularDrag = 3f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.maxAngularVelocity = 7f;

                var capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                capsule.radius = 0.04f;
                capsule.height = 0.1f;
                rigidbodies[boneType] = rb;
            }

            // Ignore collision between capsule siblings so they don't explode
            var capsules = rigidbodies.Keys
                .Select(b => smolAnim.GetBoneTransform(b))
                .Where(t => t != null)
                .Select(t => t.GetComponent<CapsuleCollider>())
                .Where(c => c != null)
                .ToList();
            // Each unordered pair is ignored once; 12 capsules give 66 pairs.
            for (int i = 0; i < capsules.Count; i++)
                for (int j = i + 1; j < capsules.Count; j++)
                    Physics.IgnoreCollision(capsules[i], capsules[j]);

            // Ignore collision with the smol's other active colliders.
            var bodyColliders = gameObject.GetComponentsInChildren<Collider>();
            // This collider list skips inactive children and also includes the new capsules.
            foreach (var c in capsules)
                foreach (var bc in bodyColliders)
                    Physics.IgnoreCollision(c, bc);

            // Attach joints to the nearest ancestor that has a rigidbody.
            foreach (var boneType in activeBones)
            {
                // The hips get no CharacterJoint, because they are pinned to the head below.
                if (boneType == HumanBodyBones.Hips) continue;
                var bone = smolAnim.GetBoneTransform(boneType);
                if (bone == null) continue;
                if (!rigidbodies.TryGetValue(boneType, out var rb)) continue;

                var joint = bone.gameObject.AddComponent<CharacterJoint>();
                Rigidbody parentRb = null;
                // Walks up the hierarchy: a lower arm finds its upper arm, and an upper arm may
                // pass a bodiless shoulder to reach the chest; with no body found, the joint is
                // anchored to world space.
                Transform check = bone.parent;
                while (check != null && parentRb == null)
                {
                    parentRb = check.GetComponent<Rigidbody>();
                    check = check.parent;
                }
                if (parentRb != null)
                    joint.connectedBody = parentRb;
                // Allows 30 degrees of twist each way and 30 degrees of swing on both axes.
                var limit = new SoftJointLimit { limit = 30f };
                var negativeLimit = new SoftJointLimit { limit = -30f };
                joint.highTwistLimit = limit;
                joint.lowTwistLimit = negativeLimit;
                joint.swing1Limit = limit;
                joint.swing2Limit = limit;
                // Projection snaps a limb back once it drifts beyond 0.01 units or 5 degrees.
                joint.enableProjection = true;
                joint.projectionDistance = 0.01f;
                joint.projectionAngle = 5f;
            }

            // Pin the hips to the death head's rigidbody, free to rotate.
            if (rigidbodies.TryGetValue(HumanBodyBones.Hips, out var hipsRb))
            {
                // Takes the head's body from the death head itself or, failing that, from a child.
                var headRb = deathHead.GetComponent<Rigidbody>() ??
                    deathHead.GetComponentInChildren<Rigidbody>();
                if (headRb != null)
                {
                    var hipsJoint = hipsRb.gameObject.AddComponent<ConfigurableJoint>();
                    // With both anchors at zero, the hips' origin stays on the head's origin while
                    // rotating freely.
                    hipsJoint.autoConfigureConnectedAnchor = false;
                    hipsJoint.axis = Vector3.right;
                    hipsJoint.secondaryAxis = Vector3.up;
                    hipsJoint.anchor = Vector3.zero;
                    hipsJoint.connectedAnchor = Vector3.zero;
                    hipsJoint.connectedBody = headRb;
                    hipsJoint.xMotion = ConfigurableJointMotion.Locked;
                    hipsJoint.yMotion = ConfigurableJointMotion.Locked;
                    hipsJoint.zMotion = ConfigurableJointMotion.Locked;
                    hipsJoint.angularXMotion = ConfigurableJointMotion.Free;
                    hipsJoint.angularYMotion = ConfigurableJointMotion.Free;
                    hipsJoint.angularZMotion = ConfigurableJointMotion.Free;

                    // Seed the hips with part of the head's velocity.
                    var headVel = headRb.velocity * 0.3f;
                    // For example, a head speed of 20 scales to 6 and is clamped to 3.
                    headVel = Vector3.ClampMagnitude(headVel, 3f);
                    hipsRb.AddForce(headVel, ForceMode.VelocityChange);
                    // Adds a random spin of at most 0.5 so the limbs don't settle symmetrically.
                    hipsRb.AddTorque(UnityEngine.Random.insideUnitSphere * 0.5f,
                        ForceMode.VelocityChange);
                }
            }
        }
        else
        {
            // Non-humanoid smol - add a single physics body.
            var smolRb = gameObject.AddComponent<Rigidbody>();
            // A single body on this object stands in for the whole model.
            smolRb.mass = 0.5f;
            smolRb.drag = 2f;
            smolRb.angularDrag = 4f;

            // Inherit some of the head's momentum.
            var deathPhysObj = Traverse.Create(deathHead)
                .Field("physGrabObject").GetValue<PhysGrabObject>();
            // Reads the head's body through the private physGrabObject field; if it is absent,
            // momentum is simply not inherited.
            var deathRb = deathPhysObj?.rb;
            if (deathRb != null)
            {
                var headVel = deathRb.velocity * 0.3f;
                headVel = Vector3.ClampMagnitude(headVel, 3f);
                smolRb.AddForce(headVel, ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// Reset state and disable the animator.
    /// </summary>
    public void Reset()
    {
        // Clears every mode flag and the timer, so the next Enable call or fallback starts from
        // scratch.
        _ragdollActivated = false;
        _spectateActivated = false;
        _idleActivated = false;
        _wasCharging = false;
        _fallbackTimer = -1f;
        CancelFreezeCoroutine();
        // Ragdoll bodies are removed here too, so a later ragdoll starts on bare bones.
        TearDownRagdoll();
        // The reflective handles from Init stay bound, so no second Init is needed.
        if (animator != null)
        {
            animator.speed = 1f;
            animator.runtimeAnimatorController = null;
            animator.enabled = false;
        }
    }

    /// <summary>
    /// Calling this again restarts the 0.1 s window; any mode enabled before it expires cancels the
    /// fallback.
    /// </summary>
    public void StartFallbackTimer()
    {
        _fallbackTimer = FallbackDelay;
    }

}
