/*
 * Two browser commands that capture a part row and its index and, when executed, pass both
 * unchanged to the matching event handler's raiseNewEvent.
 */
using PnIDModeler.ViewModels;
using System;

namespace RevitModelingHost.RevitHelpers
{
    class ShowAdditionalPartsCommand : BrowserCommand
    {
        public ShowAdditionalPartsCommand(PartInfoViewModel partRow, int index)
        {
            PartRow = partRow;
            Index = index;
        }
        public PartInfoViewModel PartRow { get; set; }
        public int Index { get; set; }
        public void execute()
        {
            // Nothing is checked here; a null row or any index reaches the handler as given.
            ShowAdditionalPartsEventHandler.raiseNewEvent(PartRow, Index);
        }
    }
    class ShowEndsOfDisconnectedPartCommand : BrowserCommand
    {
        public ShowEndsOfDisconnectedPartCommand(PartInfoViewModel partRow, int index)
        {
            PartRow = partRow;
            Index = index;
        }
        public PartInfoViewModel PartRow { get; set; }
        public int Index { get; set; }
        public void execute()
        {
            ShowEndsOfDisconnectedPartEventHandler.raiseNewEvent(PartRow, Index);
        }
    }
}
