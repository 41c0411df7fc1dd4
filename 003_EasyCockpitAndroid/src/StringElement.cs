/*
 * A caption-and-value row with an optional click action and value color, using a one-row or
 * two-row layout chosen at construction. Text set before inflation waits in the _initial* fields
 * until InitView applies it; after that, Caption and Value go straight to the TextViews. Saved
 * state holds the caption, the value and, when set, the color.
 */
using System;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;

namespace EasyCockpitAndroid
{
    public class StringElement : Element
    {
        TextView _captionTextView;
        TextView _valueTextView;
        /// <summary>
        /// Null keeps the layout's own value color.
        /// </summary>
        Color? _valueColor;

        const string CaptionBundleKeyPrefix = "StringElement-Caption";
        const string ValueBundleKeyPrefix = "StringElement-Value";
        const string ValueColorBundleKeyPrefix = "StringElement-ValueColor";

        string _initialCaption = "";
        string _initialValue = "";

        /// <summary>
        /// twoRows fixes the layout id here, before any view exists.
        /// </summary>
        public StringElement(Action onClick = null, bool twoRows = false, Color? valueColor = null) : base(twoRows ? Resource.Layout.stringelement_2row : Resource.Layout.stringelement)
        {
            _onClick = onClick;
            _valueColor = valueColor;
        }

        public StringElement(string caption, Action onClick = null, bool twoRows = false, Color? valueColor = null) : base(twoRows ? Resource.Layout.stringelement_2row : Resource.Layout.stringelement)
        {
            _initialCaption = caption;
            _onClick = onClick;
            _valueColor = valueColor;
        }

        public StringElement(string caption, string value, Action onClick=null, bool twoRows=false, Color? valueColor=null) : base(twoRows ? Resource.Layout.stringelement_2row : Resource.Layout.stringelement)
        {
            _initialCaption = caption;
            _initialValue = value;
            _onClick = onClick;
            _valueColor = valueColor;
        }

        protected override void InitView()
        {
            _captionTextView = _view.FindViewById<TextView>(Resource.Id.caption);
            _valueTextView   = _view.FindViewById<TextView>(Resource.Id.value);

            _captionTextView.Text = _initialCaption;
            _valueTextView.Text = _initialValue;

            if (_valueColor != null)
            {
                _valueTextView.SetTextColor(_valueColor.Value);    
            }
        }

        public string Caption
        {
            get { return (_captionTextView != null) ? _captionTextView.Text : _initialCaption; }
            set { if (_captionTextView != null) { _captionTextView.Text = value; } else { _initialCaption = value; } }
        }

        public string Value
        {
            get { return (_valueTextView != null) ? _valueTextView.Text : _initialValue;  }
            set { if (_valueTextView != null) { _valueTextView.Text = value; } else { _initialValue = value; } }
        }

        public override void SaveInstanceState(Bundle savedInstanceState, int id)
        {
            if (_view != null)
            {
                savedInstanceState.PutCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id), Caption);
                savedInstanceState.PutCharSequence(GenerateBundleKey(ValueBundleKeyPrefix, id), Value);
                // Saved only when a color was given, so a restore without the key keeps the
                // current color.
                if (_valueColor != null)
                {
                    // Stored as A, R, G, B bytes. For example, opaque red becomes {255, 255, 0,
                    // 0}.
                    byte[] bytes = { _valueColor.Value.A, _valueColor.Value.R, _valueColor.Value.G, _valueColor.Value.B };
                    savedInstanceState.PutByteArray(GenerateBundleKey(ValueColorBundleKeyPrefix, id), bytes);
                }
            }
        }

        public override void RestoreInstanceState(Bundle savedInstanceState, int id)
        {
            string caption = savedInstanceState.GetCharSequence(GenerateBundleKey(CaptionBundleKeyPrefix, id));
            if (caption != null)
            {
                _initialCaption = caption;
            }

            string value = savedInstanceState.GetCharSequence(GenerateBundleKey(ValueBundleKeyPrefix, id));
            if (value != null)
            {
                _initialValue = value;
            }

            byte[] bytes = savedInstanceState.GetByteArray(GenerateBundleKey(ValueColorBundleKeyPrefix, id));
            // Needs exactly four bytes; anything else keeps the current color.
            if (bytes != null && bytes.Length == 4)
            {
                // Rebuilds the color in the same A, R, G, B order it was saved in.
                _valueColor = Color.Argb(bytes[0], bytes[1], bytes[2], bytes[3]);
            }
        }
    }
}
