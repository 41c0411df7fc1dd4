/*
 * Shows one destination's HTML notes in a zoomable WebView. Callers pass the title and HTML
 * through the static Heading and Notes fields, which must be set before the activity starts, as
 * DestinationsDialog does. Long clicks on the browser are consumed, so the WebView's default
 * long-press handling does not run.
 */
using System;
using Android.App;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Text.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Graphics;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Destination Details")]
    public class DestinationDetails : ThemeBaseActivity,  View.IOnLongClickListener
    {
        public static string Heading;
        public static string Notes;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Title = Heading;

            SetContentView(Resource.Layout.destination_details);

            WebView browser = FindViewById<WebView>(Resource.Id.destinationBrowser);
            browser.Settings.BuiltInZoomControls = true;
            browser.Settings.SetSupportZoom(true);
            browser.SetOnLongClickListener(this);
            // The null base URL and the null history URL load the Notes string directly as UTF-8
            // HTML.
            browser.LoadDataWithBaseURL(null, Notes, "text/html", "UTF-8", null);
        }

        /// <summary>
        /// Converts HTML to spans and saves the existing URLSpans before Linkify.AddLinks, which
        /// removes them. It then reattaches them at their original start and end, so both the
        /// original anchors and the newly detected links survive.
        /// </summary>
        public SpannableString linkifyHtml(string html, MatchOptions linkifyMask)
        {
            ISpanned text = AndroidCompatability.FromHtml(html);
            Java.Lang.Object[] currentSpans = text.GetSpans(0,  text.Length(),
                Java.Lang.Class.FromType(typeof(Android.Text.Style.URLSpan)));

            SpannableString buffer = new SpannableString(text);
            Linkify.AddLinks(buffer, linkifyMask);

            foreach (URLSpan span in currentSpans) {
                int end = text.GetSpanEnd(span);
                int start = text.GetSpanStart(span);
                buffer.SetSpan(span, start, end, 0);
            }
            return buffer;
        }

        public bool OnLongClick(View v)
        {
            // Returning true marks the long click as handled.
            return true;
        }
    }
}
