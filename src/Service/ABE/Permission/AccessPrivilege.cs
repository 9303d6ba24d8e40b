using System.Xml.Serialization;

namespace Bravilio.ixreRio.Service.ABE.Permission
{
    /// <summary>
    /// The enum deines the valid account privileges 
    /// </summary>
    [XmlType("AccessPrivilege")]
    public enum AccessPrivilege
    {
        /// <summary>
        /// Zero is the enum default, so unset or missing values read as Unknow, not Deny.
        /// </summary>
        Unknow = 0,                             
        Deny,
        Grant
    }
}
