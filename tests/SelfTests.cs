/*
 * Each self-test starts a fresh player run with one launch argument and a single "seconds 1200"
 * command, then requires exit code 0 and the expected markers in the printed output. Passes also
 * requires a result file starting with "PASS". The load test shares one run folder across three
 * runs: the cottage run writes the save, and both load runs read that save.
 */
using System.IO;
using Xunit;

namespace Brickwork.Tests
{
    // The game's own self-tests, each started by its launch argument in the player; the test
    // ends the run itself with its exit code.
    public class SelfTests
    {
        static PlayerRun Passes(PlayerRun run, string resultFile, params string[] markers)
        {
            Assert.True(run.ExitCode == 0, run.Output);
            // The path is first tried directly under the run folder, as with
            // PavilionTestData/result.txt; otherwise DataFile searches every subfolder by file
            // name, which covers files written to the save folder.
            string result = File.Exists(Path.Combine(run.Folder, resultFile)) ? run.File(resultFile) : File.ReadAllText(run.DataFile(resultFile));
            Assert.StartsWith("PASS", result);
            foreach (string marker in markers) Assert.Contains(marker, run.Output);
            return run;
        }

        [Theory]
        [InlineData("--menu-test", "menu-test-result.txt", "MENU_TEST_OK")]
        [InlineData("--smoke-test", "smoke-result.txt", "BRICKWORK_SMOKE_OK")]
        [InlineData("--cottage-lintel-test", "cottage-lintel-test.txt", "COTTAGE_LINTEL_RULES_OK,LINTEL_REBAR_VISUAL_OK,COTTAGE_SAW_BENCH_OK,COTTAGE_CARRY_FLOW_OK,COTTAGE_OVERNIGHT_OK")]
        [InlineData("--villa-test", "villa-test-result.txt", "")]
        [InlineData("--villa-live-test", "villa-live-test.txt", "VILLA_LIVE_WORKSHOP_OK,ROOF_DAYS_TILES_OK")]
        [InlineData("--formwork-test", "formwork-test-result.txt", "FORMWORK_RULES_OK,FORMWORK_FIT_OK,LINTEL_INFILL_SNAP_OK,LINTEL_RULES_OK", "--formwork-qa")]
        [InlineData("--pavilion-test", "PavilionTestData/result.txt", "PAVILION_TEST_OK")]
        public void SelfTestPasses(string argument, string resultFile, string markers, string extra = null)
        {
            // Only the formwork row supplies extra, so "--formwork-qa" becomes a second launch
            // argument there alone.
            var run = extra == null ? new PlayerRun().Run("seconds 1200\n", argument) : new PlayerRun().Run("seconds 1200\n", argument, extra);
            // RemoveEmptyEntries makes the villa row's empty marker string yield no markers, so
            // that row checks only the exit code and the PASS result.
            Passes(run, resultFile, markers.Split(',', System.StringSplitOptions.RemoveEmptyEntries));
        }

        [Theory]
        [InlineData("--fast-wall-test", "INSTANT_BRICK_TEST_OK,FAST_WALL_TEST_OK")]
        [InlineData("--roof-test", "EMBEDDED_WORKFLOW_OK,RIDGE_CAP_PICK_OK,BRICKWORK_ROOF_TEST_OK")]
        public void SelfTestReportsItsMarkers(string argument, string markers)
        {
            var run = new PlayerRun().Run("seconds 1200\n", argument);
            Assert.True(run.ExitCode == 0, run.Output);
            // These rows read no result file; the printed markers are the only proof beyond the
            // exit code.
            foreach (string marker in markers.Split(',')) Assert.Contains(marker, run.Output);
        }

        [Fact]
        public void LoadTestRestoresAPlayedSave()
        {
            // Ten frames into the cottage, F5 writes house-v6.json, which the load runs below then
            // read.
            var run = new PlayerRun().Run("frames 10\nkey F5\nframes 5\n", "--cottage");
            Assert.NotNull(run.DataFile("house-v6.json"));
            foreach (string view in new[] { null, "--tree-view" })
            {
                // Reusing the same PlayerRun keeps its folder and HOME, so the load test sees the
                // save written above.
                if (view == null) run.Run("seconds 600\n", "--load-test"); else run.Run("seconds 600\n", "--load-test", view);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("LOAD_OK", run.Output);
                Assert.Contains("BRICKWORK_LOAD_TEST_OK", run.Output);
            }
        }
    }
}
