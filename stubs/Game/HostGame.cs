// Stand-in for the host game itself: builds the scene that the plug-in expects, loads the plug-in as
// BepInEx does, runs frames and carries out typed commands (see Execute). Nothing is drawn; `show`
// prints an object's tree with the state of its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandInGame
{
    /// <summary>
    /// Builds a scene in the shared runtime and drives it from text commands: Start resets the
    /// runtime and Photon state, defines the layers, adds the managers, loads the plug-in (the
    /// assembly is kept in a static field, so later games reuse it), then adds cameras, the local
    /// player and the menu avatar and runs one frame, keeping whatever was printed. Every scene
    /// piece is wired under a root that stays inactive until its fields are set, and only then
    /// switched on. Execute points the runtime's log sink at this game's buffer, splits the line on
    /// spaces and tabs, and hands it to Run, which dispatches on the first word; command errors and
    /// any other exception come back as "error:" lines instead of escaping. Find and Resolve turn a
    /// shortcut or an object name, searched depth-first from the scene roots, plus optional "/"
    /// parts into a GameObject. Show prints that object's subtree with each component's state read
    /// through reflection, and folds chains of bare bones into a single count.
    /// </summary>
    public class HostGame
    {
        public const float FrameTime = 1f / 60f;
        public const string PluginFileName = "UmamusumeSemiBots.dll";
        static Assembly _plugin;

        readonly StringBuilder _out = new StringBuilder();

        public bool Multiplayer { get; private set; }
        public PlayerAvatar LocalPlayer { get; private set; }
        public PlayerAvatar RemotePlayer { get; private set; }
        public PlayerAvatarVisuals MenuAvatar { get; private set; }
        public GameObject Page { get; private set; }
        public GameObject Crown { get; private set; }
        // What was printed while the game started (the plug-in's start-up lines included).
        public string StartOutput { get; private set; }
        public static Assembly PluginAssembly => _plugin;

        // Builds a fresh scene, loads the plug-in (once per process) and runs a first frame.
        public static HostGame Start(bool multiplayer = false, string configDir = null)
        {
            var game = new HostGame { Multiplayer = multiplayer };
            StandInRuntime.LogSink = game.Print;
            StandInRuntime.ResetScene();
            PhotonNetwork.Reset();
            StandInRuntime.DefineLayer(0, "Default");
            StandInRuntime.DefineLayer(8, "PlayerVisuals");
            StandInRuntime.DefineLayer(9, "PlayerVisualsLocal");

            game.BuildManagers();
            var dir = Path.GetDirectoryName(typeof(HostGame).Assembly.Location);
            _plugin ??= Assembly.LoadFrom(Path.Combine(dir, PluginFileName));
            Chainloader.LoadPlugins(_plugin, configDir ?? Path.Combine(Environment.CurrentDirectory, "config"));

            game.BuildCameras();
            game.LocalPlayer = game.BuildPlayer("Player", true, Vector3.zero);
            game.MenuAvatar = game.BuildMenuAvatar();
            game.RunFrames(1);
            game.StartOutput = game.TakeOutput();
            return game;
        }

        void Print(string line) => _out.AppendLine(line);

        string TakeOutput()
        {
            var s = _out.ToString();
            _out.Clear();
            return s;
        }

        public void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
                StandInRuntime.RunFrame(FrameTime);
        }

        // Runs one typed command and returns what it printed.
        public string Execute(string line)
        {
            StandInRuntime.LogSink = Print;
            _out.Clear();
            string result;
            try
            {
                result = Run(Split(line));
            }
            catch (CommandException e)
            {
                result = "error: " + e.Message;
            }
            catch (Exception e)
            {
                result = $"error: {e.GetType().Name}: {e.Message}";
            }
            if (result != null)
                Print(result);
            return TakeOutput();
        }

        class CommandException : Exception
        {
            public CommandException(string message) : base(message) { }
        }

        static string[] Split(string line) =>
            (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        static CommandException Error(string message) => new CommandException(message);

        string Run(string[] a)
        {
            if (a.Length == 0)
                return null;
            string rest = string.Join(" ", a.Skip(1));
            switch (a[0].ToLowerInvariant())
            {
                case "frames":
                {
                    int n = (int)Number(a, 1);
                    if (n < 0)
                        throw Error("frames: a count of 0 or more");
                    RunFrames(n);
                    return $"ran {n} frames";
                }
                case "wait":
                {
                    float s = Number(a, 1);
                    if (s < 0f)
                        throw Error("wait: seconds of 0 or more");
                    int n = Math.Max(1, (int)Math.Round(s / FrameTime));
                    RunFrames(n);
                    return $"waited {s.ToString(CultureInfo.InvariantCulture)} s ({n} frames)";
                }
                case "open":
                    return Open(Arg(a, 1));
                case "close":
                    if (Page == null)
                        throw Error("no page is open");
                    string closed = Page.name;
                    UnityEngine.Object.Destroy(Page);
                    Page = null;
                    RunFrames(1);
                    return "closed " + closed;
                case "hover":
                    return Hover(Resolve(rest));
                case "click":
                    return Click(Resolve(rest));
                case "key":
                    return Key(Arg(a, 1));
                case "move":
                {
                    var p = Target(a, 4);
                    p.transform.position = new Vector3(Number(a, 1), Number(a, 2), Number(a, 3));
                    return $"{p.name} at {Fmt(p.transform.position)}";
                }
                case "tumble":
                {
                    var p = Target(a, 2);
                    p.isTumbling = OnOff(a, 1);
                    return $"{p.name} tumbling {Word(p.isTumbling)}";
                }
                case "crawl":
                {
                    var p = Target(a, 2);
                    p.isCrawling = OnOff(a, 1);
                    p.playerAvatarVisuals.animInCrawl = p.isCrawling;
                    return $"{p.name} crawling {Word(p.isCrawling)}";
                }
                case "die":
                {
                    var p = Target(a, 1);
                    if (p.deadSet)
                        throw Error(p.name + " is already dead");
                    p.PlayerDeath(-1);
                    return $"{p.name} died";
                }
                case "revive":
                {
                    var p = Target(a, 1);
                    if (!p.deadSet)
                        throw Error(p.name + " is not dead");
                    p.Revive();
                    return $"{p.name} revived";
                }
                case "spectate":
                {
                    bool on = OnOff(a, 1);
                    var p = Target(a, 2);
                    if (!p.deadSet)
                        throw Error(p.name + " is not dead");
                    if (on)
                        p.playerDeathHead.SpectateStart();
                    else
                        p.playerDeathHead.SpectateStop();
                    return $"{p.playerDeathHead.name} spectated {Word(on)}";
                }
                case "charge":
                {
                    bool on = OnOff(a, 1);
                    var p = Target(a, 2);
                    var head = p.playerDeathHead;
                    if (!p.deadSet || !head.spectated)
                        throw Error(p.name + "'s death head is not spectated");
                    head.spectatedJumpCharging = on;
                    return $"{head.name} jump charging {Word(on)}";
                }
                case "crown":
                    return CrownPlayer(Target(a, 1));
                case "join":
                    return Join();
                case "rpc":
                    return Rpc(a);
                case "voice":
                {
                    var p = Target(a, 2);
                    p.voiceChat.clipLoudness = Number(a, 1);
                    return $"{p.name} voice loudness {Fmt(p.voiceChat.clipLoudness)}";
                }
                case "hold":
                    return Hold(Arg(a, 1), Target(a, 2));
                case "look":
                {
                    bool on = OnOff(a, 1);
                    foreach (var p in new[] { LocalPlayer, RemotePlayer })
                        if (p != null)
                            p.playerAvatarVisuals.GetComponent<PlayerEyes>().lookAtActive = on;
                    return $"look targets {Word(on)}";
                }
                case "show":
                {
                    var go = Resolve(rest);
                    var sb = new StringBuilder();
                    Show(go, 0, sb);
                    return sb.ToString().TrimEnd('\n');
                }
                default:
                    throw Error("unknown command: " + a[0]);
            }
        }

        // ---- Arguments ----------------------------------------------------------------

        static string Arg(string[] a, int i)
        {
            if (i >= a.Length)
                throw Error($"{a[0]}: missing argument");
            return a[i];
        }

        static float Number(string[] a, int i)
        {
            if (!float.TryParse(Arg(a, i), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                throw Error($"{a[0]}: not a number: {a[i]}");
            return v;
        }

        static bool OnOff(string[] a, int i)
        {
            switch (Arg(a, i).ToLowerInvariant())
            {
                case "on": return true;
                case "off": return false;
                default: throw Error($"{a[0]}: expected on or off, got {a[i]}");
            }
        }

        static string Word(bool on) => on ? "on" : "off";

        // The player named at a[i] (local or remote), the local player when absent.
        PlayerAvatar Target(string[] a, int i)
        {
            string who = i < a.Length ? a[i].ToLowerInvariant() : "local";
            if (who == "local" || who == "player")
                return LocalPlayer;
            if (who == "remote")
                return RemotePlayer != null ? RemotePlayer : throw Error("no remote player has joined");
            throw Error($"{a[0]}: expected local or remote, got {a[i]}");
        }

        // ---- Scene --------------------------------------------------------------------

        static GameObject Node(string name, Transform parent, Vector3 localPosition, bool rect = false)
        {
            var go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent, false);
            if (rect)
                go.AddComponent<RectTransform>();
            go.transform.localPosition = localPosition;
            return go;
        }

        // A root built inactive, so that each Awake sees the fields set here.
        static GameObject Root(string name, Vector3 position, bool rect = false)
        {
            var go = Node(name, null, position, rect);
            go.SetActive(false);
            return go;
        }

        void BuildManagers()
        {
            var root = Root("Managers", Vector3.zero);
            var gm = Node("Game Manager", root.transform, Vector3.zero).AddComponent<GameManager>();
            gm.gameMode = Multiplayer ? 1 : 0;
            Node("Session Manager", root.transform, Vector3.zero).AddComponent<SessionManager>();
            var meta = Node("Meta Manager", root.transform, Vector3.zero).AddComponent<MetaManager>();
            foreach (var n in new[] { "Hats", "Glasses", "Capes" })
                meta.CosmeticCategoryAssets.Add(new CosmeticCategoryAsset(n));
            Node("Menu Manager", root.transform, Vector3.zero).AddComponent<MenuManager>();
            root.SetActive(true);
        }

        void BuildCameras()
        {
            var root = Root("Camera Rig", Vector3.zero);
            Node("Camera Aim", root.transform, new Vector3(0f, 1.5f, 0f)).AddComponent<CameraAim>();
            var pos = Node("Camera Position", root.transform, Vector3.zero).AddComponent<CameraPosition>();
            pos.playerOffset = new Vector3(0f, 1.5f, 0f);
            var crouch = Node("Camera Crouch Position", root.transform, Vector3.zero).AddComponent<CameraCrouchPosition>();
            crouch.Position = -0.5f;
            var crawl = Node("Camera Crawl Position", crouch.transform, Vector3.zero).AddComponent<CameraCrawlPosition>();
            crawl.Position = -1f;
            root.SetActive(true);
        }

        // The vanilla look: a mesh with one material and a non-human Animator.
        static GameObject VanillaMesh(Transform parent)
        {
            var mesh = Node("Mesh", parent, Vector3.zero);
            var anim = mesh.AddComponent<Animator>();
            anim.avatar = new Avatar("PlayerAvatar", false);
            var controller = new RuntimeAnimatorController("PlayerController");
            controller.AddState("Idle", 1f);
            anim.runtimeAnimatorController = controller;
            var body = Node("Body Mesh", mesh.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh { name = "PlayerMesh" };
            body.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "PlayerBody" } };
            return mesh;
        }

        PlayerAvatar BuildPlayer(string name, bool isMine, Vector3 position)
        {
            var root = Root(name, position);
            var view = root.AddComponent<PhotonView>();
            view.IsMine = isMine;
            view.ViewID = isMine ? 1001 : 2001;
            if (!isMine)
                view.Owner = new Photon.Realtime.Player(2, name);
            var avatar = root.AddComponent<PlayerAvatar>();
            avatar.photonView = view;
            avatar.playerName = name;

            var visualsGO = Node("Visuals", root.transform, Vector3.zero);
            var visuals = visualsGO.AddComponent<PlayerAvatarVisuals>();
            visuals.playerAvatar = avatar;
            visuals.meshParent = VanillaMesh(visualsGO.transform);
            visuals.headUpTransform = Node("Head Up", visualsGO.transform, new Vector3(0f, 1.5f, 0f)).transform;
            avatar.playerAvatarVisuals = visuals;

            // Cosmetics worn on the visuals.
            var cosmeticsGO = Node("Cosmetics", visualsGO.transform, Vector3.zero);
            var cosmetics = cosmeticsGO.AddComponent<PlayerCosmetics>();
            foreach (var (n, y) in new[] { ("Cosmetic Hat", 1.7f), ("Cosmetic Glasses", 1.5f) })
            {
                var c = Node(n, cosmeticsGO.transform, new Vector3(0f, y, 0f));
                c.AddComponent<MeshRenderer>();
                cosmetics.cosmeticEquipped.Add(c.AddComponent<Cosmetic>());
            }

            // The held tools.
            var flashlight = Node("Flashlight", visualsGO.transform, new Vector3(-0.3f, 1.1f, 0.3f)).AddComponent<FlashlightController>();
            Node("Flashlight Light", flashlight.transform, Vector3.zero).AddComponent<Light>();
            flashlight.FollowTransformLocal = Node("Flashlight Follow", visualsGO.transform, new Vector3(-0.3f, 1.1f, 0.3f)).transform;
            flashlight.FollowTransformClient = flashlight.FollowTransformLocal;
            var mapTool = Node("Map Tool", visualsGO.transform, new Vector3(0.3f, 1.1f, 0.3f)).AddComponent<MapToolController>();
            mapTool.FollowTransform = Node("Map Tool Follow", visualsGO.transform, new Vector3(0.3f, 1.1f, 0.4f)).transform;
            mapTool.FollowTransformClient = mapTool.FollowTransform;

            var beamGO = Node("Grab Beam", root.transform, Vector3.zero);
            var beam = beamGO.AddComponent<PhysGrabBeam>();
            beam.lineRenderer = beamGO.AddComponent<LineRenderer>();
            beam.lineRenderer.enabled = false;
            beam.PhysGrabPoint = Node("Grab Point", root.transform, new Vector3(0.4f, 1.3f, 1.5f)).transform;
            beam.PhysGrabPointPuller = Node("Grab Point Puller", root.transform, new Vector3(0.3f, 1.2f, 1.2f)).transform;
            beam.PhysGrabPointOrigin = visualsGO.transform;

            var left = visualsGO.AddComponent<PlayerAvatarLeftArm>();
            left.playerAvatar = avatar;
            left.flashlightController = flashlight;
            var right = visualsGO.AddComponent<PlayerAvatarRightArm>();
            right.playerAvatar = avatar;
            right.mapToolController = mapTool;
            right.physGrabBeam = beam;
            right.grabberAimTarget = visualsGO.transform;
            right.grabberTransformTarget = Node("Grabber Target", visualsGO.transform, new Vector3(0.3f, 1.2f, 0.5f)).transform;
            var eyes = visualsGO.AddComponent<PlayerEyes>();
            eyes.lookAt = Node("Look Target", root.transform, new Vector3(0.6f, 1.8f, 2f)).transform;

            avatar.healthGrab = Node("Health Grab", root.transform, new Vector3(0f, 1.2f, -0.2f)).transform;
            avatar.voiceChat = Node("Voice Chat", root.transform, Vector3.zero).AddComponent<PlayerVoiceChat>();

            // The head left behind on death: its own object, shown by PlayerDeath.
            var headGO = Root(name + " Death Head", position + new Vector3(0f, 1.5f, 0f));
            var head = headGO.AddComponent<PlayerDeathHead>();
            head.playerAvatar = avatar;
            head.physGrabObject = headGO.AddComponent<PhysGrabObject>();
            head.physGrabObject.rb = headGO.AddComponent<Rigidbody>();
            Node("Head Mesh", headGO.transform, Vector3.zero).AddComponent<MeshRenderer>();
            avatar.playerDeathHead = head;

            root.SetActive(true);
            return avatar;
        }

        PlayerAvatarVisuals BuildMenuAvatar()
        {
            var root = Root("Menu Avatar", new Vector3(0f, -10f, 0f));
            var visuals = root.AddComponent<PlayerAvatarVisuals>();
            visuals.isMenuAvatar = true;
            visuals.meshParent = VanillaMesh(root.transform);
            visuals.headUpTransform = Node("Head Up", root.transform, new Vector3(0f, 1.5f, 0f)).transform;
            root.SetActive(true);
            return visuals;
        }

        // ---- Menu pages -----------------------------------------------------------------

        static TextMeshProUGUI Text(Transform parent, string name, string text)
        {
            var t = Node(name, parent, Vector3.zero, true).AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        static RectTransform Rect(GameObject go, Vector2 size)
        {
            var r = go.GetComponent<RectTransform>();
            r.sizeDelta = size;
            return r;
        }

        static MenuSelectionBox SelectionBox(Transform parent, string name)
        {
            var go = Node(name, parent, Vector3.zero, true);
            Rect(go, new Vector2(100f, 30f));
            var box = go.AddComponent<MenuSelectionBox>();
            box.rectTransform = go.GetComponent<RectTransform>();
            return box;
        }

        static MenuButton Button(Transform parent, string name, Vector3 position, Vector2 size, string text, MenuPage page)
        {
            var go = Node(name, parent, position, true);
            Rect(go, size);
            var button = go.AddComponent<MenuButton>();
            if (text != null)
                button.buttonText = Text(go.transform, "ButtonText", text);
            go.AddComponent<MenuSelectableElement>().parentPage = page;
            return button;
        }

        string Open(string which)
        {
            if (Page != null)
                UnityEngine.Object.DestroyImmediate(Page);
            switch (which.ToLowerInvariant())
            {
                case "esc": Page = BuildEscPage(); break;
                case "cosmetics": Page = BuildCosmeticsPage(); break;
                case "lobby": Page = BuildLobbyPage(); break;
                default: throw Error("open: expected esc, cosmetics or lobby, got " + which);
            }
            Page.SetActive(true);
            RunFrames(1);
            return "opened " + (Page != null ? Page.name : which);
        }

        static (GameObject, MenuPage) PageRoot(string name)
        {
            var go = Root(name, Vector3.zero, true);
            Rect(go, new Vector2(1280f, 720f));
            var page = go.AddComponent<MenuPage>();
            page.selectionBox = SelectionBox(go.transform, "Menu Selection Box");
            return (go, page);
        }

        static GameObject BuildEscPage()
        {
            var (go, page) = PageRoot("Menu Page Esc");
            go.AddComponent<MenuPageEsc>();
            var header = Text(go.transform, "Header", "Paused");
            header.transform.localPosition = new Vector3(0f, 200f, 0f);
            Rect(header.gameObject, new Vector2(400f, 50f));
            header.gameObject.AddComponent<LocalizationChangedEvent>();
            header.gameObject.AddComponent<LocalizeChangedUI>().localizedText = "Paused";
            Button(go.transform, "Menu Button - Resume", new Vector3(0f, 100f, 0f), new Vector2(150f, 30f), "Resume", page);
            var customize = Button(go.transform, "Menu Button - Customize", new Vector3(0f, 50f, 0f), new Vector2(150f, 30f), "Customize", page);
            Rect(Node("Menu Element Cosmetic Highlight", customize.transform, Vector3.zero, true), new Vector2(150f, 30f))
                .gameObject.AddComponent<Image>();
            return go;
        }

        GameObject BuildCosmeticsPage()
        {
            var (go, page) = PageRoot("Menu Page Cosmetics");
            var cosmeticsPage = go.AddComponent<MenuPageCosmetics>();

            var scrollGO = Node("Category Scroll", go.transform, new Vector3(0f, 250f, 0f), true);
            Rect(scrollGO, new Vector2(800f, 50f));
            var categoryScroll = scrollGO.AddComponent<MenuElementCosmeticCategoryScroll>();
            scrollGO.AddComponent<MenuSelectionBoxColor>();
            categoryScroll.menuSelectionBox = SelectionBox(scrollGO.transform, "Category Selection Box");
            var assets = MetaManager.instance.CosmeticCategoryAssets;
            for (int i = 0; i < assets.Count; i++)
            {
                var b = Button(scrollGO.transform, "Category Button - " + assets[i].name,
                    new Vector3(-300f + 110f * i, 0f, 0f), new Vector2(100f, 30f), assets[i].name, page);
                var element = b.GetComponent<MenuSelectableElement>();
                element.isInScrollBox = true;
                element.categoryScroll = categoryScroll;
                b.gameObject.AddComponent<MenuElementButtonCosmeticCategory>().category = assets[i];
            }

            var sectionGO = Node("Cosmetic Section", go.transform, Vector3.zero, true);
            Rect(sectionGO, new Vector2(800f, 400f));
            var section = sectionGO.AddComponent<MenuElementCosmeticSection>();
            section.menuPageCosmetics = cosmeticsPage;
            var scrollBoxGO = Node("Scroll Box", sectionGO.transform, Vector3.zero, true);
            Rect(scrollBoxGO, new Vector2(700f, 300f));
            var scrollBox = scrollBoxGO.AddComponent<MenuScrollBox>();
            scrollBox.menuSelectionBox = SelectionBox(scrollBoxGO.transform, "Scroll Selection Box");
            for (int i = 0; i < 3; i++)
            {
                var b = Button(scrollBoxGO.transform, "Cosmetic Button " + (i + 1),
                    new Vector3(-150f + 110f * i, 0f, 0f), new Vector2(100f, 100f), null, page);
                b.gameObject.AddComponent<Image>();
                var element = b.GetComponent<MenuSelectableElement>();
                element.isInScrollBox = true;
                element.menuScrollBox = scrollBox;
            }

            // The colour button, off until the section shows a category.
            var color = Button(sectionGO.transform, "Color Button", new Vector3(350f, 150f, 0f), new Vector2(80f, 30f), "Color", page);
            color.gameObject.SetActive(false);
            section.colorButton = color.gameObject;

            var confirm = Button(go.transform, "Confirm Button", new Vector3(400f, -300f, 0f), new Vector2(120f, 40f), "Confirm", page);
            confirm.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(cosmeticsPage.ConfirmButton);
            return go;
        }

        GameObject BuildLobbyPage()
        {
            var (go, _) = PageRoot("Menu Page Lobby");
            int i = 0;
            foreach (var p in new[] { LocalPlayer, RemotePlayer })
            {
                if (p == null)
                    continue;
                var headGO = Node("Player Head - " + p.name, go.transform, new Vector3(-100f + 200f * i++, 0f, 0f), true);
                Rect(headGO, new Vector2(150f, 150f));
                var head = headGO.AddComponent<MenuPlayerHead>();
                head.playerAvatar = p;
                head.headMesh = Node("Head Mesh", headGO.transform, Vector3.zero);
                head.headMesh.AddComponent<MeshRenderer>();
            }
            return go;
        }

        // ---- Pointer --------------------------------------------------------------------

        string Hover(GameObject go)
        {
            var rect = go.GetComponent<RectTransform>();
            if (rect == null)
                throw Error(go.name + " is not a UI element");
            var manager = MenuManager.instance;
            var button = go.GetComponent<MenuButton>();
            var previous = manager.currentHoverButton;
            if (previous != null && previous != button)
                previous.ButtonNormal();
            if (button != null)
                button.OnHovering();
            manager.currentHoverButton = button;
            var page = go.GetComponent<MenuSelectableElement>()?.parentPage ?? go.GetComponentInParent<MenuPage>();
            SemiFunc.MenuSelectionBoxTargetSet(page, rect, Vector2.zero, Vector2.one);
            return "hovered " + go.name;
        }

        string Click(GameObject go)
        {
            if (!go.activeInHierarchy)
                throw Error(go.name + " is not active");
            var data = new PointerEventData(EventSystem.current);
            foreach (var handler in go.GetComponents<IPointerClickHandler>())
                handler.OnPointerClick(data);
            var category = go.GetComponent<MenuElementButtonCosmeticCategory>();
            if (category != null)
                category.ClickCategory();
            var button = go.GetComponent<MenuButton>();
            if (button != null && MenuManager.instance != null)
                MenuManager.instance.currentSelectedButton = button;
            return "clicked " + go.name;
        }

        string Key(string key)
        {
            KeyCode code;
            if (key.Length == 1 && key[0] >= '0' && key[0] <= '9')
                code = KeyCode.Alpha0 + (key[0] - '0');
            else if (!Enum.TryParse(key, true, out code))
                throw Error("key: unknown key " + key);
            StandInRuntime.PressKey(code);
            RunFrames(1);
            return "pressed " + code;
        }

        // ---- Players ------------------------------------------------------------------

        string CrownPlayer(PlayerAvatar p)
        {
            SessionManager.instance.crownedPlayer = p;
            if (Crown == null)
            {
                Crown = Node("Crown", p.playerAvatarVisuals.transform, new Vector3(0f, 1.8f, 0f));
                var crown = Crown.AddComponent<PlayerCrown>();
                crown.crownMesh = Node("Crown Mesh", Crown.transform, Vector3.zero);
                crown.crownMesh.AddComponent<MeshRenderer>();
            }
            Crown.transform.SetParent(p.playerAvatarVisuals.transform, false);
            return $"{p.name} crowned";
        }

        string Join()
        {
            if (!Multiplayer)
                throw Error("join: not a multiplayer game (start with --multiplayer)");
            if (RemotePlayer != null)
                throw Error("join: a remote player has already joined");
            RemotePlayer = BuildPlayer("Remote Player", false, new Vector3(2f, 0f, 0f));
            PhotonNetwork.SimulatePlayerJoin(RemotePlayer.photonView.Owner);
            RunFrames(1);
            return "Remote Player joined";
        }

        string Rpc(string[] a)
        {
            if (RemotePlayer == null)
                throw Error("rpc: no remote player has joined");
            string method = Arg(a, 1);
            var args = new object[a.Length - 2];
            for (int i = 2; i < a.Length; i++)
            {
                if (!int.TryParse(a[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                    throw Error("rpc: not an integer: " + a[i]);
                args[i - 2] = v;
            }
            PhotonNetwork.DeliverRemoteRpc(RemotePlayer.photonView, method, args);
            return $"rpc {method}({string.Join(", ", args)}) from Remote Player";
        }

        string Hold(string what, PlayerAvatar p)
        {
            var right = p.playerAvatarVisuals.GetComponent<PlayerAvatarRightArm>();
            var left = p.playerAvatarVisuals.GetComponent<PlayerAvatarLeftArm>();
            var w = what.ToLowerInvariant();
            if (w != "flashlight" && w != "maptool" && w != "beam" && w != "none")
                throw Error("hold: expected flashlight, maptool, beam or none, got " + what);
            left.flashlightController.currentState = w == "flashlight" ? 2 : 0;
            right.mapToolController.Active = w == "maptool";
            right.physGrabBeam.lineRenderer.enabled = w == "beam";
            return $"{p.name} holds {w}";
        }

        // ---- Finding objects ------------------------------------------------------------

        static IEnumerable<GameObject> Roots() =>
            UnityEngine.Object.FindObjectsOfType<Transform>(true)
                .Where(t => t.parent == null).Select(t => t.gameObject);

        static GameObject DepthFirst(Transform t, string name)
        {
            if (t.name == name)
                return t.gameObject;
            foreach (Transform child in t)
            {
                var found = DepthFirst(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        GameObject Shortcut(string name)
        {
            switch (name)
            {
                case "player": return LocalPlayer != null ? LocalPlayer.gameObject : null;
                case "remote": return RemotePlayer != null ? RemotePlayer.gameObject : null;
                case "menuavatar": return MenuAvatar != null ? MenuAvatar.gameObject : null;
                case "page": return Page;
                case "deathhead": return LocalPlayer != null ? LocalPlayer.playerDeathHead.gameObject : null;
                default: return null;
            }
        }

        // A shortcut (player, remote, menuavatar, page, deathhead) or any object's name (searched
        // depth-first), then optionally "/child/..." parts, each a direct child or else a descendant.
        public GameObject Find(string nameOrPath)
        {
            if (string.IsNullOrWhiteSpace(nameOrPath))
                return null;
            var parts = nameOrPath.Split('/');
            var cur = Shortcut(parts[0])?.transform;
            if (cur == null)
                cur = Roots().Select(r => DepthFirst(r.transform, parts[0])).FirstOrDefault(g => g != null)?.transform;
            for (int i = 1; i < parts.Length && cur != null; i++)
            {
                var next = cur.Find(parts[i]);
                if (next == null)
                    next = cur.Cast<Transform>().Select(c => DepthFirst(c, parts[i])).FirstOrDefault(g => g != null)?.transform;
                cur = next;
            }
            return cur != null ? cur.gameObject : null;
        }

        GameObject Resolve(string nameOrPath)
        {
            if (string.IsNullOrWhiteSpace(nameOrPath))
                throw Error("missing object name");
            var first = nameOrPath.Split('/')[0];
            if (Shortcut(first) == null && new[] { "remote", "page" }.Contains(first))
                throw Error($"no {first} in the scene now");
            return Find(nameOrPath) ?? throw Error("no object named " + nameOrPath);
        }

        // ---- show ---------------------------------------------------------------------

        static string Fmt(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        static string Fmt(Vector2 v) => $"({Fmt(v.x)}, {Fmt(v.y)})";
        static string Fmt(Vector3 v) => $"({Fmt(v.x)}, {Fmt(v.y)}, {Fmt(v.z)})";

        static string Value(object v)
        {
            switch (v)
            {
                case null: return "null";
                case UnityEngine.Object o: return !o ? "null" : o.name != "" ? o.name : "<" + o.GetType().Name + ">";
                case float f: return Fmt(f);
                case Vector3 v3: return Fmt(v3);
                case Vector2 v2: return Fmt(v2);
                case Color c: return $"rgba({Fmt(c.r)}, {Fmt(c.g)}, {Fmt(c.b)}, {Fmt(c.a)})";
                case string s: return "\"" + s + "\"";
                case IList list:
                    if (list.Count > 4)
                        return $"[{list.Count} items]";
                    return "[" + string.Join(", ", list.Cast<object>().Select(Value)) + "]";
                case IDictionary dict: return $"{{{dict.Count} entries}}";
                default: return v.GetType().IsPrimitive || v.GetType().IsEnum ? Convert.ToString(v, CultureInfo.InvariantCulture) : v.GetType().Name;
            }
        }

        // The fields a component keeps: public or [SerializeField], declared below the engine's types.
        static IEnumerable<string> Fields(Component c)
        {
            var engine = typeof(MonoBehaviour).Assembly;
            for (var t = c.GetType(); t != null && !(t.Assembly == engine && t.Namespace != null); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    yield return $"{f.Name}={Value(f.GetValue(c))}";
                }
            }
        }

        static string AnimatorState(Animator anim)
        {
            var controller = anim.runtimeAnimatorController;
            if (controller == null)
                return "none";
            var names = typeof(RuntimeAnimatorController).GetField("StateNames", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(controller) as IEnumerable<string>;
            var info = anim.GetCurrentAnimatorStateInfo(0);
            return names?.FirstOrDefault(info.IsName) ?? "?";
        }

        // The Animator's parameters that were set, by name.
        static IEnumerable<string> AnimatorParameters(Animator anim)
        {
            var nameOf = typeof(Animator).GetMethod("NameOf", BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var field in new[] { "_bools", "_floats", "_ints" })
            {
                if (typeof(Animator).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(anim) is IDictionary d)
                    foreach (DictionaryEntry e in d)
                    {
                        var name = nameOf != null ? nameOf.Invoke(nameOf.IsStatic ? null : anim, new[] { e.Key }) : e.Key;
                        yield return $"{name}={Value(e.Value)}";
                    }
            }
        }

        static string Describe(Component c)
        {
            var parts = new List<string>();
            switch (c)
            {
                case Animator anim:
                    parts.Add("enabled=" + anim.enabled);
                    parts.Add("state=" + AnimatorState(anim));
                    parts.Add("controller=" + Value(anim.runtimeAnimatorController));
                    parts.Add("avatar=" + Value(anim.avatar));
                    parts.Add("human=" + anim.isHuman);
                    parts.Add("speed=" + Fmt(anim.speed));
                    var p = AnimatorParameters(anim).ToList();
                    if (p.Count > 0)
                        parts.Add("params{" + string.Join(", ", p) + "}");
                    if (anim.LastTrigger != null)
                        parts.Add("lastTrigger=" + anim.LastTrigger);
                    foreach (var goal in new[] { AvatarIKGoal.LeftHand, AvatarIKGoal.RightHand })
                        if (anim.GetIKPositionWeight(goal) > 0f)
                            parts.Add($"ik{goal}={Fmt(anim.GetIKPositionWeight(goal))}@{Fmt(anim.GetIKPosition(goal))}");
                    if (anim.LookAtWeight > 0f)
                        parts.Add($"lookAt={Fmt(anim.LookAtWeight)}@{Fmt(anim.LookAtPosition)}");
                    break;
                case Renderer r:
                    parts.Add("enabled=" + r.enabled);
                    parts.Add("materials=[" + string.Join(", ", r.sharedMaterials.Select(m => Value(m))) + "]");
                    if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.On)
                        parts.Add("shadows=" + r.shadowCastingMode);
                    if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                    {
                        var mesh = smr.sharedMesh;
                        for (int i = 0; i < mesh.blendShapeCount; i++)
                            if (Mathf.Abs(smr.GetBlendShapeWeight(i)) > 0.001f)
                                parts.Add($"{mesh.GetBlendShapeName(i)}={Fmt(smr.GetBlendShapeWeight(i))}");
                    }
                    break;
                case TMP_Text tmp:
                    parts.Add("enabled=" + tmp.enabled);
                    parts.Add("text=" + Value(tmp.text));
                    parts.Add("color=" + Value(tmp.color));
                    break;
                case Image img:
                    parts.Add("enabled=" + img.enabled);
                    parts.Add("sprite=" + (img.sprite == null || img.sprite.name != "" ? Value(img.sprite)
                        : "of " + Value(img.sprite.texture)));
                    parts.Add("color=" + Value(img.color));
                    break;
                case CapsuleCollider cap:
                    parts.Add($"height={Fmt(cap.height)} center={Fmt(cap.center)} radius={Fmt(cap.radius)} trigger={cap.isTrigger}");
                    break;
                case Rigidbody rb:
                    parts.Add($"mass={Fmt(rb.mass)} velocity={Fmt(rb.velocity)}");
                    break;
                case Joint joint:
                    parts.Add("connectedBody=" + Value(joint.connectedBody));
                    break;
                case Light light:
                    parts.Add($"enabled={light.enabled} cullingMask={light.cullingMask}");
                    break;
                case Behaviour b:
                    parts.Add("enabled=" + b.enabled);
                    parts.AddRange(Fields(b));
                    break;
                default:
                    parts.AddRange(Fields(c));
                    break;
            }
            return c.GetType().Name + (parts.Count > 0 ? " " + string.Join(" ", parts) : "");
        }

        // Bare bones (objects named as a humanoid bone, or Armature, holding only a Transform) down to
        // the leaves, as a count; -1 when anything else is below.
        static int PlainCount(Transform t)
        {
            if (t.GetComponents<Component>().Length > 1
                || t.name != "Armature" && !Enum.TryParse<HumanBodyBones>(t.name, out _))
                return -1;
            int n = 1;
            foreach (Transform child in t)
            {
                int c = PlainCount(child);
                if (c < 0)
                    return -1;
                n += c;
            }
            return n;
        }

        static void Show(GameObject go, int depth, StringBuilder sb)
        {
            string pad = new string(' ', depth * 2);
            var t = go.transform;
            sb.Append(pad).Append(go.name)
                .Append(go.activeSelf ? "" : " (inactive)")
                .Append(" pos=").Append(Fmt(t.localPosition));
            if (t.parent == null ? go.layer != 0 : go.layer != t.parent.gameObject.layer)
                sb.Append(" layer=").Append(LayerMask.LayerToName(go.layer));
            if (t is RectTransform rt)
                sb.Append(" size=").Append(Fmt(rt.sizeDelta));
            int plain = t.childCount > 0 ? PlainCount(t) : -1;
            if (plain > 0)
            {
                sb.Append(" (+").Append(plain - 1).Append(" bare bones below)\n");
                return;
            }
            sb.Append('\n');
            foreach (var c in go.GetComponents<Component>())
                if (!(c is Transform))
                    sb.Append(pad).Append("  + ").Append(Describe(c)).Append('\n');
            foreach (Transform child in t)
                Show(child.gameObject, depth + 1, sb);
        }
    }
}
