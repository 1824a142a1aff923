/*
 * Holds fixed strings shared by the wrappers: a display name, a temporary container's type name
 * and name, and naming prefixes. MapperPhysicalTypePrefix matches the prefix that every
 * LocalMappingVariableType member name carries.
 */
namespace Melmedex.MultiphysicsCoupling.Wrappers
{
    internal static class SCWrapperConstants
    {
        public const string ExtDataParticipantDisplayName = "External Data Participant";
        
        public const string TempCDIContainerTypeName = "ignore:TempExtDataCDIContainer";
        
        public const string TempCDIContainerName = "TempExtDataCDIContainer";
        
        public const string MapperPhysicalTypePrefix = "MappingTransfer";
        
        public const string ExtDataVarPrefix = "ExtDataVar";
        
        public const string ExtDataRegPrefix = "ExtDataReg";
    }
}
