// ReSharper disable InconsistentNaming
namespace Bravilio.ixreRio.Service.ABE.ExplorerObjects
{
    //defines a class to store connection object
    public class SingleSubObject
    {
        /// <summary>
        /// The ABE Class of the item
        /// </summary>
        public string AttibuteClass { get; set; }

        /// <summary>
        /// The object id of the item
        /// </summary>
        public string OID { get; set; }

        /// <summary>
        /// The name of the item
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The attribute class's display name
        /// </summary>
        public string AttributeClassView { get; set; }

        /// <summary>
        /// The display name of the superior class.
        /// </summary>
        public string ParentView { get; set; }
    }
}
