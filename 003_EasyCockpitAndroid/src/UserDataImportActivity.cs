using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using EasyCore;

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EasyCockpitAndroid
{
    [Activity(Label = "User Data Import", Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = ContentResolver.SchemeContent,
              DataPathPattern = ".*\\\\.efp",
              DataMimeType = "application/efp")]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = ContentResolver.SchemeContent,
              DataPathPattern = ".*\\\\.efp",
              DataMimeType = "application/octet-stream")]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = ContentResolver.SchemeFile,
              DataPathPattern = ".*\\\\.efp",
              DataMimeType = "application/efp")]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = ContentResolver.SchemeFile,
              DataPathPattern = ".*\\\\.efp",
              DataMimeType = "application/octet-stream")]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = ContentResolver.SchemeContent,
              DataPathPattern = ".*\\\\.dat",
              DataMimeType = "application/octet-stream")]
    [IntentFilter(new[] { Intent.ActionView },
              Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
              DataScheme = ContentResolver.SchemeFile,
              DataPathPattern = ".*\\\\.dat",
              DataMimeType = "application/octet-stream")]
    public class UserDataImportActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (Intent != null)
            {
                // Storage may not be ready if this activity is the app's entry point, for example
                // when it is opened from a file share.
                if (!EasyCockpitApp.StorageInitOk)
                {
                    EasyCockpitApp.InitStorage();
                }

                // This activity will handle a file with .efp extension (Easy Cockie Flight Plan)(refer to intent-filter attributes)
                // Register the file name specified by the Intent URI to the list of flight plan files
                Android.Net.Uri fileURI = Intent.Data;

				// We can have a file URI if actuall using the Install Data box (scheme == file)
				// If we are selecting in say Google Drive then it's the 'Content' URI

				// Get the FileName from the URI
				string filename = null ;
				// A file URI carries the name in its last path segment. A content URI has to be
				// asked for its display name.
				if (fileURI.Scheme == "file")
				{
					IList<string> pathSegments = fileURI.PathSegments;
                    if (pathSegments.Count > 0)
                    {
                        filename = pathSegments[pathSegments.Count - 1];
                    }
				}
				else
				if (fileURI.Scheme == "content")
				{
					Android.Database.ICursor cursor = ContentResolver.Query(fileURI, new String[] { "_display_name" }, null, null, null);
					// The cursor is moved to its first row before the name column is read.
					cursor.MoveToFirst();
					int nameIndex = cursor.GetColumnIndex("_display_name");
					if (nameIndex >= 0)
					{
						filename = cursor.GetString(nameIndex);
					}
					cursor.Close();
				}

                // Any directory part is removed, so the stored name cannot point outside the local
                // store. A null name, an empty name, "." and ".." all end the activity.
                filename = LocalFileName(filename);

                if (filename != null)
                {
					// The test is "> 0", not ">= 0", so a name that is only ".efp" does not count
					// as a flight plan.
					if (filename.IndexOf(".efp", StringComparison.OrdinalIgnoreCase) > 0)
					{ 

						LocalFileStore fileStore = LocalFileStore.Instance();

						if (fileStore.FileExists(filename))
						{
							// The EFP already exists .. must be overwriting it with this action.
							Alert.ShowAlertConfirmation(this, "Existing Flightplan", "Flightplan " + filename + " already exists. Overwrite?", "Yes", "No", () =>
							{
								// overwrite contents ...
								fileStore.DeleteFile(filename);
								CopyFlightPlanFile(filename, fileURI);
							}, () =>
							{
								// Turning down the overwrite closes the activity and leaves the
								// existing plan as it was.
								Finish();
							});
						}
						else
						{
							// ok just copy the EFP in ...
							CopyFlightPlanFile(filename, fileURI);
						}
					}
					else
					{
						bool isValid = false;
						string extension = System.IO.Path.GetExtension(filename);
						if (extension.Equals(".dat", StringComparison.OrdinalIgnoreCase))
						{
							string baseName = System.IO.Path.GetFileNameWithoutExtension(filename) ;
							// Waypoint imports are accepted only for a .dat file whose base name
							// contains "user_points", in any case.
							isValid = baseName.IndexOf("user_points", StringComparison.OrdinalIgnoreCase) >= 0;
						}

						if (isValid)
						{
							// Import the user waypoint file
							ImportUserWaypoints(fileURI);
						}
						else
						{
							Alert.ShowAlert(this, "User Data Import", "Only flight plan files (.efp) or user waypoints in file 'user_points.dat' can be imported.");
						}
					}
                }
                else
                    Finish();
            }
            else
                Finish();
        }

        private static string LocalFileName(string name)
        {
            if (name == null)
                return null;
            string baseName = System.IO.Path.GetFileName(name);
            if (string.IsNullOrEmpty(baseName) || baseName == "." || baseName == "..")
                return null;
            return baseName;
        }

        private void CopyFlightPlanFile(string name, Android.Net.Uri uri)
        {
            LocalFileStore fileStore = LocalFileStore.Instance();

			using Stream importInput = ContentResolver.OpenInputStream(uri);
			using BinaryWriter writer = fileStore.GetBinaryWriter(name);

			byte[] buffer = new byte[4096];
            int bytesRead;
			// Each read asks for at most buffer.Length - 1 bytes, which is 4095 with this buffer.
			while ((bytesRead = importInput.Read(buffer, 0, buffer.Length - 1)) > 0)
			{
				writer.Write(buffer, 0, bytesRead);
			}

			importInput.Close();
			writer.Close();

            // The activity finishes only after the user confirms the message.
            Alert.ShowAlertConfirmation(this, "Flightplan Copy", "Flightplan " + name + " has been copied.", "OK", null, () =>
            {
                Finish();
            }, null);
        }

        private void ImportUserWaypoints(Android.Net.Uri uri)
        {
            // First copy the file to the local file store folder 
            //  ref: https://code.google.com/p/android-file-chooser/

            LocalFileStore fileStore = LocalFileStore.Instance();
            
            // copy the file.
			using Stream inputImport = ContentResolver.OpenInputStream(uri);

            // The waypoint file is always copied under this fixed name, and UserWaypoints
            // reads its waypoints from there.
            string importedFile = "temp_import.dat";

            // Ensure that we are not overwriting an existing temp_import.dat which could be in use by the UserWaypoints class
            // (don't think this will happen anyway. Delete it if it exists
            if (fileStore.FileExists(importedFile))
            {
                fileStore.DeleteFile(importedFile);
            }

            using BinaryWriter importWriter = fileStore.GetBinaryWriter(importedFile);

            // A content stream may not know its length, so a fixed buffer is used.
            byte[] buffer = new byte[4096];
            int bytesRead;
            while ((bytesRead = inputImport.Read(buffer, 0, buffer.Length - 1)) > 0)
            {
                importWriter.Write(buffer, 0, bytesRead);
            }
            inputImport.Close();
            importWriter.Close();

            // The file's waypoints must be added to the UserWaypoints class (and saved with the user waypoints)
            string result = UserWaypoints.Instance().ImportUserWaypoints(importedFile);

            Alert.ShowAlert(this, "User Waypoints Import", result);
        } 
    }
}
