namespace Bravilio.ixreRio.ABE.Messaging.Enums
{
    /// <summary>
    /// Service names that web clients use; ABEMessageUtility.getServiceType maps them to the
    /// workspace server's service names.
    /// </summary>
    public enum ABEServiceType
    {
        Admin,
        ServerService
    }

    public enum AdminServiceMessageType
    {
        GetAllAccessControl
    }

    /// <summary>
    /// Explorer service methods sent by number; the workspace server maps each number to its
    /// method name. GetSubFolders is sent by name.
    /// </summary>
    public enum ExplorerServiceMessageType
    {
        MSG_EXPLORER_GET_FOLDER_CONTENTS = 101,
        MSG_EXPLORER_GET_ATTRIBUTES = 102,
        MSG_EXPLORER_GET_MULTIPLE_ATTRIBUTES = 103,
        MSG_EXPLORER_GET_SUBFOLDERS = 104,
        MSG_EXPLORER_GET_SELECTED_OBJECTS = 105,
        MSG_EXPLORER_GET_FOLDER_HIERARCHY = 106,
        MSG_EXPLORER_GET_DOCUMENT_HIERARCHY = 107,
        MSG_EXPLORER_GET_OBJECT_PROPERTIES = 108,
        GetSubFolders = 199
    }

    public enum GenericServiceMessageType
    {
        MSG_GENERIC_LIST_BY_CLASS = 301,
        MSG_GENERIC_LIST_KB = 302
    }

    public enum DatasheetServiceMessageType
    {
        MSG_DS_EXPORT_DATASHEETS = 401,
        MSG_DS_TRANSLATEBITMAPS = 402,
        MSG_DS_LISTDIMENSIONSANDUNITS = 403,
        MSG_DS_LISTDIMENSIONUNITS = 404,
        MSG_DS_CHANGE_DIMENSION_UNIT = 405,
        MSG_DS_GETALLDIAGRAMS = 406
    }
}
