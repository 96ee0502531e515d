// Stand-ins for two small outside libraries the add-in uses: the usage-data recorder
// (MC3DotNetWrapper: mgMLState, mgMLAttribute, mgMLFacade) and the embedded browser's start-up
// (CefSharp: Cef, CefSettings, LogSeverity). Neither sends or starts anything: the recorder
// drops its records and the browser keeps only whether it is started.
using System.Collections.Generic;

namespace MC3DotNetWrapper
{
    /// <summary>A usage-data record: a state name with attributes.</summary>
    public class mgMLState
    {
        public mgMLState(string stateName) { }

        public void AddAttribute(mgMLAttribute attribute) { }
    }

    /// <summary>One named value of a usage-data record.</summary>
    public class mgMLAttribute
    {
        public mgMLAttribute(string name, string value) { }

        public mgMLAttribute(string name, int value) { }
    }

    /// <summary>Registers add-ins with the usage-data service.</summary>
    public static class mgMLFacade
    {
        private static readonly List<string> s_registered = new List<string>();

        /// <summary>Registers the add-in described by the config file; returns its id (positive).</summary>
        public static int RegisterAddIn(string upiConfigPath)
        {
            lock (s_registered)
            {
                int at = s_registered.IndexOf(upiConfigPath);
                if (at < 0)
                {
                    s_registered.Add(upiConfigPath);
                    at = s_registered.Count - 1;
                }
                return at + 1;
            }
        }
    }
}

namespace CefSharp
{
    public enum LogSeverity
    {
        Verbose = 1,
    }

    /// <summary>Start-up settings of the embedded browser.</summary>
    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public string LogFile { get; set; }
    }

    /// <summary>The embedded browser's process-wide state.</summary>
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>Starts the browser once per process: false when it is already started.</summary>
        public static bool Initialize(CefSettings settings)
        {
            if (IsInitialized)
                return false;
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
