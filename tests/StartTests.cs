/*
 * Checks that a fresh run reaches the menu and prints its settings and menu labels, and that
 * GameplayTuning.Parse accepts an in-range value but throws on out-of-range ones.
 */
using System;
using Xunit;

namespace Brickwork.Tests
{
    public class StartTests
    {
        [Fact]
        public void PlayerStartsOnTheMenuAndReportsTheSettings()
        {
            var run = new PlayerRun().Run("frames 5\nscreen\n");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("GAMEPLAY_CONFIG:", run.Output);
            foreach (string label in new[] { "开始游戏", "继续已有工程", "六角亭 · 装配试玩", "离开" }) Assert.Contains(label, run.Output);
        }

        [Fact]
        public void SettingsOutOfRangeAreRefused()
        {
            Assert.Equal(300, GameplayTuning.Parse("{\"hireCost\":300}").hireCost);
            // xUnit's Assert.Throws<Exception> passes only for an exception of exactly type
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => GameplayTuning.Parse("{\"dailyBrickLimit\":0}"));
            Assert.Throws<Exception>(() => GameplayTuning.Parse("{\"panelRed\":2.5}"));
            Assert.Throws<Exception>(() => GameplayTuning.Parse("{\"workerSecondsPerBrick\":0.01}"));
        }
    }
}
