/*
 * Small Android and AndroidX classes that take their answers from Device (network, GPS, storage,
 * Android id, provider authority) and record there the sounds started, files scanned and content
 * Uris made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.StandIn;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _map = new Dictionary<string, object>();

        internal void Put(string key, object value) => _map[key] = value;

        public object Get(string key) => _map.TryGetValue(key, out var value) ? value : null;

        public ICollection<string> KeySet => _map.Keys;

        public bool ContainsKey(string key) => _map.ContainsKey(key);

        public void PutCharSequence(string key, string value) => Put(key, value);
        public string GetCharSequence(string key) => Get(key) as string;
        public void PutByteArray(string key, byte[] value) => Put(key, value);
        public byte[] GetByteArray(string key) => Get(key) as byte[];
        public void PutBoolean(string key, bool value) => Put(key, value);
        public bool GetBoolean(string key) => Get(key) is bool b && b;
        public void PutInt(string key, int value) => Put(key, value);
        public int GetInt(string key) => Get(key) is int i ? i : 0;
    }

    public enum BuildVersionCodes
    {
        N = 24,
        Tiramisu = 33,
    }

    public static class Build
    {
        /// <summary>
        /// Fixed values: this stub always reports the same model and SDK level, while Android
        /// reports those of the device.
        /// </summary>
        public static string Model => "StandIn Device";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";

        public static string ExternalStorageState => Device.ExternalStorageState;

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.ExternalStorageDir);
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        string _text;

        /// <summary>scheme:[//authority]path[?query][#fragment]; an opaque Uri (no '/' after the scheme) has no path.</summary>
        public static Uri Parse(string uriString)
        {
            var uri = new Uri { _text = uriString };
            string rest = uriString;
            int colon = rest.IndexOf(':');
            int firstSlash = rest.IndexOf('/');
            if (colon > 0 && (firstSlash < 0 || colon < firstSlash))
            {
                uri.Scheme = rest.Substring(0, colon);
                rest = rest.Substring(colon + 1);
            }
            int hash = rest.IndexOf('#');
            if (hash >= 0)
                rest = rest.Substring(0, hash);
            if (uri.Scheme != null && !rest.StartsWith("/"))
                return uri;
            int question = rest.IndexOf('?');
            if (question >= 0)
                rest = rest.Substring(0, question);
            if (rest.StartsWith("//"))
            {
                int end = rest.IndexOf('/', 2);
                rest = end < 0 ? "" : rest.Substring(end);
            }
            uri.EncodedPath = rest;
            return uri;
        }

        public string Scheme { get; private set; }
        public string EncodedPath { get; private set; }
        public string Path => EncodedPath == null ? null : System.Uri.UnescapeDataString(EncodedPath);

        public IList<string> PathSegments =>
            (EncodedPath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();

        public override string ToString() => _text;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>The active network, or null when Device.NetworkConnected is false.</summary>
        public NetworkInfo ActiveNetworkInfo => Device.NetworkConnected ? new NetworkInfo() : null;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        /// <summary>
        /// Always true here; Android's NetworkInfo reports whether that network is actually
        /// connected.
        /// </summary>
        public bool IsConnected => true;
    }
}

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Android.OS.Bundle extras);
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public float Speed { get; set; }
        public float Bearing { get; set; }
        public float Accuracy { get; set; }
    }

    /// <summary>Keeps the listeners given to RequestLocationUpdates; Device.DeliverLocation hands them fixes.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        internal readonly List<ILocationListener> Listeners = new List<ILocationListener>();

        /// <summary>
        /// provider, minTime and minDistance are ignored here; Android uses minTime and minDistance
        /// to limit how often updates arrive.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            if (!Listeners.Contains(listener))
                Listeners.Add(listener);
        }

        public bool IsProviderEnabled(string provider) => provider == GpsProvider && Device.GpsEnabled;
    }
}

namespace Android.Media
{
    /// <summary>Plays nothing: Start records the asset in Device.SoundsPlayed.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        string _source;

        public bool IsPlaying { get; private set; }

        /// <summary>
        /// offset and length are ignored, so the whole file is the source; Android plays only that
        /// range.
        /// </summary>
        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length) => _source = fd.FilePath;

        public void Prepare() { }

        public void SetVolume(float leftVolume, float rightVolume) { }

        public void Start()
        {
            IsPlaying = true;
            Device.SoundsPlayed.Add(Path.GetFileName(_source));
        }

        public void Stop() => IsPlaying = false;

        public void Reset() => (IsPlaying, _source) = (false, null);

        public void Release() => Reset();
    }

    public class MediaScannerConnection : Java.Lang.Object
    {
        /// <summary>
        /// callback is never called here, while Android calls onScanCompleted for each scanned
        /// path.
        /// </summary>
        public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback) => Device.ScannedFiles.AddRange(paths);

        public interface IOnScanCompletedListener
        {
        }
    }
}

namespace Android.Provider
{
    public sealed class Settings
    {
        public sealed class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? Device.AndroidId : null;
        }
    }
}

namespace AndroidX.Core.Content
{
    public class ContextCompat
    {
        /// <summary>
        /// Always Granted here, whatever the permission; Android answers from the permissions the
        /// app holds.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
    }

    public class FileProvider
    {
        /// <summary>A content:// Uri of the app's provider for a file; the authority must be the one in the manifest.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            if (Device.FileProviderAuthority != null && authority != Device.FileProviderAuthority)
                throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            string path = file.AbsolutePath;
            string root = Device.FilesDir;
            string name = path.StartsWith(root + System.IO.Path.DirectorySeparatorChar)
                ? "files/" + path.Substring(root.Length + 1).Replace(System.IO.Path.DirectorySeparatorChar, '/')
                : "root" + path.Replace(System.IO.Path.DirectorySeparatorChar, '/');
            var uri = Android.Net.Uri.Parse("content://" + authority + "/" + string.Join("/", name.Split('/').Select(System.Uri.EscapeDataString)));
            Device.Content[uri.ToString()] = (path, System.IO.Path.GetFileName(path));
            return uri;
        }
    }
}
