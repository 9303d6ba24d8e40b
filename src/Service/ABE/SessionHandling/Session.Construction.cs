/*
 * Builds a session for one user and resource and opens its workspace. The constructor stores the
 * identity and reply routing, subscribes the session to the shared WorkspaceEventProcessor, binds
 * the AZWorkspace event handler fields to this session's methods, reads the timing settings and
 * fills the lookup tables. connectToWorkspace then opens the workspace in one of two ways. In
 * "ABEFEEDMU" deployments it goes over TCP and starts the receive and error threads. Otherwise it
 * opens in process and hooks the handler fields set here, so the constructor must run first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AZClientTools;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ABE.Resource.Utilities;
using Bravilio.ixreRio.Service.ABE.Events;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session : IDisposable
    {
        /// <summary>
        /// A session of one user on one workspace, answering on the websocket exchange and route.
        /// The delays, the command timeout and the disconnect attempts come from the settings.
        /// </summary>
        public Session(string user, string correlationID, string workspaceName, string resourceID,
            string websocketExchange, string websocketRoute, string workRoute, WorkspaceEventProcessor workspaceEventProcessor)
        {
            this.user = user;
            this.correlationID = correlationID;
            this.workspaceName = workspaceName;
            this.resourceID = resourceID;
            // The session is identified by the resource it serves, so SessionID and resourceID
            // hold the same value.
            this.SessionID = resourceID;
            this.websocketExchange = websocketExchange;
            this.websocketRoute = websocketRoute;
            this.workRoute = workRoute;
            this.abeMessageUtility = new ABEMessageUtility();
            this.aZDBServer = new AsynchronousClient();
            this.isSolo = getDeploymentType() != "ABEFEEDMU";

            this.workspaceEventProcessor = workspaceEventProcessor;
            this.workspaceEventHandler = new WorkspaceUpdateEventHandler(OnWorkspaceUpdateEvent);
            // Every session adds its own handler to the one processor that all sessions share. The
            // delegate is kept in a field, so the same instance is at hand to unsubscribe.
            this.workspaceEventProcessor.updateEventHandler += this.workspaceEventHandler;

            // These fields are attached to the AZWorkspace events only on the in-process path of
            // connectToWorkspace.
            ChangeStatusEventHandler = ChangeStatusEventEventHandler;
            CompleteDataServiceCallEventHandler = CompleteDataServiceCallEventEventHandler;
            DSUpdateEventHandler = DSUpdateEventEventHandler;
            ErrorMessageEventHandler = OnServerErrorMessage;
            KBDialogRequestEventHandler = KBDialogRequestEventEventHandler;
            StatusMessageEventHandler = StatusMessageEventEventHandler;
            TraceMessageEventHandler = TraceMessageEventEventHandler;
            WarningMessageHandler = OnServerWarningMessage;

            // The values are taken as whole numbers. For example, an unset CommandTimeout gives
            // 60, and "abc" also gives 60.
            commandTimeout = IntSetting("CommandTimeout", 60);
            tcpIdleDelay = IntSetting("TcpIdleDelay", 100);
            documentCloseDelay = IntSetting("DocumentCloseDelay", 100);
            beforeCloseDelay = IntSetting("BeforeCloseDelay", 100);
            maxDisconnectAttempts = IntSetting("MaxDisconnectAttempts", 3);

            // Maps a status code to a comma-separated list of status names, for example "3" to
            // "Current,Checked".
            datasheetStatus = new Dictionary<string, string>()
            {
                { "1", "Current" },
                { "2", "Current,Submitted" },
                { "3", "Current,Checked" },
                { "4", "Current,Issued" }
            };
            minifyReplacements = SessionExtention.minifyReplacements;
            specialCharacters = SessionExtention.specialCharacters;
            // The five entities that XML predefines.
            xmlEscapeCharacters = new Dictionary<string, string>()
            {
                { "&", "&amp;" },
                { "<", "&lt;" },
                { ">", "&gt;" },
                { "\"", "&quot;" },
                { "'", "&apos;" }
            };
        }

        /// <summary>
        /// Returns the fallback when the setting is empty or does not parse as an int. Zero and
        /// negative values parse and are returned as they are.
        /// </summary>
        private static int IntSetting(string name, int fallback)
        {
            int value;
            return int.TryParse(ABEEnvironment.Setting(name, ""), out value) ? value : fallback;
        }

        /// <summary>
        /// Opens the workspace for the user; origin names the client application. In "ABEFEEDMU"
        /// mode the workspace server is reached over TCP and the returned workspace only marks the
        /// session as open; otherwise the workspace is opened in process with its events hooked to
        /// this session.
        /// </summary>
        private AZWorkspace connectToWorkspace(string user, string workspaceName, string resourceID, string origin)
        {
            Globals globals = new Globals();
            AZWorkspace azWorkspace = new AZWorkspace();
            // A null or empty origin is reported as "ServiceAdapter".
            string application = string.IsNullOrEmpty(origin) ? "ServiceAdapter" : origin;
            if (getDeploymentType() == "ABEFEEDMU")
            {
                // Blocks until the TCP open finishes. A fault in the task surfaces from Wait as an
                // AggregateException.
                OpenSessionAsync(globals, azWorkspace, application, user, "", Environment.MachineName, workspaceName).Wait();
                // After the open, a null ResponseText is taken to mean the connection failed.
                if (aZDBServer.ResponseText == null)
                {
                    throw new InvalidOperationException("Cannot connect " + user + " to workspace " + workspaceName + ": " + aZDBServer.ResponseText);
                }
                // The receive and socket-health threads start only after a successful open. The
                // two threads below are background threads, so they do not keep the process alive
                // at exit.
                aZDBServer.StartAsyncRcvThread();
                aZDBServer.StartAsyncCheckSocketHealthThread();
                outOfBandDataThread = new Thread(ReceiveOutOfBandTcpPackets) { IsBackground = true };
                outOfBandDataThread.Start();
                socketErrorHnadlerThread = new Thread(SocketErrorHandler) { IsBackground = true };
                socketErrorHnadlerThread.Start();
            }
            else
            {
                // The handlers are hooked before the connect, so events raised while the workspace
                // opens already reach this session.
                azWorkspace.OnChangeStatus += ChangeStatusEventHandler;
                azWorkspace.OnCompleteDataServiceCall += CompleteDataServiceCallEventHandler;
                azWorkspace.OnDSUpdateEvent += DSUpdateEventHandler;
                azWorkspace.OnErrorMessage += ErrorMessageEventHandler;
                azWorkspace.OnKBDialogRequest += KBDialogRequestEventHandler;
                azWorkspace.OnStatusMessage += StatusMessageEventHandler;
                azWorkspace.OnTraceMessage += TraceMessageEventHandler;
                azWorkspace.OnWarningMessage += WarningMessageHandler;
                ConnectToWorkspace(globals, azWorkspace, workspaceName).Wait();
            }
            logger.Info("(" + correlationID + ") User " + user + " connected to workspace " + workspaceName + " from " + application);
            return azWorkspace;
        }
    }
}
