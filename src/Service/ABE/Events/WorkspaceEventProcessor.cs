/*
 * Collects workspace change requests, merges them per workspace, and hands each merged batch to
 * subscribers once that workspace has gone more than a second without a new request. Requests are
 * accepted only after initialize has started a 250 ms repeating timer. Each request is merged
 * under eventLock into the events and lastEvent maps through addWorkspaceEventLocked. On every
 * tick propagateEvents takes the same lock, invokes the handler for each workspace whose last
 * request is older than the buffer, then removes that workspace's entries. terminate stops the
 * timer, and Dispose also empties the maps.
 */
using System;
using System.Collections.Generic;

using System.Timers;

namespace Bravilio.ixreRio.Service.ABE.Events
{
    public class WorkspaceEventProcessor : IDisposable
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(WorkspaceEventProcessor));
        /// <summary>
        /// Tick period in milliseconds; with the one second buffer a batch is handed on roughly 1
        /// to 1.25 seconds after its last addition.
        /// </summary>
        private const int interval = 250;       //ms

        private Timer processingTimer = null;
        private ElapsedEventHandler processingEvent = null;

        private object lifecycleLock = new object();

        private bool running = false;

        /// <summary>
        /// Pending batch keyed by trimmed workspace name; lastEvent holds the time of the latest
        /// addition for the same key, and both maps are changed only while eventLock is held.
        /// </summary>
        private IDictionary<string, WorkspaceUpdateEventArgs> events = new Dictionary<string, WorkspaceUpdateEventArgs>();
        private IDictionary<string, DateTime> lastEvent = new Dictionary<string, DateTime>();
        private object eventLock = new object();

        private TimeSpan multiChangeTimeBuffer = new TimeSpan(0, 0, 1);

        private WorkspaceUpdateEventHandler updateHandler;

        private bool disposedValue = false;

        public void initialize()
        {
            lock (lifecycleLock)
            {
                // A second initialize first tears down the existing timer, so only one timer
                // drives propagateEvents.
                if (processingTimer != null) safeTerminate();
                processingTimer = new Timer();
                processingEvent = new ElapsedEventHandler(propagateEvents);
                processingTimer.Elapsed += processingEvent;
                processingTimer.Interval = interval;
                processingTimer.AutoReset = true;       //keep going until terminated
                processingTimer.Start();
                running = true;        //last.. don't accept events until we're running.
            }        
        }

        public void terminate()
        {
            lock (lifecycleLock)
            {
                if (running)
                {
                    running = false;
                    // Pending batches stay in the maps after this; if initialize is called again,
                    // the new timer delivers them.
                    safeTerminate();
                }
            }        
        }

        private void safeTerminate()
        {
            if (processingTimer != null)
            {
                processingTimer.Stop();
                processingTimer.Elapsed -= processingEvent;
                processingTimer.Dispose();
                processingTimer = null;
                processingEvent = null;
            }
        }


        /// <summary>
        /// add and remove swap the delegate with a compare-exchange loop instead of a lock, so
        /// concurrent subscriptions cannot overwrite each other.
        /// </summary>
        public event WorkspaceUpdateEventHandler updateEventHandler
        {
            add
            {
                WorkspaceUpdateEventHandler handler = updateHandler;
                WorkspaceUpdateEventHandler oldHandler;

                do
                {
                    oldHandler = handler;
                    WorkspaceUpdateEventHandler newHandler = (WorkspaceUpdateEventHandler)Delegate.Combine(oldHandler, value);
                    // CompareExchange returns the value it found; if that is not oldHandler,
                    // another thread changed the field, and the loop retries from that newer
                    // value.
                    handler = System.Threading.Interlocked.CompareExchange(ref updateHandler, newHandler, oldHandler);
                } while ((object)handler != (object)oldHandler);
            }
            remove
            {
                WorkspaceUpdateEventHandler handler = updateHandler;
                WorkspaceUpdateEventHandler oldHandler;

                do
                {
                    oldHandler = handler;
                    WorkspaceUpdateEventHandler newHandler = (WorkspaceUpdateEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref updateHandler, newHandler, oldHandler);
                } while ((object)handler != (object)oldHandler);
            }
        }

        public bool addWorkspaceEvent(string source, string workspace, string className, string oid)
        {
            bool result = false;

            lock (eventLock)
            {
                // Requests made while not running, or with a blank workspace, source or oid, are
                // dropped and return false; className is checked later in addWorkspaceEventLocked.
                if (running && !string.IsNullOrWhiteSpace(workspace) && !string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(oid))
                {
                    string _workspace = workspace.Trim();
                    string _source = source.Trim();

                    ISet<string> targets = new HashSet<string>();
                    targets.Add(oid);
                    result = addWorkspaceEventLocked(_source, _workspace, className, targets);
                }
            }

            return result;
        }

        public bool addWorkspaceEvents(string source, string workspace, IDictionary<string, ISet<string>> targets)
        {
            bool result;

            lock (eventLock)
            {
                if (running && !string.IsNullOrWhiteSpace(workspace) && !string.IsNullOrWhiteSpace(source) && targets != null && targets.Count > 0)
                {
                    string _workspace = workspace.Trim();
                    string _source = source.Trim();
                    result = true;

                    foreach (string className in targets.Keys)
                    {
                        // &= keeps processing every class and returns true only if all were
                        // accepted; for example, class "A" with oids plus class "B" with an empty
                        // set records A but returns false.
                        result &= addWorkspaceEventLocked(_source, _workspace, className, targets[className]);
                    }
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        private bool addWorkspaceEventLocked(string source, string workspace, string className, ISet<string> oids)
        {
            bool result = false;

            // A blank class name or a null or empty oid set records nothing and leaves the quiet
            // period untouched.
            if (!string.IsNullOrWhiteSpace(className) && oids != null && oids.Count > 0) {
                string _className = className.Trim();
                // The first request for a workspace creates its batch and stamps it with that
                // request's source.
                if (!events.ContainsKey(workspace))
                {
                    WorkspaceUpdateEventArgs args = new WorkspaceUpdateEventArgs();
                    args.Targets = new Dictionary<string, ISet<string>>();
                    args.Workspace = workspace;
                    args.Source = source;
                    events.Add(workspace, args);
                }

                if (!events[workspace].Targets.ContainsKey(_className))
                {
                    events[workspace].Targets.Add(_className, new HashSet<string>());
                }

                ISet<string> targetOids = events[workspace].Targets[_className];
                foreach (string oid in oids)
                {
                    // Blank oids are skipped and the rest are trimmed, so " x" and "x" collapse
                    // into one set entry; a set of only blank oids still creates the class entry
                    // and returns true.
                    if (!string.IsNullOrWhiteSpace(oid))
                    {
                        string _oid = oid.Trim();
                        targetOids.Add(_oid);
                    }
                }

                // Once requests for one workspace come from different sources, the batch's Source
                // becomes an empty string; for example, source "A" then "B" gives "".
                if (!events[workspace].Source.Equals(source))
                {
                    events[workspace].Source = "";
                }
                // Every addition restarts the quiet period, so a workspace updated every half
                // second is held back until the updates stop.
                lastEvent[workspace] = DateTime.Now;
                result = true;

                logger.Info("Request for workspace event for workspace: " + workspace + " and class: " + className + " received.");
            }

            return result;
        }

        private void propagateEvents(Object source, ElapsedEventArgs e)
        {
            DateTime now;
            ISet<string> events2Process;

            lock (eventLock)
            {
                // For example, with a last addition at 10:00:00.0, a tick at 10:00:00.9 (0.9 s)
                // skips it, and one at 10:00:01.15 (1.15 s, above 1 s) delivers it.
                now = DateTime.Now;
                events2Process = new HashSet<string>();
                foreach (KeyValuePair<string, DateTime> element in lastEvent)
                {
                    TimeSpan diff = now - element.Value;
                    if (diff > multiChangeTimeBuffer)
                    {
                        // The handler runs while eventLock is held, so callers adding requests
                        // wait until it returns; it gets the same args object that is cleared and
                        // nulled just below, so it must copy anything it keeps.
                        processEvent(element.Key);
                        // Keys are gathered and removed after the loop, because removing from
                        // lastEvent while enumerating it would throw.
                        events2Process.Add(element.Key);
                    }
                }

                foreach (string workspace in events2Process)
                {
                    if (events[workspace].Targets != null)
                    {
                        foreach (string className in events[workspace].Targets.Keys)
                        {
                            events[workspace].Targets[className].Clear();
                        }
                    }
                    events[workspace].Targets.Clear();
                    events[workspace].Targets = null;
                    events[workspace].Workspace = null;
                    events[workspace].Source = null;
                    events.Remove(workspace);
                    lastEvent.Remove(workspace);
                }
            }
        }

        private void processEvent(string workspace)
        {
            try
            {
                // With no subscriber, updateHandler is null and this call throws; the catch logs
                // it like any handler failure, and propagateEvents still drops the batch.
                updateHandler(events[workspace]);
            }
            catch (Exception err)
            {
                // The exception is logged rather than rethrown, so one failing workspace does not
                // stop the other workspaces in the same tick or the timer.
                logger.Warn("Exception during processing of a workspace event for workspace: " + workspace + " Exception: " + err.Message + "\r\n" + err.StackTrace);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call does any work; later calls find disposedValue set and return.
            if (!disposedValue) {
                if (disposing) {
                    // Stops the timer first so propagateEvents cannot touch the collections after
                    // they are nulled, and clears them under eventLock so a pass already running
                    // finishes first.
                    terminate();
                    lock (eventLock)
                    {
                        if (events != null)
                        {
                            foreach (WorkspaceUpdateEventArgs args in events.Values)
                            {
                                if (args.Targets != null) args.Targets.Clear();
                            }
                            events.Clear();
                            events = null;
                        }

                        if (lastEvent != null)
                        {
                            lastEvent.Clear();
                            lastEvent = null;
                        }
                    }
                }

                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
    }

    /// <summary>
    /// Mutable batch handed to subscribers; Targets maps each trimmed class name to the set of
    /// trimmed oids gathered for the workspace.
    /// </summary>
    public class WorkspaceUpdateEventArgs
    {
        private string workspace;
        private string source;
        private IDictionary<string, ISet<string>> targets;

        public string Workspace
        {
            get { return workspace; }
            set { workspace = value; }
        }

        public string Source
        {
            get { return source; }
            set { source = value; }
        }

        public IDictionary<string, ISet<string>> Targets
        {
            get { return targets; }
            set { targets = value; }
        }
    }
}
