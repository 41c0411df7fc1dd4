using Android.Content;
using Android.OS;
using Android.Provider;
using System;
using System.Security.Cryptography;
using System.Text;

namespace EasyCockpitAndroid
{
    public class AndroidDevice
    {
        /// <summary>
        /// Derived from ANDROID_ID, so it is stable per app signing key and user on the device, and
        /// changes after a factory reset.
        /// </summary>
        public static string DeviceID(Context context)
        {
            // see: http://developer.android.com/reference/android/provider/Settings.Secure.html#ANDROID_ID

            var id = Settings.Secure.GetString(context.ContentResolver, Settings.Secure.AndroidId);
            var product = "EasyCockpit";

            // Concatente to make weird combo that is unique.  Also, if more than 
            // one user on the device, provides different ID for each.
            var id2 = Encoding.ASCII.GetBytes(product + id);

            // We want to make sure the ID is short enough to send across the socket, but also unique.
            // Calculate the MD5 checksum of the above device and return the character value in base64
            id2 = MD5.Create().ComputeHash(id2);

            // An MD5 hash is 16 bytes, so the result is always a 24-character Base64 string.
            return Convert.ToBase64String(id2);
        }

        public static string DeviceModel()
        {
            return Build.Model;
        }

        public static string OSVersion()
        {
            return Build.VERSION.Release;
        }
    }
}
