using System;
using System.Runtime.InteropServices;

namespace Bravilio.ixreRio.ABE.Resource.Utilities
    {
    /// <summary>
    /// Header structure for BusinessServerNetwork Messages, laid out byte for byte as pushback
    /// writes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OhMessageHeader
        {
        /// <summary>
        /// Pack = 1 removes padding, so the header is 1 + 4 + 2 + 1 = 8 bytes with jobType first.
        /// </summary>
        public JobType jobType;
        public UInt32 seqNum;
        public UInt16 compression;
        public Byte elemsCount;

        /// <summary>
        /// Type of job to be performed
        /// </summary>
        public enum JobType : Byte
            {
            /// <summary>
            /// Implicit members count up from the last explicit value, so Version is 11 and
            /// NegotiateSession is 29. Inserting a member shifts the codes after it. Every value
            /// must fit in a Byte.
            /// </summary>
            Job_AZBrkReq_ConnectToWorkspace =10,    // Connect to AZBroker Workspace
            Job_AZBrkReq_Version,       // Get broker version or for backward compatibility
            Job_AZBrkReq_URLToMoniker,  // Get moniker based on url provided
            Job_AZBrkReq_ListWorkspace=20,          // List workspaces
            Job_AZBrkReq_ListProjects,              // List projects
            Job_AZBrkReq_ListLibraries,             // List Libraries
            Job_AZBrkReq_ListDataServers,           // List connected Data Server
            Job_AZBrkReq_RegisterServer,            // Register as new DataServer. 
            Job_AZBrkReq_DeregisterServer,  // DEREGISTER as DataServer
            Job_AZBrkReq_CreateWorkspace,           // Create Workspace
            Job_AZBrkReq_RenameWorkspace,           // Rename Workspace
            Job_AZBrkReq_DeleteWorkspace,           // Delete Workspace
            Job_AZBrkReq_NegotiateSession,          // Negotiate session
            Job_AZSendQuery=50,
            Job_AZMessages=60,
            Job_AZResponse=70
            };
        }
    }
