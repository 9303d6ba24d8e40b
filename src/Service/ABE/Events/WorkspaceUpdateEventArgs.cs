
namespace Bravilio.ixreRio.Service.ABE.Events
{
    /// <summary>
    /// The delegate to handle the events raised from changing any workspace status 
    /// </summary>
    public delegate void WorkspaceUpdateEventHandler(WorkspaceUpdateEventArgs eventArgs);   
}
