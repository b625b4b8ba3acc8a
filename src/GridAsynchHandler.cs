/*
 * Long-polling HTTP handler that parks each request for a registered grid control until that
 * control's update event fires or a timeout picks the control anyway. Registration stores a
 * ResponseDetails per client id. It also appends the id and the control's update event at the same
 * index of two parallel lists, whose index 0 is a reinit event. A background thread, started by
 * the static constructor, waits on those events and passes the chosen control to the thread pool,
 * where a light drain or several full workers complete the pending results. When ASP.NET ends a
 * request, EndProcessRequest writes the control's XML feed for that session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
namespace PRIROLOR.Util
{
    /// <summary>
    /// GridAsynchHandler - is used to handle Comet requests made by all registered GridMultiClientControlComet Controls
    /// Key Methods - BeginProcessRequest, EndProcessRequest
    ///               ProcessUpdates - Invoked from a true thread running a while(true) loop to QueueUserWorkerThreadItem
    ///manageworkerthreadproc - While there are no client requests worker threads have to do light processing only.
    ///                       -- To do light processing set all states to true and update events
    ///                       -- When requests keep on waiting, worker threads mark updates required to true and do a full processing
    ///workerthreadproc      - remove client will wake up thread and queue will start updating.
    ///                      - Once all clients are updated it will send a signal to complete and remove all updated clients from list
    /// </summary>
    internal class GridAsynchHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Guards clientDetails, the two parallel lists and firstTimeCaller. The processing thread
        /// copies the handle list under it but waits outside it, so registration never blocks
        /// behind a wait.
        /// </summary>
        static object lockObj = new Object();
        static MultimapBK<string, ResponseDetails> clientDetails = new MultimapBK<string, ResponseDetails>();
        /// <summary>
        /// Parallel to listOfClientIds: a handle's index is the index of its control id, which is
        /// how a WaitAny result is turned back into a ResponseDetails.
        /// </summary>
        static List<WaitHandle> listOfWaitHandles = new List<WaitHandle>();
        static List<string> listOfClientIds = new List<string>();
        /// <summary>
        /// Set by RegisterControl so the processing thread wakes at index 0 and rebuilds its handle
        /// array with the new control.
        /// </summary>
        static AutoResetEvent eventToReInit = new AutoResetEvent(false);
        static bool KeepRunning;
        static Thread ProcessingThread;
        /// <summary>
        /// Session ids that have already made a first request; used only as a set, since the value
        /// repeats the key.
        /// </summary>
        static Dictionary<string, string> firstTimeCaller = new Dictionary<string, string>();
        
        static GridAsynchHandler()
        {
            // Index 0 of both lists is reserved: ProcessUpdates treats a result of 0 as a rebuild
            // request, and its round-robin starts at 1.
            listOfWaitHandles.Add(eventToReInit);
            listOfClientIds.Add("SELF");
            KeepRunning = true;
            ProcessingThread = new Thread(new ThreadStart(ProcessUpdates));
            ProcessingThread.Start();
        }

        internal static bool IsControlAlreadyRegistered(GridMultiClientControlComet gridToRegister, ref AutoResetEvent eventToUpdate)
        {
            // Returns true and hands back the registered control's UpdateEvent through the ref
            // argument; for an unknown id eventToUpdate is left as passed.
            bool rcode = false;
            ResponseDetails clientDetail;
            lock (lockObj)
            {
                clientDetail = clientDetails.GetFirstItem(gridToRegister.ClientID);
                if ((null != clientDetail))
                {
                    eventToUpdate = clientDetail.GridCtrlAjaxInstance.UpdateEvent;
                    rcode = true;
                }
            }
            return rcode;
        }

        internal static bool RegisterControl(GridMultiClientControlComet gridToRegister)
        {
            bool rcode = false;
            ResponseDetails clientDetail;
            lock (lockObj)
            {
                clientDetail = clientDetails.GetFirstItem(gridToRegister.ClientID);
                // A duplicate client id is ignored and returns false, so the lists never hold a
                // second handle for the same control.
                if (null == clientDetail)
                {
                    clientDetails.Add(gridToRegister.ClientID, new ResponseDetails(gridToRegister));
                    listOfClientIds.Add(gridToRegister.ClientID);
                    listOfWaitHandles.Add(gridToRegister.UpdateEvent);
                    eventToReInit.Set();
                    rcode = true;
                }
            }
            return rcode;
        }
        /// <summary>
        /// Loop that runs Forever. If there are wait handles
        /// </summary>
        internal static void ProcessUpdates()
        {
            int Retval = 0;
            int listIndex = 1;
            StringBuilder sbMessage = new StringBuilder();
            bool ReInitialize = false;
            WaitHandle[] waitHandles = null;
            while (KeepRunning) //Infinite loop. Just keep closing this...
            {                
                sbMessage.Length = 0;
                lock (lockObj)
                {
                    //Always first item is for restarting wait handle
                    waitHandles = new WaitHandle[listOfWaitHandles.Count];
                    int j = 0;
                    while (j < listOfWaitHandles.Count)
                    {
                        waitHandles[j] = listOfWaitHandles[j];
                        j++;
                    }
                }
                if (waitHandles.Length <= 64)
                {
                    Retval = WaitHandle.WaitAny(waitHandles, GridControlConstants.WAIT_TIMEOUT, false);
                }
                else //WaitAny takes at most 64 handles: wait on 64 at a time, in turn, until one is set or the timeout passes
                {
                    Retval = WaitHandle.WaitTimeout;
                    DateTime waitEnd = DateTime.Now.AddMilliseconds(GridControlConstants.WAIT_TIMEOUT);
                    for (int first = 0; Retval == WaitHandle.WaitTimeout && DateTime.Now < waitEnd; first = (first + 64 < waitHandles.Length) ? first + 64 : 0)
                    {
                        // Each slice waits only 10 ms, and Retval is relative to the slice, so
                        // adding first maps it back. Example: 130 handles give slices starting at
                        // 0, 64 and 128, then first wraps to 0; handle 5 of the slice at 64 yields
                        // 69.
                        Retval = WaitHandle.WaitAny(waitHandles.Skip(first).Take(64).ToArray(), 10, false);
                        if (Retval != WaitHandle.WaitTimeout)
                        {
                            Retval += first;
                        }
                    }
                }
                
                //Handle Timeout
                if (Retval == WaitHandle.WaitTimeout)
                {
                    // Only the reinit handle exists, so there is no control to visit.
                    if (waitHandles.Length <= 1)
                    {
                        continue;
                    }
                    // On timeout, controls are visited round-robin from index 1. Example: with 3
                    // handles, successive timeouts pick 1, then 2; listIndex then reaches 3 and
                    // wraps, so the next pick is 1 again.
                    Retval = listIndex;
                    listIndex++;
                    if (listIndex >= waitHandles.Length)
                    {
                        listIndex = 1;
                    }
                    // A timed-out pick forces a full update below, so the picked control is
                    // processed even when its event never fired.
                    ReInitialize = true;
                }
                // 0 can only come from eventToReInit, since a timeout pick is at least 1; looping
                // rebuilds the handle array.
                if (Retval == 0) //Request to reinitiate thread...
                {
                    continue;
                }
                ResponseDetails respObj;
                lock (lockObj)
                {
                    // Retval indexes the copied array; both lists only grow in this code, so the
                    // same index is valid in listOfClientIds.
                    respObj = clientDetails.GetFirstItem(listOfClientIds[Retval]);
                }
                if (ReInitialize)
                {
                    // Marking plus the flag make ManageWorkerThreadProc take the full path;
                    // ReInitialize is cleared so a later signalled pick is not forced.
                    respObj.MarkUpdateRequired();
                    ReInitialize = false;
                    respObj.UpdateRequired = true;
                }
                ThreadPool.QueueUserWorkItem(new WaitCallback (ManageWorkerThreadProc), respObj);
            }            
        }

        public static void ManageWorkerThreadProc(object ThreadParam)
        {
            ResponseDetails respDetails = (ResponseDetails)ThreadParam;

            // A full update queues NUMBER_OF_THREADS WorkerThreadProc items on the same
            // ResponseDetails. The flag is cleared first, so a second dispatch before they finish
            // takes the light path.
            if (respDetails.UpdateRequired)
            {
                respDetails.UpdateRequired = false;
                for (int i = 0; i < GridControlConstants.NUMBER_OF_THREADS; i++)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(GridAsynchHandler.WorkerThreadProc), respDetails);
                }
            }
            else //light work stage
            {                
                ThreadPool.QueueUserWorkItem(new WaitCallback(GridAsynchHandler.WorkerThreadProcLight), respDetails);
            }
        }

        public static void WorkerThreadProcLight(object ThreadParam)
        {
            ResponseDetails respDetails = (ResponseDetails)ThreadParam;
            // Drains the session ids listed by the control until GetNextAndRemoveClient returns
            // null. The parked result of each is completed, and a session with no result or a
            // completed one is skipped.
            string sessionId = respDetails.GridCtrlAjaxInstance.GetNextAndRemoveClient();
            while (null != sessionId)
            {
                GridAsynchResult asynchResult = respDetails.GetClientToUpdate(sessionId);
                if (asynchResult != null)
                {
                    if (!asynchResult.IsCompleted)
                    {
                        asynchResult.SetCompleted();
                    }
                }
                sessionId = respDetails.GridCtrlAjaxInstance.GetNextAndRemoveClient();
            }
        }

        public static void WorkerThreadProc(object ThreadParam)
        {
            ResponseDetails respDetails = (ResponseDetails)ThreadParam;
            while (true)
            {
                // Each pass takes one parked result out; null means none are left and ends this
                // worker.
                GridAsynchResult asynchResult = respDetails.RemoveClient();
                if (asynchResult == null)
                {
                    respDetails.UpdateRequired = false;
                    return;
                }
                else
                {
                    //Reset update required & add client again...
                    if (asynchResult.Status == ClientStatus.Updated)
                    {
                        respDetails.UpdateRequired = false;
                        respDetails.AddClient(asynchResult);
                        return;
                    }
                    // Skips a result that is already completed.
                    if (!asynchResult.IsCompleted)
                    {
                        asynchResult.SetCompleted();
                    }
                }
            }
        }
        #region IHttpAsyncHandler Interface methods
        public IAsyncResult BeginProcessRequest(HttpContext Context, AsyncCallback Callback, object ExtraData)
        { 
            // The query string is read by position, whatever its keys: the first value is the
            // control id and the second the session id.
            string controlId = Context.ApplicationInstance.Request.QueryString[0];
            string sessionId = Context.ApplicationInstance.Request.QueryString[1];
            ResponseDetails respDetails = clientDetails.GetFirstItem(controlId);
            // Every new request starts as Updated and is parked on the control's ResponseDetails
            // until a worker completes it.
            GridAsynchResult asynchResult = new GridAsynchResult (sessionId, respDetails, Context, Callback, ClientStatus.Updated, ExtraData);
            respDetails.AddClient (asynchResult);
            string tmpval;
            lock (lockObj)
            {
                // A session id seen for the first time is added to the control's client list and a
                // light worker is queued. That lets this first request be completed without
                // waiting for the processing thread.
                if (!firstTimeCaller.TryGetValue(sessionId, out tmpval))
                {
                    firstTimeCaller.Add(sessionId, sessionId);
                    respDetails.GridCtrlAjaxInstance.AddClient(sessionId);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(GridAsynchHandler.WorkerThreadProcLight), respDetails);
                }
            }
            return asynchResult;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            // Process the result if the result object is not null
            try {
                GridAsynchResult asynchResult = (GridAsynchResult)result;
                lock (lockObj)
                {
                    // Writing happens under lockObj, so feed generation is serialized with
                    // registration and the other locked sections.
                    asynchResult.ClientContext.Response.ContentType = "text/xml";
                    asynchResult.ClientContext.Response.Write(asynchResult.RespDetails.GridCtrlAjaxInstance.GetXmlFeed(asynchResult.SessionId));
                }
            } catch (Exception) {}
        }

        /// <summary>
        /// The synchronous entry point does nothing; requests are served through
        /// BeginProcessRequest and EndProcessRequest.
        /// </summary>
        public void ProcessRequest(HttpContext Context)
        {
        }
        
        public bool IsReusable
        {
            // All state is static and the handler has no instance fields, so one instance may
            // serve many requests.
            get { return true; }
        }
#endregion
    }

    /// <summary>
    /// Updated is the status every request gets in BeginProcessRequest, and WorkerThreadProc stops
    /// and re-adds a result that has it.
    /// </summary>
    internal enum ClientStatus { Updated, NotUpdated }
}
