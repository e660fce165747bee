// Plain stand-in for Selriza.Net.Analytics.BaseAPI, the usage-tracking client (a tracking service
// that is not rebuilt here): Track accepts a hit and sends nothing.
namespace Selriza.Net.Analytics
{
    public static class BaseAPI
    {
        public enum HitType
        {
            Event
        }

        public static void Track(HitType type, string category, string action, string label, string trackingid, int value)
        {
        }
    }
}
