/*
 * Carries one pending asynchronous request through the handler. The constructor captures the
 * session id, the ResponseDetails queue it belongs to, the HTTP context, ASP.NET's callback, the
 * caller state and a Status that can be changed later. The request is never finished inline: it
 * stays incomplete until SetCompleted marks it and invokes the stored callback with itself.
 */
using System;
using System.Web;

namespace PRIROLOR.Util
{
    internal class GridAsynchResult : IAsyncResult
    {
        public GridAsynchResult(string SessionId, ResponseDetails RespDetails,
                                        HttpContext Clientcontext, AsyncCallback Callback, ClientStatus Status, object ExtraData)
        {
            respDetails = RespDetails;
            clientContext = Clientcontext;
            callback = Callback;
            asyncState = ExtraData;
            clientStatus = Status;
            sessionId = SessionId;
        }

        public string SessionId
        {
            get { return sessionId; }
        }

        public ResponseDetails RespDetails
        {
            get { return respDetails; }
        }

        public HttpContext ClientContext
        {
            get { return clientContext; }
        }

        public AsyncCallback Callback
        {
            get { return callback; }
        }

        public ClientStatus Status
        {
            get { return clientStatus; }
            set { clientStatus = value; }
        }

        #region IAsyncResult Members

        public object AsyncState
        {
            get
            {
                return asyncState;
            }
        }

        /// <summary>
        /// No wait handle is created, and reading this property throws, so completion can be
        /// observed only through IsCompleted or the callback.
        /// </summary>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                throw new InvalidOperationException(
                    "ASP.NET Should never use this property");
            }
        }

        /// <summary>
        /// Always false, because completion comes later from SetCompleted and never inside the
        /// begin call.
        /// </summary>
        public bool CompletedSynchronously
        {
            get
            {
                return false;
            }
        }

        public bool IsCompleted
        {
            get
            {
                return isCompleted;
            }
        }

        #endregion

        #region Async Methods

        public void BeginWaitRequest()
        {

        }

        /// <summary>
        /// Sets the flag before invoking the callback, so the callback already sees IsCompleted as
        /// true; with a null callback only the flag changes.
        /// </summary>
        internal void SetCompleted()
        {
            isCompleted = true;

            if (null != callback)
                callback(this);
        }

        #endregion

        HttpContext clientContext;
        AsyncCallback callback;
        ClientStatus clientStatus;
        ResponseDetails respDetails;
        string sessionId;

        object asyncState;
        bool isCompleted = false;
    }
}
