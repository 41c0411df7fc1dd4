/*
 * Resource ids are read by reflection from the app assembly's designer class and matched to files
 * under the app folder's Resources directory, with a few platform ids and two platform layouts
 * added by hand; Load reads the strings, and layouts are parsed on first use and cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Util;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    /// <summary>The platform's own resource ids (android.R).</summary>
    public sealed class Resource
    {
        public sealed class Layout
        {
            public const int PreferenceCategory = 0x01090002;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
        }

        public sealed class Id
        {
            public const int Text1 = 0x01020014;
            public const int Title = 0x01020016;
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        string GetAttributeValue(string namespaceUri, string name);
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public DisplayMetrics DisplayMetrics => Device.Metrics;

        /// <summary>
        /// A missing resource throws InvalidOperationException or FileNotFoundException here, with
        /// NotFoundException only in the message; Android throws Resources.NotFoundException.
        /// </summary>
        public string GetString(int id) => AppResources.String(id);

        /// <summary>
        /// Only image files Skia can decode become drawables, so an XML drawable gives null here,
        /// whereas Android inflates it.
        /// </summary>
        public Drawable GetDrawable(int id) => Drawable.CreateFromStream(OpenRawResource(id), null);

        /// <summary>The bytes of a drawable or raw resource file.</summary>
        public Stream OpenRawResource(int id) => File.OpenRead(AppResources.File(id));
    }

    public class AssetManager : Java.Lang.Object
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            string path = Path.Combine(AppResources.Folder ?? "", "Assets", fileName);
            if (!File.Exists(path))
                throw new FileNotFoundException(fileName);
            return new AssetFileDescriptor(path);
        }
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string path)
        {
            FileDescriptor = new Java.IO.FileDescriptor { FilePath = path };
            Length = new FileInfo(path).Length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }
        /// <summary>
        /// Fixed at 0, and Close does nothing; on Android the offset locates the asset inside the
        /// package file and Close releases the descriptor.
        /// </summary>
        public long StartOffset => 0;
        public long Length { get; }

        public void Close() { }
    }
}

namespace Android.StandIn
{
    /// <summary>
    /// The app's resources: ids come from the generated ResourceConstant class in the app assembly,
    /// the files from Resources/ in the app folder (copied there by Android.Resources.targets).
    /// </summary>
    internal static class AppResources
    {
        const string DesignerType = "_Microsoft.Android.Resource.Designer.ResourceConstant";
        static readonly Dictionary<int, (string type, string name)> ById = new Dictionary<int, (string, string)>();
        static readonly Dictionary<string, int> ByName = new Dictionary<string, int>();
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        static readonly Dictionary<int, XElement> Layouts = new Dictionary<int, XElement>();

        internal static string Folder;

        static AppResources()
        {
            AddPlatform();
        }

        static void AddPlatform()
        {
            Add("layout", "android:preference_category", Android.Resource.Layout.PreferenceCategory);
            Add("layout", "android:simple_spinner_dropdown_item", Android.Resource.Layout.SimpleSpinnerDropDownItem);
            Add("id", "android:text1", Android.Resource.Id.Text1);
            Add("id", "android:title", Android.Resource.Id.Title);
            Layouts[Android.Resource.Layout.PreferenceCategory] = XElement.Parse("<TextView xmlns:android='" + XmlAttributeSet.AndroidNs + "' android:id='@android:id/title' android:layout_width='match_parent' android:layout_height='wrap_content' android:paddingLeft='16dp' android:textSize='14sp' />");
            Layouts[Android.Resource.Layout.SimpleSpinnerDropDownItem] = XElement.Parse("<TextView xmlns:android='" + XmlAttributeSet.AndroidNs + "' android:id='@android:id/text1' android:layout_width='match_parent' android:layout_height='48dp' android:paddingLeft='16dp' />");
        }

        static void Add(string type, string name, int id)
        {
            ById[id] = (type, name);
            ByName[type + "/" + name] = id;
        }

        internal static void Load(Assembly app, string folder)
        {
            ById.Clear();
            ByName.Clear();
            Strings.Clear();
            Layouts.Clear();
            AddPlatform();
            Folder = folder;
            var designer = app.GetType(DesignerType);
            if (designer != null)
            {
                foreach (var nested in designer.GetNestedTypes())
                {
                    foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                        Add(nested.Name.ToLowerInvariant(), field.Name, (int)(field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null)));
                }
            }
            // Only the default values folder is read, so locale folders such as values-fr are
            // never used, while Android picks the one for the device's configuration.
            string values = Path.Combine(folder, "Resources", "values");
            if (Directory.Exists(values))
            {
                foreach (var file in Directory.GetFiles(values, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                {
                    foreach (var s in XDocument.Load(file).Root.Elements("string"))
                        Strings[(string)s.Attribute("name")] = Unescape(s.Value);
                }
            }
        }

        static string Unescape(string value)
        {
            value = value.Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2);
            return value.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@");
        }

        static int Lookup(string type, string name)
        {
            if (ByName.TryGetValue(type + "/" + name, out int id))
                return id;
            throw new InvalidOperationException("Resources.NotFoundException: no resource " + type + "/" + name);
        }

        /// <summary>An id name ("ListView", "android:title" or "@+id/ListView") as its value.</summary>
        internal static int IdOf(string name)
        {
            if (name.StartsWith("@"))
                return Resolve(name);
            return Lookup("id", name);
        }

        internal static bool TryIdOf(string name, out int id) => ByName.TryGetValue("id/" + name, out id);

        internal static string NameOf(int id) => ById.TryGetValue(id, out var entry) ? entry.name : "0x" + id.ToString("x8");

        /// <summary>A resource reference from XML: @+id/x, @id/x, @android:id/x, @string/x, @drawable/x.</summary>
        internal static int Resolve(string reference)
        {
            string r = reference.TrimStart('@').Replace("+", "");
            bool platform = r.StartsWith("android:");
            if (platform)
                r = r.Substring("android:".Length);
            int slash = r.IndexOf('/');
            string type = r.Substring(0, slash), name = r.Substring(slash + 1);
            return Lookup(type, platform ? "android:" + name : name);
        }

        internal static string ResolveText(string text)
        {
            if (text != null && text.StartsWith("@string/"))
                return String(Resolve(text));
            return text == null ? null : Unescape(text);
        }

        internal static string String(int id)
        {
            var (type, name) = Entry(id, "string");
            return Strings.TryGetValue(name, out var value) ? value : throw new InvalidOperationException("Resources.NotFoundException: String resource ID #0x" + id.ToString("x"));
        }

        static (string type, string name) Entry(int id, string expectedType)
        {
            if (ById.TryGetValue(id, out var entry) && (expectedType == null || entry.type == expectedType))
                return entry;
            throw new InvalidOperationException("Resources.NotFoundException: Resource ID #0x" + id.ToString("x"));
        }

        /// <summary>The file of a drawable or raw resource.</summary>
        internal static string File(int id)
        {
            var (type, name) = Entry(id, null);
            string resources = Path.Combine(Folder ?? "", "Resources");
            if (Directory.Exists(resources))
            {
                // The shortest folder name wins, so drawable is searched before drawable-hdpi;
                // Android chooses the folder whose qualifiers best match the device.
                foreach (var dir in Directory.GetDirectories(resources, type + "*").OrderBy(d => d.Length))
                {
                    var file = Directory.GetFiles(dir, name + ".*").FirstOrDefault(f => Path.GetFileName(f).Split('.')[0] == name);
                    if (file != null)
                        return file;
                }
            }
            throw new FileNotFoundException("Resources.NotFoundException: File res/" + type + "/" + name + " from resource ID #0x" + id.ToString("x"));
        }

        internal static XElement Layout(int id)
        {
            if (Layouts.TryGetValue(id, out var cached))
                return cached;
            var (_, name) = Entry(id, "layout");
            string file = Path.Combine(Folder ?? "", "Resources", "layout", name + ".xml");
            if (!System.IO.File.Exists(file))
                throw new FileNotFoundException("Resources.NotFoundException: layout " + name, file);
            return Layouts[id] = XDocument.Load(file).Root;
        }

        /// <summary>A dimension in pixels (px, dp, dip, sp or a plain number), or -1 for match_parent/fill_parent and -2 for wrap_content.</summary>
        internal static int Dimension(string value, int defaultValue)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            switch (value)
            {
                case "match_parent":
                case "fill_parent":
                    return -1;
                case "wrap_content":
                    return -2;
            }
            return (int)Math.Round(DimensionF(value));
        }

        internal static float DimensionF(string value)
        {
            string unit = new string(value.SkipWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            float number = float.Parse(value.Substring(0, value.Length - unit.Length), CultureInfo.InvariantCulture);
            switch (unit)
            {
                case "dp":
                case "dip":
                    return number * Device.Metrics.Density;
                case "sp":
                    return number * Device.Metrics.ScaledDensity;
                // Other units, pt, in and mm included, are taken as pixels here; Android converts
                // those too.
                default:
                    return number;
            }
        }
    }

    internal sealed class XmlAttributeSet : IAttributeSet
    {
        internal const string AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly List<XAttribute> _attributes;

        public XmlAttributeSet(XElement element) => _attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();

        public string GetAttributeValue(string namespaceUri, string name) =>
            _attributes.FirstOrDefault(a => a.Name.LocalName == name && (namespaceUri == null || a.Name.NamespaceName == namespaceUri))?.Value;
    }

    internal static class AttributeSetExtensions
    {
        internal static string Attr(this IAttributeSet attrs, string name) => attrs?.GetAttributeValue(XmlAttributeSet.AndroidNs, name);
    }
}
