/*
 * Imitates the Android.App activity and dialog classes so the app's screens can run without a
 * device. Lifecycle calls move an activity through LifeState, starts and finishes are posted to
 * Device, and dialogs are recorded in Device.OpenDialogs so that a driver can read and press them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool Exported { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataPathPattern { get; set; }
        public string DataMimeType { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public class Application : ContextWrapper
    {
        static Android.Content.Context _context;

        public Application()
        {
            _context = this;
            Device.Application = this;
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : this()
        {
        }

        /// <summary>The application context; set by the base constructor, before a subclass constructor body runs.</summary>
        public static Android.Content.Context Context => _context;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : ContextWrapper
    {
        internal enum LifeState { Initialized, Created, Started, Resumed, Paused, Stopped, Destroyed }

        internal LifeState State;
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal readonly List<(int requestCode, Result resultCode, Intent data)> PendingResults = new List<(int, Result, Intent)>();
        internal FrameLayout Decor;
        bool _finishing;
        Window _window;
        LayoutInflater _inflater;

        internal void Attach(Intent intent, Activity caller, int requestCode)
        {
            Intent = intent;
            Caller = caller;
            RequestCode = requestCode;
            Title = GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? Device.PackageName;
        }

        internal void PerformCreate()
        {
            // savedInstanceState is always null in this stub, while Android passes the saved
            // bundle when it recreates an activity.
            OnCreate(null);
            State = LifeState.Created;
        }

        internal void PerformStart()
        {
            if (State != LifeState.Created && State != LifeState.Stopped)
                return;
            OnStart();
            State = LifeState.Started;
        }

        internal void PerformResume()
        {
            if (State != LifeState.Started && State != LifeState.Paused)
                return;
            OnResume();
            State = LifeState.Resumed;
        }

        internal void PerformPause()
        {
            if (State != LifeState.Resumed)
                return;
            State = LifeState.Paused;
            OnPause();
        }

        internal void PerformStop()
        {
            // Only the state changes in this stub; Android also calls OnStop, which this class
            // does not declare.
            if (State == LifeState.Paused || State == LifeState.Started)
                State = LifeState.Stopped;
        }

        internal void PerformDestroy()
        {
            if (State == LifeState.Destroyed)
                return;
            State = LifeState.Destroyed;
            OnDestroy();
        }

        internal void DeliverResults()
        {
            var results = PendingResults.ToList();
            PendingResults.Clear();
            foreach (var (requestCode, resultCode, data) in results)
                OnActivityResult(requestCode, resultCode, data);
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }
        public virtual bool OnContextItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();

        public Intent Intent { get; set; }

        public string Title { get; set; }

        public Application Application => Device.Application ?? new Application();

        public Window Window => _window ??= new Window();

        public LayoutInflater LayoutInflater => _inflater ??= new LayoutInflater(this);

        internal int ThemeResourceId;

        /// <summary>
        /// SetTheme only records the id in this stub; Android applies the style to the views the
        /// activity inflates afterwards.
        /// </summary>
        public void SetTheme(int resid) => ThemeResourceId = resid;

        public void SetContentView(int layoutResID)
        {
            Decor = new FrameLayout(this);
            Decor.AddView(LayoutInflater.Inflate(layoutResID, Decor, false));
            Device.RequestLayout();
        }

        public T FindViewById<T>(int id) where T : View => (T)Decor?.FindViewById(id);

        public void RegisterForContextMenu(View view) => view.ContextMenuActivity = this;

        public void RunOnUiThread(Action action) => Device.RunOnUiThread(action);

        public void StartActivityForResult(Type activityType, int requestCode)
        {
            var intent = new Intent(this, activityType);
            Device.Post(() => Device.DoStart(activityType, intent, this, requestCode));
        }

        public override void StartActivity(Intent intent)
        {
            if (intent.Component != null)
                Device.Post(() => Device.DoStart(intent.Component, intent, this, -1));
            else
                base.StartActivity(intent);
        }

        public void SetResult(Result resultCode) => ResultCode = resultCode;

        public virtual void Finish()
        {
            if (_finishing)
                return;
            _finishing = true;
            Device.Post(() => Device.DoFinish(this));
        }
    }

    /// <summary>A dialog window. Besides Android's calls it lets a driver read what it shows (Title, Message, Items, Buttons, ContentView).</summary>
    public class Dialog : Java.Lang.Object
    {
        internal Activity Owner;
        protected readonly List<string> ItemList = new List<string>();
        protected readonly List<(int which, string text, EventHandler<DialogClickEventArgs> handler)> ButtonList = new List<(int, string, EventHandler<DialogClickEventArgs>)>();

        public Dialog(Context context)
        {
            Owner = context as Activity ?? Device.CurrentActivity;
        }

        public string Title { get; protected set; }
        public string Message { get; protected set; }
        public IReadOnlyList<string> Items => ItemList;
        public IReadOnlyList<string> Buttons => ButtonList.OrderBy(b => -b.which).Select(b => b.text).ToList();
        public View ContentView { get; protected set; }
        public bool IsShowing => Device.OpenDialogs.Contains(this);

        public void Show()
        {
            if (!IsShowing)
                Device.OpenDialogs.Add(this);
        }

        public void Dismiss() => Device.OpenDialogs.Remove(this);

        /// <summary>
        /// Cancel only dismisses in this stub; Android also notifies the dialog's cancel listener.
        /// </summary>
        public void Cancel() => Dismiss();

        internal void PressButton(string caption)
        {
            var button = ButtonList.FirstOrDefault(b => string.Equals(b.text, caption, StringComparison.OrdinalIgnoreCase));
            if (button.text == null)
                throw new ArgumentException("No button '" + caption + "' in the dialog; it has: " + string.Join(", ", Buttons));
            button.handler?.Invoke(this, new DialogClickEventArgs(button.which));
            Dismiss();
        }

        internal virtual void Pick(int index) { }
    }

    public class AlertDialog : Dialog
    {
        EventHandler<DialogClickEventArgs> _itemHandler;

        protected internal AlertDialog(Context context) : base(context)
        {
        }

        public void SetTitle(string title) => Title = title;

        public void SetMessage(string message) => Message = message;

        public void SetView(View view) => ContentView = view;

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-1, text, handler);

        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-2, text, handler);

        public void SetButton3(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-3, text, handler);

        void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            ButtonList.RemoveAll(b => b.which == which);
            ButtonList.Add((which, text, handler));
        }

        internal void SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
        {
            ItemList.Clear();
            ItemList.AddRange(items);
            _itemHandler = handler;
        }

        internal override void Pick(int index)
        {
            _itemHandler?.Invoke(this, new DialogClickEventArgs(index));
            Dismiss();
        }

        public class Builder
        {
            readonly AlertDialog _dialog;

            public Builder(Context context) => _dialog = new AlertDialog(context);

            public Builder SetTitle(string title) { _dialog.SetTitle(title); return this; }

            public Builder SetMessage(string message) { _dialog.SetMessage(message); return this; }

            public Builder SetView(View view) { _dialog.SetView(view); return this; }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { _dialog.SetItems(items, handler); return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.SetButton(text, handler); return this; }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { _dialog.SetButton2(text, handler); return this; }

            public AlertDialog Create() => _dialog;

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }
}
