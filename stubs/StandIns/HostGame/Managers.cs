// Stand-in for the host game's managers and camera points: plain members that the plug-in calls; each
// keeps a static instance set when it wakes.
using System.Collections.Generic;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    // 0 single player, 1 multiplayer.
    public int gameMode;

    void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public PlayerAvatar crownedPlayer;

    void Awake()
    {
        instance = this;
    }

    public PlayerAvatar CrownedPlayerGet() => crownedPlayer;
}

public class CosmeticCategoryAsset : Object
{
    public CosmeticCategoryAsset(string name)
    {
        this.name = name;
    }
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticCategoryAsset> CosmeticCategoryAssets = new List<CosmeticCategoryAsset>();

    void Awake()
    {
        instance = this;
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuButton currentHoverButton;
    public MenuButton currentSelectedButton;
    public List<MenuButton> allMenuButtons = new List<MenuButton>();

    void Awake()
    {
        instance = this;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    void Awake()
    {
        Instance = this;
    }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Vector3 playerOffset;

    void Awake()
    {
        instance = this;
    }
}

public class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    public float Position;

    void Awake()
    {
        instance = this;
    }
}

public class CameraCrawlPosition : MonoBehaviour
{
    public float Position;
}
