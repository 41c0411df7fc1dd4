// A stand-in for the Android platform (Mono.Android / Xamarin.Android API shape), written from the
// app's callers in 001_Canvas2DRenderer and 003_EasyCockpitAndroid. It is NOT the real Mono.Android:
// it holds only the namespaces, types and members those callers use, with enough behaviour to run
// the app headless on a plain .NET runtime (activity lifecycle, layout inflation, a UI loop, dialogs,
// shared preferences, gestures, resources). Outside apps (browser, mail, maps, media) are recorded,
// not run. Android.StandIn.Device is the driver that a host or a test uses in place of a screen.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        internal object Value;

        public void Dispose() { }

        public static implicit operator Object(int value) => new Object { Value = value };

        public static explicit operator int(Object value) => (int)value.Value;
    }

    public interface ICharSequence
    {
        int Length();
    }

    public sealed class Class : Object
    {
        internal Type Type;

        public static Class FromType(Type type) => new Class { Type = type };
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => Path = path;

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public bool SetReadable(bool readable, bool ownerOnly) => true;
    }

    public class FileDescriptor : Java.Lang.Object
    {
        internal string FilePath;
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    // Base of a library's Resource designer class (001). The app's ResourceConstant is generated
    // by Android.Resources.targets.
    public class Resource
    {
    }
}

// Namespaces the app imports without using a type from them.
namespace Android.Database.Sqlite { internal static class NamespacePlaceholder { } }
namespace Android.Views.Animations { internal static class NamespacePlaceholder { } }
namespace AndroidX.Core.App { internal static class NamespacePlaceholder { } }
namespace Java.Interop { internal static class NamespacePlaceholder { } }
namespace Java.Nio.Channels.Spi { internal static class NamespacePlaceholder { } }
namespace Java.Text { internal static class NamespacePlaceholder { } }
namespace Java.Util { internal static class NamespacePlaceholder { } }
namespace Java.Util.Regex { internal static class NamespacePlaceholder { } }
