// ReSharper disable InconsistentNaming
namespace Bravilio.ixreRio.Service.ABE.ExplorerObjects
{
    /// <summary>
    /// Every field is kept as a string, including flags and counts, exactly as the source reports
    /// them.
    /// </summary>
    public class AttributeObject
    {
        #region Variables/Properties/Constructors

        /// <summary>
        /// Name of the attribute
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The ABE data type of the attribute.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// The multiplicity of the attribute - either 'single' or a number greater than 1.
        /// </summary>
        public string Multiplicity { get; set; }

        /// <summary>
        /// Set indicator - either 'single' or 'set'.
        /// </summary>
        public string IsSet { get; set; }

        /// <summary>
        /// The attribute data as output by attribute.Print. For sets and multiplicities, the values are separated by ';'.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// The units of the attribute.  For sets and multiplicities, the unit values are separated by ';' and match the data.
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// True only if the value is a unit.
        /// </summary>
        public string UnitsDisplay { get; set; }

        /// <summary>
        /// Used when single is false, this is the sub-name of the attributes, e.g. "Unit1:HeatDuty", "Unit2:HeatDuty..." etc.
        /// </summary>
        public string SubName { get; set; }
        #endregion
    }

}
