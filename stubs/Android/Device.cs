// The driver of the stand-in device: what a host program or a test uses in place of a screen and a
// finger. Call it from one thread; that thread is the app's UI thread while it runs the loop
// (RunPending, Wait and the input methods, which all run the loop after acting).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;
using Android.Net;
using Android.Util;
using Android.Views;
using Android.Widget;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Android.StandIn
{
    public static class Device
    {
        // ---- device folder, screen and app ----

        public static string DeviceFolder { get; private set; }
        public static string DataDir { get; private set; }
        public static string FilesDir { get; private set; }
        public static string PrefsDir { get; private set; }
        public static string ExternalStorageDir { get; private set; }
        public static DisplayMetrics Metrics { get; private set; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 2.625f, ScaledDensity = 2.625f };

        public static Assembly AppAssembly { get; private set; }
        public static string AppFolder { get; private set; }
        public static string PackageName { get; private set; } = "app";
        public static string VersionName { get; private set; } = "1.0";
        public static string FileProviderAuthority { get; private set; }

        public static string ExternalStorageState { get; set; } = "mounted";
        public static string AndroidId { get; set; } = "5f3c9a1b7e2d4c60";
        public static bool NetworkConnected { get; set; } = true;
        public static bool GpsEnabled { get; set; } = true;

        // What the app asked of the outside world.
        public static List<Intent> SentIntents { get; } = new List<Intent>();
        public static List<string> SoundsPlayed { get; } = new List<string>();
        public static List<string> ScannedFiles { get; } = new List<string>();

        public static Android.App.Application Application { get; internal set; }

        /// <summary>Makes the device folder (data/files, data/shared_prefs, external) and sets the screen. Ends a running app and resets the device.</summary>
        public static void Setup(string deviceFolder, int widthPixels = 1080, int heightPixels = 1920, float density = 2.625f, float scaledDensity = 0)
        {
            Shutdown();
            DeviceFolder = Path.GetFullPath(deviceFolder);
            DataDir = Path.Combine(DeviceFolder, "data");
            FilesDir = Path.Combine(DataDir, "files");
            PrefsDir = Path.Combine(DataDir, "shared_prefs");
            ExternalStorageDir = Path.Combine(DeviceFolder, "external");
            foreach (var dir in new[] { DataDir, FilesDir, PrefsDir, ExternalStorageDir })
                Directory.CreateDirectory(dir);
            Metrics = new DisplayMetrics { WidthPixels = widthPixels, HeightPixels = heightPixels, Density = density, ScaledDensity = scaledDensity > 0 ? scaledDensity : density };
            Prefs.Clear();
            Content.Clear();
            SentIntents.Clear();
            SoundsPlayed.Clear();
            ScannedFiles.Clear();
            LocationManagerInstance = new LocationManager();
            Application = null;
        }

        /// <summary>Ends the app: pauses and destroys every activity (top first), closes the dialogs and drops queued work.</summary>
        public static void Shutdown()
        {
            EnterUiThread();
            for (var top = CurrentActivity; top != null; top = CurrentActivity)
            {
                Activities.Remove(top);
                top.PerformPause();
                top.PerformDestroy();
            }
            OpenDialogs.Clear();
            lock (Gate)
                _work.Clear();
            _layoutRequested = _drawRequested = false;
        }

        /// <summary>Registers the app: its assembly and the folder holding Resources/, Assets/ and Properties/AndroidManifest.xml (default: the assembly's folder).</summary>
        public static void LoadApp(Assembly app, string appFolder = null)
        {
            AppAssembly = app;
            AppFolder = Path.GetFullPath(appFolder ?? Path.GetDirectoryName(app.Location));
            AppResources.Load(app, AppFolder);
            PackageName = app.GetName().Name;
            string manifest = Path.Combine(AppFolder, "Properties", "AndroidManifest.xml");
            if (!File.Exists(manifest))
                return;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var root = XDocument.Load(manifest).Root;
            PackageName = (string)root.Attribute("package") ?? PackageName;
            VersionName = (string)root.Attribute(android + "versionName") ?? VersionName;
            FileProviderAuthority = root.Descendants("provider").Select(p => (string)p.Attribute(android + "authorities")).FirstOrDefault();
        }

        /// <summary>Creates the app's Application (the class marked [Application], else its one Application subclass) and runs its OnCreate.</summary>
        public static Android.App.Application CreateApplication()
        {
            EnterUiThread();
            var types = AppTypes().Where(t => typeof(Android.App.Application).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            Type type = types.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null) ?? types.FirstOrDefault() ?? typeof(Android.App.Application);
            var handleCtor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null);
            var app = Unwrapped(() => handleCtor != null
                ? (Android.App.Application)handleCtor.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer })
                : (Android.App.Application)Activator.CreateInstance(type, true));
            app.OnCreate();
            return app;
        }

        /// <summary>Creates the Application when needed and starts the activity marked [Activity(MainLauncher = true)].</summary>
        public static Activity Launch()
        {
            if (Application == null)
                CreateApplication();
            return StartActivity(AppTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("No activity is marked [Activity(MainLauncher = true)]."));
        }

        /// <summary>Starts an activity as a launcher or another app would (no caller); runs the loop and returns the top activity.</summary>
        public static Activity StartActivity(Type activityType, Intent intent = null)
        {
            intent ??= new Intent(Application, activityType);
            intent.Component = activityType;
            Act(() => Post(() => DoStart(activityType, intent, null, -1)));
            return CurrentActivity;
        }

        /// <summary>Opens a file with the app as a file manager would: a VIEW intent with a file:// (or content://) Uri to the activity whose intent filter takes it.</summary>
        public static Activity OpenWithApp(string filePath, bool asContentUri = false, string displayName = null)
        {
            filePath = Path.GetFullPath(filePath);
            displayName ??= Path.GetFileName(filePath);
            var uri = asContentUri ? ContentUriFor(filePath, displayName) : Android.Net.Uri.Parse(new System.Uri(filePath).AbsoluteUri);
            // Android's glob patterns, as written in C# source, carry doubled escapes: they are dropped and '.' matches any character.
            Type type = AppTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttributes<IntentFilterAttribute>().Any(f =>
                f.Actions.Contains(Intent.ActionView) && f.DataScheme == uri.Scheme
                && (f.DataPathPattern == null || Regex.IsMatch(asContentUri ? displayName : uri.Path, "^" + f.DataPathPattern.Replace("\\", "") + "$", RegexOptions.IgnoreCase))));
            return StartActivity(type ?? throw new InvalidOperationException("No activity of the app takes " + uri), new Intent(Intent.ActionView, uri));
        }

        /// <summary>A content:// Uri (as a documents provider gives) for a file, with the display name the resolver reports.</summary>
        public static Android.Net.Uri ContentUriFor(string filePath, string displayName = null)
        {
            var uri = Android.Net.Uri.Parse("content://com.android.providers.downloads.documents/document/" + (Content.Count + 1));
            Content[uri.ToString()] = (Path.GetFullPath(filePath), displayName ?? Path.GetFileName(filePath));
            return uri;
        }

        static IEnumerable<Type> AppTypes() => (AppAssembly ?? throw new InvalidOperationException("Call Device.LoadApp first.")).GetTypes();

        internal static T Unwrapped<T>(Func<T> create)
        {
            try
            {
                return create();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // ---- activities ----

        internal static readonly List<Activity> Activities = new List<Activity>();

        public static IReadOnlyList<Activity> ActivityStack => Activities.ToList();

        public static Activity CurrentActivity => Activities.LastOrDefault();

        internal static void DoStart(Type type, Intent intent, Activity caller, int requestCode)
        {
            Activity previous = CurrentActivity;
            previous?.PerformPause();
            Activity activity = null;
            try
            {
                activity = Unwrapped(() => (Activity)Activator.CreateInstance(type, true));
                activity.Attach(intent, caller, requestCode);
                Activities.Add(activity);
                activity.PerformCreate();
                activity.PerformStart();
                activity.PerformResume();
            }
            catch
            {
                Activities.Remove(activity);
                if (previous != null && CurrentActivity == previous)
                    ResumeTop(previous);
                throw;
            }
            previous?.PerformStop();
            RequestLayout();
        }

        internal static void DoFinish(Activity activity)
        {
            if (!Activities.Contains(activity))
                return;
            bool wasTop = CurrentActivity == activity;
            activity.PerformPause();
            activity.PerformDestroy();
            Activities.Remove(activity);
            OpenDialogs.RemoveAll(d => d.Owner == activity);
            if (activity.Caller != null && activity.RequestCode >= 0)
                activity.Caller.PendingResults.Add((activity.RequestCode, activity.ResultCode, null));
            if (wasTop && CurrentActivity != null)
                ResumeTop(CurrentActivity);
            RequestLayout();
        }

        static void ResumeTop(Activity activity)
        {
            activity.PerformStart();
            activity.DeliverResults();
            activity.PerformResume();
        }

        // ---- dialogs ----

        internal static readonly List<Dialog> OpenDialogs = new List<Dialog>();

        /// <summary>Every shown dialog not yet dismissed, oldest first.</summary>
        public static IReadOnlyList<Dialog> Dialogs => OpenDialogs.ToList();

        /// <summary>The dialog on top of the current activity, or null.</summary>
        public static Dialog CurrentDialog => OpenDialogs.LastOrDefault(d => d.Owner == null || d.Owner == CurrentActivity);

        static Dialog OpenDialog => CurrentDialog ?? throw new InvalidOperationException("No dialog is open.");

        public static void PressButton(string caption) => Act(() => OpenDialog.PressButton(caption));

        public static void PickItem(int index) => Act(() =>
        {
            var dialog = OpenDialog;
            if (index < 0 || index >= dialog.Items.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "The dialog has " + dialog.Items.Count + " items.");
            dialog.Pick(index);
        });

        /// <summary>Picks the item with this text (ignoring case), else the first that contains it.</summary>
        public static void PickItem(string text)
        {
            var items = OpenDialog.Items.Select(i => i?.Trim() ?? "").ToList();
            int index = items.FindIndex(i => string.Equals(i, text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                index = items.FindIndex(i => i.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            PickItem(index >= 0 ? index : throw new ArgumentException("No item '" + text + "' in the dialog."));
        }

        internal static bool ShowContextMenu(Activity activity, View view, IContextMenuContextMenuInfo info)
        {
            var menu = new ContextMenuDialog(activity, info);
            activity.OnCreateContextMenu(menu, view, info);
            if (menu.Items.Count == 0)
                return false;
            menu.Show();
            return true;
        }

        /// <summary>The back key: cancels the current dialog, else goes to the activity's OnBackPressed.</summary>
        public static void Back() => Act(() =>
        {
            if (CurrentDialog != null)
                CurrentDialog.Cancel();
            else
                CurrentActivity?.OnBackPressed();
        });

        // ---- views ----

        /// <summary>Every view on the screen (the current dialog's first, then the activity's), depth first.</summary>
        public static IEnumerable<View> Views() => new[] { CurrentDialog?.ContentView, CurrentActivity?.Decor }.Where(r => r != null).SelectMany(r => r.SelfAndDescendants());

        public static int IdOf(string idName) => AppResources.IdOf(idName);

        public static string IdName(View view) => view.Id == View.NoId ? null : AppResources.NameOf(view.Id);

        /// <summary>The first view (shown ones first) with this id name ("SettingsButton", or "android:title"), or null.</summary>
        public static View FindView(string idName)
        {
            if (!AppResources.TryIdOf(idName, out int id))
                return null;
            return Views().Where(v => v.Id == id).OrderBy(v => v.IsShown ? 0 : 1).FirstOrDefault();
        }

        /// <summary>The first shown view whose text is this text (ignoring case), else the first that contains it.</summary>
        public static View FindViewByText(string text)
        {
            var shown = Views().Where(v => v.IsShown && TextOf(v) != null).ToList();
            return shown.FirstOrDefault(v => string.Equals(TextOf(v).Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? shown.FirstOrDefault(v => TextOf(v).IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The text a view shows: a TextView's text, a WebView's page without its tags.</summary>
        public static string TextOf(View v)
        {
            if (v is Android.Webkit.WebView web)
            {
                string html = Regex.Replace(web.LoadedData ?? "", "<(style|script)[^>]*>.*?</\\1>|<[^>]+>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                return Regex.Replace(System.Net.WebUtility.HtmlDecode(html), "\\s+", " ").Trim();
            }
            return (v as TextView)?.Text;
        }

        /// <summary>A tap on a view: its click, or the list's item click when it is a plain view inside a list row.</summary>
        public static void Click(View view) => Act(() =>
        {
            var (list, position) = RowOf(view);
            if (list != null && !view.HandlesClick)
                list.PerformItemClick(list.GetChildAt(position), position, list.ItemIdAt(position));
            else
                view.PerformClick();
        });

        /// <summary>A long press on a view: its long-click listener or context menu, or the row's context menu inside a list.</summary>
        public static void LongClick(View view) => Act(() =>
        {
            var (list, position) = RowOf(view);
            if (list != null && !view.HandlesLongClick)
                list.PerformLongPressRow(position);
            else
                view.PerformLongClick();
        });

        public static void PickRow(ListView list, int position) => Act(() => list.PerformItemClick(list.GetChildAt(position), position, list.ItemIdAt(position)));

        /// <summary>A long press on a list row: its context menu when the list is registered for one.</summary>
        public static void LongPressRow(ListView list, int position) => Act(() => list.PerformLongPressRow(position));

        static (ListView list, int position) RowOf(View view)
        {
            for (View child = view; child?.Parent != null; child = child.Parent)
            {
                if (child.Parent is ListView list)
                    return (list, list.IndexOfChild(child));
            }
            return (null, -1);
        }

        /// <summary>Types text into a field (replacing its text) as the soft keyboard would, through the field's key listener.</summary>
        public static void TypeText(TextView field, string text) =>
            Act(() => field.Text = field.KeyListener is Android.Text.Method.DigitsKeyListener digits ? digits.Filter(text) : text);

        /// <summary>Types into the current dialog's first EditText, else the activity's first shown one.</summary>
        public static void TypeText(string text) =>
            TypeText(Views().OfType<EditText>().FirstOrDefault(v => v.IsShown) ?? throw new InvalidOperationException("No text field on the screen."), text);

        static void Act(Action action)
        {
            EnterUiThread();
            action();
            RunPending();
        }

        // ---- touch: view coordinates, through the view's OnTouchEvent, with the loop running between events ----

        // A tap's events go in one step, 80 ms apart by their times: work the loop runs in between
        // (a slow map drawing) cannot make them a long press or two single taps.
        public static void Tap(View view, float x, float y)
        {
            Touches(view, x, y, 1);
            Wait(0.35);
        }

        public static void DoubleTap(View view, float x, float y) => Touches(view, x, y, 2);

        static void Touches(View view, float x, float y, int taps)
        {
            long now = Now;
            var point = new[] { (x, y) };
            Act(() =>
            {
                for (int i = 0; i < taps; i++)
                {
                    long down = now + i * 160;
                    view.OnTouchEvent(new MotionEvent(down, down, MotionEventActions.Down, point));
                    view.OnTouchEvent(new MotionEvent(down, down + 80, MotionEventActions.Up, point));
                }
            });
        }

        public static void LongPress(View view, float x, float y)
        {
            long down = Touch(view, -1, MotionEventActions.Down, (x, y));
            Wait(0.6);
            Touch(view, down, MotionEventActions.Up, (x, y));
        }

        public static void Drag(View view, float fromX, float fromY, float toX, float toY, int steps = 10)
        {
            long down = Touch(view, -1, MotionEventActions.Down, (fromX, fromY));
            for (int i = 1; i <= steps; i++)
            {
                Wait(0.02);
                Touch(view, down, MotionEventActions.Move, (fromX + (toX - fromX) * i / steps, fromY + (toY - fromY) * i / steps));
            }
            Touch(view, down, MotionEventActions.Up, (toX, toY));
        }

        /// <summary>Two fingers on a horizontal line through (centerX, centerY), moving from fromSpan apart to toSpan apart.</summary>
        public static void Pinch(View view, float centerX, float centerY, float fromSpan, float toSpan, int steps = 10)
        {
            (float, float) Finger(float span, int side) => (centerX + side * span / 2, centerY);
            var secondDown = (MotionEventActions)((int)MotionEventActions.PointerDown | (1 << 8));
            var secondUp = (MotionEventActions)((int)MotionEventActions.PointerUp | (1 << 8));
            long down = Touch(view, -1, MotionEventActions.Down, Finger(fromSpan, -1));
            Touch(view, down, secondDown, Finger(fromSpan, -1), Finger(fromSpan, 1));
            float span = fromSpan;
            for (int i = 1; i <= steps; i++)
            {
                Wait(0.02);
                span = fromSpan + (toSpan - fromSpan) * i / steps;
                Touch(view, down, MotionEventActions.Move, Finger(span, -1), Finger(span, 1));
            }
            Touch(view, down, secondUp, Finger(span, -1), Finger(span, 1));
            Touch(view, down, MotionEventActions.Up, Finger(span, -1));
        }

        // Returns the down time (the event's own time when downTime is -1).
        static long Touch(View view, long downTime, MotionEventActions action, params (float x, float y)[] pointers)
        {
            long now = Now;
            Act(() => view.OnTouchEvent(new MotionEvent(downTime < 0 ? now : downTime, now, action, pointers)));
            return downTime < 0 ? now : downTime;
        }

        // ---- location ----

        internal static LocationManager LocationManagerInstance = new LocationManager();

        public static int LocationListenerCount => LocationManagerInstance.Listeners.Count;

        /// <summary>Gives a GPS fix to every listener registered through RequestLocationUpdates.</summary>
        public static void DeliverLocation(double latitude, double longitude, double altitudeMetres = 0, float speedMetresPerSecond = 0, float bearing = 0, float accuracyMetres = 5)
        {
            var location = new Location(LocationManager.GpsProvider)
            {
                Latitude = latitude,
                Longitude = longitude,
                Altitude = altitudeMetres,
                Speed = speedMetresPerSecond,
                Bearing = bearing,
                Accuracy = accuracyMetres,
            };
            Act(() => LocationManagerInstance.Listeners.ToList().ForEach(l => l.OnLocationChanged(location)));
        }

        // ---- services used by Context ----

        internal static readonly Dictionary<string, SharedPreferences> Prefs = new Dictionary<string, SharedPreferences>();
        internal static readonly Dictionary<string, (string path, string displayName)> Content = new Dictionary<string, (string, string)>();
        internal static readonly Resources ResourcesInstance = new Resources();
        internal static readonly AssetManager AssetsInstance = new AssetManager();
        internal static readonly ContentResolver ResolverInstance = new ContentResolver();
        internal static readonly PackageManager PackageManagerInstance = new PackageManager();

        internal static ISharedPreferences Preferences(string name)
        {
            if (!Prefs.TryGetValue(name, out var prefs))
                Prefs[name] = prefs = new SharedPreferences(Path.Combine(PrefsDir ?? throw new InvalidOperationException("Call Device.Setup first."), name + ".xml"));
            return prefs;
        }

        internal static Java.Lang.Object SystemService(string name) =>
            name == Context.LocationService ? LocationManagerInstance : name == Context.ConnectivityService ? new ConnectivityManager() : (Java.Lang.Object)null;

        // ---- the UI loop ----

        internal sealed class Work
        {
            public long Due, Seq;
            public Action Action;
            public bool Cancelled, Done;

            public void Cancel() => Cancelled = true;
            public bool Pending => !Cancelled && !Done;
        }

        static readonly object Gate = new object();
        static readonly List<Work> _work = new List<Work>();
        static long _seq;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly AutoResetEvent Signal = new AutoResetEvent(false);
        static readonly UiSynchronizationContext SyncContext = new UiSynchronizationContext();
        static Thread _uiThread;
        static volatile bool _layoutRequested, _drawRequested;

        /// <summary>Milliseconds of the device clock (the time base of MotionEvent times).</summary>
        public static long Now => Clock.ElapsedMilliseconds;

        internal static bool OnUiThread => Thread.CurrentThread == _uiThread;

        static void EnterUiThread()
        {
            _uiThread = Thread.CurrentThread;
            if (SynchronizationContext.Current != SyncContext)
                SynchronizationContext.SetSynchronizationContext(SyncContext);
        }

        /// <summary>Queues work for the UI loop (any thread).</summary>
        public static void Post(Action action) => PostAt(action, Now);

        internal static Work PostAt(Action action, long due)
        {
            var work = new Work { Due = due, Action = action };
            lock (Gate)
            {
                work.Seq = ++_seq;
                _work.Add(work);
            }
            Signal.Set();
            return work;
        }

        internal static void RunOnUiThread(Action action)
        {
            if (OnUiThread)
                action();
            else
                Post(action);
        }

        internal static void RequestLayout() => _layoutRequested = true;

        internal static void RequestDraw() => _drawRequested = true;

        static void RunDue()
        {
            while (true)
            {
                Work next;
                lock (Gate)
                {
                    _work.RemoveAll(w => w.Cancelled);
                    long now = Now;
                    next = _work.Where(w => w.Due <= now).OrderBy(w => w.Due).ThenBy(w => w.Seq).FirstOrDefault();
                    if (next == null)
                        return;
                    _work.Remove(next);
                    next.Done = true;
                }
                next.Action();
            }
        }

        /// <summary>Runs the work that is due now, then one layout and drawing pass, then the work that caused.</summary>
        public static void RunPending()
        {
            EnterUiThread();
            RunDue();
            Frame();
            RunDue();
        }

        /// <summary>Runs the loop for this many seconds, so timers and delayed work (gestures, the app's timers) happen.</summary>
        public static void Wait(double seconds)
        {
            EnterUiThread();
            long end = Now + (long)(seconds * 1000);
            while (true)
            {
                RunPending();
                long now = Now, nextDue;
                if (now >= end)
                    break;
                lock (Gate)
                    nextDue = _work.Count == 0 ? long.MaxValue : _work.Min(w => w.Due);
                long wait = Math.Min(Math.Min(end - now, 16), Math.Max(0, nextDue - now));
                if (wait > 0)
                    Signal.WaitOne((int)wait);
            }
        }

        // A frame lays out the current activity's views when something changed, then draws the invalidated ones.
        static void Frame()
        {
            var root = CurrentActivity?.Decor;
            if (root == null)
                return;
            if (_layoutRequested)
            {
                _layoutRequested = false;
                root.LayoutAsRoot(Metrics.WidthPixels, Metrics.HeightPixels);
            }
            if (!_drawRequested)
                return;
            _drawRequested = false;
            foreach (var view in root.SelfAndDescendants().Where(v => v.Dirty && v.IsShown && v.Width > 0 && v.Height > 0))
                view.DrawFrame();
        }

        sealed class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnUiThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Device.Post(() =>
                {
                    try { d(state); }
                    finally { done.Set(); }
                });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        // ---- the screen as text ----

        /// <summary>The screen as text: the activity, the open dialog, and the shown views with id, type, text and state (a list row on one line).</summary>
        public static string DumpScreen()
        {
            var activity = CurrentActivity;
            if (activity == null)
                return "(no activity)\n";
            var sb = new StringBuilder();
            sb.Append("Activity: ").Append(activity.GetType().Name).Append(" \"").Append(activity.Title).Append('"');
            if (Activities.Count > 1)
                sb.Append("  [").Append(string.Join(" > ", Activities.Select(a => a.GetType().Name))).Append(']');
            sb.Append('\n');
            var dialog = CurrentDialog;
            if (dialog != null)
            {
                sb.Append("Dialog: \"").Append(dialog.Title).Append("\"\n");
                if (!string.IsNullOrEmpty(dialog.Message))
                    sb.Append("  ").Append(dialog.Message.Replace("\n", "\n  ")).Append('\n');
                for (int i = 0; i < dialog.Items.Count; i++)
                    sb.Append("  item ").Append(i).Append(": ").Append(dialog.Items[i]).Append('\n');
                DumpView(sb, dialog.ContentView, 1);
                if (dialog.Buttons.Count > 0)
                    sb.Append("  buttons: ").Append(string.Join(" ", dialog.Buttons.Select(b => "[" + b + "]"))).Append('\n');
                if (OpenDialogs.Count > 1)
                    sb.Append("  (").Append(OpenDialogs.Count - 1).Append(" more dialog(s) waiting)\n");
            }
            for (int i = 0; i < (activity.Decor?.ChildCount ?? 0); i++)
                DumpView(sb, activity.Decor.GetChildAt(i), 0);
            return sb.ToString();
        }

        static string Describe(View v)
        {
            string text = TextOf(v);
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(text))
                parts.Add("\"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"");
            if (v is CompoundButton check)
                parts.Add(check.Checked ? "[x]" : "[ ]");
            if (v is Spinner spinner)
                parts.Add("<" + spinner.SelectedText + ">");
            if (v is ImageView image && RowOf(v).list != null && v.HandlesClick)
                parts.Add("[>]");
            else if (v is ImageView shown && RowOf(v).list == null && shown.ImageResource != 0)
                parts.Add("{" + AppResources.NameOf(shown.ImageResource) + "}");
            if (v.Selected)
                parts.Add("(selected)");
            if (v is ListView list && list.FirstVisiblePosition > 0)
                parts.Add("(top " + list.FirstVisiblePosition + ")");
            return string.Join(" ", parts);
        }

        static void DumpView(StringBuilder sb, View view, int depth)
        {
            if (view == null || view.Visibility == ViewStates.Gone)
                return;
            sb.Append(' ', depth * 2);
            if (view.Parent is ListView rows)
            {
                var parts = view.SelfAndDescendants().Where(v => v.IsShown && (!(v is ViewGroup) || v is Spinner)).Select(Describe).Where(p => p.Length > 0);
                sb.Append("row ").Append(rows.IndexOfChild(view)).Append(": ").Append(string.Join("  ", parts)).Append(view.Selected ? " (selected)\n" : "\n");
                return;
            }
            string id = IdName(view);
            bool plainGroup = view is ViewGroup && !(view is AdapterView) && id == null && view.Visibility == ViewStates.Visible;
            if (plainGroup)
                sb.Length -= depth * 2;
            else
            {
                string description = Describe(view);
                sb.Append(view.GetType().Name).Append(id != null ? " #" + id : "").Append(description.Length > 0 ? " " + description : "");
                sb.Append(view.Visibility == ViewStates.Invisible ? " (invisible)\n" : "\n");
                if (view.Visibility == ViewStates.Invisible)
                    return;
            }
            if (view is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                    DumpView(sb, group.GetChildAt(i), plainGroup ? depth : depth + 1);
            }
        }
    }
}
