/*
 * Downloads a URL into a memory stream and reports the result to a callback: success with the body
 * rewound to its start, or failure on an exception, a status other than 200, or a 30-second timer
 * that fires first. StartRequest starts both the asynchronous response and the timer. Whichever of
 * ResponseReceived and TimeoutElapsed reaches Complete first takes and clears the callback under a
 * lock, so the later one finds null and reports nothing. StopRequest clears the callback the same
 * way before it aborts. The request, timer and callback are fields, so an instance tracks one
 * request at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Images
{
    /// <summary>
    /// Get the whole body of an url, or fail on an error, a bad status or a time-out
    /// </summary>
    public class HttpWebRequestWithTimeout
    {
        public delegate void RequestCompletedDelegate(bool success, MemoryStream result);

        const int c_timeoutMilliseconds = 30000;

        HttpWebRequest m_request;
        Timer m_timeoutTimer;
        RequestCompletedDelegate m_callback;
        object m_dummyLockObject = new object();

        public void StartRequest(string url, RequestCompletedDelegate callback)
        {
            try
            {
                m_callback = callback;
                m_request = (HttpWebRequest)WebRequest.Create(url);
                // The timer has an infinite period, so it fires at most once, 30 seconds after
                // this line.
                m_timeoutTimer = new Timer(TimeoutElapsed, null, c_timeoutMilliseconds, Timeout.Infinite);
                m_request.BeginGetResponse(ResponseReceived, null);
            }
            catch
            {
                // A failure here, for example an unparsable URL in Create, reports false
                // synchronously, before StartRequest returns.
                Complete(false, null);
            }
        }

        /// <summary>
        /// Abort the request, its callback will not be called
        /// </summary>
        public void StopRequest()
        {
            lock (m_dummyLockObject)
            {
                m_callback = null;
            }
            Abort();
        }

        void ResponseReceived(IAsyncResult asyncResult)
        {
            MemoryStream result = null;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)m_request.EndGetResponse(asyncResult))
                using (Stream responseStream = response.GetResponseStream())
                {
                    // Any other status leaves result null, and the body is not read. Complete then
                    // reports this as a failure.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = new MemoryStream();
                        responseStream.CopyTo(result);
                        result.Position = 0;
                    }
                }
            }
            catch
            {
                result = null;
            }
            // The stream, positioned at 0, goes to the callback, which then owns it. A failure
            // comes with null.
            Complete(result != null, result);
        }

        void TimeoutElapsed(object state)
        {
            // Aborting makes a pending EndGetResponse throw in ResponseReceived, and that call's
            // Complete then finds the callback already cleared.
            Abort();
            Complete(false, null);
        }

        void Abort()
        {
            try
            {
                if (m_request != null)
                    m_request.Abort();
            }
            catch
            {
            }
        }

        void Complete(bool success, MemoryStream result)
        {
            RequestCompletedDelegate callback;
            lock (m_dummyLockObject)
            {
                callback = m_callback;
                m_callback = null;
                if (m_timeoutTimer != null)
                    m_timeoutTimer.Dispose();
            }

            // The callback runs outside the lock, after the timer has been disposed.
            if (callback != null)
            {
                callback(success, result);
            }
        }
    }
}
