using System.IO;
using System.Linq;
using Photon.Pun;
using StandInGame;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UmamusumeSemiBots.Tests
{
    public class MenuAndModelTests
    {
        // Runs a typed command and checks that it neither failed nor logged an exception.
        static string Do(HostGame game, string command)
        {
            // The output is the text the game gives back for this one command, so a failure inside
            // it shows up as one of these two substrings rather than as a thrown exception.
            var output = game.Execute(command);
            Assert.DoesNotContain("error:", output);
            Assert.DoesNotContain("Exception", output);
            return output;
        }

        // A fresh game with the cosmetics page open on the Umas tab.
        static HostGame OpenTab(bool multiplayer = false)
        {
            // Passing true starts a multiplayer game, which is what Job3 and the jiggle test use
            // when they check the RPCs recorded in PhotonNetwork.SentRpcs.
            var game = TestGame.Start(multiplayer);
            Do(game, "open cosmetics");
            Do(game, "click Umas Tab Button");
            return game;
        }

        static ModdedModelPlayerAvatar Mod(HostGame game) => game.LocalPlayer.GetComponent<ModdedModelPlayerAvatar>();

        /// <summary>
        /// Paths starting with "page/" resolve under the open menu page, and paths starting with
        /// "player/" resolve under the local player.
        /// </summary>
        static UmaThumbnailButton Tile(HostGame game, string name) => game.Find("page/" + name).GetComponent<UmaThumbnailButton>();

        static bool BorderShown(HostGame game, string tile, Color line)
        {
            // A tile's border counts as shown only when it is active and its Top edge has the
            // expected colour, which is how a hover border is told apart from a selected one.
            var border = game.Find("page/" + tile + "/UmaBorder");
            return border.activeSelf && border.transform.Find("Top").GetComponent<Image>().color == line;
        }

        /// <summary>
        /// The hover colour is translucent (alpha 0.6) and the selected colour is opaque, so the
        /// same border object can serve both states.
        /// </summary>
        static readonly Color Hover = new Color(0.3f, 0.6f, 1f, 0.6f);
        static readonly Color Selected = new Color(0.0157f, 0.2863f, 0.7451f, 1f);

        [Fact]
        public void Job1_StartLoadsBundlePatchesAvatarsAndRestoresSavedModel()
        {
            var game = TestGame.Start();
            Assert.Equal(new[] { "SpecialWeek", "SpecialWeekOutfit1", "SpecialWeekOutfit2", "SilenceSuzuka" },
                CustomModelSwapMod.ModelNames);
            // Four models fall into two outfit groups: flat indices 0, 1 and 2 are SpecialWeek and
            // its two outfits, and flat 3 is SilenceSuzuka alone. A slot number is a group index,
            // and a flat index picks one model.
            Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 3 } },
                CustomModelSwapMod.ModelOutfitGroups.Select(g => g.ToArray()));
            Assert.Equal(CustomModelSwapMod.ModelNames, CustomModelSwapMod.Thumbnails.Select(t => t.name));
            Assert.Equal(new[] { "icon_guts", "icon_power", "icon_speed", "icon_stamina", "icon_wits" },
                CustomModelSwapMod.StatIcons.Keys.OrderBy(k => k));
            Assert.Equal("SmolSpectateController", CustomModelSwapMod.SmolSpectateController.name);
            // Exactly one ModdedModelPlayerAvatar is on the local player after start, so attaching
            // it does not run twice.
            Assert.Single(game.LocalPlayer.GetComponents<ModdedModelPlayerAvatar>());
            var cfgPath = CustomModelSwapMod.SelectedModel.ConfigFile.ConfigFilePath;
            foreach (var key in new[] { "DisableNonTailJiggle", "GrowthRatesEnabled", "DisableDeathRagdoll", "SelectedModel" })
                Assert.Contains(key, File.ReadAllText(cfgPath));

            // A patch in force: the Escape page's Customize label.
            Do(game, "open esc");
            // One frame lets the page's Update run before the label is read.
            Do(game, "frames 1");
            Assert.Equal("Change Umamusume",
                game.Find("page/Menu Button - Customize/ButtonText").GetComponent<TextMeshProUGUI>().text);

            // Choose SpecialWeek's first outfit, then start again with the saved config.
            Do(game, "open cosmetics");
            Do(game, "click Umas Tab Button");
            Do(game, "click UmaTile_SpecialWeek");
            Do(game, "click UmaOutfitArrow_Right");
            // The static is cleared before the restart so that the value 0 asserted below can only
            // come from the saved config, not from what the first run left behind.
            ModdedModelPlayerAvatar.LocalModelID = -1;
            var again = HostGame.Start(false, Path.GetDirectoryName(cfgPath));
            // Tracing the saved choice: the tile picked slot 0, and the right arrow moved slot 0
            // to flat 1. After the restart, LocalModelID holds the slot (0), ColorToModel[0] holds
            // the outfit (1), and the avatar wears flat 1, SpecialWeekOutfit1.
            Assert.Equal(0, ModdedModelPlayerAvatar.LocalModelID);
            Assert.Equal(1, CustomModelSwapMod.ColorToModel[0]);
            Assert.Equal(1, Mod(again).currentFlatModelID);
            Assert.Equal("SpecialWeekOutfit1(Clone)", Mod(again).currentModelInstance.name);
        }

        [Fact]
        public void Job2_UmasTabOpensBordersFollowAndLeavingRestoresPage()
        {
            var game = OpenTab();
            Do(game, "click Umas Tab Button"); // a second click builds no second panel
            var page = game.Page.transform;
            var root = UmasTabState.UmasSectionRoot;
            Assert.True(UmasTabState.IsUmasTabActive);
            Assert.Single(page.Cast<Transform>(), t => t.name == "UmasSectionRoot");
            Assert.Single(root.GetComponentsInChildren<UmaNoneButton>());
            // There is one tile per outfit group rather than per model, so four models give slots
            // 0 and 1.
            Assert.Equal(new[] { 0, 1 }, root.GetComponentsInChildren<UmaThumbnailButton>().Select(t => t.slotIndex));
            Assert.NotNull(page.Find("UmasSelectBanner"));
            Assert.True(page.Find("UmaOutfitArrow_Left").gameObject.activeSelf && page.Find("UmaOutfitArrow_Right").gameObject.activeSelf);
            Assert.False(page.Find("Cosmetic Section").gameObject.activeSelf);
            // When nothing is chosen yet, the None tile carries the selected border.
            Assert.True(game.Find("page/UmaTile_None/UmaBorder").activeSelf);

            // Hover border, then the selected border follows the choice.
            Do(game, "hover UmaTile_SilenceSuzuka");
            Assert.True(BorderShown(game, "UmaTile_SilenceSuzuka", Hover));
            Do(game, "click UmaTile_SpecialWeek");
            Assert.True(BorderShown(game, "UmaTile_SpecialWeek", Selected));
            Assert.False(game.Find("page/UmaTile_None/UmaBorder").activeSelf);
            Do(game, "hover UmaTile_SpecialWeek");
            // Hovering another tile removes SilenceSuzuka's hover border, so a hover border does
            // not linger after the pointer has moved on.
            Assert.False(game.Find("page/UmaTile_SilenceSuzuka/UmaBorder").activeSelf);
            Do(game, "hover UmaTile_None");
            // In the stub, MenuButton.OnHovering would set hovering to true, so this passes only
            // if the None tile never ends up in the button's hover state.
            Assert.False(game.Find("page/UmaTile_None").GetComponent<MenuButton>().hovering);

            // Another category closes the tab and shows the normal section again.
            Do(game, "click Category Button - Glasses");
            Do(game, "frames 1");
            // The Umas tab's teardown is checked one frame after the category click.
            Assert.False(UmasTabState.IsUmasTabActive);
            Assert.Null(UmasTabState.UmasSectionRoot);
            Assert.Null(page.Find("UmasSectionRoot"));
            Assert.Null(page.Find("UmasSelectBanner"));
            Assert.False(page.Find("UmaOutfitArrow_Left").gameObject.activeSelf || page.Find("UmaOutfitArrow_Right").gameObject.activeSelf);
            Assert.True(page.Find("Cosmetic Section").gameObject.activeSelf);
            // ClickCategory stores the clicked button's category, so the page now reports Glasses.
            Assert.Equal("Glasses", game.Page.GetComponent<MenuPageCosmetics>().selectedCategory.name);

            // Confirm resets the tab's state.
            Do(game, "click Umas Tab Button");
            // ConfirmButton destroys the page, and every static of the tab must be cleared,
            // including LastBuiltFor, so that the next page starts from scratch.
            Do(game, "click Confirm Button");
            Assert.False(UmasTabState.IsUmasTabActive);
            Assert.Null(UmasTabState.UmasSectionRoot);
            Assert.Null(UmasTabState.UmasTabButton);
            Assert.Null(UmasTabState.LastBuiltFor);
        }

        [Fact]
        public void Job3_TileClickDressesPlayerAndMenuAvatarSavesAndSends()
        {
            var game = OpenTab(multiplayer: true);
            Do(game, "click UmaTile_SilenceSuzuka");
            Do(game, "frames 3");
            var mod = Mod(game);
            var visuals = game.LocalPlayer.playerAvatarVisuals;
            // LocalModelID is the slot (SilenceSuzuka's tile is slot 1), while currentModelID is
            // the flat index (group 1 holds only flat 3).
            Assert.Equal(1, ModdedModelPlayerAvatar.LocalModelID);
            Assert.Equal(3, mod.currentModelID);
            var clone = mod.currentModelInstance;
            Assert.Equal("SilenceSuzuka(Clone)", clone.name);
            // The clone is parented under the visuals while the vanilla mesh and the cosmetic hat
            // are hidden, so only one body is visible.
            Assert.Same(visuals.transform, clone.transform.parent);
            Assert.True(clone.activeSelf);
            Assert.False(visuals.meshParent.activeSelf);
            Assert.False(game.Find("player/Cosmetic Hat").activeSelf);
            Assert.NotNull(clone.GetComponent<ModdedModelIK>());
            Assert.NotNull(clone.GetComponent<ModdedModelExpression>());
            Assert.Equal(1.4f, CameraPosition.instance.playerOffset.y, 3); // eyes at 1.45, less 0.05
            // The menu avatar's copy is named after the flat index, not the slot.
            var menuModel = game.MenuAvatar.transform.Find("ModdedModel_3");
            Assert.True(menuModel != null && menuModel.gameObject.activeSelf);
            Assert.Equal(3, CustomModelSwapMod.SelectedModel.Value);
            // Exactly one ModdedSetModelRPC leaves this client, and it carries flat index 3, not
            // slot 1.
            var sent = Assert.Single(PhotonNetwork.SentRpcs, r => r.MethodName == "ModdedSetModelRPC");
            Assert.Equal(new object[] { 3 }, sent.Args);
        }

        [Fact]
        public void Job4_ArrowsStepTheChosenSlotsOutfitRound()
        {
            var game = OpenTab();
            var tileImage = game.Find("page/UmaTile_SpecialWeek").GetComponent<Image>();
            // No slot chosen: the arrows do nothing.
            Do(game, "click UmaOutfitArrow_Right");
            Assert.Equal(0, CustomModelSwapMod.ColorToModel[0]);
            Assert.Null(Mod(game).currentModelInstance);

            Do(game, "click UmaTile_SpecialWeek");
            Do(game, "click UmaOutfitArrow_Right");
            Assert.Equal(1, CustomModelSwapMod.ColorToModel[0]);
            // The tile's picture follows the outfit, so flat 1 shows Thumbnails[1].
            Assert.Same(CustomModelSwapMod.Thumbnails[1], tileImage.sprite.texture);
            Assert.Equal("SpecialWeekOutfit1(Clone)", Mod(game).currentModelInstance.name);
            Assert.Equal(1, CustomModelSwapMod.SelectedModel.Value);

            // Round both ways.
            Do(game, "click UmaOutfitArrow_Right");
            Do(game, "click UmaOutfitArrow_Right");
            // Group {0,1,2} wraps around: stepping right from 1 goes to 2 and then back to 0, and
            // stepping left from 0 goes to 2.
            Assert.Equal(0, Mod(game).currentFlatModelID);
            Do(game, "click UmaOutfitArrow_Left");
            Assert.Equal(2, Mod(game).currentFlatModelID);
            Assert.Same(CustomModelSwapMod.Thumbnails[2], tileImage.sprite.texture);
        }

        [Fact]
        public void Job5_NoneGivesBackTheVanillaAvatar()
        {
            var game = OpenTab();
            Do(game, "click UmaTile_SpecialWeek");
            Do(game, "frames 2");
            Do(game, "click UmaTile_None");
            Do(game, "frames 1");
            var mod = Mod(game);
            var visuals = game.LocalPlayer.playerAvatarVisuals;
            // Choosing None puts -1 back into the avatar, the saved config and the tile state, and
            // it restores the vanilla mesh, the hat, the menu avatar's renderer and the None
            // border.
            Assert.Equal(-1, mod.currentModelID);
            Assert.Null(mod.currentModelInstance);
            Assert.True(visuals.meshParent.activeSelf);
            Assert.DoesNotContain(visuals.transform.Cast<Transform>(), t => t.name.StartsWith("SpecialWeek"));
            Assert.True(game.Find("player/Cosmetic Hat").activeSelf);
            Assert.Equal(-1, CustomModelSwapMod.SelectedModel.Value);
            Assert.DoesNotContain(game.MenuAvatar.transform.Cast<Transform>(), t => t.name.StartsWith("ModdedModel_"));
            Assert.True(game.MenuAvatar.meshParent.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
            Assert.True(game.Find("page/UmaTile_None/UmaBorder").activeSelf);
        }

        [Fact]
        public void Job6_ExpressionKeysFadeBlendShapesAndSurviveASwap()
        {
            var game = OpenTab();
            Do(game, "key 1"); // no model worn: nothing to do
            Do(game, "click UmaTile_SpecialWeek");
            Do(game, "frames 3");
            var body = Mod(game).currentModelInstance.transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
            // Key 1 drives the happy shape (Mouth_13) and key 2 drives the sad shape (Mouth_11).
            int happy = body.sharedMesh.GetBlendShapeIndex("Mouth_13");
            int sad = body.sharedMesh.GetBlendShapeIndex("Mouth_11");
            Assert.Equal(0f, body.GetBlendShapeWeight(happy));

            Do(game, "key 1");
            float first = body.GetBlendShapeWeight(happy);
            Assert.InRange(first, 1f, 99f); // fading, not snapped
            Do(game, "frames 30");
            Assert.Equal(100f, body.GetBlendShapeWeight(happy), 1);
            // Pressing the key of the active expression again toggles it off, and it fades back to
            // 0.
            Do(game, "key 1");
            Do(game, "frames 30");
            Assert.Equal(0f, body.GetBlendShapeWeight(happy), 1);

            // A second key replaces the first expression rather than stacking with it: happy fades
            // out while sad fades in.
            Do(game, "key 1");
            Do(game, "key 2");
            Do(game, "frames 30");
            Assert.Equal(0f, body.GetBlendShapeWeight(happy), 1);
            Assert.Equal(100f, body.GetBlendShapeWeight(sad), 1);

            // A swap keeps the expression.
            Do(game, "click UmaTile_SilenceSuzuka");
            Do(game, "frames 30");
            var swapped = Mod(game).currentModelInstance;
            // ActiveIndex is the key number minus one, so key 2 gives 1 here and key 1 gives 0
            // below.
            Assert.Equal(1, swapped.GetComponent<ModdedModelExpression>().ActiveIndex);
            Assert.Equal(100f, swapped.transform.Find("Body").GetComponent<SkinnedMeshRenderer>().GetBlendShapeWeight(sad), 1);
        }

        [Fact]
        public void Expression_VoiceTalksEyesBlinkSmolFaceAndMenuCopyFollow()
        {
            var game = OpenTab();
            Do(game, "click UmaTile_SpecialWeek");
            Do(game, "frames 3");
            var model = Mod(game).currentModelInstance.transform;
            var body = model.Find("Body").GetComponent<SkinnedMeshRenderer>();
            int talk = body.sharedMesh.GetBlendShapeIndex("Mouth_24_0");
            int blink = body.sharedMesh.GetBlendShapeIndex("Eye_2_L");

            // Voice loudness drives the talking shape, and it closes again in silence.
            Do(game, "voice 0.2");
            Do(game, "frames 20");
            Assert.InRange(body.GetBlendShapeWeight(talk), 90f, 100f);
            Do(game, "voice 0");
            Do(game, "frames 30");
            Assert.InRange(body.GetBlendShapeWeight(talk), 0f, 1f);

            // The eyes blink within the first 3 s.
            float closed = 0f;
            // The peak weight is kept across frames because a blink is brief and could fall
            // between two single samples.
            for (int i = 0; i < 200; i++)
            {
                game.RunFrames(1);
                closed = System.Math.Max(closed, body.GetBlendShapeWeight(blink));
            }
            Assert.True(closed >= 95f, $"blink reached {closed}");

            // Happy moves the smol's eyebrow atlas cell, and the menu copy wears it too.
            Do(game, "key 1");
            Do(game, "frames 30");
            var eyebrows = model.Find("Smol/Mesh").GetComponent<SkinnedMeshRenderer>().materials[2];
            // _MainTex_ST holds the scale in x and y and the offset in z and w, so happy moves the
            // eyebrow material 0.25 across the texture without scaling it.
            Assert.Equal(new Vector4(1f, 1f, 0.25f, 0f), eyebrows.GetVector(Shader.PropertyToID("_MainTex_ST")));
            var menuCopy = game.MenuAvatar.transform.Find("ModdedModel_0");
            Assert.Equal(0, menuCopy.GetComponent<ModdedModelExpression>().ActiveIndex);
            int happy = body.sharedMesh.GetBlendShapeIndex("Mouth_13");
            Assert.Equal(100f, menuCopy.Find("Body").GetComponent<SkinnedMeshRenderer>().GetBlendShapeWeight(happy), 1);
        }

        [Fact]
        public void SlotRulesAnswerForBadSlotsAndMissingColorEntries()
        {
            TestGame.Start();
            // Only slots 0 and 1 exist, so -1 and 2 map to flat -1 and get an empty display name.
            Assert.Equal(-1, CustomModelSwapMod.SlotToFlatIndex(-1));
            Assert.Equal(-1, CustomModelSwapMod.SlotToFlatIndex(2));
            Assert.Equal("", MenuPageCosmeticsPatch.GetModelDisplayName(-1));
            Assert.Equal("", MenuPageCosmeticsPatch.GetModelDisplayName(2));
            Assert.Equal("SilenceSuzuka", MenuPageCosmeticsPatch.GetModelDisplayName(1));
            // A slot missing from ColorToModel shows its own model.
            CustomModelSwapMod.ColorToModel.Remove(1);
            // Group 1 holds only flat 3, so removing slot 1's entry still resolves to 3.
            Assert.Equal(3, CustomModelSwapMod.SlotToFlatIndex(1));
            // Flat indices run from 0 to 3, so 4 and -1 both find no prefab.
            Assert.Null(CustomModelSwapMod.GetPrefabFlat(4));
            Assert.Null(CustomModelSwapMod.GetPrefabFlat(-1));
        }

        [Fact]
        public void ModelSetupHonoursJiggleAndEmissionAndSameChoiceSendsNothing()
        {
            var game = OpenTab(multiplayer: true);
            // Only SilenceSuzuka carries the UmaEmission material.
            Assert.Equal(new[] { false, false, false, true, false },
                Enumerable.Range(0, 5).Select(CustomModelSwapMod.NeedsDynEmission));

            CustomModelSwapMod.DisableNonTailJiggle.Value = true;
            Do(game, "click UmaTile_SpecialWeek");
            var clone = Mod(game).currentModelInstance.transform;
            // With DisableNonTailJiggle set, the hair's rig builder is turned off while the tail's
            // stays on.
            Assert.False(clone.Find("Armature/Hips/Spine/Chest/Neck/Head/Hair").GetComponent<JigglePhysicsPlugin.JiggleRigBuilder>().enabled);
            Assert.True(clone.Find("Armature/Hips/Tail").GetComponent<JigglePhysicsPlugin.JiggleRigBuilder>().enabled);
            // SpecialWeek has no UmaEmission material, so it gets no stepper.
            Assert.Null(clone.Find("Body").GetComponent<DynEmissionStepper>());

            // The same choice again rebuilds nothing and sends nothing.
            int sent = PhotonNetwork.SentRpcs.Count;
            Do(game, "click UmaTile_SpecialWeek");
            Assert.Equal(sent, PhotonNetwork.SentRpcs.Count);
            // The same instance is still worn, so the repeated click did not rebuild the model.
            Assert.Same(clone.gameObject, Mod(game).currentModelInstance);

            Do(game, "click UmaTile_SilenceSuzuka");
            var suzuka = Mod(game).currentModelInstance.transform.Find("Body");
            Assert.NotNull(suzuka.GetComponent<DynEmissionStepper>());
            // The stepper goes on both the worn clone and the menu avatar's copy.
            Assert.NotNull(game.MenuAvatar.transform.Find("ModdedModel_3/Body").GetComponent<DynEmissionStepper>());

            // The emission texture steps its offset every 3 s.
            var emission = suzuka.GetComponent<SkinnedMeshRenderer>().materials.First(m => m.name.StartsWith("UmaEmission"));
            int st = Shader.PropertyToID("_DynEmissionTex_ST");
            Do(game, "frames 2");
            Assert.Equal(0f, emission.GetVector(st).z);
            Do(game, "wait 3.1");
            // 3.1 s crosses one 3 s boundary, so the offset has moved one step, from 0 to 0.07.
            Assert.Equal(0.07f, emission.GetVector(st).z, 3);
        }
    }
}
