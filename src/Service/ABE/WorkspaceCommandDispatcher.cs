/*
 * Turns request bodies from the bus into workspace actions and replies. A body is decoded from
 * JSON into a BravilioMessage. Its metadata command selects the action, and its payload becomes a
 * MessageInformation. Sessions live in a concurrent map keyed by resource ID. OpenWorkspace adds a
 * session, later commands look it up, and CloseWorkspace or closeAll removes and closes it. A
 * failure in any step is logged and, where the metadata was read, answered to the sender as a
 * ServerError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Text;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.ABE.Resource.Utilities;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.Service.ABE.Enums;
using Bravilio.ixreRio.Service.ABE.Events;
using Bravilio.ixreRio.Service.ABE.SessionHandling;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// Carries out one request from the bus: a BravilioMessage whose metadata names the
    /// WorkspaceCommands value and the resource, and whose payload is a MessageInformation.
    /// Holds one Session per open resource.
    /// </summary>
    public class WorkspaceCommandDispatcher
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(WorkspaceCommandDispatcher));

        private readonly ESBConnectionHandler handler;
        private readonly WorkspaceEventProcessor processor;
        private readonly ABEMessageUtility abeMessageUtility = new ABEMessageUtility();
        /// <summary>
        /// Holds at most one session per resource ID. Opening a resource that already has a session
        /// replaces and closes the old one.
        /// </summary>
        private readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();

        public WorkspaceCommandDispatcher(ESBConnectionHandler handler, WorkspaceEventProcessor processor)
        {
            this.handler = handler;
            this.processor = processor;
        }

        /// <summary>
        /// Nothing is rethrown to the consumer. A body that fails to deserialize leaves request
        /// null, so the failure is only logged and no reply is sent.
        /// </summary>
        public void dispatch(byte[] body)
        {
            BravilioMessage request = null;
            try
            {
                request = JsonConvert.DeserializeObject<BravilioMessage>(Encoding.UTF8.GetString(body));
                dispatch(request);
            }
            catch (Exception e)
            {
                logger.Error("Request failed: " + e);
                if (request != null && request.Metadata != null)
                    reply(request.Metadata, abeMessageUtility.messageToJSON(e.GetBaseException().Message, "ServerError", ""));
            }
        }

        public void dispatch(BravilioMessage request)
        {
            BravilioMetadata meta = request.Metadata;
            // Enum.Parse throws on a name that is not a WorkspaceCommands value, and that ends in
            // the ServerError reply.
            WorkspaceCommands command = (WorkspaceCommands)Enum.Parse(typeof(WorkspaceCommands), meta.command);
            // A missing payload gives an empty MessageInformation, so later steps can read
            // info.CID and the other members without a null check.
            MessageInformation info = request.Payload?.ToObject<MessageInformation>() ?? new MessageInformation();
            Session session;
            switch (command)
            {
                case WorkspaceCommands.OpenWorkspace:
                    session = new Session(meta.user, meta.correlationID, meta.workspace, meta.resourceID,
                        replyExchange(meta), meta.replyRoute, ABEEnvironment.Setting("WorkRoute", "abe.work"), processor);
                    session.setESBConnectionHandler(handler);
                    // The new session is connected before it replaces anything. If the connect
                    // fails, only the new session is disposed and any existing session for the
                    // resource stays in place.
                    try
                    {
                        session.connectToWorkspace(meta.origin);
                    }
                    catch
                    {
                        session.Dispose();
                        throw;
                    }
                    Session previous;
                    // A second OpenWorkspace for the same resource closes the earlier session
                    // before the new one is stored.
                    if (sessions.TryRemove(meta.resourceID, out previous))
                        close(previous);
                    sessions[meta.resourceID] = session;
                    session.reportWorkspaceOpen();
                    break;
                case WorkspaceCommands.ServerMessage:
                    // When no text was sent but parameters were, the message is built from the
                    // parameters. A null message then becomes empty, and an empty username falls
                    // back to the requesting user.
                    if (string.IsNullOrEmpty(info.Message) && info.Parameters != null)
                        abeMessageUtility.createServiceMessage(info);
                    if (info.Message == null)
                        info.Message = string.Empty;
                    if (string.IsNullOrEmpty(info.Username))
                        info.Username = meta.user;
                    openSession(meta).handleMessage(info, meta.resourceID, meta.clientLanguage ?? "");
                    break;
                case WorkspaceCommands.CloseWorkspace:
                case WorkspaceCommands.BrowserClose:
                    // openSession throws when the resource has no session, so closing an unknown
                    // resource is answered with ServerError.
                    session = openSession(meta);
                    sessions.TryRemove(meta.resourceID, out session);
                    close(session);
                    break;
                case WorkspaceCommands.UpdateID:
                    openSession(meta).updateCorrelationID(meta.correlationID);
                    break;
                case WorkspaceCommands.ListWorkspace:
                    // Each list request opens its own business-server client on this machine and
                    // closes it after the query.
                    AsynchronousClient client = new AsynchronousClient();
                    client.ConnecttoBusinessServer(Environment.MachineName);
                    Array workspaces = client.ListWorkspacesByUser(meta.user);
                    client.Close();
                    // A null result is sent as an empty JSON array "[]".
                    string list = JsonConvert.SerializeObject(workspaces ?? new string[0]);
                    reply(meta, abeMessageUtility.addCommand(list, "ListWorkspace", info.CID ?? ""));
                    break;
                default:
                    // Any parsed command not handled above, such as another WorkspaceCommands
                    // value, is answered with a ServerError naming it.
                    reply(meta, abeMessageUtility.messageToJSON("The command " + command + " is not supported", "ServerError", info.CID ?? ""));
                    break;
            }
        }

        public void closeAll()
        {
            foreach (string resourceID in sessions.Keys)
            {
                Session session;
                // TryRemove makes sure a session removed elsewhere at the same time is not closed
                // twice.
                if (sessions.TryRemove(resourceID, out session))
                    close(session);
            }
        }

        private static void close(Session session)
        {
            // The workspace is closed before the session's resources are released.
            session.CloseWorkspace();
            session.Dispose();
        }

        private Session openSession(BravilioMetadata meta)
        {
            Session session;
            // A null resource ID is reported as not found. Passing it to TryGetValue would throw
            // ArgumentNullException instead.
            if (meta.resourceID == null || !sessions.TryGetValue(meta.resourceID, out session))
                throw new InvalidOperationException("No open workspace for resource " + meta.resourceID);
            return session;
        }

        private static string replyExchange(BravilioMetadata meta)
        {
            // An empty or missing reply exchange falls back to the configured websocket exchange.
            return string.IsNullOrEmpty(meta.replyExchange) ? ABEEnvironment.Setting("WebsocketExchange", "abe.websocket") : meta.replyExchange;
        }

        private void reply(BravilioMetadata meta, string json)
        {
            BravilioMessage message = abeMessageUtility.convertResponseToWSMessage(json);
            // The reply is stamped with the request's resource ID, and the correlation ID is
            // passed along so the sender can match it to its request.
            message.Metadata.resourceID = meta.resourceID;
            handler.publish(replyExchange(meta), meta.replyRoute, ABEEnvironment.Setting("WorkRoute", "abe.work"), meta.correlationID, null, abeMessageUtility.encodeBytes(message));
        }
    }
}
