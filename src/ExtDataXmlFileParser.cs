/*
 * Reads an external data XML file into region identifiers, mesh IDs and per-region variable lists,
 * through one of two interchangeable parsers behind an abstract base. Callers must call PutFile
 * first: the mapper variant creates its mapping system there, the XML variant loads the document
 * there, and every other method reads that state. The mapper variant asks the mapping system for
 * identifiers, variables and formats and copies its 1-based collections into lists. The XML
 * variant walks ExternalLoadData/FilesData/FileData nodes itself and sorts region and variable
 * names ordinally. It numbers regions by their sorted position, so the mesh IDs from
 * GetFieldIdentifiers are the keys GetVariablesForMeshID expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Wrappers.StructuralMapper;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Common.Interop.MappingWrapper;
using Melmedex.Utilities;
using Locale = Melmedex.Core.Locale;

namespace Melmedex.MultiphysicsCoupling.Wrappers
{
    /// <summary>
    /// Contract shared by both parsers: PutFile opens the file, GetFieldIdentifiers yields parallel
    /// lists of mesh IDs and region names, and GetVariablesForMeshID yields three parallel lists
    /// for one of those IDs.
    /// </summary>
    internal abstract class ExtDataXmlFileParser
    {
        #region Fields

        /// <summary>
        /// Reference into the data model; each variant reads its "Location" property to get the
        /// file path.
        /// </summary>
        internal DataReference xmlFileRef;
        #endregion

        #region Constructor
        protected ExtDataXmlFileParser(DataReference fileRef)
        {
            xmlFileRef = fileRef;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Must run before any other member, because it sets the state the others read.
        /// </summary>
        public abstract void PutFile();

        public abstract void GetFieldIdentifiers(out List<int> meshIDsIntColl, out List<string> fieldIdentifiers);

        /// <summary>
        /// The three out lists are parallel, with one entry per variable.
        /// </summary>
        public abstract void GetVariablesForMeshID(int id, out List<string> variables, out List<int> transferTypes, out List<int> variableTypes);

        /// <summary>
        /// Returns false when a region's file is not in AXDT format.
        /// </summary>
        public abstract bool ValidateFormat();

        public abstract bool UpstreamHasExternalData();
        #endregion
    }

    internal class MapperExtDataXmlFileParser : ExtDataXmlFileParser
    {
        #region Fields
        /// <summary>
        /// Both are created by PutFile, and every later call on this parser goes through
        /// mappingSystem, so those calls need PutFile to have run.
        /// </summary>
        private AnsMappingManager mappingManager;
        private IAnsMappingSystem mappingSystem;
        #endregion

        #region Constructor
        public MapperExtDataXmlFileParser(DataReference fileRef) : base(fileRef)
        {
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Builds a new mapping manager and system on each call, then hands the system the file
        /// path. A failure in either step is replaced by an exception with a fixed message.
        /// </summary>
        public override void PutFile()
        {
            try
            {
                mappingManager = new AnsMappingManager();
                mappingSystem = mappingManager.CreateSystem();
            }
            catch(Exception)
            {
                throw new Exception("Error initializing the mapper");
            }

            string extDataXmlLocation = DataModelHelper.GetProperty<string>(CurrentContext.AsQueryContext, xmlFileRef, "Location");
            try
            {
                mappingSystem.set_FileInfo(FileInfoKey.FileName, extDataXmlLocation);
            }
            catch(Exception)
            {
                throw new Exception("Mapper error when adding External Data XML file.");
            }
        }

        public override void GetFieldIdentifiers(out List<int> meshIDsIntColl, out List<string> fieldIdentifiers)
        {
            // The path is passed again here; the call returns mesh IDs and fills
            // fieldNamesBSTRColl with region names at matching positions.
            string extDataXmlLocation = DataModelHelper.GetProperty<string>(CurrentContext.AsQueryContext, xmlFileRef, "Location");
            Common.Interop.AnsCoreObjects.IAnsBSTRColl fieldNamesBSTRColl = default;
            Common.Interop.AnsCoreObjects.IAnsIntColl meshIDIntCollAns;
            try
            {
                meshIDIntCollAns = mappingSystem.get_FieldIdentifiers(extDataXmlLocation, ref fieldNamesBSTRColl);
            }
            catch(Exception)
            {
                throw new Exception("Mapper error when calling get_FieldIdentifiers");
            }

            meshIDsIntColl = new List<int>();
            fieldIdentifiers = new List<string>();
            // The interop collections are 1-based, so the index runs from 1 to Count. Only names
            // the mapping system reports as master are kept, each paired with the mesh ID at the
            // same index; with three names where only the second is master, both lists end up
            // holding element 2 alone.
            for (uint regNdx = 1; regNdx <= fieldNamesBSTRColl.Count; regNdx++)
            {
                if (mappingSystem.get_IsMaster(fieldNamesBSTRColl[regNdx]))
                {
                    meshIDsIntColl.Add(meshIDIntCollAns[regNdx]);
                    fieldIdentifiers.Add(fieldNamesBSTRColl[regNdx]);
                }
            }
        }

        public override void GetVariablesForMeshID(int id, out List<string> variables, out List<int> transferTypes, out List<int> variableTypes)
        {
            Common.Interop.AnsCoreObjects.IAnsBSTRColl variablesAns = default;
            Common.Interop.AnsCoreObjects.IAnsIntColl transferTypesAns = default, variableTypesAns = default;
            try
            {
                // The mapping system fills all three collections through the ref arguments; they
                // start as default and are read only after this call succeeds.
                mappingSystem.get_VariablesForMeshId(id, ref variablesAns, ref transferTypesAns, ref variableTypesAns);
            }
            catch(Exception)
            {
                throw new Exception("Mapper error when calling VariablesForMeshId");
            }

            // Each interop collection is copied into a 0-based list in the same order.
            variables = ConvertFromAnsBSTRColl(variablesAns);
            transferTypes = ConvertFromAnsIntColl(transferTypesAns);
            variableTypes = ConvertFromAnsIntColl(variableTypesAns);
        }

        public override bool ValidateFormat()
        {
            List<string> fieldIdentifiers;
            List<int> meshIDsIntColl;
            // Validation reuses the master-only mesh IDs, so entries that are not master are never
            // checked.
            GetFieldIdentifiers(out meshIDsIntColl, out fieldIdentifiers);

            // Iterate through region identifiers and check that every one of them is an AXDT file
            foreach (var identifierId in meshIDsIntColl)
            {
                try
                {
                    FileFormatTypes identifierFormatType = mappingSystem.get_FileFormatForMeshId(identifierId);
                    // Returns false at the first mesh whose format is not AXDT; an empty ID list
                    // returns true.
                    if (identifierFormatType != FileFormatTypes.em_AXDT)
                    {
                        return false;
                    }
                }
                catch(Exception)
                {
                    throw new Exception("Mapper error when calling get_FileFormatForMeshId");
                }
            }
            return true;
        }

        public override bool UpstreamHasExternalData()
        {
            // This variant reports external data as present unconditionally.
            return true;
        }
        #endregion

        #region Private Methods
        private static List<string> ConvertFromAnsBSTRColl(Common.Interop.AnsCoreObjects.IAnsBSTRColl ansBSTRColl)
        {
            List<string> list = new List<string>();
            // ndx runs from 0 to Count-1 and reads element ndx+1 because the collection is
            // 1-based; for Count 3 it reads elements 1, 2 and 3 into list positions 0, 1 and 2.
            for (uint ndx = 0; ndx < ansBSTRColl.Count; ndx++)
            {
                list.Add(ansBSTRColl[ndx + 1]);
            }
            return list;
        }

        /// <summary>
        /// Same 1-based to 0-based copy as ConvertFromAnsBSTRColl, for integer collections.
        /// </summary>
        private static List<int> ConvertFromAnsIntColl(Common.Interop.AnsCoreObjects.IAnsIntColl ansIntColl)
        {
            List<int> list = new List<int>();
            for (uint ndx = 0; ndx < ansIntColl.Count; ndx++)
            {
                list.Add(ansIntColl[ndx + 1]);
            }
            return list;
        }
        #endregion
    }
    /// <summary>
    /// Reads the file directly with XmlDocument instead of through the mapping system.
    /// </summary>
    internal class SCAddinExtDataXmlFileParser : ExtDataXmlFileParser
    {
        #region Fields
        /// <summary>
        /// Loaded by PutFile; GetRootNode, and through it every query method, reads this document.
        /// </summary>
        XmlDocument extDataXmlFile;
        #endregion

        #region Constructor
        public SCAddinExtDataXmlFileParser(DataReference fileRef) : base(fileRef)
        {
        }
        #endregion


        #region Public Methods
        public override void PutFile()
        {
            string extDataXmlLocation = DataModelHelper.GetProperty<string>(CurrentContext.AsQueryContext, xmlFileRef, "Location");
            extDataXmlFile = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the file
            // refers to. Load throws on a missing file or malformed XML, and that exception
            // reaches the caller.
            extDataXmlFile.XmlResolver = null;
            extDataXmlFile.Load(extDataXmlLocation);
        }

        /// <summary>
        /// Builds one entry per FileData node under FilesData, taking the region name from the
        /// FileIdentifier attribute of its FileDataProperty.
        /// </summary>
        public override void GetFieldIdentifiers(out List<int> meshIDsIntColl, out List<string> fieldIdentifiers)
        {
            meshIDsIntColl = null;
            fieldIdentifiers = null;

            // Getting first FilesData child node from the node list - there should exactly be one element of its kind
            XmlNode filesDataNode = GetRootNode().SelectSingleNode("FilesData");

            if (filesDataNode != null)
            {
                // Get file data nodes inside FilesData node
                XmlNodeList fileDataList = filesDataNode.SelectNodes("FileData");
                if (fileDataList != null)
                {
                    meshIDsIntColl = new List<int>();
                    fieldIdentifiers = new List<string>();
                    int regIdCount = 0;
                    foreach (XmlNode fileDataNode in fileDataList)
                    {
                        // The provisional ID is the node's document order, counting from 0;
                        // SortRegionLists replaces it.
                        meshIDsIntColl.Add(regIdCount);
                        // Checking FileDataProperty node which should contain FileName and file specific attributes
                        XmlNode fileDataProp = fileDataNode.SelectSingleNode("FileDataProperty");

                        // A FileData without a FileDataProperty, or one with no attributes, makes
                        // the whole file count as corrupt.
                        if (fileDataProp != null && fileDataProp.Attributes != null)
                        {
                            fieldIdentifiers.Add(fileDataProp.Attributes["FileIdentifier"].Value);
                        }
                        else
                        {
                            throwExceptionCorruptXml();
                        }
                        regIdCount += 1;
                    }
                }
                else
                {
                    throwExceptionCorruptXml();
                }
            }
            // After sorting, mesh ID n names the n-th region in ordinal order; FileIdentifiers
            // "Wall" then "Inlet" give IDs [0, 1] with names ["Inlet", "Wall"].
            SortRegionLists(ref meshIDsIntColl, ref fieldIdentifiers);
        }

        /// <summary>
        /// Recomputes the sorted region list, then scans FileData nodes for the one whose region
        /// name sits at sorted position id, and collects that node's used columns as variables.
        /// </summary>
        public override void GetVariablesForMeshID(int id, out List<string> variables, out List<int> transferTypes, out List<int> variableTypes)
        {
            List<int> meshIDsIntColl;
            List<string> fieldIdentifiers;
            // Called again so each node's FileIdentifier can be mapped back to the ID
            // GetFieldIdentifiers assigned it.
            GetFieldIdentifiers(out meshIDsIntColl, out fieldIdentifiers);
            variables = null;
            transferTypes = null;
            variableTypes = null;

            // Getting first FilesData child node from the node list - there should exactly be one element of its kind
            XmlNode filesDataNode = GetRootNode().SelectSingleNode("FilesData");

            if (filesDataNode != null)
            {
                // Get file data nodes inside FilesData node
                XmlNodeList fileDataList = filesDataNode.SelectNodes("FileData");
                if (fileDataList != null)
                {
                    foreach (XmlNode fileDataNode in fileDataList)
                    {
                        // Checking FileDataProperty node which should contain FileName and file specific attributes
                        XmlNode fileDataProp = fileDataNode.SelectSingleNode("FileDataProperty");
                        string regionName = string.Empty;

                        if (fileDataProp != null && fileDataProp.Attributes != null)
                        {
                            regionName = fileDataProp.Attributes["FileIdentifier"].Value;
                        }
                        else
                        {
                            throwExceptionCorruptXml();
                        }

                        // IndexOf gives the region's position in the sorted names, and the ID at
                        // that position is compared with id.
                        if (meshIDsIntColl[fieldIdentifiers.IndexOf(regionName)] == id)
                        {
                            variables = new List<string>();
                            transferTypes = new List<int>();
                            variableTypes = new List<int>();

                            // Columns are read from FileDataProperty/ColumnsData/ColumnData under
                            // this FileData node only.
                            var columnDataList = fileDataNode.SelectNodes("FileDataProperty/ColumnsData/ColumnData");
                            if (columnDataList != null)
                            {
                                foreach (XmlNode columnDataNode in columnDataList)
                                {
                                    if (columnDataNode.Attributes != null)
                                    {
                                        // Columns whose DataType is "Not Used", in any letter
                                        // case, are skipped.
                                        if (columnDataNode.Attributes["DataType"].Value.ToLowerInvariant() != "Not Used".ToLowerInvariant())
                                        {
                                            string dataTypeStr = columnDataNode.Attributes["DataType"].Value;
                                            int dataTypeId = 0;

                                            // Using physicalTypesDictionary to get variable transfer settings
                                            foreach (int idName in MapperInterface.physicalTypesDictionary().Keys)
                                            {
                                                if (MapperInterface.physicalTypesDictionary()[idName].ToLowerInvariant() == dataTypeStr.ToLowerInvariant())
                                                {
                                                    dataTypeId = idName;
                                                }
                                            }
                                            // dataTypeId stays 0 when no name matches, and the
                                            // column is then dropped.
                                            if (dataTypeId != 0)
                                            {
                                                // Variable names carry the region as a prefix:
                                                // region "Inlet" with column "T1" gives "Inlet:T1".
                                                variables.Add(regionName + ":" + columnDataNode.Attributes["Identifier"].Value);
                                                transferTypes.Add(dataTypeId);
                                                // Variable types are not expected to ever be vectors from ext data (idx = 0)
                                                variableTypes.Add(0);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        throwExceptionCorruptXml();
                                    }
                                }
                            }
                            else
                            {
                                throwExceptionCorruptXml();
                            }
                        }
                    }
                }
                else
                {
                    throwExceptionCorruptXml();
                }
            }
            // Sort field need to be sorted so we avoid problems with PairStaticData command
            SortVariableLists(ref variables, ref transferTypes, ref variableTypes);
        }

        /// <summary>
        /// Checks the FormatType attribute of every FileData against the exact, case-sensitive text
        /// AXDT. Any other value makes the result false, but the scan continues, so a later
        /// malformed node still throws. A missing FilesData node counts as corrupt here, unlike in
        /// the identifier methods.
        /// </summary>
        public override bool ValidateFormat()
        {
            bool retVal = true;
            
            // Getting first FilesData child node from the node list - there should exactly be one element of its kind
            XmlNode filesDataNode = GetRootNode().SelectSingleNode("FilesData");

            if (filesDataNode != null)
            {
                // Get file data nodes inside FilesData node
                XmlNodeList fileDataList = filesDataNode.SelectNodes("FileData");
                if (fileDataList != null)
                {

                    foreach (XmlNode fileDataNode in fileDataList)
                    {
                        // Checking FileDataProperty node which should contain FileName and file specific attributes
                        XmlNode fileDataProp = fileDataNode.SelectSingleNode("FileDataProperty");

                        if (fileDataProp != null && fileDataProp.Attributes != null)
                        {
                            if (fileDataProp.Attributes["FormatType"].Value != "AXDT")
                            {
                                retVal = false;
                            }
                        }
                        else
                        {
                            throwExceptionCorruptXml();
                        }
                    }

                }
            }
            else
            {
                throwExceptionCorruptXml();
            }
            return retVal;
        }

        public override bool UpstreamHasExternalData()
        {
            bool retVal = true;

            // Getting first FilesData child node from the node list - there should exactly be one element of its kind
            XmlNode filesDataNode = GetRootNode().SelectSingleNode("FilesData");
            // Only a FilesData element whose Count attribute is exactly "0" reports no data; a
            // missing FilesData node gives true.
            if (filesDataNode != null && filesDataNode.Attributes["Count"].Value == "0")
            {
                retVal = false;
            }

            return retVal;
        }
        #endregion



        #region Private Methods
        private XmlNode GetRootNode()
        {
            // Takes the first ExternalLoadData element at any depth in the document; all later
            // XPath lookups are relative to it.
            return extDataXmlFile.GetElementsByTagName("ExternalLoadData")[0];
        }

        /// <summary>
        /// Returns true at the first node whose Master attribute equals "true" in any case, such as
        /// "True" or "TRUE".
        /// </summary>
        private bool MasterFilePresent(XmlNodeList fileNodes)
        {
            bool retVal = false;
            foreach (XmlNode fileNode in fileNodes)
            {
                if (fileNode.Attributes != null && fileNode.Attributes["Master"].Value.ToLowerInvariant() == "True".ToLowerInvariant())
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Unlike ValidateFormat, this comparison ignores case, so "axdt" also passes; a null node
        /// or attribute set gives false.
        /// </summary>
        private bool validateFileNode(XmlNode fileDataProp)
        {
            bool retVal = false;
            if (fileDataProp == null || fileDataProp.Attributes == null)
                return false;
            if (fileDataProp.Attributes["FormatType"].Value.ToLowerInvariant() == "AXDT".ToLowerInvariant())
                retVal = true;
            return retVal;
        }

        private static void throwExceptionCorruptXml()
        {
            // Every structural problem the XML variant detects raises this one message.
            throw new Exception("Corrupt external data XML file");
        }

        /// <summary>
        /// Sorts varNames ordinally and reorders the two other lists to match, using IndexOf to
        /// find each sorted name's original position and pick its types. For names ["B", "A"] with
        /// types [5, 7], the result is ["A", "B"] with [7, 5]. Duplicate names all take the types
        /// of their first occurrence. The inputs are copied, and the ref parameters are rebound to
        /// the new lists.
        /// </summary>
        private static void SortVariableLists(ref List<string> varNames, ref List<int> varPhysTypes, ref List<int> varTypes)
        {
            List<string> varNames2 = new List<string>(varNames);
            List<int> varPhysTypes2 = new List<int>(varPhysTypes);
            List<int> varTypes2 = new List<int>(varTypes);
            varNames2.Sort(CompareStrings);
            for (int ndx = 0; ndx < varPhysTypes2.Count; ndx++)
            {
                varPhysTypes2[ndx] = varPhysTypes[varNames.IndexOf(varNames2[ndx])];
            }
            for (int ndx = 0; ndx < varTypes2.Count; ndx++)
            {
                varTypes2[ndx] = varTypes[varNames.IndexOf(varNames2[ndx])];
            }
            varNames = varNames2;
            varPhysTypes = varPhysTypes2;
            varTypes = varTypes2;
        }

        /// <summary>
        /// Sorts region names ordinally and renumbers IDs from 0 to n-1 in sorted order. The old
        /// IDs are discarded rather than carried along, so each ID equals its name's position in
        /// the sorted list.
        /// </summary>
        private static void SortRegionLists(ref List<int> fieldIDs, ref List<string> regionNames)
        {
            List<string> regionNames2 = new List<string>(regionNames);
            List<int> fieldIDs2 = new List<int>(fieldIDs);
            regionNames2.Sort(CompareStrings);
            for (int ndx = 0; ndx < fieldIDs2.Count; ++ndx)
            {
                fieldIDs2[ndx] = ndx;
            }
            fieldIDs = fieldIDs2;
            regionNames = regionNames2;
        }

        private static int CompareStrings(string string1, string string2)
        {
            // Ordinal comparison orders by character code and ignores culture, so uppercase sorts
            // before lowercase: "Zone" comes before "air".
            return string.Compare(string1, string2, StringComparison.Ordinal);
        }
        #endregion
    }
}
