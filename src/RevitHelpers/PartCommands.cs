/*
 * Browser commands that each forward one request to a handler's static raiseNewEvent. Placing and
 * mapping share the placing handler and differ only in the flag and index they pass.
 */
using Newtonsoft.Json;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;
using System;


namespace RevitModelingHost.RevitHelpers
{
    class PlacePartCommand : BrowserCommand
    {
        public PlacePartCommand(PartInfoViewModel partInfo, int index)
        {
            PartViewModel = partInfo;
            Index = index;
        }
        public PartInfoViewModel PartViewModel { get; set; }
        public int Index { get; set; }

        public void execute()
        {
            PnIdPlacingEventHandler.raiseNewEvent(PartViewModel, true, Index);
        }
    }

    class RefreshBrowserOnLoginCommand : BrowserCommand
    {
        public RefreshBrowserOnLoginCommand()
        {
        }
        /// <summary>
        /// Carries no data, because the login refresh handler takes no arguments.
        /// </summary>
        public void execute()
        {
            RefreshBrowserOnLoginEventHandler.raiseNewEvent();
        }
    }

    class MapPartCommand : BrowserCommand
    {
        public MapPartCommand(PartInfoViewModel partInfo)
        {
            PartViewModel = partInfo;
        }
        public PartInfoViewModel PartViewModel { get; set; }
        /// <summary>
        /// Mapping passes false and an index of -1, where placing passes true and the index
        /// captured from the browser.
        /// </summary>
        public void execute()
        {
            PnIdPlacingEventHandler.raiseNewEvent(PartViewModel, false, -1);
        }
    }
}
