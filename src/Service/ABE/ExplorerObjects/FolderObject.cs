// ReSharper disable InconsistentNaming
namespace Bravilio.ixreRio.Service.ABE.ExplorerObjects
{
    /// <summary>
    /// All values are strings, including IsShared, so callers compare text instead of reading typed
    /// values.
    /// </summary>
    public class FolderObject
    {
        /// <summary>
        /// The folder's ABE class
        /// </summary>
        public string Class { get; set; }

        /// <summary>
        /// The display names for the class.
        /// </summary>
        public string ClassDisplayName { get; set; }

        /// <summary>
        /// The folder's data type, usually 'Item ID'
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Whether the folder is shared with other versions.
        /// </summary>
        public string IsShared { get; set; }

        /// <summary>
        /// The folder's name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The folders future given MD5 Hash
        /// </summary>
        public string OID { get; set; }
    }

}
