/*
 * Tests MapperInterface.BuildExtDataParticipant against ExternalLoadData XML written to a
 * temporary file. The constructor replaces the static write context and clears the static message
 * list, so each test starts with an empty project and no messages. Build adds an upstream
 * container named "Up", points a file object at the XML, builds, and deletes the file whether or
 * not the build throws. The assertions cover region and variable naming and order, published
 * messages, and which containers remain in the project.
 */
using System;
using System.IO;
using System.Linq;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.BaseClasses;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Messaging;
using Xunit;

namespace Melmedex.MultiphysicsCoupling.Wrappers.Tests
{
    /// <summary>
    /// The tests of one class run one at a time, so they share the host's static state safely;
    /// each starts from an empty project and no messages.
    /// </summary>
    public class MapperInterfaceTests
    {
        /// <summary>
        /// This is the project of the fresh context, the same one the builder writes into, so
        /// ContainerNames sees its changes.
        /// </summary>
        private readonly Project project;

        public MapperInterfaceTests()
        {
            // A new HostContext gives an empty project. Session.Messages is a separate static
            // list, so it must be cleared as well.
            CurrentContext.AsWriteContext = new HostContext();
            Session.Messages.Clear();
            project = CurrentContext.AsWriteContext.Project;
        }

        /// <summary>
        /// Writes one FileDataProperty element. The identifier is colon-separated, and its last
        /// part becomes the region's display name, so "b:Shell" gives "Shell".
        /// </summary>
        private static string Entry(string identifier, string format, params string[] columns)
        {
            return $"<FileData><FileDataProperty FileIdentifier=\"{identifier}\" FormatType=\"{format}\"><ColumnsData>" +
                   string.Concat(columns) + "</ColumnsData></FileDataProperty></FileData>";
        }

        /// <summary>
        /// The DataType text picks the variable's physical type. In the first test, "temperature"
        /// is accepted as "Temperature", while "Not Used" and "Length" are dropped.
        /// </summary>
        private static string Column(string identifier, string dataType)
        {
            return $"<ColumnData Identifier=\"{identifier}\" DataType=\"{dataType}\"/>";
        }

        /// <summary>
        /// Builds the participant as the host does: an upstream participant in the project and a
        /// file object whose Location is the XML file.
        /// </summary>
        private SystemCouplingStaticDataParticipant Build(int count, params string[] entries)
        {
            string path = Path.GetTempFileName();
            // The Count attribute is written apart from the entries, so a test can set it
            // independently of how many entries it passes.
            File.WriteAllText(path, $"<ExternalLoadData><FilesData Count=\"{count}\">{string.Concat(entries)}</FilesData></ExternalLoadData>");
            var upstream = new DataObjectContainer("Participant");
            project.AddContainer(upstream, "Up", new object());
            var file = new DataObjectContainer("ExternalDataFile");
            file.Properties["Location"] = path;
            // The finally block deletes the temporary file even when the builder throws, as in the
            // colon test.
            try
            {
                return new MapperInterface(file.ContainerReference).BuildExtDataParticipant(upstream.ContainerReference);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private string[] ContainerNames()
        {
            return project.Containers.Select(c => c.Name).ToArray();
        }

        [Fact]
        public void BuildsSortedRegionsWithTheirKnownVariables()
        {
            // The entries are given as b then a, but regions are ordered by display name: Core
            // gets index 0 and Shell index 1. Shell keeps HTC and T in that order, as 1_0 and 1_1.
            // Participant.Variables holds every region's variables, ordered by display name. The
            // temporary container stays after success.
            var participant = Build(2,
                Entry("b:Shell", "AXDT", Column("T", "temperature"), Column("Id", "Not Used"), Column("L", "Length"),
                      Column("HTC", "Heat Transfer Coefficient")),
                Entry("a:x:Core", "AXDT", Column("Q", "Heat Rate")));

            Assert.Equal("Up", participant.Name);
            Assert.Equal(new[] { "ExtDataReg_Up_0", "ExtDataReg_Up_1" }, participant.Regions.Select(r => r.Name));
            Assert.Equal(new[] { "Core", "Shell" }, participant.Regions.Select(r => r.DisplayName));
            var shell = participant.Regions[1].InputVariables;
            Assert.Equal(new[] { "ExtDataVar_Up_1_0", "ExtDataVar_Up_1_1" }, shell.Select(v => v.Name));
            Assert.Equal(new[] { "b:Shell:HTC", "b:Shell:T" }, shell.Select(v => v.DisplayName));
            Assert.Equal(new[] { "Heat Transfer Coefficient", "Temperature" }, shell.Select(v => v.PhysicalType));
            Assert.Equal(new[] { "a:x:Core:Q", "b:Shell:HTC", "b:Shell:T" }, participant.Variables.Select(v => v.DisplayName));
            Assert.Equal(new[] { "Up", "TempExtDataCDIContainer" }, ContainerNames());
            Assert.Empty(Session.Messages);
        }

        [Fact]
        public void NoFilesPublishesTheWarningOnTheTemporaryContainer()
        {
            // With a count of 0 and no entries, a participant with no regions is still returned.
            // The single warning points at the participant's owner, which is the temporary
            // container.
            var participant = Build(0);

            Assert.Empty(participant.Regions);
            var message = Assert.Single(Session.Messages);
            Assert.Equal(MessageType.Warning, message.Type);
            Assert.StartsWith("The upstream system does not provide any External Data", message.Text);
            Assert.Same(participant.Owner, message.Container.Container);
        }

        [Fact]
        public void AnotherFormatReturnsNullAndRemovesTheTemporaryContainer()
        {
            // A single non-AXDT entry makes the whole build return null. It publishes one error,
            // and the temporary container is removed, leaving only "Up".
            var participant = Build(2, Entry("a:Core", "AXDT"), Entry("b:Shell", "CSV"));

            Assert.Null(participant);
            Assert.Equal(new[] { "Up" }, ContainerNames());
            var message = Assert.Single(Session.Messages);
            Assert.Equal(MessageType.Error, message.Type);
            Assert.Equal("Only data files in AXDT format can be used in System Coupling", message.Text);
        }

        [Fact]
        public void AnIdentifierEndingInAColonThrowsAndRemovesTheTemporaryContainer()
        {
            // "a:" has an empty last part, so a plain Exception is thrown, and the temporary
            // container is removed before it escapes.
            var error = Assert.Throws<Exception>(() => Build(1, Entry("a:", "AXDT", Column("T", "Temperature"))));

            Assert.Equal("External data file identifier cannot be empty.", error.Message);
            Assert.Equal(new[] { "Up" }, ContainerNames());
        }

        [Fact]
        public void AlphaFeaturesAddLengthAndForce()
        {
            // The variable is process-wide, so it is cleared in the finally block to keep later
            // builds in this process from accepting Length and Force.
            Environment.SetEnvironmentVariable("MELMEDEX_SC_ALPHA_FEATURES", "1");
            try
            {
                var participant = Build(1, Entry("r", "AXDT", Column("L", "Length"), Column("F", "Force")));

                // The display names "r:F" and "r:L" are ordered, so Force comes before Length.
                Assert.Equal(new[] { "Force", "Length" }, participant.Variables.Select(v => v.PhysicalType));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELMEDEX_SC_ALPHA_FEATURES", null);
            }
        }
    }
}
