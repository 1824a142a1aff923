// Stand-in for the host's mapping interop (Melmedex.Common.Interop), which can't be had here. The
// mapping engine is not rebuilt: the declarations let the add-in compile, and the manager says that
// it cannot create a system by throwing.
using System;
using Melmedex.Common.Interop.AnsCoreObjects;

namespace Melmedex.Common.Interop.AnsCoreObjects
{
    /// <summary>
    /// A collection of strings, indexed from 1.
    /// </summary>
    public interface IAnsBSTRColl
    {
        uint Count { get; }
        string this[uint index] { get; }
    }

    /// <summary>
    /// A collection of integers, indexed from 1.
    /// </summary>
    public interface IAnsIntColl
    {
        uint Count { get; }
        int this[uint index] { get; }
    }
}

namespace Melmedex.Common.Interop.MappingWrapper
{
    public enum FileInfoKey
    {
        FileName
    }

    public enum FileFormatTypes
    {
        em_AXDT
    }

    public interface IAnsMappingSystem
    {
        void set_FileInfo(FileInfoKey key, string value);
        IAnsIntColl get_FieldIdentifiers(string fileName, ref IAnsBSTRColl fieldNames);
        bool get_IsMaster(string fieldName);
        void get_VariablesForMeshId(int meshId, ref IAnsBSTRColl variables, ref IAnsIntColl transferTypes,
                                    ref IAnsIntColl variableTypes);
        FileFormatTypes get_FileFormatForMeshId(int meshId);
    }

    public class AnsMappingManager
    {
        public IAnsMappingSystem CreateSystem()
        {
            throw new NotSupportedException("The mapping engine is not available in the host stand-in.");
        }
    }
}
