/*
 * Tests SCResultFile against small text result files written to temporary paths. As used here,
 * "level NAME PARENT" declares a level, and "leveldata" and "chartable" name data on a level.
 * "step", "time" and "mode" set the current result, and "entry LEVEL INDEX PARENTINDEX key=value"
 * adds a row, with "-" meaning no parent. The tests cover charting over index ranges and
 * refinements, error messages, refresh after appends, deletion, and switching or losing the file.
 */
using System;
using System.IO;
using Xunit;

namespace Melmedex.MultiphysicsCoupling.Wrappers.Tests
{
    /// <summary>
    /// Reads result files through SCResultFile and the native replacement beside the tests.
    /// </summary>
    public class SCResultFileTests
    {
        /// <summary>
        /// Step is the top level and Iteration is its child. Force is charted by Step and Residual
        /// by Iteration. There are two steps of two iterations each: iterations 1 and 2 belong to
        /// step 1, and 3 and 4 to step 2.
        /// </summary>
        private const string TwoSteps =
            "level Step\nlevel Iteration Step\nleveldata Time Step\nchartable Force Step\nchartable Residual Iteration\n" +
            "step 2\ntime 0.5\nmode 0\n" +
            "entry Step 1 - Time=0.25 Force=10\nentry Iteration 1 1 Residual=0.5\nentry Iteration 2 1 Residual=0.05\n" +
            "entry Step 2 - Time=0.5 Force=12\nentry Iteration 3 2 Residual=0.3\nentry Iteration 4 2 Residual=0.03\n";

        /// <summary>
        /// Returns the path so that tests can append to the file, delete it, or assign it to Path.
        /// </summary>
        private static string Write(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        private static SCResultFile Open(string text)
        {
            var results = new SCResultFile();
            results.OpenResultFile(Write(text));
            return results;
        }

        /// <summary>
        /// Both Get calls must report the same count that SetChartInfo returned, and they fill
        /// arrays of exactly that size.
        /// </summary>
        private static void AssertChart(SCResultFile results, uint count, double[] values, uint[] indices)
        {
            var chartValues = new double[count];
            var chartIndices = new uint[count];
            Assert.Equal(count, results.GetChartableData(chartValues));
            Assert.Equal(count, results.GetLevelIndices(chartIndices));
            Assert.Equal(values, chartValues);
            Assert.Equal(indices, chartIndices);
        }

        [Fact]
        public void ChartsChartableDataByItsLevels()
        {
            using var results = Open(TwoSteps);

            Assert.Equal(2, results.GetResultStep());
            Assert.Equal(0.5, results.GetResultTime());
            Assert.Equal(new[] { "Force", "Residual" }, results.GetChartableDataNames());
            // Residual can also be charted by Step, the parent of its own level Iteration.
            Assert.Equal(new[] { "Iteration", "Step" }, results.GetLevelNamesByChartableData("Residual"));
            Assert.Equal(4u, results.GetEndIndexByLevel("Iteration"));
            // The range is inclusive: Iteration 2 to 3 gives two points, 0.05 from iteration 2 and
            // 0.3 from iteration 3.
            uint count = results.SetChartInfo("Residual", "Iteration", 2, 3);
            AssertChart(results, count, new[] { 0.05, 0.3 }, new uint[] { 2, 3 });
            // Charting Residual by Step gives one point per step, the value of that step's last
            // iteration: 0.05 for step 1 and 0.03 for step 2.
            count = results.SetChartInfo("Residual", "Step", 0, 2);
            AssertChart(results, count, new[] { 0.05, 0.03 }, new uint[] { 1, 2 });
        }

        [Fact]
        public void ErrorsCarryTheNativeDescriptionWhole()
        {
            // The 120-character file name makes the message long, so the exact match checks that
            // it is not cut.
            string missing = Path.Combine(Path.GetTempPath(), new string('m', 120) + ".scres");
            var error = Assert.Throws<IOException>(() => new SCResultFile().OpenResultFile(missing));
            Assert.Equal($"Cannot open result file '{missing}': No such file or directory.", error.Message);

            using var results = Open(TwoSteps);
            // Errors on an open file are IOExceptions too, and they carry the native text.
            Assert.Contains("Unknown level 'Run'", Assert.Throws<IOException>(() => results.GetEndIndexByLevel("Run")).Message);
            Assert.Contains("Index 5 is outside level 'Iteration'",
                            Assert.Throws<IOException>(() => results.SetChartInfo("Residual", "Iteration", 0, 5)).Message);
            Assert.Contains("Start index 3 is past end index 2",
                            Assert.Throws<IOException>(() => results.SetChartInfo("Residual", "Iteration", 3, 2)).Message);
            Assert.Contains("'Force' cannot be charted by level 'Iteration'",
                            Assert.Throws<IOException>(() => results.SetChartInfo("Force", "Iteration", 0, 1)).Message);
        }

        [Fact]
        public void ALongNameListComesBackWhole()
        {
            // Thirty long names check that the whole list comes back, in the order the file
            // declares them.
            string[] names = new string[30];
            string text = "level Step\n";
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = "Interface" + i + ":Temperature";
                text += $"chartable {names[i]} Step\n";
            }
            using var results = Open(text);

            Assert.Equal(names, results.GetChartableDataNames());
        }

        [Fact]
        public void ParentsAndChildrenFollowTheLevelTree()
        {
            using var results = Open("level Run\nlevel Step Run\nlevel Iteration Step\nlevel Probe Run\n");

            // Children lists every descendant in declaration order, including the grandchild
            // Iteration. Parents goes from the nearest level outward, and a top level has none.
            Assert.Equal(new[] { "Step", "Iteration", "Probe" }, results.Children("Run"));
            Assert.Equal(new[] { "Step", "Run" }, results.Parents("Iteration"));
            Assert.Empty(results.Parents("Run"));
        }

        [Fact]
        public void ARefinementChartHoldsTheIterationsOfOneStep()
        {
            using var results = Open(TwoSteps);

            // A refinement charts Residual over Iteration for step 2 only: iterations 3 and 4,
            // with 0.3 and 0.03.
            uint count = results.SetChartInfoForRefinement("Residual", "Step", 2, "Iteration");
            AssertChart(results, count, new[] { 0.3, 0.03 }, new uint[] { 3, 4 });
        }

        [Fact]
        public void LevelDataIsReadOverARange()
        {
            using var results = Open(TwoSteps);

            Assert.Equal(new[] { "Time" }, results.GetLevelDataNamesByLevel("Step"));
            var values = new double[2];
            // The range 1 to 2 is inclusive and fills two values, the Time of steps 1 and 2.
            Assert.Equal(2u, results.GetLevelData("Time", "Step", values, 1, 2));
            Assert.Equal(new[] { 0.25, 0.5 }, values);
        }

        [Fact]
        public void RefreshSeesAppendedEntries()
        {
            string path = Write(TwoSteps);
            using var results = new SCResultFile();
            results.OpenResultFile(path);

            // The append adds step 3 and one iteration. Refresh returns 2 here, matching the two
            // appended entry lines, and picks up the new step value.
            File.AppendAllText(path, "entry Step 3 - Force=13\nentry Iteration 5 3 Residual=0.2\nstep 3\n");
            Assert.Equal(2, results.Refresh());
            Assert.Equal(3, results.GetResultStep());
            // Force by Step now has three points, from 1 to 3.
            Assert.Equal(3u, results.SetChartInfo("Force", "Step", 1, 3));
        }

        [Fact]
        public void DeletedChartableDataIsNoLongerListedOrCharted()
        {
            using var results = Open(TwoSteps);
            Assert.Equal(2, results.GetChartableDataNames().Length);

            // A deleted name disappears from the list, and charting it then throws an IOException.
            results.DeleteChartableData("Force");
            Assert.Equal(new[] { "Residual" }, results.GetChartableDataNames());
            Assert.Throws<IOException>(() => results.SetChartInfo("Force", "Step", 1, 2));
        }

        [Fact]
        public void AnotherPathClosesTheFileAndDropsCachedNames()
        {
            using var results = Open(TwoSteps);
            Assert.Equal(new[] { "Iteration", "Step" }, results.GetLevelNamesByChartableData("Residual"));

            // Assigning a new Path makes the next calls read the new file. The Residual level list
            // shows only Step, so cached lists from the old file are gone.
            results.Path = Write("level Step\nchartable Residual Step\nchartable Other Step\n");
            Assert.Equal(new[] { "Residual", "Other" }, results.GetChartableDataNames());
            Assert.Equal(new[] { "Step" }, results.GetLevelNamesByChartableData("Residual"));
        }

        [Fact]
        public void AFileDeletedWhileOpenIsClosedBeforeTheNextOneOpens()
        {
            using var results = Open(TwoSteps);
            // Deleting the open file does not keep another file from opening and being read.
            File.Delete(results.Path);

            results.OpenResultFile(Write("step 7\n"));
            Assert.Equal(7, results.GetResultStep());
        }
    }
}
