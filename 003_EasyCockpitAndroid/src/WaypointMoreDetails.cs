/*
 * Renders the static Notes as HTML in a zoomable web view, with the static Heading as the title;
 * callers set both before starting this activity. Web, email, phone and map addresses in the notes
 * become links. A style block and consumed long clicks stop text selection.
 */
using Android.OS;
using Android.App;
using Android.Text;
using Android.Text.Util;
using Android.Views;
using Android.Webkit;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Waypoint Details")]
    public class WaypointMoreDetails : ThemeBaseActivity, View.IOnLongClickListener
    {
        public static string Heading;
        public static string Notes;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Title = Heading;
            SetContentView(Resource.Layout.WebScreen);

            WebView popupWebView = FindViewById<WebView>(Resource.Id.infoPopupText);
            popupWebView.Settings.BuiltInZoomControls = true;
            popupWebView.Settings.SetSupportZoom(true);
            popupWebView.SetOnLongClickListener(this);

            string style = " <style type=\"text/css\">" +
                " * {" +
                " -webkit-touch-callout: none;" +
                " -webkit-user-select: none;" +
                " }" +
                " </style> ";
            
            // The notes are parsed from HTML, linkified, and converted back to HTML so the added
            // links carry into the web view.
            var span = new SpannableString(AndroidCompatability.FromHtml(Notes));
            Linkify.AddLinks(span, MatchOptions.All);

            string htmlNotes = AndroidCompatability.ToHtml(span);

            string content = "<html> " + style + htmlNotes + " </html>";
            
            popupWebView.LoadDataWithBaseURL(null, content, "text/html", "UTF-8", null);
        }

        public bool OnLongClick(View v)
        {
            return true;
        }
    }
}
