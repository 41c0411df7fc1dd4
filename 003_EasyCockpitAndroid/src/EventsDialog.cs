/*
 * Lets the user set a search range and a period in months, then asks EventsData to retrieve events
 * and opens the result in EventDetails. The range and period are written back to Settings whenever
 * the screen pauses. The retrieval reports back through OnEventsData, which moves to the UI thread
 * before the status row or the navigation is touched.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Widget;
using Android.Util;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Text.Util;
using Android.Content.Res;
using Android.Views;
using Android.Graphics;
using Android.Graphics.Drawables;

using EasyCore;


namespace EasyCockpitAndroid
{
	[Activity(Label = "Events")]			
	public class EventsDialog : DialogViewController
		{
		private EntryElement _rangeElement;
		private EntryElement _periodElement;
		private StringElement _statusMessage; 
		private EventsData _eventsData;
		 
		protected override void OnCreate(Bundle savedInstanceState)
			{
			base.OnCreate(savedInstanceState);
			}
		
		/// <summary>
		/// Writes the two inputs back to Settings each time the screen is left.
		/// </summary>
		protected override void OnPause()
			{
			PersistSettings();
				
			base.OnPause();
			}
				
		protected override void OnDestroy()
			{
			base.OnDestroy();
			}
			
		protected override List<Element>GetElements()
			{
			Settings settings = Settings.GetInstance();
			
			int range = settings.EventsRange;
			int period = settings.EventsDateRange;
				
			_rangeElement = new EntryElement("Maximum Range (nm)", 
															range.ToString(), 
															InputTypes.ClassNumber);
			
			_periodElement = new EntryElement("Maximum Period (months)", 
															period.ToString(), 
															InputTypes.ClassNumber);

			_statusMessage = new StringElement();

			List<Element> rows = new List<Element>()
				{
				_rangeElement,
				_periodElement,
				new StringElement("Retrieve Events", OnRetrieveEvents),
				_statusMessage
				};
				
			return rows;
			}
			
		/// <summary>
		/// A field that fails to parse leaves its stored setting as it was.
		/// </summary>
		private void PersistSettings()
			{
			Settings settings = Settings.GetInstance();
			int range;
			if (Int32.TryParse(_rangeElement.Value, out range))
				{
				settings.EventsRange = range;
				}
				
			int period;
			if (Int32.TryParse(_periodElement.Value, out period))
				{
				settings.EventsDateRange = period;
				}
			}
			
		private void OnRetrieveEvents()
			{
			if (!Reachability.ActiveNetworkConnection(this))
				{
				Alert.ShowAlert(this, "Error", "No active internet connection.");
				return;
				}
			int months = 3;
			// TryParse sets months to 0 when it fails, so the default of 3 has to be put back
			// explicitly. For example, an empty field gives an end date three months from now.
			if (!Int32.TryParse(_periodElement.Value, out months))
				{
				months = 3;
				}
			DateTime endDate = DateTime.Now.AddMonths(months);
			
			double range;
			// Parsed as a double and cut to an int, e.g. "25.7" is saved as 25.
			if (Double.TryParse(_rangeElement.Value, out range))
				{
				Settings.GetInstance().EventsRange = (int)range;
				}
			
			
			_statusMessage.Caption = "Retrieving events...";
					
			// kick off the retrieval async
			_eventsData = new EventsData(Settings.GetInstance().ProgramID, AndroidDevice.DeviceID(ApplicationContext), endDate, LinkFormatter, OnEventsData);
			}
			
			
		/// <summary>
		/// Results are handed to the UI thread, since the element captions and StartActivity must
		/// not be touched from another thread.
		/// </summary>
		private void OnEventsData(int cEvents, string data)
			{
			RunOnUiThread(() => ProcessEventsData(cEvents, data));
			}
		
		/// <summary>
		/// -1 means an error with its message in data, 0 means no matches, and any positive count
		/// means data holds the HTML to display; other negative values change nothing.
		/// </summary>
		private void ProcessEventsData(int cEvents, string data)
			{
			if (cEvents == -1)
				{
				_statusMessage.Caption = "Error retrieving data for events...";
				Alert.ShowAlert(this, "Error", "Failed to retrieve data for events. " + data);
				}
				
			if (cEvents == 0)
				{
				_statusMessage.Caption = "No matching events found";
				}
				
			if (cEvents > 0)
				{
				_statusMessage.Caption = "";
				
				// The HTML goes through EventDetails' static fields, which is why they are set
				// before StartActivity.
				EventDetails.Heading = "Event Details";
				EventDetails.Notes = data;
				
				StartActivity( typeof(EventDetails) );
				}
			}
			
		/// <summary>
		/// Turns the HTML into spanned text, adds links for any URLs, e-mail addresses, phone
		/// numbers and map addresses it finds, then turns it back into HTML.
		/// </summary>
		private String LinkFormatter(String text)
			{
			SpannableString formattedText = new SpannableString(AndroidCompatability.FromHtml( text ));

			Linkify.AddLinks (formattedText, MatchOptions.All);
			
			return AndroidCompatability.ToHtml(formattedText);
			}

		}
}
