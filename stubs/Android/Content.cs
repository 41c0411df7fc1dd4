/*
 * Imitates Android's Context, Intent, ContentResolver, shared preferences and PackageManager,
 * taking their answers from the Device class: files, known content Uris, a preferences XML file
 * and the app's own package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string ConnectivityService = "connectivity";

        public virtual Java.Lang.Object GetSystemService(string name) => Device.SystemService(name);

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Device.Preferences(name);

        public virtual PackageManager PackageManager => Device.PackageManagerInstance;

        public virtual string PackageName => Device.PackageName;

        public virtual ApplicationInfo ApplicationInfo => new ApplicationInfo { DataDir = Device.DataDir };

        public virtual Java.IO.File FilesDir => new Java.IO.File(Device.FilesDir);

        public virtual ContentResolver ContentResolver => Device.ResolverInstance;

        public virtual Resources Resources => Device.ResourcesInstance;

        public virtual Context ApplicationContext => Device.Application;

        public virtual AssetManager Assets => Device.AssetsInstance;

        /// <summary>An intent for one of the app's activities starts it; any other goes to an outside app and is recorded in Device.SentIntents.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.Component != null)
                Device.Post(() => Device.DoStart(intent.Component, intent, null, -1));
            else
                Device.SentIntents.Add(intent);
        }

        public void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }
    }

    public class ContextWrapper : Context
    {
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;

        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        internal System.Type Component;

        public Intent(string action) => Action = action;

        public Intent(string action, Android.Net.Uri uri) : this(action) => Data = uri;

        public Intent(Context packageContext, System.Type type) => Component = type;

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public string Package { get; private set; }
        public Bundle Extras { get; } = new Bundle();

        public Intent PutExtra(string name, string value) { Extras.Put(name, value); return this; }

        public Intent PutExtra(string name, IParcelable value) { Extras.Put(name, value); return this; }

        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) { Extras.Put(name, value); return this; }

        public string GetStringExtra(string name) => Extras.Get(name) as string;

        public Intent SetType(string type) { Type = type; return this; }

        public Intent SetPackage(string packageName) { Package = packageName; return this; }

        /// <summary>
        /// Extras are listed here by key, where Android's Intent.toString shows only "(has
        /// extras)", and cmp is the type's name rather than a package and class.
        /// </summary>
        public override string ToString()
        {
            return "Intent { act=" + Action + (Data != null ? " dat=" + Data : "") + (Type != null ? " typ=" + Type : "")
                + (Package != null ? " pkg=" + Package : "") + (Component != null ? " cmp=" + Component.Name : "")
                + (Extras.KeySet.Count > 0 ? " extras=" + string.Join(",", Extras.KeySet) : "") + " }";
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        public const string SchemeContent = "content";
        public const string SchemeFile = "file";

        /// <summary>One row with _display_name and _size for a file:// Uri or a content:// Uri the device knows; null for others.</summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var (path, name) = Resolve(uri);
            if (path == null)
                return null;
            var row = new Dictionary<string, string>
            {
                ["_display_name"] = name,
                ["_size"] = File.Exists(path) ? new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture) : null,
            };
            string[] columns = projection ?? row.Keys.ToArray();
            return new RowCursor(columns, columns.Select(c => row.TryGetValue(c, out var v) ? v : null).ToArray());
        }

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            var (path, _) = Resolve(uri);
            if (path == null)
                throw new FileNotFoundException("No content provider for " + uri);
            return new InputStreamInvoker(new FileStream(path, FileMode.Open, FileAccess.Read));
        }

        /// <summary>As Android hands a Java InputStream to .NET: it reads, but has no length and can't seek.</summary>
        sealed class InputStreamInvoker : Stream
        {
            readonly Stream _stream;

            public InputStreamInvoker(Stream stream) => _stream = stream;

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    _stream.Dispose();
                base.Dispose(disposing);
            }
        }

        static (string path, string name) Resolve(Android.Net.Uri uri)
        {
            if (uri.Scheme == SchemeFile)
                return (uri.Path, Path.GetFileName(uri.Path));
            if (uri.Scheme == SchemeContent && Device.Content.TryGetValue(uri.ToString(), out var entry))
                return entry;
            return (null, null);
        }

        sealed class RowCursor : Java.Lang.Object, ICursor
        {
            readonly string[] _columns;
            readonly string[] _values;
            int _position = -1;

            public RowCursor(string[] columns, string[] values) => (_columns, _values) = (columns, values);

            public bool MoveToFirst() => (_position = 0) == 0;

            public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);

            /// <summary>
            /// Reading before MoveToFirst or after Close throws InvalidOperationException, not
            /// Android's CursorIndexOutOfBoundsException, whose name appears only in the message.
            /// </summary>
            public string GetString(int columnIndex) => _position == 0 ? _values[columnIndex] : throw new InvalidOperationException("CursorIndexOutOfBoundsException: Index -1 requested");

            public void Close() => _position = -1;
        }
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        float GetFloat(string key, float defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        IDictionary<string, object> All { get; }
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor Clear();
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
        void Apply();
    }

    /// <summary>
    /// Preferences in Android's shared_prefs XML file. Reads see the committed map only; an editor
    /// collects changes and, at commit, applies Clear first and then the puts and removes.
    /// </summary>
    internal sealed class SharedPreferences : ISharedPreferences
    {
        readonly string _file;
        readonly Dictionary<string, object> _map = new Dictionary<string, object>();

        public SharedPreferences(string file)
        {
            _file = file;
            if (!File.Exists(file))
                return;
            // Only string, int, long, float and boolean elements are read; a set element, which
            // Android also writes for string sets, is skipped.
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                string key = (string)e.Attribute("name");
                string value = (string)e.Attribute("value");
                switch (e.Name.LocalName)
                {
                    case "string": _map[key] = e.Value; break;
                    case "int": _map[key] = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "long": _map[key] = long.Parse(value, CultureInfo.InvariantCulture); break;
                    case "float": _map[key] = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "boolean": _map[key] = bool.Parse(value); break;
                }
            }
        }

        public bool Contains(string key) => _map.ContainsKey(key);

        public string GetString(string key, string defValue) => _map.TryGetValue(key, out var v) ? (string)v : defValue;
        public int GetInt(string key, int defValue) => _map.TryGetValue(key, out var v) ? (int)v : defValue;
        public float GetFloat(string key, float defValue) => _map.TryGetValue(key, out var v) ? (float)v : defValue;
        public long GetLong(string key, long defValue) => _map.TryGetValue(key, out var v) ? (long)v : defValue;
        public bool GetBoolean(string key, bool defValue) => _map.TryGetValue(key, out var v) ? (bool)v : defValue;

        public IDictionary<string, object> All => new Dictionary<string, object>(_map);

        public ISharedPreferencesEditor Edit() => new Editor(this);

        void Save()
        {
            var root = new XElement("map");
            foreach (var pair in _map.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                switch (pair.Value)
                {
                    case string s: root.Add(new XElement("string", new XAttribute("name", pair.Key), s)); break;
                    case int i: root.Add(Typed("int", pair.Key, i.ToString(CultureInfo.InvariantCulture))); break;
                    case long l: root.Add(Typed("long", pair.Key, l.ToString(CultureInfo.InvariantCulture))); break;
                    case float f: root.Add(Typed("float", pair.Key, f.ToString("R", CultureInfo.InvariantCulture))); break;
                    case bool b: root.Add(Typed("boolean", pair.Key, b ? "true" : "false")); break;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(_file);
        }

        static XElement Typed(string type, string key, string value) => new XElement(type, new XAttribute("name", key), new XAttribute("value", value));

        sealed class Editor : ISharedPreferencesEditor
        {
            static readonly object Removed = new object();
            readonly SharedPreferences _prefs;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();
            bool _clear;

            public Editor(SharedPreferences prefs) => _prefs = prefs;

            ISharedPreferencesEditor Put(string key, object value) { _changes[key] = value ?? Removed; return this; }

            public ISharedPreferencesEditor Clear() { _clear = true; return this; }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, Removed);

            public bool Commit()
            {
                if (_clear)
                    _prefs._map.Clear();
                foreach (var change in _changes)
                {
                    if (change.Value == Removed)
                        _prefs._map.Remove(change.Key);
                    else
                        _prefs._map[change.Key] = change.Value;
                }
                _clear = false;
                _changes.Clear();
                _prefs.Save();
                return true;
            }

            /// <summary>
            /// Apply writes the file at once, as Commit does, where Android updates memory at once
            /// and writes the file in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MetaData = 128,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string DataDir { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Only the app's own package is known, and any other name throws
        /// InvalidOperationException, where Android knows every installed package and throws
        /// PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            packageName == Device.PackageName ? new PackageInfo { VersionName = Device.VersionName } : throw new InvalidOperationException("NameNotFoundException: " + packageName);
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
    }
}
