/*
 * Keeps on-screen display elements in step with shared app state: navigation stats, range and GPS
 * status, warning buttons with audio alerts, airspace warning details and the weather
 * radar/satellite time label. Each manager finds its views on the host Activity once, in its
 * constructor, and later writes to them without finding them again. The Update methods read the
 * Settings, MotionData and AirspaceMonitor singletons and set text, size and visibility.
 * WarningsUIManager has no Update; it is driven through the IWarningUI calls and clears a slot in
 * Warnings when its button is clicked. Text sizes are a fixed base plus
 * Settings.NavStatsFontIncrement, so one setting scales every element.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using AndroidX.Core.App;
using Java.Lang;
using System;
using Android.Text;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Util;

using EasyCore;
using System.Collections.Generic;
using System.Linq;
using Android.Media;

namespace EasyCockpitAndroid
{
    //
    // NAV STATS USER INTERFACE
    //

    class NavStatItemView
    {
        // Individual Nav Stats item
        private TextView _label;
        private TextView _value;

        /// <summary>
        /// Both views must exist in the host's current layout, because the setters below write to
        /// them directly.
        /// </summary>
        public NavStatItemView(Activity host, int labelID, int valueID)
        {
            _label = host.FindViewById<TextView>(labelID);
            _value = host.FindViewById<TextView>(valueID);
        }

        public string Label {  set { _label.Text = value; } }
        public string Value { set { _value.Text = value; } }
        /// <summary>
        /// Sets label and value together so that one item's two texts always share a size.
        /// </summary>
        public float TextSize
        {
            set
            {
                _label.TextSize = value;
                _value.TextSize = value;
            }
        }
    }

    class NavStatsUIManager
    {
        // Android UI elements for displaying

        private static int[,] _navStatIDs = new int[,] {
                    { Resource.Id.LblNavItem1, Resource.Id.ItemDataText1 },
                    { Resource.Id.LblNavItem2, Resource.Id.ItemDataText2 },
                    { Resource.Id.LblNavItem3, Resource.Id.ItemDataText3 },
                    { Resource.Id.LblNavItem4, Resource.Id.ItemDataText4 },
                    { Resource.Id.LblNavItem5, Resource.Id.ItemDataText5 },
                    { Resource.Id.LblNavItem6, Resource.Id.ItemDataText6 }
        };

        /// <summary>
        /// One item per row of _navStatIDs, so adding a row to that table adds a displayed item
        /// with no other change.
        /// </summary>
        private NavStatItemView[] _navStatItems;
        /// <summary>
        /// These two layouts are only shown on wide screens; see the width test in Update.
        /// </summary>
        private LinearLayout[] _extraNavStatItems = new LinearLayout[2] ;
        private Activity _host;

        /// <summary>
        /// Column 0 of each ID row is the label view and column 1 is the value view.
        /// </summary>
        public NavStatsUIManager(Activity host)
        {
            _host = host;
            int navStatItemCount = _navStatIDs.GetLength(0);
            _navStatItems = new NavStatItemView[navStatItemCount];
            for (int i=0; i<navStatItemCount; i++)
            {
                _navStatItems[i] = new NavStatItemView(host, _navStatIDs[i, 0], _navStatIDs[i, 1]);
            }
            _extraNavStatItems[0] = host.FindViewById<LinearLayout>(Resource.Id.LayoutNavItemExtra1);
            _extraNavStatItems[1] = host.FindViewById<LinearLayout>(Resource.Id.LayoutNavItemExtra2);
        }

        public void Update()
        {
            foreach (NavStatItemView item in _navStatItems) 
            {
                // For example, an increment of 4 gives 16 for every item.
                item.TextSize = 12 + Settings.GetInstance().NavStatsFontIncrement ;
            }

            // Update displayed data for Nav Stat Items.

            for (int i=0; i < _navStatItems.Length; i++)
            {
                // get Item
                INavStatItem item = Settings.GetInstance().GetNavStatDisplayItem(i);

                // show 
                _navStatItems[i].Label = item.AbbreviatedDisplayName;
                // Slot i on screen shows whatever item Settings assigns to display index i, and
                // its value comes from the MotionData singleton.
                _navStatItems[i].Value = item.GetItemDisplayData(MotionData.Instance(), true);
            }

            // The width in density-independent units is pixels divided by density: 1080 px at
            // density 2.625 is about 411, so the extra layouts are Gone; 1600 px at density 2 is
            // 800, so they are Visible.
            DisplayMetrics metrics = _host.Resources.DisplayMetrics;
            float width = (metrics.WidthPixels / metrics.Density);

            ViewStates visState = (int)width >= 600 ? ViewStates.Visible : ViewStates.Gone;

            foreach (LinearLayout layout in _extraNavStatItems)
            {
                // Visibility is written only when it differs from the value already set.
                if (layout.Visibility != visState)
                {
                    layout.Visibility = visState;
                }
            }
        }
    }

    /// <summary>
    /// Shows the current display range and a GPS status message, both sized from the nav stats font
    /// increment.
    /// </summary>
    class RangeGPSIndicatorsUIManager
    {
        private TextView _rangeIndicator;
        private TextView _gpsStatusIndicator;


        public RangeGPSIndicatorsUIManager(Activity host)
        {
            _rangeIndicator = host.FindViewById<TextView>(Resource.Id.LabelRange);
            _gpsStatusIndicator = host.FindViewById<TextView>(Resource.Id.LabelGPSQuality);
        }

        public void Update()
        {
            Settings settings = Settings.GetInstance();
            _rangeIndicator.TextSize = 12 + settings.NavStatsFontIncrement;
            // The GPS status text is always 6 larger than the range text, for example 18 against
            // 12 with no increment.
            _gpsStatusIndicator.TextSize = 18 + settings.NavStatsFontIncrement;

            ShowGPSStatus();
            UpdateRangeIndicator();
        }

        private void UpdateRangeIndicator()
        {
            // "###.#" keeps at most one decimal, so a range of 12.34 shows "12.3 nm" and 25 shows
            // "25 nm".
            _rangeIndicator.Text = string.Format("{0:###.#} nm", Settings.GetInstance().DisplayRange);
        }

        private void ShowGPSStatus()
        {
            // Simulation mode takes priority, so no GPS signal status is shown while it is on.
            if (Settings.GetInstance().SimulationMode)
            {
                _gpsStatusIndicator.Text = "Sim Mode";
                _gpsStatusIndicator.Visibility = ViewStates.Visible;
            }
            else
            {
                // OKAY makes the indicator Invisible, so it keeps its space in the layout. A
                // status not listed here leaves the text and visibility as they were.
                switch (MotionData.Instance().SignalStatus)
                {
                    case MotionData.SignalStatusID.OKAY:
                        _gpsStatusIndicator.Visibility = ViewStates.Invisible;
                        break;
                    case MotionData.SignalStatusID.NO_GPSDATA:
                        _gpsStatusIndicator.Text = "No GPS Data";
                        _gpsStatusIndicator.Visibility = ViewStates.Visible;
                        break;
                    case MotionData.SignalStatusID.NO_GPSFIX:
                        _gpsStatusIndicator.Text = "No GPS Fix";
                        _gpsStatusIndicator.Visibility = ViewStates.Visible;
                        break;
                }
            }
        }

    }


    //
    // WARNINGS UI
    //

    class WarningsUIManager : IWarningUI
    {
        /// <summary>
        /// A button's position in this array is the warning slot index used by
        /// ShowInteractiveWarning, HideWarning and the click handler.
        /// </summary>
        private static int[] _warningButtonIds = new int[] { Resource.Id.BtWarning0, Resource.Id.BtWarning1, Resource.Id.BtWarning2, Resource.Id.BtWarning3, Resource.Id.BtWarning4 };

        private Button[] _warningButtons;
        private Activity _host;
        /// <summary>
        /// The player is reused between alerts and replaced only when a clip is cut off.
        /// </summary>
        private MediaPlayer _mediaPlayer;

        public WarningsUIManager(Activity host) 
        {
            _host = host;
            _mediaPlayer = new MediaPlayer();

            _warningButtons = new Button[_warningButtonIds.Length];
            // Each handler captures its own copy in index. A for-loop variable is shared across
            // iterations, so capturing i would make every button report the value i has after the
            // loop.
            for (uint i = 0; i < _warningButtons.Length; i++)
            {
                _warningButtons[i] = _host.FindViewById<Button>(_warningButtonIds[i]);
                uint index = i;
                _warningButtons[i].Click += (sender, e) => OnWarningButtonClick( index ); 
            }
        }

        /// <summary>
        /// A click only clears the slot in Warnings; this handler does not change the button
        /// itself.
        /// </summary>
        void OnWarningButtonClick(uint index)
        {
            // Clear warning in slot 'index'
            Warnings.Instance().ClearWarningSlot(index);
        }

        void PlayAudio(string file)
        {
            try
            {
                // A clip that is still playing is stopped and its player is released and replaced,
                // so a new alert cuts off the old one.
                if (_mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Stop();
                    _mediaPlayer.Release();
                    _mediaPlayer = new MediaPlayer();
                }

                // The name is given without extension and is opened from the app's assets, so
                // "alarm" opens "alarm.mp3".
                Android.Content.Res.AssetFileDescriptor descriptor = _host.Assets.OpenFd(file + ".mp3");
                // Reset returns the reused player to its idle state, which SetDataSource requires.
                _mediaPlayer.Reset();
                _mediaPlayer.SetDataSource(descriptor.FileDescriptor, descriptor.StartOffset, descriptor.Length);
                descriptor.Close();
                // Prepare loads the clip synchronously and must run before Start.
                _mediaPlayer.Prepare();
                _mediaPlayer.SetVolume(1f, 1f);
                _mediaPlayer.Start();
            }
            catch (System.Exception)
            {
                // Not sure what to do here :/
            }

        }

    /// <summary>
    /// A slot index outside the button array is ignored. Audio plays only when AudioAlerts is set
    /// and an audio file name is given, so a null name shows the text without sound.
    /// </summary>
    public void ShowInteractiveWarning(uint slotIndex, string warningText, string audioFile)
        {
            if (slotIndex < (uint)_warningButtons.Length)
            {
                _warningButtons[slotIndex].Text = warningText;
                _warningButtons[slotIndex].Visibility = ViewStates.Visible;

                if ((Settings.GetInstance().AudioAlerts) && (audioFile != null))
                {
                    PlayAudio(audioFile);
                }
            }
        }

        /// <summary>
        /// Invisible rather than Gone keeps the hidden button's space, so the other warning buttons
        /// do not move.
        /// </summary>
        public void HideWarning(uint slotIndex)
        {
            if (slotIndex < (uint)_warningButtons.Length)
            {
                _warningButtons[slotIndex].Visibility = ViewStates.Invisible;
            }
        }
    }


    //
    // Airspace Warnings Details User Interface
    //

    class AirspaceWarningRow
    {
        // Android UI elements for displaying
        private TextView _airspaceName;
        private TextView _airspaceVerticalBounds;
        private TextView _airspaceFrequency;
        private TextView _airspaceDistance;

        /// <summary>
        /// The four IDs give the name, vertical bounds, frequency and distance views of one table
        /// row.
        /// </summary>
        public AirspaceWarningRow(Activity host, int nameID, int boundsID, int frequencyID, int distanceID)
        {
            _airspaceName = host.FindViewById<TextView>(nameID);
            _airspaceVerticalBounds = host.FindViewById<TextView>(boundsID);
            _airspaceFrequency = host.FindViewById<TextView>(frequencyID);
            _airspaceDistance = host.FindViewById<TextView>(distanceID);
        }

        public string Name { set { _airspaceName.Text = value; } }
        public string VerticalBounds { set { _airspaceVerticalBounds.Text = value; } }
        public string Frequency { set { _airspaceFrequency.Text = value; } }
        public string Distance { set { _airspaceDistance.Text = value; } }

        public void SetTextSize(float size)
        {
           // The chained assignment gives all four cells of the row the same size.
           _airspaceName.TextSize =
                _airspaceVerticalBounds.TextSize =
                    _airspaceFrequency.TextSize =
                        _airspaceDistance.TextSize = size;
        }
    }

    /// <summary>
    /// Fills a two-row table with the airspaces from AirspaceMonitor's warning list, in the order
    /// that list gives, and hides the table when there is nothing to show.
    /// </summary>
    class AirspaceWarningsUIManager
    {
        /// <summary>
        /// Each row holds the name, altitude, frequency and distance view IDs, in the order
        /// AirspaceWarningRow's constructor expects.
        /// </summary>
        private static int[,] _airspaceWarningsIDs = new int[,] {
                    { Resource.Id.Row1_Name, Resource.Id.Row1_Alt, Resource.Id.Row1_Freq, Resource.Id.Row1_Dist },
                    { Resource.Id.Row2_Name, Resource.Id.Row2_Alt, Resource.Id.Row2_Freq, Resource.Id.Row2_Dist }
        };

        // Android UI elements for displaying
        private LinearLayout _layoutHost;
        /// <summary>
        /// The second row's views are also held here so that the whole row can be hidden when only
        /// one airspace is listed.
        /// </summary>
        private BorderedTextView _row2Name;
        private BorderedTextView _row2AltitudeBounds;
        private BorderedTextView _row2Frequency;
        private BorderedTextView _row2Distance;
        private AirspaceWarningRow[] _airspaceWarningRows;

        public AirspaceWarningsUIManager(Activity host)
        {
            _layoutHost = host.FindViewById<LinearLayout>(Resource.Id.LayoutAirspace);
            _row2Name = host.FindViewById<BorderedTextView>(Resource.Id.Row2_Name);
            _row2AltitudeBounds = host.FindViewById<BorderedTextView>(Resource.Id.Row2_Alt);
            _row2Frequency = host.FindViewById<BorderedTextView>(Resource.Id.Row2_Freq);
            _row2Distance = host.FindViewById<BorderedTextView>(Resource.Id.Row2_Dist);

            int airspaceWarningRowsCount = _airspaceWarningsIDs.GetLength(0);
            _airspaceWarningRows = new AirspaceWarningRow[airspaceWarningRowsCount];
            for (int i = 0; i < airspaceWarningRowsCount; i++)
            {
                _airspaceWarningRows[i] = new AirspaceWarningRow(host,
                                                    _airspaceWarningsIDs[i, 0], _airspaceWarningsIDs[i, 1],
                                                    _airspaceWarningsIDs[i, 2], _airspaceWarningsIDs[i, 3]);
            }
        }

        /// <summary>
        /// The table stays Gone unless the warning list is non-null, AirspaceWarningsDetails is on
        /// and the list has at least one entry.
        /// </summary>
        public void Update()
        {
            ViewStates hostVis = ViewStates.Gone;

            if ((AirspaceMonitor.Instance().AirspaceWarningAirspaces != null) &&
                (Settings.GetInstance().AirspaceWarningsDetails == true))
            {
                List<DistanceRankedAirspace> amRankedAirspaces = AirspaceMonitor.Instance().AirspaceWarningAirspaces;
                Settings settings = Settings.GetInstance();

                // Rows are cleared first, so a row with no airspace this time shows nothing
                // instead of old text.
                ResetGrid();

                // At most two rows are filled; with three airspaces only the first two are shown,
                // and with one the loop stops after row 1.
                for (int i = 0; i < _airspaceWarningsIDs.GetLength(0); i++)
                {
                    if (i >= amRankedAirspaces.Count())
                    {
                        break;
                    }

                    // The table becomes visible as soon as one row is filled.
                    hostVis = ViewStates.Visible;

                    string minAlt = Utils.FormatAirspaceAltitude(amRankedAirspaces[i].altMin);
                    string maxAlt = Utils.FormatAirspaceAltitude(amRankedAirspaces[i].altMax);
                    // The distance is stored in metres, converted to the user's distance unit and
                    // shown with one decimal, followed by the unit description.
                    string distanceToBorder = string.Format("{0:F1} {1}",
                                            EasyCore.Convert.BaseUnitsToUserUnits(Settings.UnitCategory.Distance, amRankedAirspaces[i].rangeInMetres),
                                            settings.DistanceUnitDescription(settings.UserDistanceUnits, true));
                    // If a vertical range is given, show the distance in feet instead
                    if (amRankedAirspaces[i].verticalRange != 0)
                    {
                        // A non-zero vertical range replaces the horizontal distance, truncated to
                        // whole feet: 350.7 shows "350ft".
                        distanceToBorder = $"{(int)amRankedAirspaces[i].verticalRange}ft";
                    }

                    _airspaceWarningRows[i].Name = amRankedAirspaces[i].name;
                    _airspaceWarningRows[i].VerticalBounds = minAlt + "--" + maxAlt;
                    _airspaceWarningRows[i].Frequency = amRankedAirspaces[i].freq;
                    _airspaceWarningRows[i].Distance = distanceToBorder;

                }

                // Additional rows required?
                ViewStates row2Vis = (amRankedAirspaces.Count() <= 1) ? ViewStates.Gone : ViewStates.Visible;
                // Row 2 is Gone when the list has 0 or 1 entries and Visible when it has 2 or
                // more.
                _row2Name.Visibility = row2Vis;
                _row2AltitudeBounds.Visibility = row2Vis;
                _row2Frequency.Visibility = row2Vis;
                _row2Distance.Visibility = row2Vis;
            }

            // Set on every call, so the table hides again once the list is empty or the details
            // setting is turned off.
            _layoutHost.Visibility = hostVis;
        }

        private void ResetGrid()
        {
            // Clear all content
            int fontInc = Settings.GetInstance().NavStatsFontIncrement;
            // Row text size is 15 plus the increment, for example 17 with an increment of 2.
            foreach (AirspaceWarningRow row in _airspaceWarningRows)
            {
                row.SetTextSize(15 + fontInc);
                row.Name = "";
                row.VerticalBounds = "";
                row.Frequency = "";
                row.Distance = "";
            }
        }

    }

    //
    // Radar Sat labels
    //

    class RadarSatLabelManager
    {
        private BorderedTextView _label;

        public RadarSatLabelManager(Activity host)
        {
            _label = host.FindViewById<BorderedTextView>(Resource.Id.LabelRadarSat);
        }

        /// <summary>
        /// The label shows only when weather is enabled and at least one of the radar or satellite
        /// file names is non-empty; otherwise it is Invisible.
        /// </summary>
        public void Update()
        {
            ViewStates visState = ViewStates.Invisible;
            Settings settings = Settings.GetInstance();

            if (settings.WeatherEnabled)
            {
                _label.TextSize = 12 + settings.NavStatsFontIncrement;

                string radarTime = "";
                if (!string.IsNullOrEmpty(settings.CurrentRadarFile))
                {
                    // The first four characters of the file name are shown as the UTC time, so the
                    // name must be at least four characters long.
                    radarTime = string.Format("  RAD: {0}Z  ", settings.CurrentRadarFile.Substring(0, 4));
                }

                string satTime = "";
                if (!string.IsNullOrEmpty(settings.CurrentSatelliteFile))
                {
                    // Satellite filenames are {hhmm}_t.png
                    satTime = string.Format("SAT: {0}Z  ", settings.CurrentSatelliteFile.Substring(0, 4));
                }

                // For example, radar "1400…" with satellite "1415_t.png" gives "  RAD: 1400Z  SAT:
                // 1415Z  ".
                string status = radarTime + satTime;
                if (status.Length > 0)
                {
                    _label.Text = status;
                    visState = ViewStates.Visible;
                }
            }

            _label.Visibility = visState;
        }
    }
}
