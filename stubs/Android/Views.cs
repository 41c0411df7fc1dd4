/*
 * Imitates Android's view tree for a headless device. Views inflated from layout XML are measured
 * and placed by simple frame, margin and gravity rules. Each change asks Device for a new layout
 * or draw. Only app views that override OnDraw are drawn, each into its own bitmap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public enum SoundEffects
    {
        Click = 0,
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        static readonly ConcurrentDictionary<Type, bool> AppDrawnTypes = new ConcurrentDictionary<Type, bool>();

        ViewStates _visibility;
        ViewGroup.LayoutParams _layoutParameters;
        IOnLongClickListener _longClickListener;
        Bitmap _frame;
        internal ViewGroup Parent;
        internal Activity ContextMenuActivity;
        internal bool Dirty;

        public View(Context context) => Context = context;

        public View(Context context, IAttributeSet attrs) : this(context)
        {
            if (attrs == null)
                return;
            string id = attrs.Attr("id");
            if (id != null)
                Id = AppResources.Resolve(id);
            string visibility = attrs.Attr("visibility");
            _visibility = visibility == "invisible" ? ViewStates.Invisible : visibility == "gone" ? ViewStates.Gone : ViewStates.Visible;
            int padding = AppResources.Dimension(attrs.Attr("padding"), 0);
            SetPadding(AppResources.Dimension(attrs.Attr("paddingLeft") ?? attrs.Attr("paddingStart"), padding),
                AppResources.Dimension(attrs.Attr("paddingTop"), padding),
                AppResources.Dimension(attrs.Attr("paddingRight") ?? attrs.Attr("paddingEnd"), padding),
                AppResources.Dimension(attrs.Attr("paddingBottom"), padding));
        }

        public Context Context { get; }

        public Resources Resources => Context.Resources;

        public int Id { get; set; } = NoId;

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public ViewStates Visibility
        {
            get => _visibility;
            set
            {
                if (_visibility == value)
                    return;
                _visibility = value;
                Device.RequestLayout();
                Invalidate();
            }
        }

        public bool Selected { get; set; }

        public Java.Lang.Object Tag { get; set; }

        public ViewGroup.LayoutParams LayoutParameters
        {
            get => _layoutParameters;
            set
            {
                _layoutParameters = value;
                Device.RequestLayout();
            }
        }

        public Drawable Background { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            (PaddingLeft, PaddingTop, PaddingRight, PaddingBottom) = (left, top, right, bottom);
            Device.RequestLayout();
        }

        public event EventHandler Click;

        /// <summary>
        /// No click sound is played here, unlike Android's performClick, which plays one when a
        /// listener is set; the return value is the same.
        /// </summary>
        public virtual bool PerformClick()
        {
            if (Click == null)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public void SetOnLongClickListener(IOnLongClickListener listener) => _longClickListener = listener;

        public bool PerformLongClick()
        {
            if (_longClickListener != null && _longClickListener.OnLongClick(this))
                return true;
            return ContextMenuActivity != null && Device.ShowContextMenu(ContextMenuActivity, this, null);
        }

        internal virtual bool HandlesClick => Click != null;

        internal bool HandlesLongClick => _longClickListener != null || ContextMenuActivity != null;

        /// <summary>The default touch handling of a clickable view: a click on the up event.</summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!HandlesClick)
                return false;
            // Only the up event matters: there is no pressed state, no long-press timing and no
            // check that the up lies inside the view, unlike Android.
            if (e.Action == MotionEventActions.Up)
                PerformClick();
            return true;
        }

        /// <summary>
        /// Records the name, such as "SoundEffect.Click", in Device.SoundsPlayed rather than
        /// playing any sound.
        /// </summary>
        public void PlaySoundEffect(SoundEffects soundConstant) => Device.SoundsPlayed.Add("SoundEffect." + soundConstant);

        /// <summary>
        /// Asking for NoId returns a view whose Id is NoId, where Android's findViewById returns
        /// null for NO_ID.
        /// </summary>
        public virtual View FindViewById(int id) => Id == id ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public bool GetLocalVisibleRect(Rect r)
        {
            // The rectangle is always the whole view, with none of the clipping by parents or the
            // screen that Android applies.
            r.Set(0, 0, Width, Height);
            return IsShown && Width > 0 && Height > 0;
        }

        internal bool IsShown => _visibility == ViewStates.Visible && (Parent == null || Parent.IsShown);

        internal IEnumerable<View> SelfAndDescendants()
        {
            yield return this;
            if (this is ViewGroup group)
            {
                foreach (var child in group.Children.ToList())
                    foreach (var view in child.SelfAndDescendants())
                        yield return view;
            }
        }

        // ---- drawing ----

        public void Invalidate()
        {
            Dirty = true;
            Device.RequestDraw();
        }

        /// <summary>Draws the view (its OnDraw) on the canvas.</summary>
        public void Draw(Canvas canvas) => OnDraw(canvas);

        protected virtual void OnDraw(Canvas canvas) { }

        // A frame draws the app's own views (those overriding OnDraw) into one bitmap each.
        internal void DrawFrame()
        {
            Dirty = false;
            bool appDrawn = AppDrawnTypes.GetOrAdd(GetType(), t =>
                t.GetMethod("OnDraw", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Canvas) }, null).DeclaringType.Assembly != typeof(View).Assembly);
            if (!appDrawn)
                return;
            if (_frame == null || _frame.Width != Width || _frame.Height != Height)
            {
                _frame?.Dispose();
                _frame = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888);
            }
            _frame.EraseColor(0);
            Draw(new Canvas(_frame));
        }

        // ---- inflation and layout ----

        protected virtual void OnFinishInflate() { }

        internal void PerformFinishInflate() => OnFinishInflate();

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }

        /// <summary>The size the view wants when its layout size is wrap_content, within the space given.</summary>
        internal virtual (int width, int height) ContentSize(int maxWidth, int maxHeight) => (maxWidth, maxHeight);

        internal void Place(int left, int top, int width, int height)
        {
            bool changed = left != Left || top != Top || width != Width || height != Height;
            int oldWidth = Width, oldHeight = Height;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            if (width != oldWidth || height != oldHeight)
            {
                OnSizeChanged(width, height, oldWidth, oldHeight);
                Invalidate();
            }
            LayoutChildren();
            OnLayout(changed, left, top, left + width, top + height);
        }

        internal virtual void LayoutChildren() { }

        public interface IOnLongClickListener
        {
            bool OnLongClick(View v);
        }
    }

    public abstract class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        protected ViewGroup(Context context) : base(context) { }

        protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int ChildCount => Children.Count;

        public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;

        public int IndexOfChild(View child) => Children.IndexOf(child);

        public void AddView(View child)
        {
            // A child that already has a parent is moved here, where Android throws
            // IllegalStateException.
            child.Parent?.RemoveView(child);
            Children.Add(child);
            child.Parent = this;
            if (child.LayoutParameters == null)
                child.LayoutParameters = new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            Device.RequestLayout();
        }

        public void RemoveView(View child)
        {
            if (Children.Remove(child))
                child.Parent = null;
            Device.RequestLayout();
        }

        public void RemoveAllViews()
        {
            foreach (var child in Children)
                child.Parent = null;
            Children.Clear();
            Device.RequestLayout();
        }

        public override View FindViewById(int id)
        {
            if (Id == id)
                return this;
            foreach (var child in Children)
            {
                var found = child.FindViewById(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Every group reads margins, weight and gravity, where Android's base ViewGroup reads only
        /// layout_width and layout_height and each layout class reads its own extras.
        /// </summary>
        internal virtual LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new MarginLayoutParams(attrs);

        internal void LayoutAsRoot(int width, int height) => Place(0, 0, width, height);

        internal int InnerWidth => Math.Max(0, Width - PaddingLeft - PaddingRight);
        internal int InnerHeight => Math.Max(0, Height - PaddingTop - PaddingBottom);

        internal static MarginLayoutParams Margins(View child) => child.LayoutParameters as MarginLayoutParams ?? new MarginLayoutParams(child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));

        /// <summary>The child's size from its layout size (px, match_parent, wrap_content) in the space given.</summary>
        internal static (int width, int height) MeasureChild(View child, int availableWidth, int availableHeight)
        {
            var lp = child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            availableWidth = Math.Max(0, availableWidth);
            availableHeight = Math.Max(0, availableHeight);
            int w = lp.Width >= 0 ? lp.Width : lp.Width == LayoutParams.MatchParent ? availableWidth : -1;
            int h = lp.Height >= 0 ? lp.Height : lp.Height == LayoutParams.MatchParent ? availableHeight : -1;
            if (w < 0 || h < 0)
            {
                var content = child.ContentSize(w >= 0 ? w : availableWidth, h >= 0 ? h : availableHeight);
                if (w < 0)
                    w = Math.Min(content.width, availableWidth);
                if (h < 0)
                    h = Math.Min(content.height, availableHeight);
            }
            return (w, h);
        }

        // The default arrangement is a FrameLayout's: children on top of each other, placed by layout_gravity.
        internal override void LayoutChildren()
        {
            foreach (var child in Children.Where(c => c.Visibility != ViewStates.Gone))
            {
                var m = Margins(child);
                var (w, h) = MeasureChild(child, InnerWidth - m.LeftMargin - m.RightMargin, InnerHeight - m.TopMargin - m.BottomMargin);
                int x = PaddingLeft + m.LeftMargin + GravityOffset(m.Gravity, InnerWidth - m.LeftMargin - m.RightMargin - w, true);
                int y = PaddingTop + m.TopMargin + GravityOffset(m.Gravity, InnerHeight - m.TopMargin - m.BottomMargin - h, false);
                child.Place(x, y, w, h);
            }
        }

        internal override (int width, int height) ContentSize(int maxWidth, int maxHeight)
        {
            int w = 0, h = 0;
            foreach (var child in Children.Where(c => c.Visibility != ViewStates.Gone))
            {
                var m = Margins(child);
                var size = MeasureChild(child, maxWidth - PaddingLeft - PaddingRight - m.LeftMargin - m.RightMargin, maxHeight - PaddingTop - PaddingBottom - m.TopMargin - m.BottomMargin);
                w = Math.Max(w, size.width + m.LeftMargin + m.RightMargin);
                h = Math.Max(h, size.height + m.TopMargin + m.BottomMargin);
            }
            return (w + PaddingLeft + PaddingRight, h + PaddingTop + PaddingBottom);
        }

        internal static int GravityOffset(string gravity, int space, bool horizontal)
        {
            if (gravity == null || space <= 0)
                return 0;
            var parts = gravity.Split('|');
            if (parts.Contains("center") || parts.Contains(horizontal ? "center_horizontal" : "center_vertical"))
                return space / 2;
            if (parts.Contains(horizontal ? "right" : "bottom") || (horizontal && parts.Contains("end")))
                return space;
            return 0;
        }

        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) => (Width, Height) = (width, height);

            public LayoutParams(LayoutParams source) : this(source.Width, source.Height) { }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            internal float Weight;
            internal string Gravity;

            public MarginLayoutParams(int width, int height) : base(width, height) { }

            public MarginLayoutParams(LayoutParams source) : base(source) { }

            internal MarginLayoutParams(IAttributeSet attrs)
                : base(AppResources.Dimension(attrs.Attr("layout_width"), WrapContent), AppResources.Dimension(attrs.Attr("layout_height"), WrapContent))
            {
                int margin = AppResources.Dimension(attrs.Attr("layout_margin"), 0);
                SetMargins(AppResources.Dimension(attrs.Attr("layout_marginLeft") ?? attrs.Attr("layout_marginStart"), margin),
                    AppResources.Dimension(attrs.Attr("layout_marginTop"), margin),
                    AppResources.Dimension(attrs.Attr("layout_marginRight") ?? attrs.Attr("layout_marginEnd"), margin),
                    AppResources.Dimension(attrs.Attr("layout_marginBottom"), margin));
                float.TryParse(attrs.Attr("layout_weight"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Weight);
                Gravity = attrs.Attr("layout_gravity");
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom) => (LeftMargin, TopMargin, RightMargin, BottomMargin) = (left, top, right, bottom);
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context _context;

        internal LayoutInflater(Context context) => _context = context;

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var xml = AppResources.Layout(resource);
            var view = Create(xml, root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View Create(System.Xml.Linq.XElement element, ViewGroup parent)
        {
            var attrs = new XmlAttributeSet(element);
            var view = CreateView(element.Name.LocalName, attrs);
            // With no parent, as for the top element inflated with a null root, layout attributes
            // are still read, where Android leaves that view's LayoutParameters null.
            view.LayoutParameters = parent != null ? parent.GenerateLayoutParams(attrs) : new ViewGroup.MarginLayoutParams(attrs);
            if (view is ViewGroup group)
            {
                foreach (var child in element.Elements())
                    group.AddView(Create(child, group));
            }
            view.PerformFinishInflate();
            return view;
        }

        View CreateView(string name, IAttributeSet attrs)
        {
            Type type = name.Contains('.')
                ? (Device.AppAssembly?.GetType(name, false, true) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false, true)).FirstOrDefault(t => t != null))
                : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => typeof(View).Assembly.GetType(ns + name)).FirstOrDefault(t => t != null);
            if (type == null || !typeof(View).IsAssignableFrom(type))
                throw new InvalidOperationException("InflateException: Error inflating class " + name);
            var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) })
                ?? throw new InvalidOperationException("InflateException: " + name + " has no (Context, IAttributeSet) constructor");
            try
            {
                return (View)ctor.Invoke(new object[] { _context, attrs });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 0xff,
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly (float x, float y)[] _pointers;

        internal MotionEvent(long downTime, long eventTime, MotionEventActions action, (float x, float y)[] pointers) =>
            (DownTime, EventTime, Action, _pointers) = (downTime, eventTime, action, pointers);

        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public int ActionIndex => ((int)Action >> 8) & 0xff;
        public int PointerCount => _pointers.Length;
        public long DownTime { get; }
        public long EventTime { get; }

        public float GetX() => _pointers[0].x;
        public float GetY() => _pointers[0].y;
        public float GetX(int pointerIndex) => _pointers[pointerIndex].x;
        public float GetY(int pointerIndex) => _pointers[pointerIndex].y;
    }

    public interface IContextMenuContextMenuInfo
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IContextMenuContextMenuInfo MenuInfo { get; }
    }

    public interface IMenu
    {
        IMenuItem Add(string title);
        IMenuItem Add(int groupId, int itemId, int order, string title);
    }

    public interface IContextMenu : IMenu
    {
    }

    // A context menu shows as a dialog of its items; picking one goes to the activity's OnContextItemSelected.
    internal sealed class ContextMenuDialog : Dialog, IContextMenu
    {
        readonly Activity _activity;
        readonly IContextMenuContextMenuInfo _info;
        readonly List<MenuItem> _items = new List<MenuItem>();

        public ContextMenuDialog(Activity activity, IContextMenuContextMenuInfo info) : base(activity) => (_activity, _info) = (activity, info);

        public IMenuItem Add(string title) => Add(0, 0, 0, title);

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem { ItemId = itemId, Order = order, Title = title, MenuInfo = _info };
            _items.Add(item);
            var ordered = _items.OrderBy(i => i.Order).ToList();
            _items.Clear();
            _items.AddRange(ordered);
            ItemList.Clear();
            ItemList.AddRange(_items.Select(i => i.Title));
            return item;
        }

        internal override void Pick(int index)
        {
            Dismiss();
            _activity.OnContextItemSelected(_items[index]);
        }

        sealed class MenuItem : Java.Lang.Object, IMenuItem
        {
            public int ItemId { get; set; }
            public int Order { get; set; }
            public string Title { get; set; }
            public IContextMenuContextMenuInfo MenuInfo { get; set; }
        }
    }
}
