using Xunit;

namespace UmamusumeSemiBots.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void PluginLoads()
        {
            var game = TestGame.Start();
            Assert.Equal(4, CustomModelSwapMod.ModelNames.Count);
            Assert.NotNull(game.LocalPlayer.GetComponent<ModdedModelPlayerAvatar>());
        }
    }
}
