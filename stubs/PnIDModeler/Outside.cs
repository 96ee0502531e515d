// Stand-ins for two small outside libraries the add-in uses: the usage-data recorder
// (MC3DotNetWrapper: mgMLState, mgMLAttribute, mgMLFacade) and the embedded browser's start-up
// (CefSharp: Cef, CefSettings, LogSeverity). Both only keep what they are given in memory.
using System.Collections.Generic;

namespace MC3DotNetWrapper
{
    /// <summary>A usage-data record: a state name with attributes.</summary>
    public class mgMLState
    {
        private readonly List<mgMLAttribute> m_attributes = new List<mgMLAttribute>();

        public mgMLState(string stateName)
        {
            Name = stateName;
        }

        internal string Name { get; private set; }

        public void AddAttribute(mgMLAttribute attribute)
        {
            if (attribute != null)
                m_attributes.Add(attribute);
        }
    }

    /// <summary>One named value of a usage-data record.</summary>
    public class mgMLAttribute
    {
        public mgMLAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public mgMLAttribute(string name, int value)
        {
            Name = name;
            Value = value;
        }

        internal string Name { get; private set; }

        /// <summary>A string or an int, as given.</summary>
        internal object Value { get; private set; }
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

        /// <summary>The settings of the last Initialize.</summary>
        internal static CefSettings Settings { get; private set; }

        /// <summary>Starts the browser once per process: false when it is already started.</summary>
        public static bool Initialize(CefSettings settings)
        {
            if (IsInitialized)
                return false;
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
