/*
 * Feeds a list of elements to a ListView and lets each element build its own row view. A row's
 * position doubles as its item id. GetView ignores convertView and asks the element for its view
 * every time.
 */
using System.Collections.Generic;
using Android.App;
using Android.Graphics.Drawables;
using Android.Views.Animations;
using Android.Widget;
using Android.Views;
using Android.Graphics;

namespace EasyCockpitAndroid
{
  public class DialogElementsAdapter : BaseAdapter<Element>
  {
    private List<Element> _elements;

    Activity _context;

    public DialogElementsAdapter(Activity context, List<Element> elements)
    {
      _context = context;
      // The list is stored by reference, not copied.
      _elements = elements;
    }

    public override long GetItemId(int position)
    {
      return position;
    }

    public override Element this[int position]
    {
      get { return _elements[position]; }
    }

    public override int Count
    {
      get { return _elements.Count; }
    }

    public override View GetView(int position, View convertView, ViewGroup parent)
    {
      return _elements[position].GetView(_context);
    }
  }
}
