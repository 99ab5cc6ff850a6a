/*
 * Tracks one outstanding request identified by a Guid, collecting response chunks in a
 * TByteBuffers. Completion is signalled through the callback, or through a ManualResetEvent when
 * no callback is given. RequestError starts at reBusy, and the re* values are bit flags combined
 * with OR.
 */
using System;

namespace SELLEVEX
{
    public class TRequest
    {
        #region Constants
        public const int reOK = 0x00;
        public const int reBusy = 0x01;
        public const int reAlreadyExists = 0x02;
        public const int reTimedOut = 0x04;
        public const int reNotFound = 0x08;
        public const int reNoResponders = 0x10;
        public const int reCancelled = 0x20;
        public const int reRequestOnIMBReaderThread = 0x40;
        #endregion

        #region Private fields
        private readonly Guid fRequestID;
        private Action<TEventEntry, TRequest> fOnResponse;
        private readonly System.Threading.ManualResetEvent fRequestComplete;
        private TByteBuffers fResponses = new TByteBuffers ();

        #endregion

        #region Public properties
        public int RequestError { get; set; } = reBusy;

        public TRequest (Guid aRequestID, Action<TEventEntry, TRequest> aOnResponse)
        {
            fRequestID = aRequestID;
            fOnResponse = aOnResponse;
            // The wait handle is created only when no callback is supplied.
            fRequestComplete = (fOnResponse == null) ? new System.Threading.ManualResetEvent (false) : null;
        }

        ~TRequest ()
        {
            // The finalizer calls Close with no event entry, so an abandoned request still fires
            // its callback or wakes its waiter.
            Close (null);
        }

        public void UnLink ()
        {
            fOnResponse = null;
            fResponses = null;
        }

        public void Close (TEventEntry aEventEntry)
        {
            // Close always ORs in reTimedOut, so a request still flagged busy reports reBusy |
            // reTimedOut = 5.
            RequestError |= reTimedOut;
            try
            {
                // The event is set before it is closed so waiters wake. Exceptions, such as from a
                // handle closed by an earlier Close, are swallowed.
                RequestComplete?.Set ();
                RequestComplete?.Close ();
            }
            catch
            {
            }
            OnResponse?.Invoke (aEventEntry, this);
            // Clears the callback so a later Close or the finalizer does not invoke it again;
            // Responses becomes null.
            UnLink ();
        }

        public void AddResponse (byte[] aResponse)
        {
            fResponses.Add (aResponse);
        }

        public Guid RequestID
        {
            get { return fRequestID; }
        }
        /// <summary>
        /// 
        /// </summary>
        public TByteBuffers Responses
        {
            get { return fResponses; }
        }

        /// <summary>
        /// 
        /// </summary>
        public Action<TEventEntry, TRequest> OnResponse
        {
            get { return fOnResponse; }
        }

        /// <summary>
        /// 
        /// </summary>
        public System.Threading.ManualResetEvent RequestComplete
        {
            get { return fRequestComplete; }
        }
        #endregion
    }
}
