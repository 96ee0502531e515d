/*
 * Owns one lazily created pool of 100 external event handlers and hands each request to them in
 * turn. RegisterHandlers must fill the pool before the first RaiseEvent, because the slot lookup
 * indexes the list directly. Destroy disposes every handler's event and empties the list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

using RevitModelingHost.RevitHelpers;
using RevitModelingHost.Resources;
using PnIDModeler.ViewModels;

namespace RevitModelingHost.RevitHelpers
{
    public class PnIDExternalEventHandlerManager
    {
        const int HandlerPoolCount = 100;

        int m_curIndex;
        List<ExternalEventHandler> m_pool;
        private static PnIDExternalEventHandlerManager _instance;

        protected PnIDExternalEventHandlerManager()
        {
            m_pool = new List<ExternalEventHandler>(HandlerPoolCount);
        }
        
        public void RegisterHandlers()
        {
            for (int i = 0; i < HandlerPoolCount; ++i)
            {
                m_pool.Add(new ExternalEventHandler());
            }
        }

        public void Destroy()
        {
            foreach (ExternalEventHandler e in m_pool)
            {
                e.Destroy();
            }
            m_pool.Clear();
        }
        
        /// <summary>
        /// A request is refused with false when there is no active document, the document is in
        /// failure mode, or the next slot's handler is still busy.
        /// </summary>
        public bool RaiseEvent(IExternalEventWorker theWorker)
        {
            Document doc = GlobalInfo.getActiveDocument();

            if (doc == null)
            {
                return false;
            }

            if (BrowserUtility.IsInFailureMode(doc))
            {
                return false;
            }

            ExternalEventHandler handler = FindUsableHandler();
            if (handler == null)
            {
                return false;
            }

            // The index advances before the raise, so even a rejected raise moves on to the next
            // slot. Example: with m_curIndex at 99, slot 0 is checked and used, and the index
            // becomes 0.
            m_curIndex = (m_curIndex + 1) % HandlerPoolCount;
            return handler.RaiseEvent(theWorker);
        }

        private ExternalEventHandler FindUsableHandler()
        {
            // Only the single next slot is tried; if its handler is busy, the request fails
            // without searching the rest of the pool.
            int index = (m_curIndex + 1) % HandlerPoolCount;
            return m_pool[index].InUse ? null : m_pool[index];
        }

        public static PnIDExternalEventHandlerManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PnIDExternalEventHandlerManager();
                }
                return _instance;
            }
        }
    }
}
