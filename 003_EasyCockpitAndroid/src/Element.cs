/*
 * Base class for list rows. Each element inflates its layout only once, caches the view, and lets
 * subclasses wire up child views in InitView. Subclasses override the state hooks and use
 * GenerateBundleKey to namespace Bundle keys by the caller's id, for example
 * "StringElement-Value-2".
 */
using System;
using Android.App;
using Android.Views;
using Android.OS;

namespace EasyCockpitAndroid
{
    public class Element
    {
        protected View _view;

        protected int _layoutID;

        protected Action _onClick;

        public Element(int layoutID)
        {
            _layoutID = layoutID;
        }

        public View GetView(Activity context)
        {
            if (_view == null)
            {
                // Inflated without a parent. InitView runs only after _view is set, so subclasses
                // can search it.
                _view = context.LayoutInflater.Inflate(_layoutID, null);
                InitView();
            }

            return _view;
        }

        protected virtual void InitView()
        {
        }

        public virtual void SaveInstanceState(Bundle savedInstanceState, int id)
        {
        }

        public virtual void RestoreInstanceState(Bundle savedInstanceState, int id)
        {
        }

        protected string GenerateBundleKey(string prefix, int suffix)
        {
            return string.Format("{0}-{1}", prefix, suffix);
        }

        public virtual void OnClick()
        {
            if (_onClick != null)
            {
                _onClick();
            }
        }

        public virtual bool Selectable { get; set; }

        public bool Selected
        {
            get {
                // Returns false before the view has been inflated.
                return (_view != null) && _view.Selected;
            }
        }
    }
}
