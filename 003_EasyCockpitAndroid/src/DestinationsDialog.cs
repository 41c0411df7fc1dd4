/*
 * A screen for fetching and browsing destinations, with a range field, amenity filter checkboxes,
 * Retrieve and Clear actions, and a status line. Below these is one row per destination in the
 * shared DestinationsData list. The checkboxes map to bits of Settings.DestinationsFilter, and
 * UpdateDestinationsFilter packs them back, both on pause and before each retrieval. A retrieval's
 * callback switches to the UI thread, sets the status text and rebuilds only the destination rows.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Text;
using Android.Text.Util;

namespace EasyCockpitAndroid
{

    [Activity(Label = "Destinations")]
    public class DestinationsDialog : DialogViewController
    {
        EntryElement       _destinationsRangeElement;
        StringElement      _destinationsStatusMessage;
        BooleanElement     _breakfastAvailable;
        BooleanElement     _lunchAvailable;
        BooleanElement     _restaurantAvailable;
        BooleanElement     _accommodationAvailable;
        BooleanElement     _petFriendly;
        BooleanElement     _childFriendly;
        BooleanElement     _fuelAvgasAvailable;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnPause()
        {
            PersistSettings();
            base.OnPause();
        }

        protected override void OnResume()
        {
            // Clears any result message left from an earlier visit each time the screen comes
            // back.
            _destinationsStatusMessage.Caption = "";
            base.OnResume();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override List<Element> GetElements()
        {
            var settings = EasyCore.Settings.GetInstance();
            // Filter bits: 0x01 breakfast, 0x02 lunch, 0x04 restaurant, 0x08 accommodation, 0x10
            // child friendly, 0x20 pet friendly, 0x40 fuel. For example, 0x05 checks Breakfast and
            // Restaurant.
            int destinationsFilter = settings.DestinationsFilter;
            int destinationsRange = settings.DestinationsRange;

            _destinationsRangeElement = new EntryElement("Maximum Range (nm)  (Set to 0 to see all destinations)", destinationsRange.ToString(), InputTypes.ClassNumber, null);
            _destinationsStatusMessage = new StringElement();
            _breakfastAvailable       = new BooleanElement("Breakfast", (destinationsFilter & 0x0001) > 0);
            _lunchAvailable           = new BooleanElement("Lunch", (destinationsFilter & 0x0002) > 0);
            _restaurantAvailable      = new BooleanElement("Restaurant", (destinationsFilter & 0x0004) > 0);
            _accommodationAvailable   = new BooleanElement("Accommodation", (destinationsFilter & 0x0008) > 0);
            _petFriendly              = new BooleanElement("Pet Friendly", (destinationsFilter & 0x0020) > 0);
            _childFriendly            = new BooleanElement("Child Friendly", (destinationsFilter & 0x0010) > 0);
            _fuelAvgasAvailable       = new BooleanElement("Fuel/Avgas", (destinationsFilter & 0x0040) > 0);

            var elements = new List<Element>();
            // Builds rows from whatever list is already loaded, so results from an earlier
            // retrieval show at once.
            foreach (var destData in EasyCore.DestinationsData.Instance().DestinationsList)
            {
                elements.Add(new DestinationElement(destData, OnDetailsDisclosure));
            }

            var optionElements = new List<Element>
            {
                new CategoryElement("Filters"),
                _destinationsRangeElement,
                _breakfastAvailable,
                _lunchAvailable,
                _restaurantAvailable,
                _accommodationAvailable,
                _childFriendly,
                _petFriendly,
                _fuelAvgasAvailable,
                new CategoryElement(""),
            };

            optionElements.Add(new StringElement("Retrieve Destinations", OnRetrieveDestinations));
            optionElements.Add(new StringElement("Clear Destinations", OnClearDestinations));
            optionElements.Add(_destinationsStatusMessage);

            optionElements.Add(new CategoryElement("Matching Destinations"));
            // The destination rows go last. This lets PopulateDestinationElements strip them and
            // append new ones without moving the filter rows above.
            optionElements.AddRange(elements);

            return optionElements;
        }

        void OnDetailsDisclosure(EasyCore.DestinationsData.DestDataType destData)
        {            
            // DestinationsData builds the details string and receives LinkFormatter as an
            // argument.
            string dataString = EasyCore.DestinationsData.Instance().GetDestinationDetails(destData, LinkFormatter);
            // The statics must be set before StartActivity, because DestinationDetails reads them
            // in OnCreate.
            DestinationDetails.Heading = "Destination Details";
            DestinationDetails.Notes = dataString;
            StartActivity(typeof(DestinationDetails));
        }

        void PersistSettings()
        {
            var settings = EasyCore.Settings.GetInstance();
            // An empty or non-integer range leaves the stored range unchanged, but the filter bits
            // are always rewritten.
            int destinationsRange = 0;
            if (Int32.TryParse(_destinationsRangeElement.Value, out destinationsRange))
            {
                settings.DestinationsRange = destinationsRange;
            }

            UpdateDestinationsFilter();
        }

        void OnClearDestinations()
        {
            _destinationsStatusMessage.Caption = "";
            EasyCore.DestinationsData.Instance().ClearDestinations();
            Reload();
        }

        void OnRetrieveDestinations()
        {
            // Stops before touching the status line when there is no connection.
            if (!Reachability.ActiveNetworkConnection(this))
            {
                Alert.ShowAlert(this, "Error", "No active internet connection.");
                return;
            }

            _destinationsStatusMessage.Caption = "Retrieving destinations...";
            double destinationsRange = 250;
            // Unlike PersistSettings, this accepts decimals and truncates them. For example,
            // "120.7" stores 120. Unparsable text leaves the stored range unchanged.
            if (Double.TryParse(_destinationsRangeElement.Value, out destinationsRange))
            {
                EasyCore.Settings.GetInstance().DestinationsRange = (int)destinationsRange;
            }

            UpdateDestinationsFilter();
            // The result arrives through OnDestinationsData as a count and a text.
            EasyCore.DestinationsData.Instance().GetDestinationsData(EasyCore.Settings.GetInstance().ProgramID, AndroidDevice.DeviceID(this.ApplicationContext), OnDestinationsData);
        }

        void OnDestinationsData(int cDestinations, string data)
        {
            // ProcessDestinationsData updates views, so it is queued onto the UI thread.
            RunOnUiThread(() => ProcessDestinationsData(cDestinations, data));
        }

        /// <summary>
        /// The destination rows are rebuilt in every case, including errors.
        /// </summary>
        void ProcessDestinationsData(int cDestinations, string data)
        {
            // -1 marks a failure with the error text in data.
            if (cDestinations == -1)
            {
                _destinationsStatusMessage.Caption = "Error retrieving data for destinations...";
                Alert.ShowAlert(this, "Error", "Failed to retrieve data for destinations. " + data);
            }
            else if (cDestinations == 0)
            {
                _destinationsStatusMessage.Caption = "No matching destinations found";
            }
            else
            {
                // Appends "s" only above one. For example, 1 gives "Found 1 matching destination"
                // and 3 gives "Found 3 matching destinations".
                _destinationsStatusMessage.Caption = String.Format("Found {0} matching destination", cDestinations);
                if (cDestinations > 1)
                {
                    _destinationsStatusMessage.Caption += "s";
                }
            }

            PopulateDestinationElements();
        }

        void PopulateDestinationElements()
        {
            var elements = Elements();
            
            // Walking backwards keeps RemoveAt from shifting indices that are still to be visited.
            // The check is an exact type match.
            for (var i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i].GetType() == typeof(DestinationElement))
                {
                    elements.RemoveAt(i);
                }
            }

            var destinationElements = new List<Element>();
            foreach (var destData in EasyCore.DestinationsData.Instance().DestinationsList)
            {
                destinationElements.Add(new DestinationElement(destData, OnDetailsDisclosure));
            }

            elements.AddRange(destinationElements);

            Reload(elements);
        }

        /// <summary>
        /// Turns HTML into spans, lets Linkify mark web addresses, emails, phone numbers and map
        /// addresses, then converts back so those links become anchors in the HTML.
        /// </summary>
        string LinkFormatter(string text)
        {
            SpannableString sp = new SpannableString(AndroidCompatability.FromHtml(text));
            Linkify.AddLinks(sp, MatchOptions.All);
            return AndroidCompatability.ToHtml(sp);
        }

        void UpdateDestinationsFilter()
        {
            // Starting from zero lets unchecked boxes clear their bits.
            int destinationsFilter = 0;

            if (_breakfastAvailable.Value)      { destinationsFilter |= 0x0001; }
            if (_lunchAvailable.Value)          { destinationsFilter |= 0x0002; }
            if (_restaurantAvailable.Value)     { destinationsFilter |= 0x0004; }
            if (_accommodationAvailable.Value)  { destinationsFilter |= 0x0008; }
            if (_childFriendly.Value)           { destinationsFilter |= 0x0010; }
            if (_petFriendly.Value)             { destinationsFilter |= 0x0020; }
            if (_fuelAvgasAvailable.Value)      { destinationsFilter |= 0x0040; }

            EasyCore.Settings.GetInstance().DestinationsFilter = destinationsFilter;
        }

    }
}
