using System.Linq;

// ReSharper disable InconsistentNaming
namespace Bravilio.ixreRio.Service.ABE.ExplorerObjects
{
    //defines a class to store attibute elements from SSDataSheet
    public class DatasheetAttribute
    {
        #region Variables/Properties/Constructors
        /// <summary>
        /// The object ID MD5 hash
        /// </summary>
        public string OID { get; set; }

        /// <summary>
        /// The status of the data attribute
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// The case used for the substitution, if any.
        /// </summary>
        public string Case { get; set; }

        /// <summary>
        /// The name of the attribute
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The class of the data attribute
        /// </summary>
        public string Class { get; set; }
        #endregion
    }
}
