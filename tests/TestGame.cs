using System;
using System.IO;
using StandInGame;
using Xunit;

// The plug-in's statics and Harmony patches live once per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UmamusumeSemiBots.Tests
{
    static class TestGame
    {
        static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "umasemibots-tests-" + Environment.ProcessId);

        // Starts a fresh stand-in game with the plug-in loaded, no model saved or chosen and the default settings.
        public static HostGame Start(bool multiplayer = false)
        {
            if (CustomModelSwapMod.SelectedModel != null)
            {
                CustomModelSwapMod.SelectedModel.Value = -1;
                CustomModelSwapMod.DisableDeathRagdoll.Value = false;
                CustomModelSwapMod.GrowthRatesEnabled.Value = true;
                CustomModelSwapMod.DisableNonTailJiggle.Value = false;
                for (int slot = 0; slot < CustomModelSwapMod.ModelOutfitGroups.Count; slot++)
                    CustomModelSwapMod.ColorToModel[slot] = CustomModelSwapMod.ModelOutfitGroups[slot][0];
            }
            ModdedModelPlayerAvatar.LocalModelID = -1;
            return HostGame.Start(multiplayer, ConfigDir);
        }
    }
}
