/*
 * Opens a workspace session on the AZ database server and sends service requests through it.
 * OpenSessionAsync connects to the business server on this machine, gets a key from the broker,
 * encrypts the password with that key and connects to the workspace, throwing on a nonzero result.
 * AsyncSendAbeAzDbRequest resends a request until a full response arrives or the attempt counter
 * reaches three.
 */
using System;
using System.DirectoryServices;
using System.Threading.Tasks;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;
using Bravilio.ixreRio.Service.ABE.ShowDatasheet;
using AZClientTools;
using Newtonsoft.Json;
using log4net;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    public partial class Session : IDisposable
    {
        /// <summary>
        /// Nothing here is awaited, so the steps run synchronously on the caller's thread, and a
        /// failed connect surfaces when the returned task is awaited.
        /// </summary>
        public async Task OpenSessionAsync(AZClientTools.Globals globals, AZClientTools.AZWorkspace workspace,
            string application, string userName, string passWord, string fQServername, string moniker)
        {
            uint connectResult = 0;
            aZDBServer.ConnecttoBusinessServer(Environment.MachineName);

            // The password is encrypted with the key from this negotiation, so encrypting must
            // follow it.
            var negoK = aZDBServer.NegotiationSessionWithBroker();
            var encpw = "";

            var pw = passWord;
            if (pw.Length == 0)
                pw = userName; //try user name as password if none specified.

            encpw = Encryption.AbeStrEncrypt(negoK, pw);

            // If encryption yields an empty string, no workspace connect is tried, and
            // connectResult stays 0.
            if (encpw.Length != 0)
                connectResult = aZDBServer.ConnectToWorkspace(application, userName, encpw, fQServername, moniker);
            // Zero counts as success. The exception message carries the user, moniker and code,
            // but not the password.
            if (connectResult != 0)
                throw new InvalidOperationException("Cannot connect " + userName + " to workspace " + moniker + ": error " + connectResult);
        }

        async Task ConnectToWorkspace(AZClientTools.Globals globals, AZClientTools.AZWorkspace workspace,
            string moniker)
        {
            try
            {
                globals.ConnectWorkspaceUsingMoniker(workspace, moniker);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task SendAzRequest(AZDataServiceCall dataServiceCall)
        {
            try
            {
                dataServiceCall.Execute(false);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        #region -=-=-=-=-=-=-=-=-=- AZDB Service/Command -=-=-=-=-=-=-=-=-=-

        public async Task AsyncSendAbeAzDbRequest(string strAZServiceType, string ServiceMethodName,
            string strCommand, bool cmdFlag)
        {
            // Cleared first so that attempts left from an earlier request don't cut this one
            // short.
            aZDBServer.ClearNumOfAttempts();
            while (true)
            {
                aZDBServer.SendRequestToAZDBServer(strAZServiceType, ServiceMethodName, strCommand, cmdFlag);

                aZDBServer.UpdateNumOfAttempts();
                int attempts = aZDBServer.GetNumOfAttempts();
                // A response counts as valid only when both texts are set. Once the counter
                // reaches 3 the loop stops without throwing, so the caller must still check the
                // texts.
                if ((aZDBServer.ResponseText != null && aZDBServer.CommandText != null) || attempts >= 3)
                    break;
                logger.Debug("invalid response try again " + attempts);
            }

            aZDBServer.ClearNumOfAttempts();
        }

        #endregion
    }
}
