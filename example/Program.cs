/*
 * Runs one of two jobs from the command line and prints what comes back. With "extdata FILE" it
 * adds an upstream participant container to the current project and has MapperInterface build an
 * external-data participant from the file. With "results FILE" it opens a coupling result file
 * through SCResultFile and charts each chartable data set by each of its levels. Exit codes are 2
 * for bad arguments, 1 for an escaped exception or when no participant was built, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.BaseClasses;
using Melmedex.Core;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.MultiphysicsCoupling.Wrappers;

namespace Melmedex.MultiphysicsCoupling.Example
{
    /// <summary>
    /// Does the host's part: builds the external-data participant from an AXDT file, or reads a
    /// coupling result file, and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are accepted, and the first must name a job; anything else
            // prints usage and gives 2.
            if (args.Length != 2 || (args[0] != "extdata" && args[0] != "results"))
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- extdata|results FILE");
                return 2;
            }
            try
            {
                // Any exception escaping a job ends here as exit code 1. ExtData holds its
                // builder's exception itself, so it can print the messages and containers first.
                return args[0] == "extdata" ? ExtData(args[1]) : Results(args[1]);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        #region Jobs
        private static int ExtData(string file)
        {
            var project = CurrentContext.AsWriteContext.Project;
            var upstream = new DataObjectContainer("Participant");
            // The name given here becomes the participant's name and part of its region and
            // variable names. In the tests, "Up" gives regions "ExtDataReg_Up_0" and up.
            project.AddContainer(upstream, "Upstream", new object());
            var fileObject = new DataObjectContainer("ExternalDataFile");
            // The builder reads the file path from the Location property. A full path makes a
            // relative argument resolve against the current directory.
            fileObject.Properties["Location"] = Path.GetFullPath(file);

            SystemCouplingStaticDataParticipant participant = null;
            Exception error = null;
            // The builder's exception is kept rather than rethrown, so the session messages and
            // the project's containers still print before the error.
            try
            {
                participant = new MapperInterface(fileObject.ContainerReference).BuildExtDataParticipant(upstream.ContainerReference);
            }
            catch (Exception e)
            {
                error = e;
            }

            // A null participant without an exception happens, for example, when an entry is not
            // AXDT. The builder then publishes an error message and returns null.
            if (participant != null)
            {
                Console.WriteLine($"Participant {participant.Name} ({participant.DisplayName})");
                foreach (var region in participant.Regions)
                {
                    Console.WriteLine($"  Region {region.Name} ({region.DisplayName})");
                    foreach (var variable in region.InputVariables)
                        Console.WriteLine($"    Variable {variable.Name} ({variable.DisplayName}): {variable.PhysicalType}");
                }
            }
            else if (error == null)
                Console.WriteLine("No participant was built.");
            foreach (var message in Session.Messages)
                Console.WriteLine($"{message.Type}: {message.Text}");
            // This shows whether the builder left its temporary container in the project. The
            // tests show that it stays after a successful build and is removed after a null result
            // or a throw.
            Console.WriteLine("Containers: " + string.Join(", ", project.Containers.Select(c => c.Name)));
            if (error != null)
                Console.WriteLine("Error: " + error.Message);
            // Exit code 1 covers both a thrown error and a null result.
            return participant == null ? 1 : 0;
        }

        private static int Results(string file)
        {
            using (var results = new SCResultFile())
            {
                results.OpenResultFile(Path.GetFullPath(file));
                Console.WriteLine($"Result step {results.GetResultStep()}, time {results.GetResultTime()}, mode {results.GetMode()}");
                // Null name lists are treated as empty, so a file with no chartable data prints
                // only the header line.
                foreach (string name in results.GetChartableDataNames() ?? Array.Empty<string>())
                {
                    string[] levels = results.GetLevelNamesByChartableData(name) ?? Array.Empty<string>();
                    Console.WriteLine($"{name}, charted by {string.Join(", ", levels)}");
                    foreach (string level in levels)
                    {
                        // SetChartInfo chooses the data, level and inclusive index range, and
                        // returns the point count. The two Get calls that follow fill arrays of
                        // that size from the chosen chart, so they must come after it.
                        uint count = results.SetChartInfo(name, level, 0, results.GetEndIndexByLevel(level));
                        var values = new double[count];
                        var indices = new uint[count];
                        results.GetChartableData(values);
                        results.GetLevelIndices(indices);
                        // Each level index is paired with its value. For the tests' TwoSteps data,
                        // Residual by Step prints "by Step: 1=0.05 2=0.03".
                        Console.WriteLine($"  by {level}: " + string.Join(" ", indices.Select((index, i) => $"{index}={values[i]}")));
                    }
                }
            }
            return 0;
        }
        #endregion
    }
}
