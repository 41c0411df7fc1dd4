/*
 * Binds a list of elements to a ListView and routes taps and instance state to them. The
 * constructor restores each element's saved state before setting the adapter, so restored values
 * are in place before any row view is built. Save and restore both number the elements from zero
 * in list order. The list must therefore be rebuilt in the same order for each saved state to land
 * on the right element.
 */
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Widget;

namespace EasyCockpitAndroid
{
  public class DialogListController
  {
    private List<Element> _elements;
    private ListView _listView;


    public DialogListController(Activity context, ListView listView, List<Element> elements,  
      Bundle savedInstanceState, bool selectableElements = false)
    {
      _elements = elements;
      _listView = listView;
      SelectableElements = selectableElements;

      if (savedInstanceState != null)
      {
        int elementIndex = 0;
        foreach (Element element in _elements)
          element.RestoreInstanceState(savedInstanceState, elementIndex++);
      }

      _listView.Adapter = new DialogElementsAdapter(context, _elements);
      _listView.ItemClick += ListViewItemClick;
    }

    public List<Element> Elements()
    {
      return _elements;
    }

    public bool SelectableElements { get; set; }

    public Element SelectedElement
    {
      get { 
        return _elements.Find(e =>  e.Selected); 
      }
    }

    public void Reload(Activity context, List<Element> elements)
    {
      _elements = elements;
      _listView.Adapter = new DialogElementsAdapter(context, _elements);
    }

    private void ListViewItemClick(object sender, AdapterView.ItemClickEventArgs e)
    {
      // In selection mode, a selectable row is only highlighted and its OnClick is not called.
      // Every other row still runs OnClick.
      if (SelectableElements && _elements[e.Position].Selectable)
      {
        e.View.Selected = true;
        return;
      }
      _elements[e.Position].OnClick();
    }

    public void SaveInstanceState(Bundle savedInstanceState)
    {
      int elementIndex = 0;
      foreach (Element element in _elements)
        element.SaveInstanceState(savedInstanceState, elementIndex++);
    }
  }
}
