/*
 * A list row showing a destination's name and its distance, plus a details icon. Tapping the icon
 * passes the row's DestData to the callback given at construction; with no callback the tap does
 * nothing. Both texts are formatted once in the constructor and copied into the views when the
 * layout is inflated.
 */
using System;
using EasyCore;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Text;
using Android.Content;
using Android.App;
using Android.Text.Method;
using Android.Views.Animations;
using Android.Graphics.Drawables;
using Android.Graphics;

using Java.Util.Regex;
using Android.Util;

namespace EasyCockpitAndroid
{
    public class DestinationElement : Element
    {

        public DestinationsData.DestDataType DestData;

        TextView                        _destinationNameTextView;
        TextView                        _destinationDistanceTextView;
        Action<DestinationsData.DestDataType> _onDetailsDisclosure;

        string _initialDestinationName = "";
        string _initialDestinationDistance = "";

        public DestinationElement(DestinationsData.DestDataType destData, Action<DestinationsData.DestDataType> onDetailsDisclosure = null) : base(Resource.Layout.destinationitem)
        {
            DestData = destData;
            _initialDestinationName = DestData.DestName;
            // One decimal place in nautical miles. For example, 12.345 becomes "12.3nm".
            _initialDestinationDistance = String.Format("{0:F1}nm", DestData.Distance);
            _onDetailsDisclosure = onDetailsDisclosure;
        }

        protected override void InitView()
        {
            _destinationNameTextView     = _view.FindViewById<TextView>(Resource.Id.avwxSummaryTitle);
            _destinationDistanceTextView = _view.FindViewById<TextView>(Resource.Id.avwxSummaryValue);
            _destinationNameTextView.Text = _initialDestinationName;
            _destinationDistanceTextView.Text = _initialDestinationDistance;

            ImageView detailsDisclosure = _view.FindViewById<ImageView>(Resource.Id.detailsDisclosure);
            // InitView runs only once per element, so the icon gets exactly one Click handler.
            detailsDisclosure.Click += DetailsDisclosureClick;
        }

        void DetailsDisclosureClick(object sender, EventArgs e)
        {
            if (_onDetailsDisclosure != null)
            {
                _onDetailsDisclosure(DestData);
            }
        }
    }
}
