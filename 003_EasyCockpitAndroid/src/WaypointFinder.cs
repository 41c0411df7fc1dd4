/*
 * Shows a searchable, quick-scrollable list of waypoints and lets the user pick one. The choice
 * goes back to the caller through the static SelectedFeature with an OK result. The adapter holds
 * the full DataSource list plus a filtered view. Typing filters by substring, letter buttons jump
 * to the first entry starting with that letter, a row tap remembers the item, and a row's info
 * icon opens WaypointDetails for that feature.
 */
using System;
using System.Collections.Generic;

using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Text;

using EasyCore;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Waypoint Finder")]
    public class WaypointFinder : ThemeBaseActivity
    {
        /// <summary>
        /// The caller reads this after an OK result; it is written only when Select succeeds.
        /// </summary>
        public static IFeature SelectedFeature;
        private DataSource _dataSource;

        private ListView _waypointList;
        private EditText _searchEdit;
        private WaypointDisplayItemAdapter _featureAdapter;
        private WaypointDisplayItem _selectedItem;
        
        /// <summary>
        /// Built once per process, in an order that matters: QuickScrollClicked turns an entry's
        /// index into a letter, so A to Z come first and the two extra buttons last.
        /// </summary>
        private static List<int> _alphabetResourcesList;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            _dataSource = new DataSource();

            SetContentView(Resource.Layout.Waypoints);

            // Map our controls from our ui definition.
            _waypointList = FindViewById<ListView>(Resource.Id.waypointList);
            _waypointList.ItemClick += WaypointListItemClick;
            _featureAdapter = new WaypointDisplayItemAdapter(this, _dataSource.WaypointsDisplayList);
            _waypointList.Adapter = _featureAdapter;
            _searchEdit = FindViewById<EditText>(Resource.Id.search);
            _searchEdit.TextChanged += SearchEditTextChanged;

            FindViewById<Button>(Resource.Id.select).Click += SelectClicked;

            if (_alphabetResourcesList == null)
            {
                _alphabetResourcesList = new List<int>();

                _alphabetResourcesList.Add(Resource.Id.A);
                _alphabetResourcesList.Add(Resource.Id.B);
                _alphabetResourcesList.Add(Resource.Id.C);
                _alphabetResourcesList.Add(Resource.Id.D);
                _alphabetResourcesList.Add(Resource.Id.E);
                _alphabetResourcesList.Add(Resource.Id.F);
                _alphabetResourcesList.Add(Resource.Id.G);
                _alphabetResourcesList.Add(Resource.Id.H);
                _alphabetResourcesList.Add(Resource.Id.I);
                _alphabetResourcesList.Add(Resource.Id.J);
                _alphabetResourcesList.Add(Resource.Id.K);
                _alphabetResourcesList.Add(Resource.Id.L);
                _alphabetResourcesList.Add(Resource.Id.M);
                _alphabetResourcesList.Add(Resource.Id.N);
                _alphabetResourcesList.Add(Resource.Id.O);
                _alphabetResourcesList.Add(Resource.Id.P);
                _alphabetResourcesList.Add(Resource.Id.Q);
                _alphabetResourcesList.Add(Resource.Id.R);
                _alphabetResourcesList.Add(Resource.Id.S);
                _alphabetResourcesList.Add(Resource.Id.T);
                _alphabetResourcesList.Add(Resource.Id.U);
                _alphabetResourcesList.Add(Resource.Id.V);
                _alphabetResourcesList.Add(Resource.Id.W);
                _alphabetResourcesList.Add(Resource.Id.X);
                _alphabetResourcesList.Add(Resource.Id.Y);
                _alphabetResourcesList.Add(Resource.Id.Z);
                _alphabetResourcesList.Add(Resource.Id.other);
                _alphabetResourcesList.Add(Resource.Id.numbers);
            }

            foreach (int alphabetResource in _alphabetResourcesList)
            {
                FindViewById<TextView>(alphabetResource).Click += QuickScrollClicked;
            }
        }

        /// <summary>
        /// Finds which button was pressed from its index in the resource list, so index 3 maps to
        /// 'D'. The other and numbers buttons, or a sender not in the list, leave the position at 0
        /// and scroll to the top.
        /// </summary>
        private void QuickScrollClicked(object sender, EventArgs e)
        {
            int position = 0;
            int loop = 0;
            foreach (int resource in _alphabetResourcesList)
            {
                if (sender == FindViewById<TextView>(resource))
                {
                    if ((sender == FindViewById<TextView>(Resource.Id.other)) ||
                        (sender == FindViewById<TextView>(Resource.Id.numbers)))
                    {
                        break;
                    }
                    char firstLetter = (char)('A' + loop);
                    position = _featureAdapter.QuickScrollFilter(firstLetter);

                    break;
                }
                loop++;
            }
            
            // Jumping clears the remembered item, so Select needs a fresh tap afterwards.
            _selectedItem = null;
            FindViewById<ListView>(Resource.Id.waypointList).SetSelectionFromTop(position, 0);
        }

        /// <summary>
        /// Select needs both the remembered item and a visible row whose Selected state is set.
        /// Otherwise an alert is shown and the screen stays open.
        /// </summary>
        private void SelectClicked(object sender, EventArgs e)
        {
            if (_selectedItem != null)
            {
                bool itemSelected = false;
                // ChildCount covers only the row views currently laid out, not every item in the
                // adapter.
                int childCount = _waypointList.ChildCount;
            
                for (int loop = 0; loop < childCount; loop++)
                {
                    if (_waypointList.GetChildAt(loop).Selected)
                    {
                        itemSelected = true;
                        break;
                    }
                }

                if (itemSelected)
                {
                    SelectedFeature = _selectedItem._feature;
                    SetResult(Result.Ok);
                    Finish(); 
                }
                else
                {
                    Alert.ShowAlert(this, "Error", "No waypoint selected");
                }
            }
            else
            {
                Alert.ShowAlert(this, "Error", "No waypoint selected");
            }
        }

        private void SearchEditTextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering changes the positions, so the remembered item is dropped and must be
            // tapped again.
            _selectedItem = null;
            _featureAdapter.Filter(e.Text.ToString());
        }

        private void WaypointListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Marking the row view lets SelectClicked see it. The item is taken from the adapter's
            // filtered list, which matches what is on screen.
            e.View.Selected = true;
            _selectedItem = _featureAdapter[e.Position];
        }
    }

    public class WaypointDisplayItem : IComparable<WaypointDisplayItem>
    {
        public string FirstField;
        public string SecondField;
        public IFeature _feature;

        /// <summary>
        /// Orders items by FirstField using culture-sensitive string comparison; SecondField and
        /// the feature play no part.
        /// </summary>
        int IComparable<WaypointDisplayItem>.CompareTo(WaypointDisplayItem other)
        {
            return FirstField.CompareTo(other.FirstField);
        }
    }

    public class WaypointDisplayItemAdapter : BaseAdapter<WaypointDisplayItem>
    {
        /// <summary>
        /// _items is the full list from DataSource, while _filteredItems is what the list shows and
        /// starts as the same list object.
        /// </summary>
        private List<WaypointDisplayItem> _items;
        private List<WaypointDisplayItem> _filteredItems;
        private Activity _context;

        public WaypointDisplayItemAdapter(Activity context, List<WaypointDisplayItem> items)
        {
            _context = context;
            _items = items;
            _filteredItems = _items;
        }

        public override long GetItemId(int position)
        {
            // Positions double as IDs, so the IDs shift whenever the filter changes.
            return position;
        }
        public override WaypointDisplayItem this[int position]
        {
            get { return _filteredItems[position]; }
        }
        public override int Count
        {
            get { return _filteredItems.Count; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            WaypointDisplayItem item = _filteredItems[position];

            View view = convertView;
            // A recycled row still carries the click handler from its last binding. Removing it
            // first keeps each row to a single handler.
            if (view == null) // otherwise create a new one
            {
                view = _context.LayoutInflater.Inflate(Resource.Layout.WaypointListRow, null);
            }
            else
            {
                view.FindViewById<ImageView>(Resource.Id.info_image).Click -= DisplayFeatureDetails;
            }

            view.FindViewById<TextView>(Resource.Id.waypoint_first_field).Text = item.FirstField;
            view.FindViewById<TextView>(Resource.Id.waypoint_second_field).Text = item.SecondField;

            ImageView info_image = view.FindViewById<ImageView>(Resource.Id.info_image);

            info_image.Click += DisplayFeatureDetails;
            // The tag stores the row's position in the current filtered list, and
            // DisplayFeatureDetails reads it back when the icon is clicked.
            info_image.Tag = position;

            return view;
        }

        private void DisplayFeatureDetails(object sender, EventArgs e)
        {
            int position = (int)((ImageView)sender).Tag;
            // Hands the feature to WaypointDetails through its static field before starting that
            // activity.
            WaypointDetails.Feature = _filteredItems[position]._feature;
            _context.StartActivity(typeof(WaypointDetails));
        }

        public void Filter(string filter)
        {
            if (filter.Length == 0)
            {
                _filteredItems = _items;
            }

            // Matches any part of FirstField, ignoring case. An empty filter matches every item
            // because IndexOf of an empty string returns 0.
            _filteredItems = _items.FindAll(feature => (feature.FirstField.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0));

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Clears any search filter, then returns the index of the first item whose first field
        /// starts with the letter, ignoring case. With a favorite "LFPG" followed by "ABC" and
        /// "EGLL", E gives 2 and L gives 0. A letter with no match returns the item count.
        /// </summary>
        public int QuickScrollFilter(char firstLetter)
        {
            int position = 0;
            
            _filteredItems = _items;

            foreach (WaypointDisplayItem item in _items)
            {
                if (item.FirstField.IndexOf(firstLetter, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    break;
                }
                
                position++;
            }

            NotifyDataSetChanged();

            return position;
        }
    }
}
