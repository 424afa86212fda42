/*
 * Holds one shared usage monitor for the app and reads the running assembly's version number.
 */
using System;
using System.Reflection;

namespace tomoto
{
    public partial class App
    {
        public static Analytics.UsageMonitor monitor = new Analytics.UsageMonitor();

        public static Version getRunningVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
