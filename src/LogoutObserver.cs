using Autodesk.Revit.SSONET;
using RevitModelingHost.RevitHelpers;

namespace RevitModelingHost
{
    /// <summary>
    /// Sign-in observer registered in OnStartup: a login or logout refreshes the browser.
    /// </summary>
    class LogoutObserver : IAdWebServicesObserver
    {
        private static LogoutObserver _instance;

        public static LogoutObserver GetInstance()
        {
            if (_instance == null)
            {
                _instance = new LogoutObserver();
            }
            return _instance;
        }

        public void OnLoginStateChanged(bool isLoggedIn)
        {
            BrowserCommandRouter.push(new RefreshBrowserOnLoginCommand());
        }
    }
}
