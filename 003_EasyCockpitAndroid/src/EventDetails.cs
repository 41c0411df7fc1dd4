/*
 * Shows the HTML notes for an event in a zoomable WebView, with the title taken from the static
 * Heading. The caller must set Heading and Notes before starting the activity, since OnCreate
 * reads them only once.
 */
using System;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Util;
using Android.Graphics;
using Android.Views;
using Java.Text;
using Java.Util;

using Android.Webkit;

using EasyCore;
using Android.Text.Style;
using Android.Text;
using Android.Text.Util;

namespace EasyCockpitAndroid
{
	[Activity(Label = "Event Details")]			
	public class EventDetails : ThemeBaseActivity, View.IOnLongClickListener
		{
		/// <summary>
		/// Static fields act as the hand-over from the launching screen and keep their values until
		/// overwritten.
		/// </summary>
		public static string Heading;
		public static string Notes;
		
		protected override void OnCreate(Bundle bundle)
			{
			base.OnCreate( bundle );
			
			Title = Heading;
			
	        SetContentView( Resource.Layout.EventDetails );
			
			WebView webView = FindViewById<WebView>( Resource.Id.eventdetails_webview );
			webView.Settings.BuiltInZoomControls = true;
			webView.Settings.SetSupportZoom(true);
			// Long presses on the page are taken by OnLongClick, which consumes them.
			webView.SetOnLongClickListener(this);                                                                          

	        // With no base URL the HTML loads as given, and relative links have nothing to resolve
	        // against.
	        webView.LoadDataWithBaseURL (null, Notes, "text/html", "UTF-8", null);
			}
			
		public SpannableString linkifyHtml(String html, MatchOptions linkifyMask) 
			{
			var text = AndroidCompatability.FromHtml(html);
			// URL spans from the HTML are captured first because Linkify.AddLinks clears URL spans
			// already on the text; they are then reapplied at their original ranges next to the
			// new automatic links.
			var spans = text.GetSpans(0, text.Length(), Java.Lang.Class.FromType(typeof(URLSpan)));
	    
			var ssb = new SpannableString (text);

			Linkify.AddLinks(ssb, linkifyMask);

			foreach (URLSpan span in spans) 
	        	{
	        	int end = text.GetSpanEnd(span);
	        	int start = text.GetSpanStart(span);
            	ssb.SetSpan(span, start, end, 0);
        		}
    
			return ssb;
			}
			
		public bool OnLongClick(View v)
			{
			// stops long click from popping up the label input box
			return true;
			} 

		}
}
