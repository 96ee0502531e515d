using System;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace RevitModelingHost
{
    /// <summary>
    /// The page docks on the right by default.
    /// </summary>
    public partial class ESWMainPage : Page, IDockablePaneProvider
    {
        #region IDockablePaneProvider

        /// <summary>
        /// Implement IDockablePaneProvider to have the host Revit application call to setup function
        /// to initialize the panel
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // The page itself is the pane content. The pane docks right and stays hidden until
            // shown.
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState();
            data.InitialState.DockPosition = DockPosition.Right;
            data.EditorInteraction.InteractionType = EditorInteractionType.None;
            data.VisibleByDefault = false;
        }

        public void SetInitialDockingParameters(int left, int right, int top, int bottom, DockPosition position, Guid targetGuid)
        {
            // Only stores the values. Fields default to DockPosition.Right and 1 on each side.
            m_position = position;
            m_left = left;
            m_right = right;
            m_top = top;
            m_bottom = bottom;
            m_targetGuid = targetGuid;
        }
        #endregion

        #region Private Members

        DockPosition m_position = DockPosition.Right;
        int m_left = 1, m_right = 1, m_top = 1, m_bottom = 1;

        /// <summary>
        /// Stays Guid.Empty until SetInitialDockingParameters sets it.
        /// </summary>
        System.Guid m_targetGuid;

        #endregion

        #region Constructors
        
        public ESWMainPage()
        {
            // HostApp is not referenced elsewhere but this will make sure that
            // it is initialized early
            var app = PnIDModeler.ClientApp.HostApp; 

            // Now we can continue to create the user interface
            InitializeComponent();
        }

        #endregion
    }
}
