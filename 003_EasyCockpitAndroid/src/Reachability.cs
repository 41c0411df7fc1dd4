using Android.Content;
using Android.Net;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Whether the device has a connected network, as the platform's connectivity service reports
    /// it.
    /// </summary>
    public static class Reachability
    {
        public static bool ActiveNetworkConnection(Context context)
        {
            ConnectivityManager connectivityManager = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
            return connectivityManager?.ActiveNetworkInfo?.IsConnected == true;
        }
    }
}
