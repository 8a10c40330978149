/*
 * Drives a scripted host game through typed commands such as wait, frames, hold, rpc, hover and
 * click, and checks what the model-swap plug-in does to players, death heads, menus and network
 * traffic. Each test gets a fresh game from TestGame.Start, which first puts the plug-in's
 * settings and slot choices back to their defaults, so a setting changed in one test does not leak
 * into the next. Most tests then pick a slot through Wear, which sets the static LocalModelID,
 * calls the plug-in's entry point and lets three frames pass. Small helpers read the result back:
 * the current model and its named children, Animator IK and look weights, blend shapes, menu texts
 * and the count of sent RPCs per method name.
 */
using System.Linq;
using Photon.Pun;
using StandInGame;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace UmamusumeSemiBots.Tests
{
    // Jobs 7 to 15 (special idle to menu guards) and the rules they rest on, through the stand-in game.
    public class PlayerJobsTests
    {
        /// <summary>
        /// Mod and Model chain: the player's mod component, then the model instance it currently
        /// holds, which the other helpers search.
        /// </summary>
        static ModdedModelPlayerAvatar Mod(PlayerAvatar p) => p.GetComponent<ModdedModelPlayerAvatar>();
        static GameObject Model(PlayerAvatar p) => Mod(p).currentModelInstance;
        static Animator Anim(Component c) => c.GetComponent<Animator>();
        /// <summary>
        /// Transform.Find takes a child name or a slash path below the model root; a missing part
        /// gives null, so a later member access throws instead of failing an assertion.
        /// </summary>
        static Transform Part(PlayerAvatar p, string name) => Model(p).transform.Find(name);
        static float IK(Animator a, AvatarIKGoal goal) => a.GetIKPositionWeight(goal);
        /// <summary>
        /// Only the Find result is null-guarded, so a missing object gives null text, which is how
        /// the growth-rate strip's absence can be told apart from an empty header.
        /// </summary>
        static string Text(HostGame game, string path) => game.Find(path)?.GetComponent<TextMeshProUGUI>().text;

        // Runs typed commands and returns all they printed.
        static string Run(HostGame game, params string[] lines) => string.Concat(lines.Select(game.Execute));

        // The local player picks a slot through the plug-in's own entry point (as a tile click does).
        static void Wear(HostGame game, int slot)
        {
            // The entry point takes no arguments, so the slot must be in the static before the
            // call; -1 is used by the tests to mean no model.
            ModdedModelPlayerAvatar.LocalModelID = slot;
            ModdedModelPlayerAvatar.LocalPlayerAvatarSetModel();
            // The swap is checked three frames later, after the game's per-frame updates have run
            // on the new model.
            game.Execute("frames 3");
        }

        /// <summary>
        /// Counts every sent call with that name whatever its target, so a test can tell the first
        /// broadcast from a rebroadcast only by also checking the target.
        /// </summary>
        static int Sent(string method) => PhotonNetwork.SentRpcs.Count(r => r.MethodName == method);

        /// <summary>
        /// The name must exist on the mesh: an unknown name gives index -1, not a zero weight.
        /// </summary>
        static float Shape(SkinnedMeshRenderer r, string name) =>
            r.GetBlendShapeWeight(r.sharedMesh.GetBlendShapeIndex(name));

        // ---- Jobs ----

        [Fact]
        public void Job7_SpecialIdleAfterFourStillSeconds()
        {
            var game = TestGame.Start();
            Wear(game, 0);
            var body = Anim(Model(game.LocalPlayer).transform);
            // The move in the middle resets the stillness clock, so only the last 3 seconds count,
            // which is under four.
            Run(game, "wait 3", "move 0 0 1", "wait 3");
            Assert.DoesNotContain("SpecialIdle", body.Triggers);
            // 3 + 1.1 = 4.1 still seconds passes the four-second mark, so the trigger fires now.
            Run(game, "wait 1.1");
            Assert.Contains("SpecialIdle", body.Triggers);
            Assert.True(body.GetCurrentAnimatorStateInfo(0).IsName("SpecialIdle"));
            // The Smol child's Animator receives the same trigger as the body.
            Assert.Contains("SpecialIdle", Anim(Part(game.LocalPlayer, "Smol")).Triggers);
        }

        [Fact]
        public void Job8_TumblingAndCrawlingSwapBodyForSmol()
        {
            // Multiplayer is needed so that join can add a remote player.
            var game = TestGame.Start(true);
            Wear(game, 0);
            // The rpc line applies slot 0 to the remote player, giving it a model and a
            // name-target capsule.
            Run(game, "join", "rpc ModdedSetModelRPC 0", "frames 1");
            var local = game.LocalPlayer;
            var smol = Part(local, "Smol");
            var capsule = Part(game.RemotePlayer, "UmaNameTarget").GetComponent<CapsuleCollider>();
            // Standing capsule height; it is compared to three decimal places.
            Assert.Equal(1.5f, capsule.height, 3);

            // Local player tumbles and remote player crawls, so both paths to Smol are covered at
            // once.
            Run(game, "tumble on", "crawl on remote", "frames 1");
            Assert.True(smol.gameObject.activeSelf);
            Assert.False(Part(local, "Body").gameObject.activeSelf);
            // While Smol shows it shares the body Animator's avatar; after the swap back the
            // avatars differ again.
            Assert.Same(Anim(smol).avatar, Anim(Model(local).transform).avatar);
            Assert.True(Part(game.RemotePlayer, "Smol").gameObject.activeSelf);
            // The remote capsule shrinks from 1.5 to 0.6 while crawling and returns to 1.5
            // afterwards.
            Assert.Equal(0.6f, capsule.height, 3);

            Run(game, "tumble off", "crawl off remote", "frames 1");
            Assert.False(smol.gameObject.activeSelf);
            Assert.True(Part(local, "Body").gameObject.activeSelf);
            Assert.NotSame(Anim(smol).avatar, Anim(Model(local).transform).avatar);
            Assert.Equal(1.5f, capsule.height, 3);
        }

        [Fact]
        public void Job9_HandsFollowToolsAndEyesFollowTheLookTarget()
        {
            var game = TestGame.Start(true);
            Wear(game, 0);
            // Ten frames give the hand IK weights time to reach their full values.
            Run(game, "join", "rpc ModdedSetModelRPC 0", "hold flashlight", "frames 10");
            var anim = Anim(Model(game.LocalPlayer).transform);
            var head = anim.GetBoneTransform(HumanBodyBones.Head);
            var visuals = game.LocalPlayer.playerAvatarVisuals;
            var flashlight = visuals.GetComponent<PlayerAvatarLeftArm>().flashlightController;
            // Both tool follow transforms are parented to the model's head bone, so they move with
            // the model's head.
            Assert.Same(head, flashlight.FollowTransformClient.parent);
            Assert.Same(head, visuals.GetComponent<PlayerAvatarRightArm>().mapToolController.FollowTransformClient.parent);
            Assert.Equal(1f, IK(anim, AvatarIKGoal.LeftHand));
            // The left-hand goal must sit within 6 cm of the flashlight's local follow point.
            Assert.True(Vector3.Distance(anim.GetIKPosition(AvatarIKGoal.LeftHand), flashlight.FollowTransformLocal.position) < 0.06f);
            Assert.Equal(0f, IK(anim, AvatarIKGoal.RightHand));

            // The right hand starts at its target, not on a sweep in from the model's origin.
            Run(game, "hold maptool", "frames 1");
            var rightProxy = Part(game.LocalPlayer, "RightHandIKProxy");
            // One frame after the switch the right-hand goal is already within 1 mm of its proxy
            // child.
            Assert.True(Vector3.Distance(anim.GetIKPosition(AvatarIKGoal.RightHand), rightProxy.position) < 1e-3f);
            Run(game, "frames 9");
            // By ten frames the weights have changed over: right hand fully on, left hand
            // released.
            Assert.Equal(1f, IK(anim, AvatarIKGoal.RightHand));
            Assert.Equal(0f, IK(anim, AvatarIKGoal.LeftHand));
            Run(game, "hold beam", "frames 10");
            Assert.Equal(1f, IK(anim, AvatarIKGoal.RightHand));
            // The fingers open, the grab aims from the model's hand and the head looks ahead.
            Quaternion open = Quaternion.Euler(8f, 22f, -20f), index = anim.GetBoneTransform(HumanBodyBones.RightIndexProximal).localRotation;
            // Summed absolute difference of the four quaternion components against the open pose,
            // allowed up to 1e-3.
            Assert.True(Mathf.Abs(open.x - index.x) + Mathf.Abs(open.y - index.y) + Mathf.Abs(open.z - index.z) + Mathf.Abs(open.w - index.w) < 1e-3f);
            Assert.Same(anim.GetBoneTransform(HumanBodyBones.RightHand), visuals.GetComponent<PlayerAvatarRightArm>().grabberAimTarget);
            Assert.Equal(1f, anim.LookAtWeight);
            // The look target is 2 units ahead of the head along headUpTransform's forward, within
            // 5 cm.
            Assert.True(Vector3.Distance(anim.LookAtPosition, head.position + visuals.headUpTransform.forward * 2f) < 0.05f);

            // The remote player's eyes turn toward its active look target (right and up).
            var face = Part(game.RemotePlayer, "Body").GetComponent<SkinnedMeshRenderer>();
            // No eye blend-shape weight before the look target is active.
            Assert.Equal(0f, Shape(face, "Eye_20_L"));
            Run(game, "look on", "frames 10");
            Assert.True(Shape(face, "Eye_20_L") > 30f);
            Assert.True(Shape(face, "Eye_21_L") > 30f);

            // A model with a generic rig gets no IK helpers, and the visible beam leaves its hand alone.
            // The prefab outlives this game, so its humanoid avatar is put back afterwards.
            var prefabAnimator = CustomModelSwapMod.GetPrefabFlat(3).GetComponent<Animator>();
            var humanoid = prefabAnimator.avatar;
            // A non-human avatar on shared prefab 3 is what Wear(game, 1) picks up in this game.
            prefabAnimator.avatar = new Avatar("Generic", false);
            try
            {
                Wear(game, 1);
                // The only check here is that holding the beam prints no exception.
                Assert.DoesNotContain("Exception", Run(game, "hold beam", "frames 2"));
            }
            finally
            {
                // The finally block restores the humanoid avatar even when an assertion fails,
                // since the prefab is reused by later tests.
                prefabAnimator.avatar = humanoid;
            }
        }

        [Fact]
        public void Job10_EscapeMenuShowsTheModelAndItsGrowthRates()
        {
            var game = TestGame.Start();
            // Before any model is worn the button still has its text, the header is empty and no
            // rates exist.
            Run(game, "open esc", "frames 2");
            Assert.Equal("Change Umamusume", Text(game, "page/Menu Button - Customize/ButtonText"));
            Assert.Equal("", Text(game, "page/ModelNameHeader"));
            Assert.Null(game.Find("page/ModelNameHeader/EscGrowthRates"));

            Wear(game, 0);
            Run(game, "open esc", "frames 2");
            // The header shows the worn model's table name.
            Assert.Equal("SpecialWeek", Text(game, "page/ModelNameHeader"));
            var r = UmaGrowthRateData.UmaGrowthRateTable["SpecialWeek"];
            // Labels 0 to 4 follow Speed, Stamina, Power, Guts and Wit, each written as a plus
            // sign, the number and a percent sign, so a rate of 10 reads "+10%".
            Assert.Equal(new[] { r.Speed, r.Stamina, r.Power, r.Guts, r.Wit }.Select(v => $"+{v}%"),
                Enumerable.Range(0, 5).Select(i => Text(game, "page/EscGrowthRates/GR_Label_" + i)));
            // Icon 4, the fifth slot, matches the wit stat.
            Assert.Same(CustomModelSwapMod.StatIcons["icon_wits"],
                game.Find("page/EscGrowthRates/GR_Icon_4").GetComponent<UnityEngine.UI.Image>().sprite);
        }

        [Fact]
        public void Job11_CrownHiddenOnAModel()
        {
            var game = TestGame.Start();
            Run(game, "crown", "frames 1");
            var crown = game.Crown.transform.Find("Crown Mesh").GetComponent<MeshRenderer>();
            // The crown mesh shows while the player wears no model.
            Assert.True(crown.enabled);
            Wear(game, 0);
            // Wear's three frames are enough for the crown mesh to be turned off.
            Assert.False(crown.enabled);
        }

        [Fact]
        public void Job12_SmolOnTheDeathHead()
        {
            var game = TestGame.Start();
            Wear(game, 0);
            var head = game.LocalPlayer.playerDeathHead.transform;
            Run(game, "die");
            // The death head carries a Smol copy whose hips get the ragdoll body.
            var hips = head.Find("UmaSmol/Armature/Hips");
            // Right after death there is no Rigidbody yet; the ragdoll arrives after a short
            // delay.
            Assert.Null(hips.GetComponent<Rigidbody>());
            Run(game, "wait 0.2");
            Assert.NotNull(hips.GetComponent<Rigidbody>());
            // The Animator is turned off once the ragdoll takes over.
            Assert.False(Anim(head.Find("UmaSmol")).enabled);
            Run(game, "revive", "frames 1");
            // Searching inactive children too, revive leaves no spectate animator anywhere under
            // the head.
            Assert.Empty(head.GetComponentsInChildren<SmolSpectateAnimator>(true));

            // TestGame.Start resets this setting, so this test needs no cleanup.
            CustomModelSwapMod.DisableDeathRagdoll.Value = true;
            Run(game, "die", "wait 0.2");
            var anim = Anim(head.Find("UmaSmol"));
            Assert.True(anim.GetCurrentAnimatorStateInfo(0).IsName("SpecialIdle"));
            Assert.Equal(1f, anim.speed);
            Run(game, "wait 1.5");
            // 1.5 seconds later the pose is frozen by an Animator speed of zero.
            Assert.Equal(0f, anim.speed);

            Run(game, "spectate on", "charge on", "wait 0.5");
            Assert.True(anim.GetBool("Charging"));
            // Half a second of charging gives a ChargeAmount near 0.5.
            Assert.InRange(anim.GetFloat("ChargeAmount"), 0.45f, 0.55f);
            Run(game, "charge off", "frames 1");
            Assert.False(anim.GetBool("Charging"));
            // Letting go of the charge fires a Jump trigger.
            Assert.Equal("Jump", anim.LastTrigger);
            Run(game, "revive", "frames 1");
            Assert.Empty(head.GetComponentsInChildren<SmolSpectateAnimator>(true));
        }

        [Fact]
        public void Job13_MenuPlayerHeadShowsThePlayersSmol()
        {
            var game = TestGame.Start();
            Wear(game, 0);
            Run(game, "open lobby");
            var head = game.Find("Player Head - Player").GetComponent<MenuPlayerHead>();
            // The lobby head gets a Smol copy with an eye-position child, and its own mesh is
            // hidden.
            Assert.NotNull(head.transform.Find("UmaSmol/SmolEyePosition"));
            Assert.False(head.headMesh.activeSelf);

            // Another model replaces the copy; None gives the head its own mesh back.
            Wear(game, 1);
            // Cast<Transform> walks the direct children only, so exactly one Smol copy remains
            // after the change.
            Assert.Single(head.transform.Cast<Transform>(), t => t.name == "UmaSmol");
            // Slot -1 removes the copy and shows the head mesh again.
            Wear(game, -1);
            Assert.Null(head.transform.Find("UmaSmol"));
            Assert.True(head.headMesh.activeSelf);
        }

        [Fact]
        public void Job14_ModelsReachEveryClient()
        {
            var game = TestGame.Start(true);
            Wear(game, 0);
            // Wearing a model sends exactly one call to all clients, carrying the slot number.
            var sent = PhotonNetwork.SentRpcs.Single(r => r.MethodName == "ModdedSetModelRPC");
            Assert.Equal(RpcTarget.All, sent.Target);
            Assert.Equal(new object[] { 0 }, sent.Args);

            Run(game, "join", "wait 1.4");
            // 1.4 seconds after the join no second call has gone out.
            Assert.Equal(1, Sent("ModdedSetModelRPC"));
            Run(game, "wait 0.2");
            // By 1.6 seconds the choice is sent again, this time to the other clients only.
            Assert.Equal(RpcTarget.Others, PhotonNetwork.SentRpcs.Last(r => r.MethodName == "ModdedSetModelRPC").Target);

            Run(game, "rpc ModdedSetModelRPC 3", "frames 1");
            Assert.Equal(3, Mod(game.RemotePlayer).currentModelID);
            // A remote model gets a capsule on its name target.
            Assert.NotNull(Part(game.RemotePlayer, "UmaNameTarget").GetComponent<CapsuleCollider>());

            // Key 1 sends one expression call; the three seconds bring total stillness past four,
            // so a special idle call goes out as well.
            Run(game, "key 1", "wait 3");
            Assert.Equal(1, Sent("SetExpressionRPC"));
            Assert.True(Sent("TriggerSpecialIdleRPC") >= 1);
        }

        [Fact]
        public void Job15_MenuGuards()
        {
            var game = TestGame.Start();
            // Execute returns the printed log, which carries the section's start message.
            Assert.Contains("Cosmetic section started", game.Execute("open cosmetics"));
            var page = game.Page;
            var color = game.Find("Color Button");
            Assert.False(color.activeSelf);

            // A copied section has no page set: its Start is skipped.
            Object.Instantiate(page.GetComponentInChildren<MenuElementCosmeticSection>().gameObject, page.transform);
            // One frame lets the copy's Start run before the click.
            var output = Run(game, "frames 1", "click Category Button - Hats");
            Assert.DoesNotContain("Exception", output);
            // Neither section prints its start message again during this frame and click.
            Assert.DoesNotContain("section started", output);
            Assert.False(color.activeSelf);

            // The box is not moved for a non-selectable or destroyed target.
            var menuPage = page.GetComponent<MenuPage>();
            var confirm = game.Find("Confirm Button").GetComponent<RectTransform>();
            // The target is destroyed before the direct call so the guard sees a destroyed target.
            Object.DestroyImmediate(confirm.gameObject);
            Run(game, "hover Cosmetic Section");
            SemiFunc.MenuSelectionBoxTargetSet(menuPage, confirm, Vector2.zero, Vector2.one);
            // Neither the hover on a non-selectable element nor the destroyed target moved the
            // page box.
            Assert.Equal(0, menuPage.selectionBox.targetSetCount);

            // ButtonNormal is skipped for a button whose text was destroyed.
            var glasses = game.Find("Category Button - Glasses").GetComponent<MenuButton>();
            Run(game, "hover Category Button - Glasses");
            Object.DestroyImmediate(glasses.buttonText);
            // Hovering elsewhere would normally reset Glasses; with its text gone that reset is
            // skipped without an error.
            Assert.DoesNotContain("error", Run(game, "hover Category Button - Capes"));
            // Because the reset was skipped, Glasses still counts as hovered.
            Assert.True(glasses.hovering);

            // ...and a thumbnail's hover is still cleared.
            Run(game, "click Umas Tab Button", "hover UmaTile_SpecialWeek");
            var border = game.Find("UmaTile_SpecialWeek/UmaBorder");
            Assert.True(border.activeSelf);
            Assert.DoesNotContain("error", Run(game, "hover UmaTile_None"));
            // Moving to another tile clears the previous tile's border.
            Assert.False(border.activeSelf);
        }

        // ---- Rules the jobs rest on ----

        [Fact]
        public void SpecialIdle_RepeatsForTheLocalPlayerOnlyAndComesByRpc()
        {
            var game = TestGame.Start(true);
            Wear(game, 0);
            // In 8.1 still seconds the four-second idle fires twice, near 4 and near 8 seconds.
            Run(game, "join", "rpc ModdedSetModelRPC 0", "wait 8.1");
            // SpecialIdle counts as idle, so the count goes on while it plays.
            Assert.Equal(2, Sent("TriggerSpecialIdleRPC"));
            var remote = Anim(Model(game.RemotePlayer).transform);
            // The remote model never fires the idle on its own.
            Assert.Empty(remote.Triggers);
            Run(game, "rpc TriggerSpecialIdleRPC");
            Assert.Equal("SpecialIdle", remote.LastTrigger);
            // An incoming call triggers both the remote body and its Smol.
            Assert.Equal("SpecialIdle", Anim(Part(game.RemotePlayer, "Smol")).LastTrigger);
        }

        [Fact]
        public void Smol_CrawlAtRootTumbleAtOffsetAndModelPutOnWhileSmolStartsSmol()
        {
            var game = TestGame.Start();
            Wear(game, 0);
            var smol = Part(game.LocalPlayer, "Smol");
            Run(game, "crawl on", "frames 1");
            // Crawling keeps Smol at the model root height.
            Assert.Equal(0f, smol.localPosition.y);
            Run(game, "crawl off", "tumble on", "frames 1");
            // Tumbling raises Smol by 0.1636, checked to four decimal places.
            Assert.Equal(0.1636f, smol.localPosition.y, 4);

            ModdedModelPlayerAvatar.LocalModelID = 1;
            ModdedModelPlayerAvatar.LocalPlayerAvatarSetModel();
            var model = Model(game.LocalPlayer).transform;
            // A model put on mid-tumble starts in Smol before any frame passes.
            Assert.True(model.Find("Smol").gameObject.activeSelf);
            Assert.False(model.Find("Body").gameObject.activeSelf);
            Assert.Same(Anim(model.Find("Smol")).avatar, Anim(model).avatar);
            Run(game, "frames 1");
            // After one frame its Smol Animator is in the Stand to Crouch state.
            Assert.True(Anim(model.Find("Smol")).GetCurrentAnimatorStateInfo(0).IsName("Stand to Crouch"));
        }

        [Fact]
        public void Dress_LocalNudgedAndShadowOnlyRemoteAtOriginWithNameTargetAndOwnHead()
        {
            var game = TestGame.Start(true);
            Wear(game, 0);
            Run(game, "join", "rpc ModdedSetModelRPC 3", "frames 3", "open lobby");
            var local = Model(game.LocalPlayer).transform;
            var remote = Model(game.RemotePlayer).transform;
            // The local model is shifted by a fixed offset while the remote model stays at the
            // origin.
            Assert.True(local.localPosition == new Vector3(-0.1f, -0.05f, -0.2f));
            Assert.True(remote.localPosition == Vector3.zero);
            Assert.Null(local.Find("UmaNameTarget"));
            // Only the remote body is drawn; the local body renders shadows only.
            Assert.Equal(ShadowCastingMode.ShadowsOnly, local.Find("Body").GetComponent<Renderer>().shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, remote.Find("Body").GetComponent<Renderer>().shadowCastingMode);

            // A remote choice of none gives back the vanilla mesh, on its own menu head only.
            Run(game, "rpc ModdedSetModelRPC -1", "frames 1");
            // A remote choice of -1 brings back its vanilla mesh.
            Assert.True(game.RemotePlayer.playerAvatarVisuals.meshParent.activeSelf);
            Assert.Null(game.Find("Player Head - Remote Player/UmaSmol"));
            // The local player's lobby head keeps its Smol.
            Assert.NotNull(game.Find("Player Head - Player/UmaSmol"));
        }

        [Fact]
        public void Rebroadcast_NotWithoutAModelNorWhenClearedDuringTheWait()
        {
            var game = TestGame.Start(true);
            Run(game, "join", "wait 2");
            // With no model worn, joining sends no model call.
            Assert.Equal(0, Sent("ModdedSetModelRPC"));

            game = TestGame.Start(true);
            Wear(game, 0);
            Run(game, "join", "wait 1");
            Wear(game, -1);
            // Clearing the model before the wait ends stops the rebroadcast, so only calls to all
            // clients appear.
            Run(game, "wait 1");
            Assert.All(PhotonNetwork.SentRpcs.Where(r => r.MethodName == "ModdedSetModelRPC"),
                r => Assert.Equal(RpcTarget.All, r.Target));
        }

        [Fact]
        public void Hands_ReleasedWhenFlashlightGoesOrCrawlingAndLocalEyesFollowOnlyBeam()
        {
            var game = TestGame.Start();
            Wear(game, 0);
            var anim = Anim(Model(game.LocalPlayer).transform);
            game.LocalPlayer.playerAvatarVisuals.GetComponent<PlayerAvatarLeftArm>().flashlightController.currentState = 5;
            Run(game, "frames 10");
            // With the flashlight controller's state set to 5, the left hand is not held.
            Assert.Equal(0f, IK(anim, AvatarIKGoal.LeftHand));
            Run(game, "hold flashlight", "crawl on", "frames 10");
            // Crawling releases the left hand even while the flashlight is held.
            Assert.Equal(0f, IK(anim, AvatarIKGoal.LeftHand));

            var face = Part(game.LocalPlayer, "Body").GetComponent<SkinnedMeshRenderer>();
            Run(game, "crawl off", "look on", "frames 10");
            // For the local player the look target alone does not move the eyes.
            Assert.Equal(0f, Shape(face, "Eye_20_L"));
            Run(game, "hold beam", "frames 10");
            // With the beam held the local eyes do move.
            Assert.True(Shape(face, "Eye_20_L") > 10f);
            // The right eye's shape moves half as far, so it gets twice the weight.
            Assert.Equal(2f * Shape(face, "Eye_20_L"), Shape(face, "Eye_20_R"), 2);
        }

        [Fact]
        public void Escape_OutfitGivesItsOwnRatesAndStripCanBeTurnedOff()
        {
            var game = TestGame.Start();
            // Picking a tile through the cosmetics menu, then stepping the outfit arrow, selects
            // the model's first outfit.
            Run(game, "open cosmetics", "click Umas Tab Button", "click UmaTile_SpecialWeek");
            Run(game, "click UmaOutfitArrow_Right", "open esc", "frames 2");
            Assert.Equal("SpecialWeekOutfit1", Text(game, "page/ModelNameHeader"));
            // Label 2 is Power, and the outfit shows its own rate.
            Assert.Equal("+10%", Text(game, "page/EscGrowthRates/GR_Label_2"));

            CustomModelSwapMod.GrowthRatesEnabled.Value = false;
            Run(game, "open esc", "frames 2");
            Assert.Equal("SpecialWeekOutfit1", Text(game, "page/ModelNameHeader"));
            // With rates off the header stays but the whole strip is gone.
            Assert.Null(game.Find("page/EscGrowthRates"));
        }

        [Fact]
        public void Crown_FallsBackToCrownedPlayerAndStaysOnWithNoOwner()
        {
            var game = TestGame.Start();
            Wear(game, 0);
            Run(game, "crown");
            // Unparenting the crown means its owner must be read from crownedPlayer.
            game.Crown.transform.SetParent(null, false);
            Run(game, "frames 1");
            var crown = game.Crown.transform.Find("Crown Mesh").GetComponent<MeshRenderer>();
            Assert.False(crown.enabled);

            SessionManager.instance.crownedPlayer = null;
            // With no crowned player the update still runs without throwing and the crown shows.
            Assert.DoesNotContain("Exception", Run(game, "frames 1"));
            Assert.True(crown.enabled);
            Assert.False(CustomModelSwapMod.HasUmaModel(null));
        }

        [Fact]
        public void Death_SpectatingBeforeTheDelayWinsAndStoppingReArmsIt()
        {
            var game = TestGame.Start();
            var head = game.LocalPlayer.playerDeathHead.transform;
            Run(game, "die");
            // With no model worn, death adds no Smol to the head.
            Assert.Null(head.Find("UmaSmol"));
            Run(game, "revive");

            Wear(game, 0);
            Run(game, "die", "spectate on", "wait 0.3");
            var smol = head.Find("UmaSmol");
            // Spectating within 0.3 seconds of death keeps the ragdoll from being added.
            Assert.Null(smol.Find("Armature/Hips").GetComponent<Rigidbody>());
            // Smol runs the spectate controller with Idle set.
            Assert.Same(CustomModelSwapMod.SmolSpectateController, Anim(smol).runtimeAnimatorController);
            Assert.True(Anim(smol).GetBool("Idle"));
            Run(game, "spectate off", "wait 0.2");
            // Stopping spectating starts the delay again, and after 0.2 seconds the ragdoll is
            // there.
            Assert.NotNull(smol.Find("Armature/Hips").GetComponent<Rigidbody>());
        }

        [Fact]
        public void SelectionBox_ScrollElementsMoveTheirContainersBoxOrAreDropped()
        {
            var game = TestGame.Start();
            Run(game, "open cosmetics", "hover Cosmetic Button 2", "hover Category Button - Glasses");
            var pageBox = game.Page.GetComponent<MenuPage>().selectionBox;
            var scroll = game.Find("Scroll Selection Box").GetComponent<MenuSelectionBox>();
            var category = game.Find("Category Selection Box").GetComponent<MenuSelectionBox>();
            // Hovering a scroll element moves its container's box once, to (-40, 0, 0) at size 100
            // by 100, and never the page box.
            Assert.Equal(0, pageBox.targetSetCount);
            Assert.Equal(1, scroll.targetSetCount);
            Assert.True(scroll.targetPosition == new Vector3(-40f, 0f, 0f));
            Assert.True(scroll.targetSize == new Vector3(100f, 100f, 0f));
            Assert.Equal(1, category.targetSetCount);
            // The category box also got a color along with its single move.
            Assert.NotNull(category.targetColor);

            // An element without a scroll box is dropped: no box moves.
            game.Find("Cosmetic Button 3").GetComponent<MenuSelectableElement>().menuScrollBox = null;
            Run(game, "hover Cosmetic Button 3");
            Assert.Equal(1, scroll.targetSetCount);
            Assert.Equal(0, pageBox.targetSetCount);
        }
    }
}
