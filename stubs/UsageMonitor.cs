// Plain stand-in for the usage-analytics client that App.monitor holds: it records and sends nothing.
namespace Analytics
{
    public class UsageMonitor
    {
        public void TrackScreenView(string screenName)
        {
        }

        public void TrackAtomicFeature(string category, string feature, string value, long count)
        {
        }
    }
}
