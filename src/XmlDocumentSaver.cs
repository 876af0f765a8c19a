using System;
using System.Threading;
using System.Xml;

using ACE_LOG_Foundation = PRIRETIA.ACE.LOG.Foundation;

namespace PRIRETIA.ACE.APM.Server
{
    /// <summary>
    /// Writes a document to its file once a wait has passed with no further request, so that a burst of
    /// changes gives one write. The write holds the lock that the document's writers take. A save still
    /// waiting when the process exits is written then.
    /// </summary>
    internal sealed class XmlDocumentSaver
    {
        #region Fields
            private XmlDocument Document_ = null;
            private object LockObject_ = null;
            private string FileLocation_ = null;
            private int WaitMilliseconds_ = 0;
            private Timer Timer_ = null;
            private bool Pending_ = false;
        #endregion Fields

        public XmlDocumentSaver(XmlDocument document, object lockObject, string fileLocation, int waitMilliseconds)
        {
            Document_ = document;
            LockObject_ = lockObject;
            FileLocation_ = fileLocation;
            WaitMilliseconds_ = waitMilliseconds;
            Timer_ = new Timer(new TimerCallback(Save), null, Timeout.Infinite, Timeout.Infinite);
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                if (Pending_)
                {
                    Save(null);
                }
            };
        }

        /// <summary>
        /// Asks for a save and returns at once; each call starts the wait again.
        /// </summary>
        public void StoreXmlDoc()
        {
            Pending_ = true;
            Timer_.Change(WaitMilliseconds_, Timeout.Infinite);
        }

        private void Save(object state)
        {
            try
            {
                lock (LockObject_)
                {
                    Pending_ = false;
                    Document_.Save(FileLocation_);
                }
            }
            catch (Exception e)
            {
                ACE_LOG_Foundation.LogMessages.Exception(e, "Saving " + FileLocation_);
            }
        }
    }
}
