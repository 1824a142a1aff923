// Stand-in for the host's add-in infrastructure (its static helpers and the System Coupling
// participant classes), which can't be had here. The participant classes keep what they are given.
using System.Collections.Generic;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.ConcreteClasses;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Wrappers.StructuralMapper;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Messaging;

namespace Melmedex.Addins.Infrastructure.StaticHelpers
{
    public static class ErrorHelper
    {
        public static void PublishWarningMessage(string message, string source, string details,
                                                 DataReference containerReference)
        {
            Session.Messages.Add(new PublishedMessage(MessageType.Warning, message, containerReference));
        }
    }

    public static class DataModelHelper
    {
        /// <summary>
        /// Reads the named property of the data object behind the reference.
        /// </summary>
        public static T GetProperty<T>(HostContext queryContext, DataReference reference, string propertyName)
        {
            return (T)reference.Container.Properties[propertyName];
        }
    }
}

namespace Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants
{
    public enum DataTypeEnumeration
    {
        Scalar
    }

    public enum TopologyType
    {
        Region
    }

    public enum UnitSystemType
    {
        MKS
    }

    public class UnitSystemBaseUnitsType
    {
        public UnitSystemBaseUnitsType(UnitSystemType unitSystem)
        {
            UnitSystem = unitSystem;
        }

        public UnitSystemType UnitSystem { get; }
    }
}

namespace Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Wrappers.StructuralMapper
{
    public enum StaticDataTypeEnumeration
    {
        Volume
    }
}

namespace Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.BaseClasses
{
    /// <summary>
    /// A participant whose data is read from a file and does not change while the coupling runs.
    /// </summary>
    public abstract class SystemCouplingStaticDataParticipant
    {
        protected SystemCouplingStaticDataParticipant(string name, string displayName, UnitSystemType unitSystem,
                                                      UnitSystemBaseUnitsType baseUnits,
                                                      List<SystemCouplingRegion> regions,
                                                      List<SystemCouplingVariable> variables, DataReference dataFile,
                                                      StaticDataTypeEnumeration staticDataType,
                                                      DataObjectContainer owner)
        {
            Name = name;
            DisplayName = displayName;
            UnitSystem = unitSystem;
            BaseUnits = baseUnits;
            Regions = regions;
            Variables = variables;
            DataFile = dataFile;
            StaticDataType = staticDataType;
            Owner = owner;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public UnitSystemType UnitSystem { get; }
        public UnitSystemBaseUnitsType BaseUnits { get; }
        public List<SystemCouplingRegion> Regions { get; }
        public List<SystemCouplingVariable> Variables { get; }
        public DataReference DataFile { get; }
        public StaticDataTypeEnumeration StaticDataType { get; }
        public DataObjectContainer Owner { get; }
    }
}

namespace Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.ConcreteClasses
{
    using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.BaseClasses;

    public class SystemCouplingSteadyStaticDataParticipant : SystemCouplingStaticDataParticipant
    {
        public SystemCouplingSteadyStaticDataParticipant(string name, string displayName, UnitSystemType unitSystem,
                                                         UnitSystemBaseUnitsType baseUnits,
                                                         List<SystemCouplingRegion> regions,
                                                         List<SystemCouplingVariable> variables,
                                                         DataReference dataFile,
                                                         StaticDataTypeEnumeration staticDataType,
                                                         DataObjectContainer owner)
            : base(name, displayName, unitSystem, baseUnits, regions, variables, dataFile, staticDataType, owner)
        {
        }
    }

    public class SystemCouplingRegion
    {
        public SystemCouplingRegion(string name, string displayName, TopologyType topology,
                                    List<SystemCouplingVariable> inputVariables,
                                    List<SystemCouplingVariable> outputVariables, DataObjectContainer owner)
        {
            Name = name;
            DisplayName = displayName;
            Topology = topology;
            InputVariables = inputVariables;
            OutputVariables = outputVariables;
            Owner = owner;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public TopologyType Topology { get; }
        public List<SystemCouplingVariable> InputVariables { get; }
        public List<SystemCouplingVariable> OutputVariables { get; }
        public DataObjectContainer Owner { get; }
    }

    public class SystemCouplingVariable
    {
        public SystemCouplingVariable(string name, string displayName, string physicalType, DataTypeEnumeration dataType,
                                      DataObjectContainer owner)
        {
            Name = name;
            DisplayName = displayName;
            PhysicalType = physicalType;
            DataType = dataType;
            Owner = owner;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string PhysicalType { get; }
        public DataTypeEnumeration DataType { get; }
        public DataObjectContainer Owner { get; }
    }
}
