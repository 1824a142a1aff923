namespace Melmedex.MultiphysicsCoupling.Wrappers
{
    /// <summary>
    /// LocalMappingVariableType
    /// Provides all possible mapping variable types.
    /// </summary>
    public enum LocalMappingVariableType
    {
        /// <summary>
        /// Unknown variable
        /// </summary>
        MappingTransferUnknown = 0,
        /// <summary>
        /// Temperature variable
        /// </summary>
        MappingTransferTemperature = 1,
        /// <summary>
        /// Convection Coefficient Mapping Transfer
        /// </summary>
        MappingTransferConvectionCoefficient = 2,
        /// <summary>
        /// HeatGeneration Mapping Transfer
        /// </summary>
        MappingTransferHeatGeneration = 3,
        /// <summary>
        /// Heat Flux Mapping Transfer
        /// </summary>
        MappingTransferHeatFlux = 4,
        /// <summary>
        /// Force Density Mapping Transfer
        /// </summary>
        MappingTransferForceDensity = 5,
        /// <summary>
        /// Pressure Mapping Transfer
        /// </summary>
        MappingTransferPressure = 6,
        /// <summary>
        /// Displacement Mapping Transfer
        /// </summary>
        MappingTransferDisplacements = 7,
        /// <summary>
        /// Thickness Mapping Transfer
        /// </summary>
        MappingTransferThickness = 8,
        /// <summary>
        /// Heat rate Mapping Transfer
        /// </summary>
        MappingTransferHeatRate = 9,
        /// <summary>
        /// Force mapping Transfer
        /// </summary>
        MappingTransferForce = 10,
    }
}
