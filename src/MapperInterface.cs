/*
 * Builds a System Coupling static data participant from an external data XML file. The constructor
 * picks a parser variant. BuildExtDataParticipant then creates a temporary project container,
 * loads and checks the file through the parser, and builds a SystemCouplingRegion and
 * SystemCouplingVariable objects owned by that container for each region and its variables. It
 * wraps them in a steady static data participant. The container is removed when validation fails
 * or any step throws, and physicalTypesDictionary supplies quantity names both here and to the XML
 * parser.
 */
using System;
using System.Collections.Generic;
using Melmedex.Addins.Infrastructure.StaticHelpers;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.BaseClasses;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.ConcreteClasses;
using Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Wrappers.StructuralMapper;
using Melmedex.Core;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Messaging;
using Melmedex.Utilities;
using DataType = Melmedex.Addins.Infrastructure.SystemCouplingDataTransfer.Participants.DataTypeEnumeration;
using Locale = Melmedex.Core.Locale;

namespace Melmedex.MultiphysicsCoupling.Wrappers
{
	public class MapperInterface
	{
		#region Fields/Properties
		/// <summary>
		/// Created once in the constructor and reused; its PutFile must run before the
		/// list-building calls.
		/// </summary>
		private ExtDataXmlFileParser xmlParser;
		private DataReference xmlFileRef;
		private DataObjectContainer tempContainer;
		private bool useMapper;
		/// <summary>
		/// A single key object shared by all instances and passed with each temporary container
		/// added to the project.
		/// </summary>
		private static System.Object tempContainerKey = new System.Object();

		/// <summary>
		/// Returns a new dictionary on every call, mapping transfer type to quantity name. Three
		/// entries are always present, and two more are added only when the environment variable is
		/// exactly "1", so the set of usable column types can change between calls.
		/// </summary>
		internal static Dictionary<int, string> physicalTypesDictionary()
		{
			var PhysicalTypeDictionary = new Dictionary<int, string>
			{
				{(int)LocalMappingVariableType.MappingTransferTemperature, "Temperature"},
				{(int)LocalMappingVariableType.MappingTransferConvectionCoefficient, "Heat Transfer Coefficient"},
				{(int)LocalMappingVariableType.MappingTransferHeatRate, "Heat Rate"}
			};
			string ansSCAlphaFeatures = System.Environment.GetEnvironmentVariable("MELMEDEX_SC_ALPHA_FEATURES");
			if (ansSCAlphaFeatures != null && ansSCAlphaFeatures == "1")
			{
				PhysicalTypeDictionary.Add((int)LocalMappingVariableType.MappingTransferDisplacements, "Length");
				PhysicalTypeDictionary.Add((int)LocalMappingVariableType.MappingTransferForce, "Force");
			}
			return PhysicalTypeDictionary;
		}

		#endregion

		#region Constructor
		public MapperInterface(DataReference xmlFileReference)
		{
			useMapper = false;
            if (ApplicationConfiguration.DefaultConfiguration.IsRuntimeMono)
			{
                useMapper = false;
			}

			// The chosen variant decides whether regions and variables come from the mapping
			// system or from reading the XML directly.
			if (useMapper)
				xmlParser = new MapperExtDataXmlFileParser(xmlFileReference);
			else
				xmlParser = new SCAddinExtDataXmlFileParser(xmlFileReference);

			xmlFileRef = xmlFileReference;
		}
		#endregion


		#region Public Methods

		// this is the main entry point to the mapper interface
		public SystemCouplingStaticDataParticipant BuildExtDataParticipant(DataReference upstreamParticipant)
		{
			SystemCouplingStaticDataParticipant temp = null;
			try
			{
				// Create a container and add to project
				CreateTempContainerForCDI();
				// The container must exist first, because the warning below is published against
				// it.
				xmlParser.PutFile();
				// Missing external data only raises a warning; the build continues with whatever
				// the file holds.
				if (!xmlParser.UpstreamHasExternalData())
                {
					string warningString = Locale.Message.Format("The upstream system does not provide any External Data compatible with this Setup component. " +
																 "System Coupling Setup component will be unable to update until the connection is removed, or an AXDT file is added to the upstream system.");
                    ErrorHelper.PublishWarningMessage(warningString, System.String.Empty, System.String.Empty, tempContainer.ContainerReference);
				}
				// A file that is not AXDT removes the container, reports an error and returns null
				// instead of throwing.
				if (!xmlParser.ValidateFormat())
				{
					RemoveContainer();
					Session.PublishMessage(CurrentContext.AsCommandContext, MessageType.Error, string.Empty, string.Empty, Locale.Message.Format("Only data files in AXDT format can be used in System Coupling"), string.Empty);
					return null;
				}

				
				// The upstream container's name becomes the participant name and part of every
				// internal region and variable name.
				String uniqueName = upstreamParticipant.Container.Name;
				UnitSystemBaseUnitsType unitSystemBaseUnitsType = new UnitSystemBaseUnitsType(UnitSystemType.MKS);
				List<SystemCouplingRegion> regList;
				List<SystemCouplingVariable> varList;
				buildListOfRegionsAndVariables(uniqueName, out regList, out varList);
				// Objects owned by tempContainer are created only while its write lock is held.
				using (((IWriteLockContainer)CurrentContext.AsWriteContext).ContainerWriteLock(tempContainer.ContainerReference))
				{
					temp = new SystemCouplingSteadyStaticDataParticipant(uniqueName, "External Data Participant", UnitSystemType.MKS, unitSystemBaseUnitsType, regList, varList, xmlFileRef, StaticDataTypeEnumeration.Volume, tempContainer);
				}
			}
			catch (Exception)
			{
				// On failure the temporary container is removed, and then the original exception
				// is rethrown.
				RemoveContainer();
				throw;
			}
            
			return temp;
		}
        #endregion

        #region private Methods
        /// <summary>
        /// Relies on tempContainer having been set by CreateTempContainerForCDI.
        /// </summary>
        public void RemoveContainer()
        {
	        CurrentContext.AsWriteContext.Project.RemoveContainer(tempContainer.ContainerReference,
		        CurrentContext.AsCommandContext);
        }

        #region Internal Methods
        private void CreateTempContainerForCDI()
		{
            try
            {
	            // Any failure in creating or adding the container is rethrown with a fixed
	            // message.
	            tempContainer = new DataObjectContainer("ignore:TempExtDataCDIContainer");
	            CurrentContext.AsWriteContext.Project.AddContainer(tempContainer,
		            "TempExtDataCDIContainer",
		            tempContainerKey);
            }
            catch (Exception)
            {
	            throw new Exception("Could not create/add a temporary External Data CDI container to the project.");
            }
		}
		
		/// <summary>
		/// Walks the regions in the order GetFieldIdentifiers returns them and fetches each
		/// region's variables by its mesh ID. Every variable is added both to varList and to its
		/// region's own list, so varList holds all variables grouped in region order.
		/// </summary>
		private void buildListOfRegionsAndVariables(string uniqueName, out List<SystemCouplingRegion> regList, out List<SystemCouplingVariable> varList)
		{
			regList = new List<SystemCouplingRegion>();
			varList = new List<SystemCouplingVariable>();
			List<string> regNameColl;
			List<int> meshIDIntColl;
			xmlParser.GetFieldIdentifiers(out meshIDIntColl, out regNameColl);
			for (int regNdx = 0; regNdx < meshIDIntColl.Count; regNdx++)
			{
				int meshId = meshIDIntColl[regNdx];
				var varTempList = new List<SystemCouplingVariable>();
				List<string> variableNameColl;
				List<int> variableTransferSettings;
				List<int> variableTypes;
				xmlParser.GetVariablesForMeshID(meshId, out variableNameColl, out variableTransferSettings, out variableTypes);
				for (int varNdx = 0; varNdx < variableNameColl.Count; varNdx++)
				{
					int varPhysType;
					if (useMapper)
						varPhysType = variableTransferSettings[varNdx];
					else
						varPhysType = variableTransferSettings[varNdx];
					string varPhysTypeString;
					try
					{
						// A transfer type with no dictionary entry is named "Unknown" instead of
						// failing.
						varPhysTypeString = physicalTypesDictionary()[varPhysType];
					}
					catch (KeyNotFoundException)
					{
						varPhysTypeString = "Unknown";
					}
					// Internal names encode positions: uniqueName "Setup", region 1 and variable 0
					// give "ExtDataVar_Setup_1_0".
					string internalName = "ExtDataVar_" + uniqueName + "_" + regNdx.ToString() + "_" + varNdx.ToString();
					string displayName = variableNameColl[varNdx];
					// Every variable is created as a scalar.
					DataType type = DataType.Scalar;
					using (((IWriteLockContainer)CurrentContext.AsWriteContext).ContainerWriteLock(tempContainer.ContainerReference))
					{
						SystemCouplingVariable scv = new SystemCouplingVariable(internalName, displayName, varPhysTypeString, type, tempContainer);
						varTempList.Add(scv);
						varList.Add(scv);
					}
				}
				string regIntName = "ExtDataReg_" + uniqueName + "_" + regNdx.ToString();
				string regDispName = regNameColl[regNdx];
				// Keeps only the text after the last colon: "a:b:Inlet" gives "Inlet", and a name
				// without colons stays whole.
				var regDisp = regDispName.Split(':');
				regDispName = regDisp[regDisp.Length - 1];
				// A name that is empty or only whitespace after that trim, such as "Inlet:", stops
				// the whole build with an exception.
				if (IsStringEmpty(regDispName))
				{
					throw new Exception(Locale.Message.Format("External data file identifier cannot be empty."));
				}
				TopologyType topologyType = TopologyType.Region;
				var emptyVarList = new List<SystemCouplingVariable>();
				using (((IWriteLockContainer)CurrentContext.AsWriteContext).ContainerWriteLock(tempContainer.ContainerReference))
				{
					// The region takes its own variables as the first list and an empty list as
					// the second.
					SystemCouplingRegion scr = new SystemCouplingRegion(regIntName, regDispName, topologyType, varTempList, emptyVarList, tempContainer);
					regList.Add(scr);
				}

			}
		}

		/// <summary>
		/// Returns true for null, empty, or text made only of whitespace such as spaces and tabs;
		/// the loop stops at the first other character.
		/// </summary>
		private static bool IsStringEmpty(string varString)
		{
			if (string.IsNullOrEmpty(varString))
				return true;
			// String contains all whitespaces, considered as empty
			bool isEmpty = true;
			var charArray = varString.ToCharArray();
			foreach (var c in charArray)
			{
				if (!char.IsWhiteSpace(c))
				{
					isEmpty = false;
					break;
				}
			}
			return isEmpty;

		}
        #endregion

        #endregion
    }
}
