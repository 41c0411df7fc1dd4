/*
 * A table row with five text columns (call sign, altitude, vertical speed, ground speed, track)
 * built from the adsb_element layout. Values set before the view is inflated are held in the
 * _initial* fields, and InitView copies them into the TextViews. After that, the properties read
 * and write the TextViews directly. SaveInstanceState and RestoreInstanceState round-trip the five
 * values through a Bundle, under keys made from a per-column prefix and the caller's id.
 */
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace EasyCockpitAndroid
{
    public class ADSBElement : Element
    {
        TextView _callSignTextView;
        TextView _altitudeTextView;
        TextView _verticalSpeedTextView;
        TextView _groundSpeedTextView;
        TextView _trackTextView;

        /// <summary>
        /// GenerateBundleKey combines each prefix with the row id, for example
        /// "ADSBElement-Altitude-3" for id 3. This lets many rows share one Bundle without their
        /// keys colliding.
        /// </summary>
        const string CallSignBundleKeyPrefix     = "ADSBElement-CallSign";
        const string AltitudeBundleKeyPrefix     = "ADSBElement-Altitude";
        const string VerticalSpeedBundleKeyPrefix = "ADSBElement-VerticalSpeed";
        const string GroundSpeedBundleKeyPrefix  = "ADSBElement-GroundSpeed";
        const string TrackBundleKeyPrefix        = "ADSBElement-Track";

        /// <summary>
        /// Pending values kept until the view exists. They start empty so an unset column shows
        /// blank.
        /// </summary>
        string _initialCallSign = "";
        string _initialAltitude = "";
        string _initialVerticalSpeed = "";
        string _initialGroundSpeed = "";
        string _initialTrack = "";

        /// <summary>
        /// A blank row, used as a traffic report slot.
        /// </summary>
        public ADSBElement() : base(Resource.Layout.adsb_element)
        {
        }

        /// <summary>
        /// A row with preset text, such as the bold column header.
        /// </summary>
        public ADSBElement(string callSign, string altitude, string verticalSpeed, string groundSpeed, string track) : base(Resource.Layout.adsb_element)
        {
            _initialCallSign = callSign;
            _initialAltitude = altitude;
            _initialVerticalSpeed = verticalSpeed;
            _initialGroundSpeed = groundSpeed;
            _initialTrack = track;
        }

        /// <summary>
        /// Works both before and after inflation, because each property setter writes either the
        /// TextView or the pending field.
        /// </summary>
        public void Update(string callSign, string altitude, string verticalSpeed, string groundSpeed, string track)
        {
            CallSign = callSign;
            Altitude = altitude;
            VerticalSpeed = verticalSpeed;
            GroundSpeed = groundSpeed;
            Track = track;
        }

        /// <summary>
        /// Always reports true, and assignments are discarded.
        /// </summary>
        public override bool Selectable
        {
            get { return true; }
            set { }
        }

        /// <summary>
        /// Read only in InitView, so it must be set before the view is first built to affect the
        /// fonts.
        /// </summary>
        public bool Bold { get; set; }

        /// <summary>
        /// Element.GetView calls this once, right after inflation, so _view is non-null here.
        /// </summary>
        protected override void InitView()
        {
            _callSignTextView  = _view.FindViewById<TextView>(Resource.Id.callSignValue);
            _altitudeTextView  = _view.FindViewById<TextView>(Resource.Id.altitudeValue);
            _verticalSpeedTextView = _view.FindViewById<TextView>(Resource.Id.verticalSpeedValue);
            _groundSpeedTextView = _view.FindViewById<TextView>(Resource.Id.groundSpeedValue);
            _trackTextView     = _view.FindViewById<TextView>(Resource.Id.trackValue);

            _callSignTextView.Text = _initialCallSign;
            _altitudeTextView.Text = _initialAltitude;
            _verticalSpeedTextView.Text = _initialVerticalSpeed;
            _groundSpeedTextView.Text = _initialGroundSpeed;
            _trackTextView.Text = _initialTrack;
    
            if (Bold)
            {
                _callSignTextView.SetTypeface(null, TypefaceStyle.Bold);
                _altitudeTextView.SetTypeface(null, TypefaceStyle.Bold);   
                _verticalSpeedTextView.SetTypeface(null, TypefaceStyle.Bold);   
                _groundSpeedTextView.SetTypeface(null, TypefaceStyle.Bold);   
                _trackTextView.SetTypeface(null, TypefaceStyle.Bold);   
            }
        }

        public string CallSign
        {
            // Before inflation this returns the pending value instead of the TextView text.
            get { return (_callSignTextView != null) ? _callSignTextView.Text : _initialCallSign; }
            set { if (_callSignTextView != null) { _callSignTextView.Text = value; } else { _initialCallSign = value; } }
        }

        public string Altitude
        {
            get { return (_altitudeTextView != null) ? _altitudeTextView.Text : _initialAltitude; }
            set { if (_altitudeTextView != null) { _altitudeTextView.Text = value; } else { _initialAltitude = value; } }
        }

        public string VerticalSpeed
        {
            get { return (_verticalSpeedTextView != null) ? _verticalSpeedTextView.Text : _initialVerticalSpeed; }
            set { if (_verticalSpeedTextView != null) { _verticalSpeedTextView.Text = value; } else { _initialVerticalSpeed = value; } }
        }

        public string GroundSpeed
        {
            get { return (_groundSpeedTextView != null) ? _groundSpeedTextView.Text : _initialGroundSpeed; }
            set { if (_groundSpeedTextView != null) { _groundSpeedTextView.Text = value; } else { _initialGroundSpeed = value; } }
        }

        public string Track
        {
            get { return (_trackTextView != null) ? _trackTextView.Text : _initialTrack; }
            set { if (_trackTextView != null) { _trackTextView.Text = value; } else { _initialTrack = value; } }
        }

        public override void SaveInstanceState(Bundle savedInstanceState, int id)
        {
            // A row whose view was never built writes nothing, so a later restore leaves its
            // fields as they were.
            if (_view != null)
            {
                savedInstanceState.PutCharSequence(GenerateBundleKey(CallSignBundleKeyPrefix, id), CallSign);
                savedInstanceState.PutCharSequence(GenerateBundleKey(AltitudeBundleKeyPrefix, id), Altitude);
                savedInstanceState.PutCharSequence(GenerateBundleKey(VerticalSpeedBundleKeyPrefix, id), VerticalSpeed);
                savedInstanceState.PutCharSequence(GenerateBundleKey(GroundSpeedBundleKeyPrefix, id), GroundSpeed);
                savedInstanceState.PutCharSequence(GenerateBundleKey(TrackBundleKeyPrefix, id), Track);
            }
        }

        /// <summary>
        /// Restored values go only into the pending fields. They show up only if the view is built
        /// after this call, because the properties prefer an existing TextView.
        /// </summary>
        public override void RestoreInstanceState(Bundle savedInstanceState, int id)
        {
            // A missing key gives null, which leaves the current pending value in place.
            string callSign = savedInstanceState.GetCharSequence(GenerateBundleKey(CallSignBundleKeyPrefix, id));
            if (callSign != null)
            {
                _initialCallSign = callSign;
            }

            string altitude = savedInstanceState.GetCharSequence(GenerateBundleKey(AltitudeBundleKeyPrefix, id));
            if (altitude != null)
            {
                _initialAltitude = altitude;
            }

            string verticalSpeed = savedInstanceState.GetCharSequence(GenerateBundleKey(VerticalSpeedBundleKeyPrefix, id));
            if (verticalSpeed != null)
            {
                _initialVerticalSpeed = verticalSpeed;
            }

            string groundSpeed = savedInstanceState.GetCharSequence(GenerateBundleKey(GroundSpeedBundleKeyPrefix, id));
            if (groundSpeed != null)
            {
                _initialGroundSpeed = groundSpeed;
            }

            string track = savedInstanceState.GetCharSequence(GenerateBundleKey(TrackBundleKeyPrefix, id));
            if (track != null)
            {
                _initialTrack = track;
            }
        }
    }
}
