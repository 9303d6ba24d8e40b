using System;
using System.Threading;
using System.Xml;
using System.IO;
using log4net;
using System.Text;
using System.Linq;
/**
*@fileoverview Session.cs Defines a class for managing an abe-feed session
 * Description:
 * This class provides a workspace connection and uses several configuration values:
 * 
 * tcp idle delay, accounts for how long the server needs to reestablish TCP listening after TCP services a dsMessageRequest
 * close workspace delay,
 * close document delay, accounts for how long the server needs to close a given document
 * maxDisconnect Attempts,
 *
 * CloseWorkspace()	This method is called to close the workspace. This
 * method signs out the user and disconnects from the workspace.
 *
 * OnServerErrorMessage(string pMessage) This method handles errors that occurred during processing on the server
 * OnServerWarningMessage(string pMessage) This method handles warning messages that occurred during processing on the server
 * 
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using log4net.Core;
using AZClientTools;
using Bravilio.ixreRio.ABE.Messaging;
using Bravilio.ixreRio.Service.ABE.Events;
using Bravilio.ixreRio.Service.ABE.Permission;
using Bravilio.ixreRio.ESBCommon;

using Bravilio.ixreRio.ABE.Resource.Utilities;
using System.Net.Sockets;
using Bravilio.ixreRio.Service.ABE;
using System.ComponentModel.Design;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session : IDisposable
    {
        private Dictionary<string, string> minifyReplacements;
        private Dictionary<string, string> xmlEscapeCharacters;
        private char[] specialCharacters;
        // ABE Server Connection variables
        protected ESBConnectionHandler handler;

        //User information
        private AZWorkspace workspace;

        private ABEMessageUtility abeMessageUtility;
        /**
         * Name of the AMQP exchange to answer websocket calls
         */
        private string websocketExchange;

        /**
         * Name of the AMQP route to answer websocket calls
         */
        private string websocketRoute;

        private string user;

        private string correlationID;

        /**
        * Name of the AMQP route to communicate with the abe-work service
        */
        private string workRoute;

        private string workspaceName;

        private string resourceID;

        // Identifier and status of active document.  This is used to close active document opened in workspace if
        // websocket is abrubtly closed from w/s server side.
        private string activeDocId;
        private string activeDocStatus;

        private bool isZyqadUser;

        private bool isZyqadAdmin;

        /**
         * ABE COM EVENTS
         */

        private IAZWorkspaceEvents_OnChangeStatusEventHandler ChangeStatusEventHandler;

        private IAZWorkspaceEvents_OnCompleteDataServiceCallEventHandler CompleteDataServiceCallEventHandler;

        private IAZWorkspaceEvents_OnDSUpdateEventEventHandler DSUpdateEventHandler;

        private IAZWorkspaceEvents_OnErrorMessageEventHandler ErrorMessageEventHandler;

        private IAZWorkspaceEvents_OnKBDialogRequestEventHandler KBDialogRequestEventHandler;

        private IAZWorkspaceEvents_OnStatusMessageEventHandler StatusMessageEventHandler;

        private IAZWorkspaceEvents_OnTraceMessageEventHandler TraceMessageEventHandler;

        private IAZWorkspaceEvents_OnWarningMessageEventHandler WarningMessageHandler;

        private WorkspaceEventProcessor workspaceEventProcessor;

        private WorkspaceUpdateEventHandler workspaceEventHandler;

        //Timeout set on opening a connection to the workspace e.g. connectUser.
        private int commandTimeout;

        //Delay set to account for how long the server needs to reestablish TCP list post DSMessageRequest
        private int tcpIdleDelay;

        //Delay introduce between the closing of an document and the closeWorkspace call.
        private int documentCloseDelay;

        //Delay introduced before closeWorkspace is called.
        private int beforeCloseDelay;

        // Number of times the service will attempt to establish a user connection
        private int maxDisconnectAttempts;

        // Datasheet variables
        private Dictionary<string, string> datasheetStatus;

        private bool closing;

        private bool isSolo;

        private bool isSoloSafety;

        /**
        * Socket on which the service accpets connections
        */
        private AsynchronousClient aZDBServer;

        //SessionId received from ABE-Desktop
        string SessionID;

        //To send Error messages to Websocket client created by ABE-Desktop
        private Thread outOfBandDataThread;
        private Thread socketErrorHnadlerThread;

        private bool disposedValue;

        public string WorkspaceName { get { return workspaceName; } }

        public string CorrelationID { get { return correlationID; } }

        public string WorkspaceMoniker { get { return workspace.Moniker; } }
        
        public bool IsZyqadUser { get { return isZyqadUser; } }
        public bool IsZyqadAdmin { get { return isZyqadAdmin; } }
        public string User { get { return user; } }

        public bool IsSOLO { get { return isSolo; } }

        public void setSafetyEnvironmentFlag(string val)
        {
            // Only a case-insensitive "true" enables the safety flag. Null and any other value
            // clear it.
            this.isSoloSafety = (val!=null &&  String.Compare(val, "true", true) == 0);
        }

        /**
         * EVENT METHODS
         */

        /**
         * This method handles changes in workspace status.
         *
         * @param   status   AZWorkspaceStatus   status of the workspace e.g. Opened
         */
        private void ChangeStatusEventEventHandler(AZWorkspaceStatus status)
        {
            try
            {
                logger.Info("(" + correlationID + ") Workspace " + workspaceName + " received notification of status change to: " + status);                
            }
            catch (Exception) { }
        }

        /**
         * This method handles completed data service calls.
         *
         * @param       serviceCall     primary interface to the complete data servivce call event data
         */
        private void CompleteDataServiceCallEventEventHandler(AZDataServiceCall serviceCall)
        {
            try
            {
                logger.Info("(" + correlationID + ") Workspace " + workspaceName + " received a completed service call event: \r\n" + serviceCall.ToString());
            }
            catch (Exception) { }
        }

        /**
         * This method handles datasheet update events. The method originates sambc Event trigger that catches the
         * DSUpdate string being transmitted from the remote abe service. The method then parses this string and
         * routes the parsed string to different functions which decide what to do with what elements in the string.
         *
         * @param   <code>pHeader</code>   (String)  Message header
         * @param   <code>pBody</code>   (String) Message xml body
         */
        private void DSUpdateEventEventHandler(string pHeader, string pBody)
        {
            string deploymentType = getDeploymentType();
            try
            {
                if (!closing)
                {
                    string sResult = "";
                    string eventType = "";
                    logger.Debug("(" + correlationID + ") Header: " + pHeader + " Body: " + pBody);
                    eventType = "DatasheetUpdate";
                    var xmlString = pBody;
                    // IndexOf(...) > 0 means a match at position 0 is not counted. Only a tag that
                    // appears after some leading text triggers the sketch-field rewrite.
                    if (xmlString.IndexOf("<ShowSketchField") > 0)
                    {
                        var currentxml = new StringBuilder();
                        // Clear() returns the same builder, so xmlAppenderFinal and currentxml
                        // refer to one buffer. updateSketchFieldInResponse edits that buffer, and
                        // pBody is replaced with the result.
                        var xmlAppenderFinal = currentxml.Clear();
                        xmlAppenderFinal.Append(xmlString);
                        // New logic to update the sketchfield with the new values in xml
                        this.updateSketchFieldInResponse(currentxml);
                        pBody = currentxml.ToString();
                    }
                    // This check uses xmlString, which was captured before the sketch rewrite.
                    // TargetId, however, is read from the rewritten pBody.
                    if (xmlString.IndexOf("<Datasheet Title=") > 0)
                    {
                        string sTargetID = this.getSingleAttributeValue(pBody, "TargetId");
                        // In case of web client getting session ID in service itself will help in identifying
                        // the correct session ID in case of duplicate workspaces being opened to create a new session.
                        // This will avoid any issues in event receival cause by using wrong session ID
                        if (deploymentType == "ABEFEEDMU")
                        {
                            workspaceEventProcessor.addWorkspaceEvent(SessionID, workspaceName, "DatasheetUpdate", sTargetID);
                        }
                        else
                        {
                            workspaceEventProcessor.addWorkspaceEvent(workspace.SessionID, workspaceName, "DatasheetUpdate", sTargetID);
                        }
                    }

                    // The body is converted from XML to JSON first. Only then is it wrapped with
                    // the header and the event type "DatasheetUpdate".
                    sResult = abeMessageUtility.convertXMLtoJSON(pBody);
                    sResult = abeMessageUtility.DSUpdateMessageToJSON(pHeader, sResult, eventType);

                    sendWebsocketMessage(sResult);
                }
            }
            catch (Exception e)
            {
                OnServerErrorMessage("(" + correlationID + ") Exception processing datasheet update: \r\n" + e.ToString());
            }
        }

        /**
         * This method handles messages from the server to the client window relating to errors.
         *
         * @param   <code>pMessage</code>   (String)    The error message.
         */
        private void OnServerErrorMessage(string pMessage)
        {
            string serverEvent = "ServerError";

            handleEvent(pMessage, serverEvent);
        }

        /**
         * This method handles KB Dialog Request Event triggers
         * Currently it is receiving no arguments.  There is no known documentation non AID supporting this
         *
         * @param   <code>pMessage</code>    Unknown message at this time.
         */
        private void KBDialogRequestEventEventHandler(object request)
        {
            try
            {
                logger.Info("(" + correlationID + ") Workspace " + workspaceName + " received a KB dialog request event.");
            }
            catch (Exception)
            {
            }
        }

        /**
         * This method handles status messages from the server.
         *
         * @param   <code>eventData</code>   (String)    String containing status returned from service
         */
        private void StatusMessageEventEventHandler(string eventData)
        {
            try
            {
                logger.Info("(" + correlationID + ") Workspace " + workspaceName + " received a Status Message event: \r\n" + eventData);
            }
            catch (Exception)
            {
            }
        }

        /**
         * This method handles trace messages from the ABE server.
         *
         * @param   <code>eventData</code>   (String)   String containing trace messages returned during processing
         */
        private void TraceMessageEventEventHandler(string eventData)
        {
            try
            {
                logger.Debug("(" + correlationID + ") Workspace " + workspaceName + " received a Trace Message event: \r\n" + eventData);
            }
            catch (Exception) { }
        }

        /**
         * This method handles warning messages from the server.  This is doing duty in a pass-thru kind of way to
         * provide a single event handler for all errors, warnings, and status indicators provided by the ABE server.
         *
         * @param   <code>pMessage</code>   (String)    Warning message provided by the ABE server.
         */
        private void OnServerWarningMessage(string pMessage)
        {
            string serverEvent = "ServerWarning";

            handleEvent(pMessage, serverEvent);
        }

        /**
        * This method handles update events from the workspace event processor.  If the event
        * is valid (and not from this session) this method prepares and sends a message to any
        * listening clients.
        *
        * @param    eventArgs   (String)    WorkspaceUpdateEventArgs containing information on any updated entities.
        */
        private void OnWorkspaceUpdateEvent(WorkspaceUpdateEventArgs eventArgs)
        {
            try
            {
                if (!closing)
                {
                    if (isValidWorkspaceEvent(eventArgs))
                    {
                        string serverEvent = "WorkspaceUpdate";

                        StringBuilder ds = new StringBuilder();
                        // Class names and OIDs are appended without JSON escaping. A quote or
                        // backslash inside one yields malformed JSON.
                        ds.Append("{\"Workspace\":\"");
                        ds.Append(eventArgs.Workspace);
                        ds.Append("\", \"Classes\":");

                        ISet<string> oids;
                        // With more than one class, the Classes value becomes a JSON array of
                        // objects. With exactly one class, it is a single object. Likewise, OIDS
                        // is an array only when there is more than one OID, and otherwise a bare
                        // string. For example, one class "Pump" with OIDs {"a","b"} gives
                        // {"Workspace":"W", "Classes":{"ClassName":"Pump","OIDS":["a","b"]}}.
                        if (eventArgs.Targets.Count > 1)
                        {
                            ds.Append("[");
                            foreach (string className in eventArgs.Targets.Keys)
                            {
                                ds.Append("{\"ClassName\":\"");
                                ds.Append(className);
                                ds.Append("\",\"OIDS\":");

                                oids = eventArgs.Targets[className];
                                if (oids.Count > 1)
                                {
                                    ds.Append("[");

                                    foreach (string oid in oids)
                                    {
                                        ds.Append("\"");
                                        ds.Append(oid);
                                        ds.Append("\",");
                                    }
                                    // Removes the trailing comma after the last OID before closing
                                    // the array.
                                    ds.Length -= 1;
                                    ds.Append("]},");
                                }
                                else
                                {
                                    ds.Append("\"");
                                    // First() throws when the class has an empty OID set. The
                                    // catch then reports the failure as a server error.
                                    ds.Append(oids.First());
                                    ds.Append("\"},");
                                }
                            }
                            // Removes the trailing comma after the last class object.
                            ds.Length -= 1;
                            ds.Append("]");
                        }
                        else
                        {
                            ds.Append("{\"ClassName\":\"");

                            // Targets.Count is at least 1 here, because isValidWorkspaceEvent
                            // requires Count > 0.
                            var className = eventArgs.Targets.Keys.First();
                            ds.Append(className);
                            ds.Append("\",\"OIDS\":");

                            oids = eventArgs.Targets[className];
                            if (oids.Count > 1)
                            {
                                ds.Append("[");

                                foreach (string oid in oids)
                                {
                                    ds.Append("\"");
                                    ds.Append(oid);
                                    ds.Append("\",");
                                }
                                ds.Length -= 1;
                                ds.Append("]");
                            }
                            else
                            {
                                ds.Append("\"");
                                ds.Append(oids.First());
                                ds.Append("\"");
                            }
                            ds.Append("}");
                        }
                        ds.Append("}");

                        //Wrapping the output string into JSON format.
                        string output = abeMessageUtility.addCommand(ds.ToString(), serverEvent, "");
                        sendWebsocketMessage(output);
                    }
                }
            }
            catch (Exception e)
            {
                OnServerErrorMessage("(" + correlationID + ") Exception processing workspace update: \r\n" + e.ToString());
            }

        }


        private bool isValidWorkspaceEvent(WorkspaceUpdateEventArgs eventArgs)
        {
            string deploymentType = getDeploymentType();
            if (deploymentType == "ABEFEEDMU")
            {
                // An event is accepted when it is for this workspace or for "service", and it
                // carries a source different from this session's ID. Events without a known
                // session ID on this side are rejected. So are events with no targets.
                return eventArgs != null && !String.IsNullOrWhiteSpace(eventArgs.Workspace) &&
                        (workspaceName.Equals(eventArgs.Workspace) || eventArgs.Workspace.Equals("service")) &&
                        eventArgs.Source != null && !String.IsNullOrWhiteSpace(SessionID)
                        && !eventArgs.Source.Equals(SessionID) &&
                        eventArgs.Targets != null && eventArgs.Targets.Count > 0;
            }
            else
            {
                return eventArgs != null && !String.IsNullOrWhiteSpace(eventArgs.Workspace) &&
                        (workspaceName.Equals(eventArgs.Workspace) || eventArgs.Workspace.Equals("service")) &&
                        eventArgs.Source != null && workspace != null && !String.IsNullOrWhiteSpace(workspace.SessionID)
                        && !eventArgs.Source.Equals(workspace.SessionID) &&
                        eventArgs.Targets != null && eventArgs.Targets.Count > 0;
            }

        }


        /// <summary>
        /// Every server message is dropped once closing is set. Any failure in conversion or
        /// sending is swallowed, so a handler never throws back into its caller.
        /// </summary>
        private void handleEvent(string pMessage, string command)
        {
            try
            {
                if (!closing)
                {
                    string output = String.Empty;

                    logger.Debug(pMessage);

                    output = abeMessageUtility.messageToJSON(pMessage, command, "");
                    sendWebsocketMessage(output);

                }
            }
            catch (Exception) { }
        }

        // PUBLIC METHODS:

        // Update AMQP response route info
        public void setESBConnectionHandler(ESBConnectionHandler handler)
        {
            this.handler = handler;
        }

        // Update CorrelationID
        public void updateCorrelationID(string ID)
        {
            correlationID = ID;
        }

        /**
         * This method connects to the workspace specified in the connect string
         */
        public void connectToWorkspace(string origin)
        {
            workspace = connectToWorkspace(user, workspaceName, resourceID, origin);
        }

        //Flow for non-Resource connections
        public void ReceiveOutOfBandTcpPackets()
        {
            Boolean checkingPackets = true;
            // The loop never ends on its own because checkingPackets is never cleared. It stops
            // only when disconnectUserTCP aborts the thread that runs it.
            while (checkingPackets)
            {
                try
                {
                    string rcvdString = "";
                    // The out-of-band flag is reset before waiting, so only data that arrives
                    // after this point releases the wait.
                    aZDBServer.ResetOutOfBandData();
                    //************** Data Service Message Outband Receivess ********//
                    aZDBServer.WaitOnOutOfBandData();
                    rcvdString = aZDBServer.CommandText;
                    if (rcvdString != null)
                    {
                        string sHeader = "";
                        string sBody = "";
                        XmlDocument xmlDom = new XmlDocument();
                        xmlDom.LoadXml(rcvdString);

                        XmlNodeList headNodes = xmlDom.GetElementsByTagName("Head");
                        XmlNodeList bodyNodes = xmlDom.GetElementsByTagName("Body");
                        XmlNode firstHeadNode = xmlDom.SelectSingleNode("//Head");
                        XmlNode firstBodyNode = xmlDom.SelectSingleNode("//Body");
                        int headCount = 0;
                        int bodyCount = 0;
                        if (headNodes != null && bodyNodes != null)
                        {
                            headCount = headNodes.Count;
                            bodyCount = bodyNodes.Count;
                        }

                        // Head and Body elements are paired by position. This happens only when
                        // both exist and their counts match. Otherwise the packet is treated as a
                        // plain error, warning or status line. If it has none of those prefixes,
                        // it is ignored.
                        if (firstHeadNode != null && firstBodyNode != null && headCount == bodyCount)
                        {
                            int i = 0;
                            for (i = 0; i < headCount; i++)
                            {
                                XmlNode headNode = headNodes[i];
                                XmlNode bodyNode = bodyNodes[i];
                                sHeader = headNode.InnerText;
                                sBody = bodyNode.InnerText;
                                // Each pair goes through the same path as a COM datasheet update.
                                // That path logs, converts and forwards it, and ignores it once
                                // closing is set.
                                DSUpdateEventEventHandler(sHeader, sBody);
                            }
                        }
                        else
                        {
                            int beginInd = 0;
                            int closeInd = 0;
                            int distance;
                            string message = "";
                            string serverEvent = "";
                            // The prefixes are tried in the order Error, Warning, Status. A packet
                            // containing both "Error: " and "Status: " is therefore forwarded only
                            // as a ServerError.
                            beginInd = rcvdString.IndexOf("Error: ");
                            if (beginInd >= 0)
                            {
                                serverEvent = "ServerError";
                                // Skips the 7 characters of "Error: " so the forwarded message
                                // starts at its text. For "[Error: disk full]" with "Error: " at
                                // index 1, beginInd becomes 8 and the message is "disk full".
                                beginInd = beginInd + 7;
                            }
                            else
                            {
                                beginInd = rcvdString.IndexOf("Warning: ");
                                if (beginInd >= 0)
                                {
                                    serverEvent = "ServerWarning";
                                    // Skips the 9 characters of "Warning: ".
                                    beginInd = beginInd + 9;
                                }
                                else
                                {
                                    beginInd = rcvdString.IndexOf("Status: ");
                                    if (beginInd >= 0)
                                    {
                                        serverEvent = "ServerStatus";
                                        // Skips the 8 characters of "Status: ".
                                        beginInd = beginInd + 8;
                                    }
                                }
                            }
                            if (serverEvent != "")
                            {
                                closeInd = rcvdString.IndexOf("]");
                                distance = closeInd - beginInd;
                                // Keeps the text from just after the matched prefix up to the
                                // first "]" in the whole packet. That bracket is searched from the
                                // start of the string, not from beginInd. If it comes before the
                                // prefix, or there is none, distance is negative and Substring
                                // throws. The outer catch then drops the packet without sending
                                // anything.
                                message = rcvdString.Substring(beginInd, distance);
                                handleEvent(message, serverEvent);
                            }
                        }
                    }
                    // done with packet, enable OOB message receiving loop and wait
                    aZDBServer.SetRcvOutOfBandData();
                }
                catch (Exception)
                {
                    // A packet that cannot be read is dropped, and receiving goes on.
                    aZDBServer.SetRcvOutOfBandData();
                }
            }
        }

        //Flow for non-Resource connections
        public void SocketErrorHandler()
        {
            bool checkingError = true;
            // This loop also runs until its thread is aborted. After each reported socket error it
            // waits 30000 ms (30 s) before waiting again. That spaces out repeated inactivity
            // messages to the client.
            while (checkingError)
            {
                aZDBServer.ResetSocketError();
                aZDBServer.WaitOnSocketError();
                string message = "Session disconnected due to inactivity";
                string serverEvent = "ServerError";
                handleEvent(message, serverEvent);
                Thread.Sleep(30000);
            }
        }

        private static async Task connectToWorkspaceUsingMoniker(Globals globals, AZWorkspace workspace, string moniker)
        {
            System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Run(() =>
            {
                // The connect runs on a pool thread so that awaiting it does not block the caller.
                globals.ConnectUsingMoniker(3, moniker, 0, 0);
            });

            await task;
        }

        private async Task ConnectToWorkspaceUsingMonikerTCP(string application, string userName, string passWord,
                                                         string fQServername, string moniker)
        {
            // The return value of ConnectToWorkspace is not used.
            var returnVal = await System.Threading.Tasks.Task.Run(() => aZDBServer.ConnectToWorkspace(application, userName, passWord,
                            fQServername, moniker));
        }

        public void reportWorkspaceOpen()
        {
            var outPut = abeMessageUtility.messageToJSON("Successfully connected to workspace", "OpenWorkspace", "");
            sendWebsocketMessage(outPut);
        }

        public void CloseWorkspace()
        {
            // closing is set first, so the event handlers, handleEvent and handleMessage stop
            // forwarding to the client while shutdown runs.
            closing = true;
            string deploymentType = getDeploymentType();
            // Nothing is sent when there is no workspace. In particular, the client gets no
            // CloseWorkspace message.
            if (workspace != null)
            {
                Thread.Sleep(beforeCloseDelay);

                logger.Debug("(" + correlationID + ") Active Document: " + activeDocId + " with status: " + activeDocStatus + ".");
                // Only a document with both an ID and a status is closed. A null ID or status
                // passes this check because it is not equal to "".
                if (activeDocId != "" && activeDocStatus != "")
                {
                    logger.Debug("(" + correlationID + ") Close document called for docID: " + activeDocId);
                    closeDocument(activeDocId, activeDocStatus);
                    logger.Debug("(" + correlationID + ") Close document completed for docID: " + activeDocId);
                    Thread.Sleep(documentCloseDelay);
                }
                // Waits for the server to resume TCP listening before the first disconnect
                // attempt. The same wait is repeated between failed attempts.
                Thread.Sleep(tcpIdleDelay);
                int retryAttempt = 0;
                bool disconnectSucceeded = false;
                // At most maxDisconnectAttempts tries are made. A value of 0 or less means no
                // attempt, and the run falls through to the warning.
                while (retryAttempt++ < maxDisconnectAttempts && !disconnectSucceeded)
                {
                    // The SOLO deployments close through the COM workspace with a timeout. The
                    // others disconnect over TCP. disconnectUserTCP always reports success.
                    if (deploymentType == "ABEFEEDSOLO" || deploymentType == "ABEFEEDSOLO_PSV")
                    {
                        disconnectSucceeded = disconnectUser();
                    }
                    else
                    {
                        //AID would fail in case of web version with exception.
                        //Change it to do the same as done in ResourceABE case.
                        //Also we cannot use AID method in non-azure web connection case.
                        //This is giving exception in web connection case.
                        disconnectSucceeded = disconnectUserTCP();
                    }
                    if (!disconnectSucceeded)
                    {
                        Thread.Sleep(tcpIdleDelay);
                    }
                }
                //If we cannot disconnect user successfully by all retry attempt, just send 
                //CloseWorkspace message to the client
                if (!disconnectSucceeded)
                {
                    //Failed Close message is misleading and can points to real issue. Hence changing it to warning.
                    if (deploymentType == "ABEFEEDMU")
                    {
                        logger.Warn("(" + correlationID + ") ABE Server EXHAUSTED RETRIES trying to close: " + SessionID + " for User: " + user);
                    }
                    else
                    {
                        logger.Warn("(" + correlationID + ") ABE Server EXHAUSTED RETRIES trying to close: " + workspace.SessionID + " for User: " + user);
                    }
                }
                // The workspace is cleared whether or not the disconnect succeeded. The client is
                // still told CloseWorkspace.
                workspace = null;

                var outPut = abeMessageUtility.messageToJSON(string.Empty, "CloseWorkspace", "");
                var wsMessage = abeMessageUtility.convertResponseToWSMessage(outPut);
                // resourceID is added to the metadata so the reply can be routed to the right
                // resource on the websocket exchange.
                wsMessage.Metadata.resourceID = resourceID;

                handler.publish(websocketExchange, websocketRoute, workRoute, CorrelationID, null, abeMessageUtility.encodeBytes(wsMessage));
            }
        }

        /** Added to prevent blocking call when intermittant COM connectivity issues occur **/
        private bool disconnectUser()
        {
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                workspace.Close();
            });
            // Waits at most commandTimeout seconds, so a hung COM Close does not block shutdown.
            // On a timeout the Close task keeps running in the background and the attempt counts
            // as failed.
            if (task.Wait(TimeSpan.FromSeconds(commandTimeout)))
            {
                logger.Debug("(" + correlationID + ") ABE Server Closed workspace: " + workspace.SessionID + " for User: " + user);
                return true;
            }
            else
            {
                logger.Debug("(" + correlationID + ") ABE Server FAILED TO CLOSE workspace: " + workspace.SessionID + " for User: " + user);
                return false;
            }
        }

        private bool disconnectUserTCP()
        {
            // Aborting the receive threads is what ends their otherwise endless loops. Each thread
            // is aborted only when it exists.
            aZDBServer.Disconnect();
            //Aborting these threads closes the websocket connection to ABE-Desktop.
            //ABE-D then understands that the abe-service websocket is closed and sends
            //a close message. Which alerts the user to close and open ABE-D which they
            //can use for future sessions.
            //Without this, the close is not sent and ABE-Desktop assumes the session is
            //still alive but the service is not working.

            //Additionally added the check to make sure these threads are only aborted
            //when not null, otherwise in Web context they throw NullPointerException.
            if (outOfBandDataThread != null) 
            { 
                outOfBandDataThread.Abort();
            }
            if (socketErrorHnadlerThread != null)
            {
                socketErrorHnadlerThread.Abort();
            }
            logger.Debug("(" + correlationID + ") ABE Server Closed workspace: " + SessionID + " for User: " + user);
            return true;
        }

        private string getDeploymentType()
        {
            System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
            // The deployment type depends only on the host process name and the safety flag. Any
            // process other than ServiceAdapter or ResourceAdapter counts as SOLO.
            if (proc.ProcessName == "ServiceAdapter" || proc.ProcessName == "ResourceAdapter")
            {
                return "ABEFEEDMU";
            }
            if (isSoloSafety)
                return "ABEFEEDSOLO_PSV";
            return "ABEFEEDSOLO";
        }

        public void handleMessage(MessageInformation messageObj, string resourceID, string clientLanguage = "")
        {
            string serviceMethod = messageObj.ServiceMethod;
            if (!closing)
            {
                string message = messageObj.Message;
                string cid = messageObj.CID;
                string view = messageObj.View;

                string output = string.Empty;

                // Perform standard and custom AC based check here for all the Web Socket request.
                CheckPrivilegeResult checkACResult = AccessControlHelper.CheckPrivilege(this.user, serviceMethod, cid, this.GetAccessControl);
                // A denied request, or a request for the privilege list, is answered with the
                // check result's detail instead of running the request.
                if (checkACResult.DeniedOrPrivilegeList)
                {
                    output = checkACResult.Detail;
                }
                else
                {
                    // This is in case if exception was thrown from Service in last web socket request and
                    // it somehow left the shared object state in corrupt state
                    if (message.StartsWith("ERROR"))
                    {
                        output = abeMessageUtility.convertServiceErrorMessage(message);
                        output = abeMessageUtility.addCommand(output, serviceMethod, cid);
                        logger.Debug("(" + correlationID + ") Error message generated by ABE service: \r\n" + message);
                    }
                    else
                    {
                        //The most basic requirement for a request to be processed is that
                        // a) It's got the service method which anyways it will since if request is not from
                        // within web socket it's filtered out earlier itself.
                        // b) The Request and Service method has correct and consistent info. If it's not the web socket handler already
                        // sends the error report back to the web client.
                        StringBuilder response = this.handleRequest(messageObj);

                        output = handleResponse(messageObj, response, clientLanguage);
                    }
                }

                // closing is checked again because CloseWorkspace may have started while the
                // request was being handled. In that case the reply is dropped.
                if (!closing)
                {
                    sendWebsocketMessage(output);
                }
            }
            // Logged for every call, including calls ignored because the session is closing.
            logger.Debug("(" + correlationID + ") ABE Main Message OUT - Method: " + serviceMethod + " User: " + user);
        } // END FUNCTION - handleMessage
    }
}
