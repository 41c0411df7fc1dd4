/*
 * Receives .kml or .kmz files that another app opens through a content or file URI and copies them
 * into the local file store. The file name comes from the last path segment (file scheme) or from
 * the _display_name column (content scheme) and is then cut down to a bare base name. If a file
 * with that name already exists, the user is asked before it is deleted and replaced. After
 * copying, a message explains how to import the file, and its OK button opens FlightPlanDialog and
 * finishes. When no usable name is found, or the user declines to overwrite, the activity finishes
 * without copying.
 */
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;
using EasyCore;
using System;
using System.Collections.Generic;
using System.IO;


namespace EasyCockpitAndroid
{
    /// <summary>
    /// The four filters cover each pairing of scheme (content or file) with extension (.kml or
    /// .kmz), each with its matching MIME type.
    /// </summary>
    [Activity(Label = "KmlKmzImport", Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
                Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
                DataScheme = ContentResolver.SchemeContent,
                DataPathPattern = ".*\\\\.kml",
                DataMimeType = "application/vnd.google-earth.kml+xml")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = ContentResolver.SchemeContent,
        DataPathPattern = ".*\\\\.kmz",
        DataMimeType = "application/vnd.google-earth.kmz")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = ContentResolver.SchemeFile,
        DataPathPattern = ".*\\\\.kml",
        DataMimeType = "application/vnd.google-earth.kml+xml")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = ContentResolver.SchemeFile,
        DataPathPattern = ".*\\\\.kmz",
        DataMimeType = "application/vnd.google-earth.kmz")]
    public class KmlKmzImport : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
           
            base.OnCreate(savedInstanceState);
            if (Intent != null)
            {
                // This activity will handle a file with .kml or .kmz extension (refer to intent-filter attributes)
                Android.Net.Uri fileURI = Intent.Data;

                // Storage is set up here because this exported activity can be started directly by
                // another app before normal startup has run.
                if (!EasyCockpitApp.StorageInitOk)
                {
                    EasyCockpitApp.InitStorage();
                }

                // Get the FileName from the URI
                string filename = null;
                // Only the file and content schemes produce a name; any other scheme leaves
                // filename null, and the activity finishes.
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
                    // The name comes from the provider's _display_name column; if the column is
                    // absent, filename stays null.
                    ICursor cursor = ContentResolver.Query(fileURI, new string[] { "_display_name" }, null, null, null);
                    cursor.MoveToFirst();
                    int nameIndex = cursor.GetColumnIndex("_display_name");
                    if (nameIndex >= 0)
                    {
                        filename = cursor.GetString(nameIndex);
                    }
                    cursor.Close();
                }

                // Directory parts are removed, so "maps/route.kml" becomes "route.kml" and the
                // copy stays inside the file store.
                filename = LocalFileName(filename);

                if (filename != null)
                {
                    LocalFileStore fileStore = LocalFileStore.Instance();

                    // The delete and copy happen only in the Yes callback, so choosing No leaves
                    // the existing file untouched.
                    if (fileStore.FileExists(filename))
                    {
                        // The file already exists .. must be overwriting it with this action.
                        Alert.ShowAlertConfirmation(this, "Existing Kml/Kmz File", "File " + filename + " already exists. Overwrite?", "Yes", "No", () =>
                        {
                            // overwrite contents ...
                            fileStore.DeleteFile(filename);
                            ProcessKmlKmzFile(filename, fileURI);
                        }, () =>
                        {
                            Finish();
                        });
                    }
                    else
                    {
                        // ok just copy the file in ...
                        ProcessKmlKmzFile(filename, fileURI);
                    }
                }
                else
                    Finish();
            }
            else
                Finish();
        }

        // Returns null for a null, empty, "." or ".." name; otherwise it returns only the last
        // path component, so "../../x.kml" gives "x.kml".
        private static string LocalFileName(string name)
        {
            if (name == null)
                return null;
            string baseName = System.IO.Path.GetFileName(name);
            if (string.IsNullOrEmpty(baseName) || baseName == "." || baseName == "..")
                return null;
            return baseName;
        }

        private void ProcessKmlKmzFile(string name, Android.Net.Uri uri)
        {
            LocalFileStore fileStore = LocalFileStore.Instance();

			using Stream inputKml = ContentResolver.OpenInputStream(uri);
			using BinaryWriter outputKml = fileStore.GetBinaryWriter(name);

			// A content stream may not know its length, so a fixed buffer is used, and each read
			// takes at most one byte less than that.
			byte[] buffer = new byte[4096];
            int bytesRead;
            // Reads until Read returns 0 at end of stream and writes only the bytesRead bytes of
            // each chunk.
            while ((bytesRead = inputKml.Read(buffer, 0, buffer.Length - 1)) > 0)
            {
				outputKml.Write(buffer, 0, bytesRead);
            }

			// Both streams are closed before the message is shown, so the copied file is complete
			// when the user sees it.
			inputKml.Close();
			outputKml.Close();

            String msg = "File " + name + " has been copied.";
            String title = "Kml/Kmz File Copy";
            msg += "\nUse the 'Import from Kml/Kmz File' option under the Flight Plan Menu to create a flight plan from this file";
            
            // There is no second button or callback, so OK is the only way to leave this message.
            Alert.ShowAlertConfirmation(this, title, msg, "OK", null, () =>
            {
                // Not good enough to just finish() as this activity is taking over the 'front' segment of the app and on exit would quit the app.
                // So move to the flight plan options dialog then exit
                 StartActivity(typeof(FlightPlanDialog));
                 Finish();
            }, null);
        }
   
    }
}
