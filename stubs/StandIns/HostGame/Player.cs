// Stand-in for the host game's player types: plain members that the plug-in calls; fields that it reads
// by name through reflection or Traverse keep those names and types. No movement, physics or networking
// of their own: the stand-in game program sets the state fields.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    // The local player's avatar.
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public Transform healthGrab;
    public PlayerDeathHead playerDeathHead;
    public string playerName;

    public bool isTumbling;
    public bool isCrawling;
    public bool isCrouching;
    public bool voiceChatFetched;
    public PlayerVoiceChat voiceChat;
    // True while the player is dead.
    public bool deadSet;

    void Awake()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
        if (photonView == null || photonView.IsMine)
            instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        voiceChatFetched = voiceChat != null;
    }

    // The player dies: its death head is shown where its head was.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet)
            return;
        deadSet = true;
        if (playerDeathHead != null)
            playerDeathHead.Trigger();
    }

    // The player comes back to life: its death head goes away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive()
    {
        if (!deadSet)
            return;
        deadSet = false;
        if (playerDeathHead != null)
            playerDeathHead.Reset();
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject meshParent;
    public Transform headUpTransform;
    public bool isMenuAvatar;
    public bool animInCrawl;
    [SerializeField] Animator animator;

    void Awake()
    {
        if (animator == null && meshParent != null)
            animator = meshParent.GetComponentInChildren<Animator>(true);
    }
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public FlashlightController flashlightController;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public MapToolController mapToolController;
    public PhysGrabBeam physGrabBeam;
    public Transform grabberAimTarget;
    public Transform grabberTransformTarget;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform lookAt;
    public bool lookAtActive;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public float clipLoudness;
    public float overrideNoTalkAnimationTimer;
}

public class PlayerCosmetics : MonoBehaviour
{
    public List<Cosmetic> cosmeticEquipped = new List<Cosmetic>();
}

public class Cosmetic : MonoBehaviour
{
}

public class PlayerCrown : MonoBehaviour
{
    public GameObject crownMesh;

    // The crown is shown every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var r = crownMesh != null ? crownMesh.GetComponent<MeshRenderer>() : null;
        if (r != null)
            r.enabled = true;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
}

public class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPointOrigin;
    public Transform PhysGrabPoint;
    public Transform PhysGrabPointPuller;
    public LineRenderer lineRenderer;
}

public class FlashlightController : MonoBehaviour
{
    // 0 hidden, 1 to 4 in hand (coming out, on, ...), 5 going away.
    public int currentState;
    public Transform FollowTransformClient;
    public Transform FollowTransformLocal;
}

public class MapToolController : MonoBehaviour
{
    public bool Active;
    public Transform FollowTransform;
    public Transform FollowTransformClient;
}

// The head left behind by a dead player; it can be spectated and jump while its owner charges.
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool spectated;
    public bool spectatedJumpCharging;
    public float spectatedJumpChargeAmount;
    public float spectatedJumpChargeAmountMax = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (physGrabObject == null)
            physGrabObject = GetComponent<PhysGrabObject>();
    }

    // Charging raises the charge amount up to its maximum; a release jumps and empties it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (spectated && spectatedJumpCharging)
            spectatedJumpChargeAmount = Mathf.Min(spectatedJumpChargeAmountMax,
                spectatedJumpChargeAmount + Time.deltaTime);
        else
            spectatedJumpChargeAmount = 0f;
    }

    // Shown at the owner's head when the owner dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        var head = playerAvatar != null && playerAvatar.playerAvatarVisuals != null
            ? playerAvatar.playerAvatarVisuals.headUpTransform : null;
        if (head != null)
            transform.position = head.position;
        gameObject.SetActive(true);
    }

    // Hidden again when the owner revives.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        SpectateStop();
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpectateStart()
    {
        spectated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpectateStop()
    {
        spectated = false;
        spectatedJumpCharging = false;
        spectatedJumpChargeAmount = 0f;
    }
}

// A player's head shown on a menu page.
public class MenuPlayerHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject headMesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (headMesh != null)
            headMesh.SetActive(true);
    }
}
