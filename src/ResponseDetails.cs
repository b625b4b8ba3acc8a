/*
 * Tracks the requests waiting on one grid control. Each request goes into a first-in, first-out
 * queue, and a dictionary keeps the newest request for each session id. The same request can
 * therefore be reached in arrival order through RemoveClient or by session through
 * GetClientToUpdate. One lock guards the queue, the dictionary and the update flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace PRIROLOR.Util
{
    internal class ResponseDetails
    {
        internal ResponseDetails(GridMultiClientControlComet GridInstance)
        {
            gridCtrlCometAjaxInstance = GridInstance;
            queueOfClientsAndStatus = new Queue<GridAsynchResult>();

            lockObj = new object();

            dictPriorityQueue = new Dictionary<string, GridAsynchResult>();
        }

        internal GridMultiClientControlComet GridCtrlAjaxInstance
        {
            get { return gridCtrlCometAjaxInstance; }
        }

        /// <summary>
        /// Setting the flag also runs MarkUpdateRequired inside the same lock; taking the same lock
        /// again is allowed because Monitor locks are re-entrant for the thread that holds them.
        /// </summary>
        internal bool UpdateRequired
        {
            get
            {
                lock (lockObj)
                {
                    return updateRequired;
                }
            }
            set
            {
                lock (lockObj)
                {
                    updateRequired = value;
                    MarkUpdateRequired();
                }
            }
        }

        /// <summary>
        /// Does nothing when the flag is false; when it is true, sets the Status of every queued
        /// request to NotUpdated. Requests already taken off the queue are not touched.
        /// </summary>
        internal void MarkUpdateRequired()
        {
            lock (lockObj)
            {
                if (updateRequired)
                {
                    foreach (GridAsynchResult item in queueOfClientsAndStatus)
                        item.Status = ClientStatus.NotUpdated;
                }
            }
        }

        /// <summary>
        /// Takes the oldest request and also drops its session's dictionary entry when that entry
        /// is this request, not a newer one from the same session. Returns null when the queue is
        /// empty.
        /// </summary>
        internal GridAsynchResult RemoveClient()
        {
            GridAsynchResult returnVal = null;
            GridAsynchResult checkIfExisting;
            lock (lockObj)
            {
                if (0 != queueOfClientsAndStatus.Count)
                {
                    returnVal = queueOfClientsAndStatus.Dequeue();
                    if (dictPriorityQueue.TryGetValue(returnVal.SessionId, out checkIfExisting) && checkIfExisting == returnVal)
                    {
                        dictPriorityQueue.Remove(returnVal.SessionId);
                    }
                }                
            }
            return returnVal;
        }

        /// <summary>
        /// A second request from the same session stays in the queue but replaces the first in the
        /// dictionary, so GetClientToUpdate returns the newest request.
        /// </summary>
        internal void AddClient(GridAsynchResult asyncResult)
        {
            GridAsynchResult checkIfExisting;
            lock (lockObj)
            {
                queueOfClientsAndStatus.Enqueue(asyncResult);
                if (dictPriorityQueue.TryGetValue(asyncResult.SessionId, out checkIfExisting))
                {
                    dictPriorityQueue.Remove(asyncResult.SessionId);
                }
                dictPriorityQueue.Add(asyncResult.SessionId, asyncResult);
            }
        }

        /// <summary>
        /// Returns null when the session has nothing pending. The request is removed only from the
        /// dictionary and stays in the queue; when RemoveClient dequeues it later, the identity
        /// check there leaves the dictionary alone.
        /// </summary>
        internal GridAsynchResult GetClientToUpdate(string SessionId)
        {
            GridAsynchResult returnVal = null;
            lock (lockObj)
            {
                if (dictPriorityQueue.TryGetValue(SessionId, out returnVal))
                {                    
                    dictPriorityQueue.Remove(SessionId);
                }
            }
            return returnVal;
        }


        GridMultiClientControlComet gridCtrlCometAjaxInstance;
        bool updateRequired;
        Queue<GridAsynchResult> queueOfClientsAndStatus;
        Dictionary<string, GridAsynchResult> dictPriorityQueue;
        object lockObj;
    }
}
