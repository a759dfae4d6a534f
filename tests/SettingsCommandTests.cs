using PeldeBex.Knattleikr;
using Xunit;

namespace Knattleikr.Tests
{
    public class SettingsCommandTests
    {
        // The host reads and changes the mod's settings through the published table only, as
        // another mod would: the list, one key's details, a world value set, refusals, and the
        // change that follows.
        [Fact]
        public void HostListsDescribesAndSetsThroughTheTable()
        {
            TestGame.Host("Meadows");
            string list = TestGame.Run("settings");
            Assert.Contains("PeldeBex Knattleikr 1.0.0: active True, role host, world \"Meadows\", connected False, can change server True", list);
            foreach (string key in new[] { "Ball.Enabled", "Ball.KickAnyItem", "Ball.InPlaySeconds", "Ball.Power", "Goal.Radius", "Goal.PitchRange" })
                Assert.Contains("  " + key + ": file ", list);

            string shown = TestGame.Run("settings Ball.Power");
            Assert.Contains("type Single, default 1", shown);
            Assert.Contains("min 0.5, max 1.5", shown);

            string set = TestGame.Run("settings Ball.Power 1.2 World", "wait 0.1", "settings Ball.Power");
            Assert.Contains("Ball.Power World 1.2: accepted", set);
            Assert.Contains("settings changed (change ", set);
            Assert.Contains("world 1.2, in force 1.2, source World", set);
            // The mod itself plays with the value the table set.
            Assert.Equal(1.2f, Plugin.Cfg.PowerValue);

            string refused = TestGame.Run("settings Ball.Power 9 World", "settings Ball.Nope 1 World");
            Assert.Contains("Ball.Power World 9: refused: '9' is outside what this setting allows (Acceptable value range: From 0.5 to 1.5)", refused);
            Assert.Contains("Ball.Nope World 1: refused: this mod has no synced setting named 'Ball.Nope'", refused);
            Assert.Equal(1.2f, Plugin.Cfg.PowerValue);
        }
    }
}
