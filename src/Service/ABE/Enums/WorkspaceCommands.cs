/*
 * Lists workspace commands as a plain enum whose members take the default values 0 through 8.
 */
namespace Bravilio.ixreRio.Service.ABE.Enums
{
    public enum WorkspaceCommands
    {
        CreateWorkspace,
        ListWorkspace,
        DeleteWorkspace,
        OpenWorkspace,
        CloseWorkspace,
        ServerMessage,
        UpdateID,
        RecordCfgInServer,
        BrowserClose
    }
}
