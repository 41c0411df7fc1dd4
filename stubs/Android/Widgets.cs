/*
 * Imitates Android's widgets for a headless screen. Text views estimate their size from character
 * counts. Linear layouts share leftover space by weight. Lists and spinners build their rows and
 * choices straight from the adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string _text = "";
        float _textSize = 14;

        public TextView(Context context) : base(context) { }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _text = AppResources.ResolveText(attrs.Attr("text")) ?? "";
            string size = attrs.Attr("textSize");
            if (size != null)
                _textSize = AppResources.DimensionF(size) / Device.Metrics.ScaledDensity;
        }

        public string Text
        {
            get => _text;
            set
            {
                value ??= "";
                _text = value;
                Device.RequestLayout();
                // The event carries only the new text, with none of the start, before and after
                // counts that Android's TextChanged arguments hold.
                TextChanged?.Invoke(this, new TextChangedEventArgs(value));
            }
        }

        /// <summary>Set in sp; read in pixels, as on Android.</summary>
        public float TextSize
        {
            get => _textSize * Device.Metrics.ScaledDensity;
            set
            {
                _textSize = value;
                Device.RequestLayout();
            }
        }

        internal Color? TextColor;
        internal Typeface Typeface;
        internal TypefaceStyle TypefaceStyle;

        public void SetTextColor(Color color) => TextColor = color;

        public void SetTypeface(Typeface tf, TypefaceStyle style) => (Typeface, TypefaceStyle) = (tf, style);

        public InputTypes InputType { get; set; }

        public IKeyListener KeyListener { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        internal virtual (int width, int height) MinimumSize => (0, 0);

        internal virtual int ExtraWidth => 0;

        // Text measured with a mean glyph width of 0.55 em and a line height of 1.25 em, wrapped to the space given.
        internal override (int width, int height) ContentSize(int maxWidth, int maxHeight)
        {
            float px = _textSize * Device.Metrics.ScaledDensity;
            float charWidth = px * 0.55f;
            int available = Math.Max(1, maxWidth - PaddingLeft - PaddingRight - ExtraWidth);
            int lines = 0;
            float widest = 0;
            foreach (string line in _text.Split('\n'))
            {
                float w = line.Length * charWidth;
                lines += Math.Max(1, (int)Math.Ceiling(w / available));
                widest = Math.Max(widest, Math.Min(w, available));
            }
            var min = MinimumSize;
            int width = Math.Max(min.width, (int)Math.Ceiling(widest) + ExtraWidth + PaddingLeft + PaddingRight);
            int height = Math.Max(min.height, (int)Math.Ceiling(lines * px * 1.25f) + PaddingTop + PaddingBottom);
            return (width, height);
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal override (int width, int height) MinimumSize => (Dp(80), Dp(48));

        internal static int Dp(float dp) => (int)Math.Round(dp * Device.Metrics.Density);
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) => Background = new ColorDrawable(Color.LightGray);

        public Button(Context context, IAttributeSet attrs) : base(context, attrs) => Background ??= new ColorDrawable(Color.LightGray);

        internal override bool HandlesClick => true;

        internal override (int width, int height) MinimumSize => (EditText.Dp(64), EditText.Dp(48));
    }

    public class CompoundButton : Button
    {
        bool _checked;

        public CompoundButton(Context context) : base(context) { }

        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) => _checked = attrs.Attr("checked") == "true";

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                    return;
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public void Toggle() => Checked = !Checked;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public override bool PerformClick()
        {
            Toggle();
            base.PerformClick();
            // Returns true even when no Click handler ran and plays no sound, where Android
            // returns whether a listener ran and plays the click sound when none did.
            return true;
        }

        internal override (int width, int height) MinimumSize => (EditText.Dp(32), EditText.Dp(32));

        internal override int ExtraWidth => EditText.Dp(32);

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) => IsChecked = isChecked;

            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }

        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            string src = attrs.Attr("src");
            if (src != null && src.StartsWith("@drawable/"))
                ImageResource = AppResources.Resolve(src);
        }

        internal int ImageResource;

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
            Invalidate();
        }

        /// <summary>
        /// The size is a fixed 48 dp square whatever the image, where Android measures the
        /// drawable.
        /// </summary>
        internal override (int width, int height) ContentSize(int maxWidth, int maxHeight) => (EditText.Dp(48), EditText.Dp(48));
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        internal override bool HandlesClick => true;
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class LinearLayout : ViewGroup
    {
        readonly bool _vertical;

        public LinearLayout(Context context) : base(context) { }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) => _vertical = attrs.Attr("orientation") == "vertical";

        // Children in a row (or column): fixed and wrapped sizes first, then the space left shared by
        // layout_weight; the cross size of each child is measured once its main size is known.
        List<(View child, MarginLayoutParams m, int main, int cross)> Measure(int innerMain, int innerCross, bool share)
        {
            var measured = new List<(View child, MarginLayoutParams m, int main, int cross)>();
            int used = 0;
            float totalWeight = 0;
            foreach (var child in Children.Where(c => c.Visibility != ViewStates.Gone))
            {
                var m = Margins(child);
                int marginMain = _vertical ? m.TopMargin + m.BottomMargin : m.LeftMargin + m.RightMargin;
                int marginCross = _vertical ? m.LeftMargin + m.RightMargin : m.TopMargin + m.BottomMargin;
                int mainSpec = _vertical ? m.Height : m.Width;
                int main;
                if (m.Weight > 0 && mainSpec == 0)
                {
                    var content = _vertical ? child.ContentSize(innerCross - marginCross, Math.Max(0, innerMain - used - marginMain)) : child.ContentSize(Math.Max(0, innerMain - used - marginMain), innerCross - marginCross);
                    main = share ? 0 : Math.Min(_vertical ? content.height : content.width, Math.Max(0, innerMain - used - marginMain));
                }
                else
                {
                    var size = _vertical ? MeasureChild(child, innerCross - marginCross, innerMain - used - marginMain) : MeasureChild(child, innerMain - used - marginMain, innerCross - marginCross);
                    main = _vertical ? size.height : size.width;
                }
                used += main + marginMain;
                totalWeight += m.Weight;
                measured.Add((child, m, main, innerCross - marginCross));
            }
            int remaining = innerMain - used;
            for (int i = 0; i < measured.Count; i++)
            {
                var (child, m, main, crossSpace) = measured[i];
                if (share && remaining > 0 && m.Weight > 0)
                    main += (int)(remaining * m.Weight / totalWeight);
                crossSpace = Math.Max(0, crossSpace);
                int crossSpec = _vertical ? m.Width : m.Height;
                int cross = crossSpec >= 0 ? crossSpec
                    : crossSpec == LayoutParams.MatchParent ? crossSpace
                    : Math.Min(_vertical ? child.ContentSize(crossSpace, main).width : child.ContentSize(main, crossSpace).height, crossSpace);
                measured[i] = (child, m, main, cross);
            }
            return measured;
        }

        internal override void LayoutChildren()
        {
            int cross = _vertical ? InnerWidth : InnerHeight;
            int position = _vertical ? PaddingTop : PaddingLeft;
            foreach (var (child, m, main, size) in Measure(_vertical ? InnerHeight : InnerWidth, cross, true))
            {
                if (_vertical)
                {
                    int x = PaddingLeft + m.LeftMargin + GravityOffset(m.Gravity, cross - m.LeftMargin - m.RightMargin - size, true);
                    child.Place(x, position + m.TopMargin, size, main);
                    position += m.TopMargin + main + m.BottomMargin;
                }
                else
                {
                    int y = PaddingTop + m.TopMargin + GravityOffset(m.Gravity, cross - m.TopMargin - m.BottomMargin - size, false);
                    child.Place(position + m.LeftMargin, y, main, size);
                    position += m.LeftMargin + main + m.RightMargin;
                }
            }
        }

        internal override (int width, int height) ContentSize(int maxWidth, int maxHeight)
        {
            int innerW = maxWidth - PaddingLeft - PaddingRight, innerH = maxHeight - PaddingTop - PaddingBottom;
            int main = 0, cross = 0;
            foreach (var (_, m, childMain, childCross) in Measure(_vertical ? innerH : innerW, _vertical ? innerW : innerH, false))
            {
                main += childMain + (_vertical ? m.TopMargin + m.BottomMargin : m.LeftMargin + m.RightMargin);
                cross = Math.Max(cross, childCross + (_vertical ? m.LeftMargin + m.RightMargin : m.TopMargin + m.BottomMargin));
            }
            return _vertical ? (cross + PaddingLeft + PaddingRight, main + PaddingTop + PaddingBottom) : (main + PaddingLeft + PaddingRight, cross + PaddingTop + PaddingBottom);
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public virtual int SelectedItemPosition => -1;

        public bool PerformItemClick(View view, int position, long id)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
            // No click sound is played, unlike Android's performItemClick when a listener is set.
            return ItemClick != null;
        }

        internal void RaiseItemSelected(View view, int position, long id) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, view, position, id));

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) => (Parent, View, Position, Id) = (parent, view, position, id);

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : ItemClickEventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { }
        }

        public class AdapterContextMenuInfo : Java.Lang.Object, IContextMenuContextMenuInfo
        {
            public AdapterContextMenuInfo(View targetView, int position, long id) => (TargetView, Position, Id) = (targetView, position, id);

            public View TargetView { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    /// <summary>A list that realises every row through its adapter (a headless screen does not scroll).</summary>
    public class ListView : AdapterView
    {
        IListAdapter _adapter;

        public ListView(Context context) : base(context) { }

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public IListAdapter Adapter
        {
            get => _adapter;
            set
            {
                // Only a BaseAdapter's NotifyDataSetChanged makes the list rebuild, where Android
                // registers a data-set observer on any adapter.
                if (_adapter is BaseAdapter old)
                    old.Changed -= Refresh;
                _adapter = value;
                if (value is BaseAdapter adapter)
                    adapter.Changed += Refresh;
                Refresh();
            }
        }

        void Refresh()
        {
            var old = Children.ToList();
            RemoveAllViews();
            if (_adapter == null)
                return;
            for (int i = 0; i < _adapter.Count; i++)
                AddView(_adapter.GetView(i, i < old.Count ? old[i] : null, this));
        }

        /// <summary>The row shown at the top after SetSelectionFromTop (the screen text marks it: "(top N)").</summary>
        public int FirstVisiblePosition { get; private set; }

        /// <summary>
        /// Only records the position: y is ignored and nothing scrolls, unlike Android, which puts
        /// that row y pixels from the top.
        /// </summary>
        public void SetSelectionFromTop(int position, int y) => FirstVisiblePosition = position;

        internal long ItemIdAt(int position) => _adapter?.GetItemId(position) ?? position;

        internal void PerformLongPressRow(int position)
        {
            if (ContextMenuActivity != null)
                Device.ShowContextMenu(ContextMenuActivity, this, new AdapterContextMenuInfo(GetChildAt(position), position, ItemIdAt(position)));
        }

        internal override void LayoutChildren()
        {
            int y = PaddingTop;
            foreach (var row in Children.Where(c => c.Visibility != ViewStates.Gone))
            {
                var lp = row.LayoutParameters;
                int height = lp != null && lp.Height >= 0 ? lp.Height : row.ContentSize(InnerWidth, int.MaxValue / 4).height;
                row.Place(PaddingLeft, y, InnerWidth, height);
                y += height;
            }
        }

        internal override (int width, int height) ContentSize(int maxWidth, int maxHeight) => (maxWidth, maxHeight);
    }

    public class Spinner : AdapterView
    {
        ISpinnerAdapter _adapter;
        int _selected = -1;
        int _notified = -1;

        public Spinner(Context context) : base(context) { }

        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public ISpinnerAdapter Adapter
        {
            get => _adapter;
            set
            {
                _adapter = value;
                _selected = value != null && value.Count > 0 ? 0 : -1;
                _notified = -1;
                NotifyLater();
            }
        }

        public override int SelectedItemPosition => _selected;

        /// <summary>Like Android, ItemSelected is raised later from the loop, and only when the selection differs from the last one raised.</summary>
        public void SetSelection(int position)
        {
            _selected = position;
            NotifyLater();
        }

        void NotifyLater() => Device.Post(() =>
        {
            if (_selected < 0 || _selected == _notified)
                return;
            _notified = _selected;
            RaiseItemSelected(null, _selected, _adapter?.GetItemId(_selected) ?? _selected);
        });

        internal override bool HandlesClick => true;

        /// <summary>Opens the choices as a dialog; picking one selects it.</summary>
        public override bool PerformClick()
        {
            base.PerformClick();
            if (_adapter != null)
                new SpinnerPopup(this).Show();
            return true;
        }

        internal string ItemText(int position)
        {
            if (_adapter == null || position < 0 || position >= _adapter.Count)
                return null;
            var view = _adapter.GetDropDownView(position, null, this);
            return (view as TextView ?? view?.FindViewById<TextView>(Android.Resource.Id.Text1))?.Text;
        }

        internal string SelectedText => ItemText(_selected);

        internal override (int width, int height) ContentSize(int maxWidth, int maxHeight) => (Math.Min(maxWidth, EditText.Dp(160)), EditText.Dp(48));

        sealed class SpinnerPopup : Dialog
        {
            readonly Spinner _spinner;

            public SpinnerPopup(Spinner spinner) : base(spinner.Context)
            {
                _spinner = spinner;
                for (int i = 0; i < spinner._adapter.Count; i++)
                    ItemList.Add(spinner.ItemText(i));
            }

            internal override void Pick(int index)
            {
                Dismiss();
                _spinner.SetSelection(index);
            }
        }
    }

    public interface IAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        internal event Action Changed;

        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context _context;
        readonly int _resource;
        int _dropDownResource;
        readonly List<T> _objects;

        public ArrayAdapter(Context context, int textViewResourceId, T[] objects)
        {
            _context = context;
            _resource = _dropDownResource = textViewResourceId;
            _objects = objects.ToList();
        }

        public void SetDropDownViewResource(int resource) => _dropDownResource = resource;

        public override T this[int position] => _objects[position];

        public override int Count => _objects.Count;

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent) => ItemView(position, convertView, parent, _resource);

        public override View GetDropDownView(int position, View convertView, ViewGroup parent) => ItemView(position, convertView, parent, _dropDownResource);

        View ItemView(int position, View convertView, ViewGroup parent, int resource)
        {
            var view = convertView ?? new LayoutInflater(_context).Inflate(resource, parent, false);
            var text = view as TextView ?? view.FindViewById<TextView>(Android.Resource.Id.Text1)
                ?? throw new InvalidOperationException("ArrayAdapter requires the resource ID to be a TextView");
            // A null item shows as empty text here, where Android's ArrayAdapter would throw when
            // calling toString on it.
            text.Text = _objects[position]?.ToString();
            return view;
        }
    }
}

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        public WebView(Android.Content.Context context) : base(context) { }

        public WebView(Android.Content.Context context, IAttributeSet attrs) : base(context, attrs) { }

        public WebSettings Settings { get; } = new WebSettings();

        internal string LoadedData;

        /// <summary>
        /// Only keeps data in LoadedData; the base URL, MIME type, encoding and history URL are
        /// ignored and nothing is loaded or rendered, unlike Android.
        /// </summary>
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => LoadedData = data;
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool BuiltInZoomControls { get; set; }

        /// <summary>
        /// The argument is discarded, unlike Android, which records whether zooming is supported.
        /// </summary>
        public void SetSupportZoom(bool support) { }
    }
}
