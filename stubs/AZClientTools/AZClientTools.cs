// Stand-in for AZClientTools, the ABE workspace server's client library (a COM library on the
// maker's machines). Only the members that ServiceAdapter calls are here; the service calls are
// answered by the small in-memory workspace in WorkspaceData.cs, loaded from workspace.xml.
using System;
using System.Threading.Tasks;

namespace AZClientTools
{
    public enum AZWorkspaceStatus
    {
        AZWorkspaceClosed = 0,
        AZWorkspaceOpening = 1,
        AZWorkspaceOpened = 2,
        AZWorkspaceClosing = 3
    }

    public delegate void IAZWorkspaceEvents_OnChangeStatusEventHandler(AZWorkspaceStatus status);
    public delegate void IAZWorkspaceEvents_OnCompleteDataServiceCallEventHandler(AZDataServiceCall serviceCall);
    public delegate void IAZWorkspaceEvents_OnDSUpdateEventEventHandler(string pHeader, string pBody);
    public delegate void IAZWorkspaceEvents_OnErrorMessageEventHandler(string pMessage);
    public delegate void IAZWorkspaceEvents_OnKBDialogRequestEventHandler(object request);
    public delegate void IAZWorkspaceEvents_OnStatusMessageEventHandler(string eventData);
    public delegate void IAZWorkspaceEvents_OnTraceMessageEventHandler(string eventData);
    public delegate void IAZWorkspaceEvents_OnWarningMessageEventHandler(string pMessage);

    /// <summary>
    /// Entry point of the client library: opens the workspace that a moniker names.
    /// </summary>
    public class Globals
    {
        /// <summary>
        /// Opens the workspace named by the moniker in a new AZWorkspace.
        /// </summary>
        public AZWorkspace ConnectUsingMoniker(int flags, string moniker, int parentWindow, int options)
        {
            var workspace = new AZWorkspace();
            ConnectWorkspaceUsingMoniker(workspace, moniker);
            return workspace;
        }

        /// <summary>
        /// Opens the workspace named by the moniker ("user@workspace" or a workspace name) into
        /// the given AZWorkspace and gives it a new SessionID.
        /// </summary>
        public void ConnectWorkspaceUsingMoniker(AZWorkspace workspace, string moniker)
        {
            workspace.Open(moniker);
        }
    }

    public class AZWorkspace
    {
        private static int nextSession;

        public event IAZWorkspaceEvents_OnChangeStatusEventHandler OnChangeStatus;
        public event IAZWorkspaceEvents_OnCompleteDataServiceCallEventHandler OnCompleteDataServiceCall;
        public event IAZWorkspaceEvents_OnDSUpdateEventEventHandler OnDSUpdateEvent;
        public event IAZWorkspaceEvents_OnErrorMessageEventHandler OnErrorMessage;
        public event IAZWorkspaceEvents_OnKBDialogRequestEventHandler OnKBDialogRequest;
        public event IAZWorkspaceEvents_OnStatusMessageEventHandler OnStatusMessage;
        public event IAZWorkspaceEvents_OnTraceMessageEventHandler OnTraceMessage;
        public event IAZWorkspaceEvents_OnWarningMessageEventHandler OnWarningMessage;

        public string Moniker { get; private set; }
        public string SessionID { get; private set; }
        public AZWorkspaceStatus Status { get; private set; }
        internal WorkspaceData Data { get; private set; }

        internal void Open(string moniker)
        {
            Status = AZWorkspaceStatus.AZWorkspaceOpening;
            OnChangeStatus?.Invoke(Status);
            Data = WorkspaceData.Open(moniker);
            Moniker = moniker;
            SessionID = "AZS" + System.Threading.Interlocked.Increment(ref nextSession);
            Status = AZWorkspaceStatus.AZWorkspaceOpened;
            OnChangeStatus?.Invoke(Status);
            OnStatusMessage?.Invoke("Workspace " + Data.Name + " opened");
        }

        public void Close()
        {
            if (Data == null)
                throw new InvalidOperationException("The workspace is not open");
            Status = AZWorkspaceStatus.AZWorkspaceClosed;
            OnChangeStatus?.Invoke(Status);
            Data = null;
        }

        public AZDataServiceCall NewDataServiceCall()
        {
            if (Data == null)
                throw new InvalidOperationException("The workspace is not open");
            return new AZDataServiceCall(this);
        }

        internal void RaiseCompleted(AZDataServiceCall call, string error, string[] dsUpdate)
        {
            OnTraceMessage?.Invoke(call.ServiceName + "." + call.ServiceMethod + " done");
            if (error != null)
                OnErrorMessage?.Invoke(error);
            if (dsUpdate != null)
                OnDSUpdateEvent?.Invoke(dsUpdate[0], dsUpdate[1]);
            OnCompleteDataServiceCall?.Invoke(call);
        }

        internal void RaiseWarning(string message) => OnWarningMessage?.Invoke(message);
        internal void RaiseKBDialogRequest(object request) => OnKBDialogRequest?.Invoke(request);
    }

    public class AZDataServiceCall
    {
        private readonly AZWorkspace workspace;

        internal AZDataServiceCall(AZWorkspace workspace)
        {
            this.workspace = workspace;
        }

        public string ServiceName { get; set; }
        public string ServiceMethod { get; set; }
        public string CommandText { get; set; }
        public bool SendEventsToWorkspace { get; set; }
        public string ResponseText { get; set; }

        /// <summary>
        /// Runs the call against the workspace and sets ResponseText; the workspace then raises
        /// its events (an error message for a failed call, a datasheet update after a datasheet
        /// change).
        /// </summary>
        public void Execute(bool async)
        {
            var result = workspace.Data.Execute(ServiceName, ServiceMethod, CommandText);
            ResponseText = result.Response;
            workspace.RaiseCompleted(this, result.Error, result.DSUpdate);
        }

        public Task ExecuteAsyncCall()
        {
            return Task.Run(() => Execute(true));
        }

        public override string ToString()
        {
            return ServiceName + "." + ServiceMethod;
        }
    }
}
