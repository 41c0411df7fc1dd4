/*
 * Lists the waypoint favorites from Settings, showing an Add entry only while the count is below
 * the maximum. Tapping a favorite or Add opens WaypointFinder for a result. On Ok, the chosen
 * feature replaces that favorite or is appended, and the list reloads. A context menu offers
 * Delete on favorite rows, and _headerCount turns a list position into a favorite index.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using EasyCore;
using Newtonsoft.Json;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Waypoint Favorites")]
    public class WptFavorites : DialogViewController
    {
        /// <summary>
        /// Request codes that tell OnActivityResult whether WaypointFinder was opened to edit a
        /// favorite or to add one.
        /// </summary>
        private enum ActivityRequests { EditWaypointFavorite = 101, AddWaypointFavorite = 102 }

        /// <summary>
        /// The favorite being edited while WaypointFinder is open; -1 when none.
        /// </summary>
        private int _waypointIndex = -1;
        /// <summary>
        /// Number of rows above the first favorite, set in GetElements: 3 with the Add option (two
        /// Options rows plus the Favorites header), 1 without.
        /// </summary>
        private static int _headerCount = 0;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Registers the list so long-pressing a row calls OnCreateContextMenu.
            RegisterForContextMenu(FindViewById<ListView>(Resource.Id.ListView));
        }

        protected override List<Element> GetElements()
        {
            Settings settings = Settings.GetInstance();
            settings.RefreshWaypointFavorites();
            _headerCount = 0;
            List<Element> elements = new List<Element>();

            // The Options section is left out once the maximum count is reached, which changes the
            // header count.
            if (settings.WaypointFavoritesCount < settings.WaypointFavoritesMaxCount)
            {
                elements.Add(new CategoryElement("Options"));
                elements.Add(new StringElement("Add Waypoint Favorite", OnAddWaypointFavorite));

                // Add 2 for header elements.
                _headerCount = 2;
            }

            elements.Add(new CategoryElement("Favorites"));
            _headerCount++;

            for (int i = 0; i < settings.WaypointFavoritesCount; i++)
            {
                IFeature waypoint = settings.GetWaypointFavorite(i);
                if (waypoint != null)
                {
                    // Copied to a local so each lambda captures its own index rather than the
                    // shared loop variable.
                    int waypointIndex = i;
                    elements.Add(new NavigationElement($"{waypoint.Label} - {waypoint.Name}", () => OnEditWaypointFavorite(waypointIndex)));
                }
            }

            return elements;
        }

        private void OnEditWaypointFavorite(int index)
        {
            _waypointIndex = index;

            this.StartActivityForResult(typeof(WaypointFinder), (int)ActivityRequests.EditWaypointFavorite);
        }

        private void OnAddWaypointFavorite()
        {
            this.StartActivityForResult(typeof(WaypointFinder), (int)ActivityRequests.AddWaypointFavorite);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            switch ((ActivityRequests)requestCode)
            {
                case ActivityRequests.EditWaypointFavorite:
                    if (resultCode == Result.Ok)
                    {
                        // The chosen feature is read from WaypointFinder's static SelectedFeature;
                        // a null result changes nothing.
                        OnEditWaypointFavoriteExit(WaypointFinder.SelectedFeature);
                    }

                    break;

                case ActivityRequests.AddWaypointFavorite:
                    if (resultCode == Result.Ok)
                    {
                        OnAddWaypointFavoriteExit(WaypointFinder.SelectedFeature);
                    }

                    break;
            }
        }

        private void OnEditWaypointFavoriteExit(IFeature waypoint)
        {
            if (waypoint != null)
            {
                Settings.GetInstance().SetWaypointFavorite(_waypointIndex, waypoint);
                // Reset so no edit is pending after the favorite is replaced.
                _waypointIndex = -1;

                Reload();
            }
        }

        private void OnAddWaypointFavoriteExit(IFeature waypoint)
        {
            if (waypoint != null)
            {
                Settings.GetInstance().AddWaypointFavorite(waypoint);
                Reload();
            }
        }

        public override void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo)
        {
            AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo)menuInfo;

            // Header rows get no menu, so Delete appears only on favorite rows.
            if (info.Position >= _headerCount)
            {
                menu.Add("Delete");
            }
        }

        public override bool OnContextItemSelected(IMenuItem item)
        {
            AdapterView.AdapterContextMenuInfo info = (AdapterView.AdapterContextMenuInfo)item.MenuInfo;

            // Delete is the only menu item, so any choice deletes; e.g. with the Add option shown,
            // position 3 is favorite 0.
            int favoriteIndex = info.Position - _headerCount;

            Settings.GetInstance().DeleteWaypointFavorite(favoriteIndex);
            Reload();

            return true;
        }
    }
}
