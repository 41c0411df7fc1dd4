using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;

namespace EasyCockpit.Tests
{
    /// <summary>
    /// The app run by the host on a device of its own: each one gets a fresh load of the app and
    /// the stand-in (as a new process would), and is driven with the host's commands.
    /// </summary>
    public sealed class HostApp : IDisposable
    {
        private readonly object _session;
        private readonly AssemblyLoadContext _context;
        private readonly MethodInfo _execute;

        public string DeviceFolder { get; }
        public string Screen { get; private set; }

        public HostApp(string deviceFolder = null, params string[] options)
        {
            DeviceFolder = deviceFolder ?? Directory.CreateTempSubdirectory("easycockpit-device").FullName;
            var context = _context = new AppLoadContext();
            Type session = context.LoadFromAssemblyName(new AssemblyName("Host")).GetType("EasyCockpit.Host.Session");
            _session = Create(session, new[] { "--device", DeviceFolder }.Concat(options).ToArray());
            _execute = session.GetMethod("Execute");
            Screen = (string)session.GetMethod("Screen").Invoke(_session, null);
        }

        private static object Create(Type session, string[] args)
        {
            try
            {
                return Activator.CreateInstance(session, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Runs one host command and returns the screen after it.
        /// </summary>
        public string Do(string command)
        {
            try
            {
                return Screen = (string)_execute.Invoke(_session, new object[] { command });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// The text of a view in the current screen, e.g. Text("ItemDataText2").
        /// </summary>
        public string Text(string id)
        {
            string line = Screen.Split('\n').FirstOrDefault(l => l.Contains("#" + id + " "));
            return line == null ? null : line.Substring(line.IndexOf('"') + 1, line.LastIndexOf('"') - line.IndexOf('"') - 1);
        }

        /// <summary>
        /// A type of this run's load of the app or the stand-in, for what no screen shows or reaches,
        /// e.g. TypeOf("Android.StandIn.Device").
        /// </summary>
        public Type TypeOf(string name)
        {
            return _context.Assemblies.Select(a => a.GetType(name)).First(t => t != null);
        }

        /// <summary>
        /// The number of the first list row on the screen that holds this text.
        /// </summary>
        public static int Row(string screen, string text)
        {
            Match row = Regex.Matches(screen, @"row (\d+): (.*)").FirstOrDefault(m => m.Groups[2].Value.Contains(text));
            Xunit.Assert.True(row != null, "no row " + text + " in\n" + screen);
            return int.Parse(row.Groups[1].Value);
        }

        public void Dispose()
        {
            ((IDisposable)_session).Dispose();
        }

        private class AppLoadContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) && name.Name != "xunit.core" ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
