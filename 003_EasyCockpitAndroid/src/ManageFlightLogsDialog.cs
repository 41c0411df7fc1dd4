/*
 * Lists the saved flight logs in the FlightTracks store as rows with checkboxes, newest name
 * first, and lets the user email or delete the checked ones. GetElements builds two action rows, a
 * category header and one FlightLogElement per .efl file, leaving out the log currently being
 * recorded. OnEmail and OnDelete both get the selection from SelectedFlightLogs, which reads each
 * row's checkbox. Both then call Reload, which rebuilds the rows unchecked. Tapping a row's
 * disclosure icon passes its log to FlightLogDetails through a static field and then starts that
 * activity.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Text;
using System.Linq;
using EasyCore;
using AndroidX.Core.Content;
using Java.IO;

namespace EasyCockpitAndroid
{
	[Activity (Label = "Manage Flight Logs & Tracks")]			
	public class ManageFlightLogsDialog : DialogViewController
	{
		public static FlightLogInfo SelectedFlightLogInfo;

		protected override List<Element> GetElements()
		{	
			SelectableElements = false;

			var elements = new List<Element>();
			elements.Add(new StringElement("Email Selected Flight Logs", OnEmail));
			elements.Add(new StringElement("Delete Selected Flight Logs", OnDelete));
			elements.Add(new CategoryElement("Flight Logs"));

			string currentFlightLogName = FlightLogFile.Instance().CurrentFlightLogName;

			// Sorting and then reversing puts names that sort later first, so "log_b.efl" is
			// listed above "log_a.efl".
			var fileNames = LocalFileStore.Instance().EnumerateMatchingFiles("*.efl", "FlightTracks").ToList();
			fileNames.Sort();
			fileNames.Reverse();

			foreach (string fileName in fileNames)
			{	
				var flightLogInfo = FlightLogFile.Instance().ReadFlightLogFile(fileName);

				// Replace removes every ".efl" in the name, not only the suffix. The bare name is
				// compared before any " (SIM)" or " (SYS)" tag is added, so the match against the
				// current log still works.
				string flightLogDisplayName = fileName.Replace(".efl", "");
				if (flightLogDisplayName != currentFlightLogName)
				{
					if (flightLogInfo.FlightLogFileSource == FlightLogFileSource.SymModeFlight) {
						flightLogDisplayName += " (SIM)";
					} else if (flightLogInfo.FlightLogFileSource == FlightLogFileSource.LegacyTrack) {
						flightLogDisplayName += " (SYS)";
					}

					// Every row starts unchecked, so a rebuilt list never keeps an earlier
					// selection.
					var element = new FlightLogElement(flightLogDisplayName, flightLogInfo, false, OnDetailsDisclosure);
					elements.Add(element);
				}
			}
			return elements;
		}

		void OnDetailsDisclosure(FlightLogInfo flightLogInfo)
		{
			// The static field is the only channel to the details activity, so it must be set
			// before StartActivity.
			FlightLogDetails.FlightLogInfo = flightLogInfo;	
			base.StartActivity(typeof(FlightLogDetails));
		}


		void OnEmail()
		{		
			var flightLogsList = SelectedFlightLogs();
			if (flightLogsList.Count > 0)
			{
				// ActionSendMultiple takes its attachments as a parcelable list under ExtraStream,
				// which is filled below.
				var emailIntent = new Intent(Intent.ActionSendMultiple);
				emailIntent.PutExtra(Intent.ExtraSubject, "EasyCockpit flight logs and recorded tracks");

                string message = "EasyCockpit flight logs and recorded tracks have been attached. ";
                message += "The .txt files are the flight logs. The flight log defines which track files are part of that flight. ";
                message += "The.trk track files are for EasyPlan and the.kml track files for Google Earth.";
			    emailIntent.PutExtra(Intent.ExtraText, message);

                List<IParcelable> streamList = new List<IParcelable>();

                foreach (var flightLogInfo in flightLogsList)
                {
                    // If one log fails anywhere in this block, its remaining attachments are
                    // dropped and the next log is still processed. Any URIs already added for that
                    // log stay attached.
                    try
                    {
                        string flightLogTxt = GetFlightLogTxt(flightLogInfo);

                        // A readable .txt summary is generated for each selected log and written
                        // next to the logs under FlightTracks, so it can be attached.
                        string fileName = LocalFileStore.Instance().FilePath(System.IO.Path.Combine("FlightTracks", flightLogInfo.Filename + ".txt"));
                        using (var stream = LocalFileStore.Instance().GetOutputFileStream(fileName))
                        {
                            UTF8Encoding encoding = new UTF8Encoding(true);
                            var buffer = encoding.GetBytes(flightLogTxt);
                            stream.Write(buffer, 0, buffer.Length);
                        }
                        File file = new File(fileName);
                        // The second argument false makes the file readable by everyone, not only
                        // the owner, so the receiving app can open it.
                        file.SetReadable(true, false);
                        // GetUriForFile turns the file path into a content URI. It throws if the
                        // authority does not match a declared provider, and the surrounding catch
                        // absorbs that.
                        var androidStream = FileProvider.GetUriForFile(ApplicationContext, "com.ZenlaLin.EasyCockpit.fileprovider", file);
                        streamList.Add(androidStream);

                        foreach (var trackName in flightLogInfo.RecordedTrackNames)
                        {
                            // Each track has its own try, so one missing or unreadable track skips
                            // only that track's .trk and .kml attachments.
                            try {
                                string trackFileName = trackName + ".trk";
                                string trackFile = LocalFileStore.Instance().FilePath(System.IO.Path.Combine("FlightTracks", trackFileName));
                                File fileTrack = new File(trackFile);
                                fileTrack.SetReadable(true, false);
                                var androidStreamTrack = FileProvider.GetUriForFile(ApplicationContext, "com.ZenlaLin.EasyCockpit.fileprovider", fileTrack);
                                streamList.Add(androidStreamTrack);

                                // A .kml copy is generated from the .trk and saved at the same
                                // path with the extension swapped. Replace swaps every ".trk" in
                                // the path.
                                var trackKMLText = RecordedTrack.Instance().GetKML(trackFileName);
                                var trackKMLFile = trackFile.Replace(".trk", ".kml");
                                using (var stream = LocalFileStore.Instance().GetOutputFileStream(trackKMLFile))
                                {
                                    UTF8Encoding encoding = new UTF8Encoding(true);
                                    var buffer = encoding.GetBytes(trackKMLText);
                                    stream.Write(buffer, 0, buffer.Length);
                                }
                                File fileKMLTrack = new File(trackKMLFile);
                                fileKMLTrack.SetReadable(true, false);
                                var androidStreamKMLTrack = FileProvider.GetUriForFile(ApplicationContext, "com.ZenlaLin.EasyCockpit.fileprovider", fileKMLTrack);
                                streamList.Add(androidStreamKMLTrack);
                            }
                            catch (Exception)
                            {
                            }
						}
					}
					catch (Exception)
					{
					}
				}

				// If every log failed, no intent is sent, but Reload below still clears the
				// selection.
				if (streamList.Count > 0)
				{
					emailIntent.PutParcelableArrayListExtra(Intent.ExtraStream, streamList);
					// The message/rfc822 type limits the chooser to apps that handle email.
					emailIntent.SetType("message/rfc822");
					this.StartActivity(emailIntent);
				}

				Reload();
			}
			else
			{
				Alert.ShowAlert(this, "Error", "No flight log files selected to email.");
			}
		}

		/// <summary>
		/// Builds the plain-text summary attached by OnEmail. A start or end time equal to
		/// DateTime.MinValue is treated as unset, so it prints an empty value, for example "End
		/// Time : ".
		/// </summary>
		public string GetFlightLogTxt(FlightLogInfo flightLogInfo)
		{
			var txt = new System.Text.StringBuilder();

			string fileNameDisplay = flightLogInfo.Filename;
			if (flightLogInfo.FlightLogFileSource == FlightLogFileSource.SymModeFlight) {
				fileNameDisplay += " (SIM)";
			} else if (flightLogInfo.FlightLogFileSource == FlightLogFileSource.LegacyTrack) {
				fileNameDisplay += " (SYS)";
			}

			txt.AppendLine("Flight Log : " + fileNameDisplay);

			string timeDisplay = "Start Time : ";
			if (!flightLogInfo.FlightStartTime.Equals(DateTime.MinValue))
			{
				timeDisplay += flightLogInfo.FlightStartTime.ToString();
			}
			txt.AppendLine(timeDisplay);
			txt.AppendLine("Departure Airfield: " + flightLogInfo.DepartureAirfield);
			timeDisplay = "End Time : ";
			if (!flightLogInfo.FlightEndTime.Equals(DateTime.MinValue))
			{
				timeDisplay += flightLogInfo.FlightEndTime.ToString();
			}
			txt.AppendLine(timeDisplay);
			txt.AppendLine("Arrival Airfield: " + flightLogInfo.ArrivalAirfield);

			txt.AppendLine("Flight Time : " + Utils.FormatTimeInterval(flightLogInfo.FlightTime, Utils.TimeResolution.HoursMinutesSeconds));
			// The track count comes first, followed by one "Track File" line per track, in the
			// same order as RecordedTrackNames.
			txt.AppendLine("Recorded Tracks : " + flightLogInfo.RecordedTrackNames.Count.ToString());

			foreach (var trackName in flightLogInfo.RecordedTrackNames)
			{
				txt.AppendLine("Track File: " + trackName);
			}

			return txt.ToString();
		}

		/// <summary>
		/// Asks for confirmation, then deletes each selected log's .trk files and finally its .efl
		/// file. The .txt and .kml files written by OnEmail are not touched here.
		/// </summary>
		void OnDelete()
		{
			var deleteFlightLogsList = SelectedFlightLogs();
			if (deleteFlightLogsList.Count > 0)
			{
				// The selection is captured before the dialog opens, so the confirmation acts on
				// the rows that were checked when Delete was tapped.
				Alert.ShowAlertConfirmation(this, "Delete Flight Logs", "Selected flight logs and associated tracks will be deleted. Continue?", "Yes", "No",
					delegate()
					{
						foreach (var flightLogInfo in deleteFlightLogsList)
						{
							foreach (var trackName in flightLogInfo.RecordedTrackNames)
							{
								// Each delete is wrapped on its own, so a file that is already
								// gone does not stop the remaining deletions.
								try {
									LocalFileStore.Instance().DeleteFile(System.IO.Path.Combine("FlightTracks", trackName + ".trk"));
								}
								catch (Exception) {
								}
							}
							try {
								LocalFileStore.Instance().DeleteFile(System.IO.Path.Combine("FlightTracks", flightLogInfo.Filename + ".efl"));
							}
							catch (Exception) {
							}
						}
						// The list is rebuilt only when the user chooses Yes. Choosing No leaves
						// the rows and their checkboxes as they are.
						Reload();
					},
					delegate()
					{
					}
				);
			}
			else
			{
				Alert.ShowAlert(this, "Error", "No flight log files selected for deletion.");
			}
		}

		/// <summary>
		/// Collects the logs whose rows are checked. Action rows and the category header are
		/// skipped by the type test.
		/// </summary>
		List<FlightLogInfo> SelectedFlightLogs()
		{
			var selectedFlightLogsList = new List<FlightLogInfo>();

			foreach (var element in Elements())
			{
				if (element is FlightLogElement)
				{
					if (((FlightLogElement)element).Value)
					{
						selectedFlightLogsList.Add(((FlightLogElement)element).FlightLogInfo);
					}
				}
			}
			return selectedFlightLogsList;
		}

		/// <summary>
		/// A single list row using the flightlogsubtitled layout. The constructor prepares the
		/// label texts and checkbox state, and InitView applies them once the row's view exists.
		/// </summary>
		public class FlightLogElement : Element
		{
			public FlightLogInfo FlightLogInfo;

			TextView _flightLogNameTextView;
			string _initialFlightLogName = "";
			TextView _flightTimeTextView;
			string _initialFlightTime = "";
			TextView _tracksTextView;
			string _initialTracks = "";

			CheckBox _checkView;

			bool _initalValue;
			Action<FlightLogInfo> _onDetailsDisclosure;

			public FlightLogElement(string flightLogDisplayName, FlightLogInfo flightLogInfo, bool value = false, Action<FlightLogInfo> onDetailsDisclosure = null) : base(Resource.Layout.flightlogsubtitled)
			{
				FlightLogInfo = flightLogInfo;

				_initialFlightLogName = flightLogDisplayName;

				// A flight time of zero is shown as "Invalid" instead of a formatted interval.
				if (flightLogInfo.FlightTime == 0)
				{
					_initialFlightTime = "Invalid";
				}
				else
				{
					_initialFlightTime = Utils.FormatTimeInterval(flightLogInfo.FlightTime, Utils.TimeResolution.HoursMinutesSeconds);
				}

				_initialTracks = "Tracks : " + flightLogInfo.RecordedTrackNames.Count.ToString();

				_initalValue = value;
				_onDetailsDisclosure = onDetailsDisclosure;
			}

			/// <summary>
			/// Looks up the row's labels, checkbox and disclosure icon in _view and fills them from
			/// the values prepared in the constructor.
			/// </summary>
			protected override void InitView()
			{
				_flightLogNameTextView = _view.FindViewById<TextView>(Resource.Id.FlightLog);
				_flightTimeTextView = _view.FindViewById<TextView>(Resource.Id.FlightTime);
				_tracksTextView = _view.FindViewById<TextView>(Resource.Id.Tracks);

				_flightLogNameTextView.Text = _initialFlightLogName;
				_flightTimeTextView.Text = _initialFlightTime;
				_tracksTextView.Text = _initialTracks;
					
				_checkView = _view.FindViewById<CheckBox>(Resource.Id.checkBox);
				_checkView.Checked = _initalValue;
				var disclosure = _view.FindViewById<ImageView>(Resource.Id.detailsDisclosure);
				disclosure.Click += DetailsDisclosureClick;
			}

			void DetailsDisclosureClick(object sender, EventArgs e)
			{
				if (_onDetailsDisclosure != null)
				{
					_onDetailsDisclosure(this.FlightLogInfo);
				}
			}

			/// <summary>
			/// Until InitView has found the checkbox, the value is kept in _initalValue. After that
			/// the checkbox itself is the source, and setting the value no longer updates
			/// _initalValue.
			/// </summary>
			public bool Value
			{
				get{ return _checkView == null ? _initalValue : _checkView.Checked; }
				set{ if (_checkView != null) _checkView.Checked = value; else _initalValue = value; }
			}
		}
	}
}
