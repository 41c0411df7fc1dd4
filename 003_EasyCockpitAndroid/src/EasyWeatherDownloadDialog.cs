/*
 * Fetches the list of weather files on offer, shows one tick row per file, and downloads the
 * ticked ones into a local weather folder one after another, with cancel support. GetElements
 * builds the rows once and starts the list request; the response is parsed into BooleanKeyElements
 * and the screen is reloaded. OnDownload gathers the keys of the ticked rows into
 * _downloadFileList, and DownloadWeatherFiles takes items from the front of it, renaming each by
 * extension before saving it through DownloadFileAsync. A cancelled or failed file is deleted so
 * no partial file is left behind.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Graphics;

using EasyCore;
#endregion

namespace EasyCockpitAndroid
{
	[Activity(Label = "EasyWeather Downloader")]			
	public class EasyWeatherDownloadDialog : DialogViewController
		{
		private bool _initialised = false;
		private CategoryElement _weatherFileListSection;
		private StringElement _downloadInfoSection;
		/// <summary>
		/// Its animating state marks a transfer in progress; every finishing path sets Animating
		/// back to false.
		/// </summary>
		private LoadMoreElementCancelable _downloadButton;

		HttpClient _httpClient;
		CancellationTokenSource _cts;
		private List<string> _downloadFileList;
		/// <summary>
		/// Holds the file rows across reloads; UpdateListOfAvailableFiles refills it and
		/// GetElements appends it after the fixed rows.
		/// </summary>
		private List<BooleanKeyElement> _availableDownloads;


		protected override List<Element>GetElements()
			{
			// With no connection an empty list comes back and _initialised stays false, so the
			// next rebuild tries again.
			if (!_initialised)
				{
				if (!Reachability.ActiveNetworkConnection(this))
					{
					Alert.ShowAlert(this, "Error", "No active internet connection.");
					return new List<Element>();
					}
					
				_httpClient = new HttpClient();
				_cts = new CancellationTokenSource();
							
				_availableDownloads = new List<BooleanKeyElement>();

				_weatherFileListSection = new CategoryElement("Weather Files");

				_downloadInfoSection = new StringElement();

				_downloadButton = new LoadMoreElementCancelable("Download", "Cancel Download", () => OnDownload(), () => OnCancelDownload());
				}

			List<Element> rows = new List<Element>();
			
			rows.Add(_downloadInfoSection);
			rows.Add(_downloadButton);
			rows.Add(_weatherFileListSection);

			foreach (BooleanKeyElement el in _availableDownloads)
				{
				rows.Add(el);
				}
			
			// The list request starts only once, after the first set of rows exists, because it
			// writes to those elements.
			if (!_initialised)
				{
				_initialised = true;
				GetAvailableWeatherFiles();
				}
				
			return rows;
			}


		protected override void OnDestroy()
			{
			if (_httpClient != null)
				{
				// Stops requests that are still running so their results don't reach a closed
				// activity.
				_httpClient.CancelPendingRequests();
				}
			
			base.OnDestroy();
			}

		/// <summary>
		/// async void, so nothing awaits it; every outcome is dealt with inside, and errors reach
		/// the user through NetworkError. The request carries the program ID as a query parameter.
		/// </summary>
		private async void GetAvailableWeatherFiles()
			{
			_downloadButton.Animating = true;
			_downloadInfoSection.Caption = "Downloading weather files list...";
					
			string downloadlistURL = "https://easyweather.zenlalin.co.za/EasyWeather/WeatherDataFilesList.aspx?EPID=" + Settings.GetInstance().ProgramID;
			 
			try 
				{  
				HttpResponseMessage response = await _httpClient.GetAsync(downloadlistURL); 
				
				response.EnsureSuccessStatusCode();
				
				string responseBody = await response.Content.ReadAsStringAsync();
				
				RunOnUiThread(() => 
					{
					_downloadButton.Animating = false;
					_downloadInfoSection.Caption = "";
					});

				RunOnUiThread(() => UpdateListOfAvailableFiles(responseBody));
				}
			
			catch (Exception ex)
				{
				RunOnUiThread(() => 
					{
					_downloadButton.Animating = false;
					_downloadInfoSection.Caption = "";
					});

				RunOnUiThread(() => NetworkError(ex));
				}
			}
			
			
		/// <summary>
		/// Expects names separated by ';'. Each row is labelled from the base name by extension and
		/// keyed by the full name, e.g. "Cape.radar" becomes "Radar Cape" with key "Cape.radar".
		/// Empty entries and unknown extensions are skipped.
		/// </summary>
		private void UpdateListOfAvailableFiles(string data)
			{
			_availableDownloads.Clear();
			
			string[] fileList = data.Split(';');
			
			foreach (string file in fileList)
				{
				Tuple<string, string> fileParts = FileParts(file);
				
				switch (fileParts.Item2)
					{
					case ".grib":
						_availableDownloads.Add(new BooleanKeyElement(string.Format("{0} forecast", fileParts.Item1), false, file));
						break;
						
					case ".radar":
						_availableDownloads.Add(new BooleanKeyElement(string.Format("Radar {0}", fileParts.Item1), false, file));
						break;

					case ".sat":
						_availableDownloads.Add(new BooleanKeyElement(string.Format("Satellite {0}", fileParts.Item1), false, file));
						break;
						
					case ".aspx":
						_availableDownloads.Add(new BooleanKeyElement(string.Format("{0}", fileParts.Item1), false, file));
						break;
						
					default:
						break;
					}
				}
				
			Reload();
			}
		
		
		
		private void OnDownload()
			{
			// Only the info row, the button and the category header are present, so no file list
			// has loaded yet.
			if( Elements().Count() == 3)	// no list data loaded
				{
				_downloadButton.Animating = false;
				return;
				}

			_downloadFileList = new List<string>();
			
			foreach(Element el in Elements())
				{
				BooleanKeyElement v = el as BooleanKeyElement;
				if (v != null)
					{
					if (v.Value)	// selected
						_downloadFileList.Add(v.Key);
					}
					
				}
			
			if (_downloadFileList.Count > 0)
				DownloadWeatherFiles();	
			else
				{
				_downloadButton.Animating = false;		
				Alert.ShowAlert(this, "Error", "No files selected for download.");
				}
			}

		/// <summary>
		/// Cancels the token of the file currently in transfer; DownloadWeatherFiles sees that
		/// after the await and stops the loop.
		/// </summary>
		private void OnCancelDownload()
			{
			if (_cts != null && !_cts.IsCancellationRequested)
				{
				_cts.Cancel();
				}
			}

		/// <summary>
		/// Only a WebException with a protocol error and an HTTP 401 response gets the subscription
		/// message; anything else shows the exception's own message.
		/// </summary>
		void NetworkError(Exception e)
			{
			string message = "";
			
			WebException webEx = e as WebException;
			if (webEx != null && webEx.Status == WebExceptionStatus.ProtocolError)
				{
				HttpWebResponse response = webEx.Response as HttpWebResponse;
				if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
					{
					message = "EasyWeather subscription invalid. Contact ZenlaLin.";
					}
				}
			
			if (message.Length == 0)
				{
				message = e.Message;
				}
			
			Alert.ShowAlert(this, "Error", message);
			}

	
	
		/// <summary>
		/// Works through _downloadFileList from the front, so the list empties as it goes. A file
		/// that fails is logged and skipped, and only a cancellation ends the loop early.
		/// </summary>
		async Task DownloadWeatherFiles()
			{
			bool cancelled = false;
			
			while (!cancelled && _downloadFileList.Count > 0)
				{
				// get next in list
				string downloadItem = _downloadFileList[0];
				_downloadFileList.RemoveAt(0);
				
				// update UI
				UpdateDownloadInfo( string.Format("Downloading {0}", downloadItem) );
					
				// The server name is the one saved locally too, e.g. "Cape.grib" is fetched and
				// stored as "Cape.fore".
				string downloadFile = MorphDownloadFileName(downloadItem);
				string remoteFileURL = "https://easyweather.zenlalin.co.za/EasyWeather/" + downloadFile;
				

				// Initialise the token each time because the download might have been cancelled.
				if (_cts != null) _cts.Dispose();
				_cts = new CancellationTokenSource();
				
				try 
					{ 
					await DownloadFileAsync(remoteFileURL, downloadFile, _cts.Token);
	
					// DownloadFileAsync catches cancellation itself and returns normally, so
					// cancellation is read from the token rather than from an exception.
					cancelled = _cts.IsCancellationRequested;
	
					if (cancelled)
						{
						Console.WriteLine(string.Format("Got cancelled while downloading {0}", downloadFile));
						DeleteDownloadFile(downloadFile);
						}
					else
						Console.WriteLine(string.Format("Downloaded {0}", downloadFile));
					}
					
				catch (Exception)
					{
					Console.WriteLine(string.Format("Exception in DownloadWeatherFiles {0}", downloadFile));
					}
					
				finally
					{
					_cts.Dispose();
					}
				}
			
			if (!cancelled)
				{
				UpdateDownloadInfo("Downloads completed");
				}
			else
				{
				UpdateDownloadInfo("Downloads cancelled");
				}
				
			_downloadButton.Animating = false;
			}

		
		/// <summary>
		/// Streams the response body straight to the file instead of buffering it all in memory.
		/// FileMode.Create overwrites an older copy. A name that resolves outside the weather
		/// folder throws before any request is made.
		/// </summary>
		public async Task DownloadFileAsync(string url, string downloadFile, CancellationToken cancellationToken)
			{
			string downloadFileDestination = WeatherFilePath(downloadFile);
			if (downloadFileDestination == null)
				{
				throw new ArgumentException("Invalid weather file name", nameof(downloadFile));
				}
			
			try 
				{
				using (HttpResponseMessage response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
					{
					response.EnsureSuccessStatusCode(); // Throws an exception if the status isn't a success
	
					using (Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
						{
						using (FileStream fileStream = new FileStream(downloadFileDestination, FileMode.Create, FileAccess.Write, FileShare.None))
							{
							await responseStream.CopyToAsync(fileStream, cancellationToken);
							}
						}
					}
				}
				
			catch (OperationCanceledException ex)
				{
				Console.WriteLine("Download canceled: " + ex.Message);
				}
			
			catch (HttpRequestException ex)
				{
				string message = string.Format("HTTP request error: {0} while downloading file {1}", ex.Message, downloadFile);
				Alert.ShowAlert(this, "Error", message);
	
				DeleteDownloadFile(downloadFile);
				}
				
			catch (Exception ex)
				{
				// this is really ugly, but I can't figure out any other way of getting past the 
				// 'android.os.NetworkOnMainThreadException' message which seems to be expected...
				if (ex.Message.IndexOf("NetworkOnMainThreadException", StringComparison.OrdinalIgnoreCase) < 0) 
					{
					string message = string.Format("Exception: {0} while downloading file {1}", ex.Message, downloadFile);
					Alert.ShowAlert(this, "Error", message);
	
					DeleteDownloadFile(downloadFile);
					}
				}
			}
			
		private void UpdateDownloadInfo(string caption)
			{
			_downloadInfoSection.Caption = caption;
			}
			
		private void DeleteDownloadFile(string fileName)
			{
			string filePath = WeatherFilePath(fileName);
			if (filePath == null)
				{
				return;
				}
			FileInfo fileToDelete = new FileInfo(filePath);
			if (fileToDelete.Exists )
				{
				fileToDelete.Delete();
				}
			}
			
		/// <summary>
		/// The base gets exactly one trailing separator, so the check needs the path to lie inside
		/// the folder and be longer than it. For example, "../x" resolves outside and an empty name
		/// resolves to the folder itself; both give null, which every caller tests for.
		/// </summary>
		private string WeatherFilePath(string fileName)
			{
			// resolve the weather file path and make sure it stays inside the EasyWeather folder
			string baseDir = Path.GetFullPath(LocalFileStore.Instance().FilePath("EasyWeather"))
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(LocalFileStore.Instance().FilePath("EasyWeather/" + fileName));
			
			if (!fullPath.StartsWith(baseDir, StringComparison.Ordinal) || fullPath.Length == baseDir.Length)
				{
				return null;
				}
				
			return fullPath;
			}
			
		/// <summary>
		/// Items with any other extension, ".aspx" ones included, keep their name unchanged.
		/// </summary>
		private string MorphDownloadFileName(string file)
			{
			// rename radar and satellite files to .grad and .gsat
			Tuple<string, string> fileParts = FileParts(file);
			
			if (fileParts.Item2 == ".radar")
				return fileParts.Item1 + ".grad"; 
				
			if (fileParts.Item2 == ".sat")			
				return fileParts.Item1 + ".gsat"; 
			
			if (fileParts.Item2 == ".grib")
				return fileParts.Item1 + ".fore";
				
			return file;
			}
			
		/// <summary>
		/// Splits at the last dot, e.g. "a.b.grib" becomes ("a.b", ".grib"). A name with no dot
		/// gives two empty strings, which every switch and comparison here treats as unknown.
		/// </summary>
		private Tuple<string, string> FileParts(string filename)
			{
			// split it into filename and extension
			Tuple<string, string> parts = new Tuple<string, string>("", "");
			int pos = filename.LastIndexOf('.');
			if  (pos != -1)
				{
				string extension = filename.Substring(pos, filename.Length - pos);
				string name = filename.Substring(0, pos);
				
				parts = new Tuple<string, string>(name, extension);
				}
				
			return parts;
			}
		}
}
