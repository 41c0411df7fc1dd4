using EasyCore.Geography;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace EasyCore
{
    /// <summary>
    /// Loads user waypoints from the user_points.dat file.
    /// </summary>
    public class UserWaypoints
    {
        private static UserWaypoints _instance = null;

        private List<UserWaypoint> _userWaypoints = null;

        /// <summary>
        /// Singleton class so you should not be calling the constructor. Instead this static method
        /// should be called to obtain a reference to the singleton.
        /// </summary>
        /// <returns>The singleton class.</returns>
        public static UserWaypoints Instance()
        {
            if (_instance == null)
            {
                _instance = new UserWaypoints();
            }

            return _instance;
        }

        /// <summary>
        /// Constructor is public.
        /// Is only called by the static instance function. kept public for historical reasons.
        /// </summary>
        public UserWaypoints()
        {
            _userWaypoints = new List<UserWaypoint>();
            // The file is read as soon as the instance is created.
            LoadUserWaypoints();
        }

        /// <summary>
        /// Returns all the waypoints.
        /// </summary>
        /// <returns>The list of waypoints.</returns>
        public IEnumerable<UserWaypoint> Waypoints()
        {
            return _userWaypoints;
        }

        /// <summary>
        /// Delete a single waypoint entry.
        /// </summary>
        /// <param name="index">The index of the waypoint to delete.</param>
        public void DeleteWaypoint(int index)
        {
            _userWaypoints.RemoveAt(index);
            SaveUserWaypoints();

            // Asks the waypoint finder to rebuild from the changed list.
            Settings.GetInstance().UpdateWaypointFinderRequest = true;
        }

        public void EditWaypoint(UserWaypoint waypoint, int index)
        {
            _userWaypoints[index] = waypoint;
            SaveUserWaypoints();

            Settings.GetInstance().UpdateWaypointFinderRequest = true;
        }

        /// <summary>
        /// Add a new waypoint to the collection.
        /// </summary>
        /// <param name="waypoint">The waypoint to add.</param>
        public void AddWaypoint(UserWaypoint waypoint)
        {
            _userWaypoints.Add(waypoint);
            // The list is re-sorted by label after every add, so an index passed to DeleteWaypoint
            // or EditWaypoint refers to the current list order. The file is written in that same
            // order.
            _userWaypoints.Sort((UserWaypoint x, UserWaypoint y) => { return string.Compare(x.Label, y.Label); });

            SaveUserWaypoints();

            Settings.GetInstance().UpdateWaypointFinderRequest = true;
        }

        /// <summary>
        /// Helper method to load the waypoint collection.
        /// </summary>
        private void LoadUserWaypoints()
        {
            try
            {
                // A missing file leaves the list empty; a line that does not parse is skipped, and
                // the lines after it still load.
                foreach (string line in File.ReadAllLines(LocalFileStore.Instance().FilePath("user_points.dat")))
                {
                    try
                    {
                        _userWaypoints.Add(new UserWaypoint(line));
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception)
            { }

            _userWaypoints.Sort((UserWaypoint x, UserWaypoint y) => { return string.Compare(x.Label, y.Label); });
        }

        /// <summary>
        /// Helper method to save the user waypoints to file.
        /// </summary>
        private void SaveUserWaypoints()
        {
            try
            {
                string filename = "user_points.dat";
                // An empty list deletes the file instead of writing an empty one, so the next load
                // yields an empty list.
                if (_userWaypoints.Count > 0)
                {
                    var fileLines = new List<string>(_userWaypoints.Count);

                    foreach (UserWaypoint waypoint in _userWaypoints)
                    {
                        fileLines.Add(waypoint.EasyPlanFormat());
                    }

                    // Write failures are swallowed; the in-memory list keeps the change either
                    // way.
                    File.WriteAllLines(LocalFileStore.Instance().FilePath(filename), fileLines);
                }
                else
                {
                    if (LocalFileStore.Instance().FileExists(filename))
                    {
                        LocalFileStore.Instance().DeleteFile(filename);
                    }
                }
            }
            catch (Exception)
            { }
        }

        public String ImportUserWaypoints(string filename)
        {
            string statusMessage = "";
            try
            {
                int numberLoaded = 0;
                string[] lines = File.ReadAllLines(LocalFileStore.Instance().FilePath(filename));
                foreach (string line in lines)
                {
                    UserWaypoint waypoint = new UserWaypoint(line);
                    // A line is taken only if it has a non-empty label and non-zero latitude and
                    // longitude; a coordinate of exactly 0.0 counts as invalid.
                    if (waypoint.Label.Length > 0 && waypoint.Lat!=0.0 && waypoint.Lon != 0.0)
                    {
                        _userWaypoints.Add(new UserWaypoint(line));
                        numberLoaded++;
                    }
                }
                // Save them to file only if we actually loaded something 
                if (numberLoaded > 0)
                {
                    SaveUserWaypoints();
                    Settings.GetInstance().UpdateWaypointFinderRequest = true;
                }
                statusMessage = numberLoaded.ToString() + " point";             
                if (numberLoaded != 1)
                {
                    statusMessage += "s";
                }          
                statusMessage += " added to User Waypoints.";
                
                // Every line not loaded counts as discarded, blank ones included. For example, 10
                // lines with 7 loaded gives "7 points added to User Waypoints. Lines discarded as
                // invalid : 3".
                int invalidLines = lines.Length - numberLoaded;
                if (invalidLines > 0)
                {
                    statusMessage += " Lines discarded as invalid : " + invalidLines.ToString();
                }

            }
            catch (Exception)
            {
                // Any exception, including a missing import file, gives this message.
                statusMessage = "Format error detected in 'user_points.dat'.Points cannot be imported.";
            }
            return statusMessage;
        }

    }
}
