/*
 * Keeps a binary flight log (.efl) in the FlightTracks store for each flight, driven by motion
 * updates. ProcessUpdate reads the flight plan's state: it opens a log named from the UTC start
 * time when a flight begins, rewrites it at most once a minute, and writes it a final time at the
 * end. AddTrackFile attaches track recordings made during the flight. ReadFlightLogFile parses the
 * same field order that WriteFlightLogFile and ProcessLegacyTrackFiles emit. At start-up Init runs
 * ProcessLegacyTrackFiles, which deletes logs dated before a fixed cutoff along with their tracks,
 * then builds a log for each unreferenced .trk file, guessing the airfields from the map.
 */
using EasyCore.Geography;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using static EasyCore.TrackRecording;

namespace EasyCore
{
    /// <summary>
    /// One shared instance, reached through Instance() because the constructor is private, carries
    /// the current flight's name, tracks, departure and mode between motion updates.
    /// </summary>
    public class FlightLogFile
    {
        /// <summary>
        /// The instance is created on the first call and the same object is returned afterwards.
        /// </summary>
        public static FlightLogFile Instance()
        {
            if (_instance == null)
            {
                _instance = new FlightLogFile();
            }
            return _instance;
        }

        private FlightLogFile()
        {
            _trackFileNames = new List<string>();
        }

        /// <summary>
        /// Subscribes to motion updates before processing legacy files, so live logging is hooked
        /// up even if that processing finds nothing to do.
        /// </summary>
        public void Init()
        {
            MotionData.Instance().NotifyEvent += ProcessUpdate;
            ProcessLegacyTrackFiles();
        }

        /// <summary>
        /// Empty while no flight is being logged, and set from the flight start time otherwise.
        /// </summary>
        public string CurrentFlightLogName { get { return _flightLogName; } }

        /// <summary>
        /// Handles each motion update: InFlight starts or refreshes the log, EndFlight finishes it,
        /// and any other state leaves the log untouched.
        /// </summary>
        public void ProcessUpdate(MotionData motionData)
        {
            FlightPlan flightPlan = FlightPlan.Instance();
            FlightPlan.FlightState flightState = flightPlan.GetFlightState();

            switch (flightState)
            {
                case FlightPlan.FlightState.InFlight:

                    // An empty name marks the first InFlight update of a flight, so a new log is
                    // started here.
                    if (_flightLogName.Length == 0)
                    {
                        DateTime timeNow = DateTime.UtcNow;
                        // Builds a zero-padded UTC year-month-day, a double hyphen, then
                        // hour-minute. Two flights starting in the same minute get the same name,
                        // so the later one rewrites the same file.
                        _flightLogName = String.Format("{0}-{1:D2}-{2:D2}--{3:D2}-{4:D2}", timeNow.Year, timeNow.Month, timeNow.Day, timeNow.Hour, timeNow.Minute);
                        _trackFileNames.Clear();
                        // A track that is already recording when the flight starts is attached
                        // straight away; later tracks arrive through AddTrackFile.
                        if (TrackRecording.Instance().CurrentTrackName.Length > 0)
                        {
                            _trackFileNames.Add(TrackRecording.Instance().CurrentTrackName);
                        }

                        if (flightPlan.NoofWayPoints > 0)
                        {
                            // The departure is the first waypoint's label, captured once at start,
                            // and is not changed by later edits to the plan.
                            _departureAirfield = flightPlan.WayPointForIndex(0).Label;
                        }
                        else
                        {
                            _departureAirfield = "Unknown";
                        }

                        // The mode is captured at start, so changing the setting mid-flight does
                        // not change the source stored in this log.
                        _simModeFlight = Settings.GetInstance().SimulationMode;

                        WriteFlightLogFile(_flightLogName, false);
                        _flightLogUpdateTime = timeNow;
                    }
                    else if ((DateTime.UtcNow - _flightLogUpdateTime).TotalMinutes >= 1)
                    {
                        // After the first write, the whole file is rewritten only once a minute
                        // has passed. For example, after a write at 10:00:00, an update at
                        // 10:00:59 is skipped and one at 10:01:00 writes again.
                        WriteFlightLogFile(_flightLogName, false);
                        _flightLogUpdateTime = DateTime.UtcNow;
                    }
                    break;

                case FlightPlan.FlightState.EndFlight:

                    if (_flightLogName.Length > 0)
                    {
                        // The final write passes endOfFlight so the arrival is taken from the
                        // waypoint nearest the aircraft rather than the planned last one.
                        WriteFlightLogFile(_flightLogName, true);
                    }
                    // Clearing the name lets the next InFlight update start a fresh log; repeated
                    // EndFlight updates then write nothing.
                    _flightLogName = "";
                    break;
            }
        }

        /// <summary>
        /// Ignored when no flight is being logged or the name is already listed. Otherwise the log
        /// is rewritten at once and the one-minute timer restarts.
        /// </summary>
        public void AddTrackFile(String trackName)
        {
            if ((_flightLogName.Length != 0) && (!_trackFileNames.Contains(trackName)))
            {
                _trackFileNames.Add(trackName);
                WriteFlightLogFile(_flightLogName, false);
                _flightLogUpdateTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns a FlightLogInfo even when the file is missing or truncated, so callers never
        /// receive null.
        /// </summary>
        public FlightLogInfo ReadFlightLogFile(string filename)
        {
            FlightLogInfo info = new FlightLogInfo();
            // Acts as the fallback name if the first read fails; the name stored in the file
            // replaces it on success.
            info.Filename = filename.Replace(".efl", "");

            try
            {
                using (BinaryReader reader = LocalFileStore.Instance().GetBinaryReader(String.Format("FlightTracks/{0}", filename), System.Text.Encoding.UTF8))
                {
                    info.Filename = reader.ReadString();
                    info.FlightLogFileSource = (FlightLogFileSource)reader.ReadInt32();
                    info.FlightStartTime = DateTime.FromBinary(reader.ReadInt64());
                    info.DepartureAirfield = reader.ReadString();
                    info.FlightEndTime = DateTime.FromBinary(reader.ReadInt64());
                    info.ArrivalAirfield = reader.ReadString();
                    info.FlightTime = reader.ReadInt32();

                    // Track names are count-prefixed, matching the count written before the names.
                    int noOfTracks = reader.ReadInt32();
                    for (int i = 0; i < noOfTracks; i++)
                    {
                        info.RecordedTrackNames.Add(reader.ReadString());
                    }
                }
            }
            catch
            {
                // On any read error the fields are reset and the track list is emptied, so no
                // partial list is returned. Filename keeps whatever was set before the failure.
                info.FlightLogFileSource = FlightLogFileSource.UserFlight;
                info.FlightStartTime = DateTime.MinValue;
                info.DepartureAirfield = "";
                info.FlightEndTime = DateTime.MinValue;
                info.ArrivalAirfield = "";
                info.FlightTime = 0;
                info.RecordedTrackNames.Clear();
            }
            return info;
        }
        /// <summary>
        /// Rewrites the entire log each call rather than appending. Any exception is swallowed, so
        /// a failed write is only retried by the next scheduled write.
        /// </summary>
        private void WriteFlightLogFile(string filename, bool endOfFlight)
        {
            try
            {
                using (BinaryWriter writer = LocalFileStore.Instance().GetBinaryWriter(String.Format("FlightTracks/{0}", filename + ".efl"), System.Text.Encoding.UTF8))
                {
                    FlightPlan flightPlan = FlightPlan.Instance();

                    // Field order and types must match ReadFlightLogFile exactly, because the
                    // format carries no field tags. Strings go out length-prefixed in UTF-8.
                    writer.Write(filename);
                    if (_simModeFlight)
                    {
                        writer.Write((int)FlightLogFileSource.SymModeFlight);
                    }
                    else
                    {
                        writer.Write((int)FlightLogFileSource.UserFlight);
                    }
                    // Start and end times come from the flight plan on every write, not from
                    // values captured at start.
                    writer.Write(flightPlan.GetFlightStartTime().ToBinary());
                    writer.Write(_departureAirfield);
                    writer.Write(flightPlan.GetFlightEndTime().ToBinary());

                    FlightPlanWayPoint destination = null;
                    // With zero or one waypoint, no destination is chosen and "Unknown" is
                    // written.
                    if (flightPlan.NoofWayPoints > 1)
                    {
                        if (!endOfFlight)
                        {
                            // During the flight, the arrival is the plan's last waypoint.
                            destination = flightPlan.WayPointForIndex(flightPlan.NoofWayPoints - 1);
                        }
                        else
                        {
                            // Finds the waypoint with the smallest distance and accepts it only
                            // under 500 metres. For example, distances 1200, 300 and 800 pick
                            // index 1, because 300 is under 500.
                            double distance = flightPlan.GetDistanceInMetresToWaypoint(0);
                            int index = 0;
                            for (int i = 1; i < flightPlan.NoofWayPoints; i++)
                            {
                                double dist = flightPlan.GetDistanceInMetresToWaypoint(i);
                                if (dist < distance)
                                {
                                    distance = dist;
                                    index = i;
                                }
                            }

                            if (distance < 500)
                            {
                                destination = flightPlan.WayPointForIndex(index);
                            }
                        }
                    }
                    if (destination != null)
                    {
                        writer.Write(destination.Label);
                    }
                    else
                    {
                        writer.Write("Unknown");
                    }
                    // The flight plan's flight time is truncated to an int to fit the Int32 field.
                    writer.Write((int)flightPlan.GetFlightTime());

                    writer.Write(_trackFileNames.Count);
                    foreach (string fn in _trackFileNames)
                    {
                        writer.Write(fn);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Deletes logs whose names parse to a date before the fixed cutoff, together with the .trk
        /// files they list.
        /// </summary>
        public void CleanLegacyFlightLogFiles()
        {
            DateTime legacyDate = new DateTime(2023, 3, 1);
            LocalFileStore lfs = LocalFileStore.Instance();

            List<string> filenameList = LocalFileStore.Instance().EnumerateMatchingFiles("*.efl", "FlightTracks", false).ToList();

            foreach (String filename in filenameList)
            {
                try
                {
                    // The character positions match the year-month-day prefix built in
                    // ProcessUpdate. Names that do not parse throw and are skipped by the outer
                    // catch.
                    int year = System.Convert.ToInt32(filename.Substring(0, 4));
                    int month = System.Convert.ToInt32(filename.Substring(5, 2));
                    int day = System.Convert.ToInt32(filename.Substring(8, 2));
                    DateTime flightLogFileDate = new DateTime(year, month, day);

                    if (flightLogFileDate < legacyDate)
                    {
                        // Each listed track is deleted first, and a missing or undeletable track
                        // does not stop the log itself from being deleted.
                        FlightLogInfo info = Instance().ReadFlightLogFile(filename);
                        foreach (string trackName in info.RecordedTrackNames)
                        {
                            string trackFileName = Path.Combine("FlightTracks", trackName + ".trk");
                            try
                            {
                                if (lfs.FileExists(trackFileName))
                                {
                                    lfs.DeleteFile(trackFileName);
                                }
                            }
                            catch
                            { }
                        }
                        lfs.DeleteFile(Path.Combine("FlightTracks", filename));
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Runs the cleanup first, so tracks of removed logs are already gone before unreferenced
        /// tracks are collected.
        /// </summary>
        public void ProcessLegacyTrackFiles()
        {
            CleanLegacyFlightLogFiles();

            List<string> trackFilenames = LocalFileStore.Instance().EnumerateMatchingFiles("*.trk", "FlightTracks", false).ToList();

            // Any .trk named by an existing log is removed from the list, leaving only tracks that
            // no log refers to.
            List<string> flightLogFilenames = LocalFileStore.Instance().EnumerateMatchingFiles("*.efl", "FlightTracks", false).ToList();
            foreach (string flightLogFilename in flightLogFilenames)
            {
                FlightLogInfo info = Instance().ReadFlightLogFile(flightLogFilename);
                foreach (string trackRecordingName in info.RecordedTrackNames)
                {
                    if (trackFilenames.Contains(trackRecordingName + ".trk"))
                    {
                        trackFilenames.Remove(trackRecordingName + ".trk");
                    }
                }
            }

            foreach (string trackFilename in trackFilenames)
            {
                try
                {
                    using BinaryReader reader = LocalFileStore.Instance().GetBinaryReader(String.Format("FlightTracks/{0}", trackFilename));
                    // Builds a log for an unreferenced track using its first and last points.
                    if (reader != null)
                    {
                        TrackPointInfo startPoint;
                        TrackPointInfo endPoint;

                        // Offset 76 holds the second copy of the fix count written by TrackRecording,
                        // and the flags word follows it, which leaves the reader at 84, where records
                        // begin. Each point record is 24 bytes: two singles (8), two Int16 (4), a
                        // double (8) and two more Int16 (4).
                        reader.BaseStream.Seek(76, SeekOrigin.Begin);
                        int noOfPoints = reader.ReadInt32();
                        int flags = reader.ReadInt32();

                        // Both points start at zero with MinValue times, so a track with no points
                        // yields a log with MinValue times and zero flight time.
                        startPoint = new TrackPointInfo();
                        startPoint.Lat = 0;
                        startPoint.Lon = 0;
                        startPoint.GroundSpeed = 0;
                        startPoint.Time = DateTime.MinValue;

                        endPoint = new TrackPointInfo();
                        endPoint.Lat = 0;
                        endPoint.Lon = 0;
                        endPoint.GroundSpeed = 0;
                        endPoint.Time = DateTime.MinValue;

                        if (noOfPoints >= 1)
                        {
                            // The stored latitude is negated on read. The second Int16 and the two
                            // trailing Int16 values are read only to keep the position aligned to
                            // the next record.
                            startPoint.Lat = -reader.ReadSingle();
                            startPoint.Lon = reader.ReadSingle();
                            startPoint.GroundSpeed = reader.ReadInt16();
                            reader.ReadInt16();
                            startPoint.Time = DateTime.FromOADate(reader.ReadDouble());
                            reader.ReadInt16();
                            reader.ReadInt16();

                            if (noOfPoints >= 2)
                            {
                                // After the first record, skipping n-2 records lands on the last
                                // one. For example, with 5 points the reader is at 108, skips 72
                                // bytes to 180, which is 84 + 4*24, the fifth record.
                                reader.BaseStream.Seek(24 * (noOfPoints - 2), SeekOrigin.Current);

                                endPoint.Lat = -reader.ReadSingle();
                                endPoint.Lon = reader.ReadSingle();
                                endPoint.GroundSpeed = reader.ReadInt16();
                                reader.ReadInt16();
                                endPoint.Time = DateTime.FromOADate(reader.ReadDouble());
                                reader.ReadInt16();
                                reader.ReadInt16();
                            }
                        }
                        reader.Close();

                        FlightLogInfo info = new FlightLogInfo();
                        info.Filename = trackFilename.Replace(".trk", "");
                        info.FlightLogFileSource = FlightLogFileSource.LegacyTrack;
                        info.FlightStartTime = startPoint.Time;
                        info.DepartureAirfield = "Unknown";
                        // A one-point track keeps a MinValue end time, so the end falls back to
                        // the start, giving a flight time of 0.
                        if (!endPoint.Time.Equals(DateTime.MinValue))
                        {
                            info.FlightEndTime = endPoint.Time;
                        }
                        else
                        {
                            info.FlightEndTime = info.FlightStartTime;
                        }
                        info.ArrivalAirfield = "Unknown";
                        if (!info.FlightStartTime.Equals(DateTime.MinValue) && !info.FlightEndTime.Equals(DateTime.MinValue))
                        {
                            // The flight time is stored in whole seconds between the first and
                            // last point.
                            info.FlightTime = (int)(info.FlightEndTime - info.FlightStartTime).TotalSeconds;
                        }
                        else
                        {
                            info.FlightTime = 0;
                        }
                        info.RecordedTrackNames.Add(trackFilename.Replace(".trk", ""));

                        // find nearest airfield to start point (if stationary)...
                        double degreesDistance = Convert.NauticalMilesToDegreesDistance(Convert.MetersToNauticalMiles(500));
                        // A recorded end is treated as being on the ground only below 1.5 times
                        // the taxi speed, in knots as the track stores speeds. For example, a taxi
                        // speed of 30 kt gives a threshold of 45 kt. Faster ends keep "Unknown".
                        double speed = Convert.MetersPerSecondToKnots(Settings.GetInstance().AircraftTaxiSpeed) * 1.5;
                        if (startPoint.GroundSpeed < speed)
                        {
                            // The box spans the radius on each side of the start point in both
                            // longitude and latitude.
                            GeoPoint point1 = new GeoPoint(startPoint.Lon - degreesDistance, startPoint.Lat + degreesDistance);
                            GeoPoint point2 = new GeoPoint(startPoint.Lon + degreesDistance, startPoint.Lat - degreesDistance);
                            GeoRect areaSearchRect = new GeoRect(point1, point2);

                            IEnumerable<IFeature> features = Controller.Instance().Map.FeaturesByGeoRect(areaSearchRect, true, false, false, false, false, false);
                            // Features are ordered by great-circle distance from the start point,
                            // and the first one on the Airfields layer wins; other feature types
                            // are passed over.
                            foreach (IFeature feature in features.OrderBy(feature => AviationForumla.GreatCircleDistance(new GeoPoint(startPoint.Lon, startPoint.Lat), new GeoPoint(feature.Lon, feature.Lat))))
                            {
                                if ((feature.LayerType & LayerType.Airfields) != 0)
                                {
                                    info.DepartureAirfield = feature.Label;
                                    break;
                                }
                            }
                        }

                        // find nearest airfield to end point (if stationary)...
                        if ((endPoint.GroundSpeed < speed) && (info.FlightTime > 0))
                        {
                            // Arrival is looked up only when the end is slow and the flight time
                            // is positive, so single-point tracks keep "Unknown".
                            GeoPoint point1 = new GeoPoint(endPoint.Lon - degreesDistance, endPoint.Lat + degreesDistance);
                            GeoPoint point2 = new GeoPoint(endPoint.Lon + degreesDistance, endPoint.Lat - degreesDistance);
                            GeoRect areaSearchRect = new GeoRect(point1, point2);

                            IEnumerable<IFeature> features = Controller.Instance().Map.FeaturesByGeoRect(areaSearchRect, true, false, false, false, false, false);
                            foreach (IFeature feature in features.OrderBy(feature => AviationForumla.GreatCircleDistance(new GeoPoint(endPoint.Lon, endPoint.Lat), new GeoPoint(feature.Lon, feature.Lat))))
                            {
                                if ((feature.LayerType & LayerType.Airfields) != 0)
                                {
                                    info.ArrivalAirfield = feature.Label;
                                    break;
                                }
                            }
                        }

                        // Writes the same layout as WriteFlightLogFile with source LegacyTrack.
                        // Because the new log names this track, later runs no longer treat it as
                        // unreferenced.
                        using (BinaryWriter writer = LocalFileStore.Instance().GetBinaryWriter(String.Format("FlightTracks/{0}", info.Filename + ".efl"), System.Text.Encoding.UTF8))
                        {
                            writer.Write(info.Filename);
                            writer.Write((int)info.FlightLogFileSource);
                            writer.Write(info.FlightStartTime.ToBinary());
                            writer.Write(info.DepartureAirfield);
                            writer.Write(info.FlightEndTime.ToBinary());
                            writer.Write(info.ArrivalAirfield);
                            writer.Write(info.FlightTime);

                            writer.Write(info.RecordedTrackNames.Count);
                            foreach (string fn in info.RecordedTrackNames)
                            {
                                writer.Write(fn);
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// The lazily created shared instance returned by Instance().
        /// </summary>
        private static FlightLogFile _instance;

        /// <summary>
        /// Tracks attached to the current flight, in order of attachment; it is cleared when a new
        /// flight starts.
        /// </summary>
        private List<string> _trackFileNames;

        private string _flightLogName = "";
        /// <summary>
        /// Time of the last write, used by ProcessUpdate to limit rewrites to once a minute.
        /// </summary>
        private DateTime _flightLogUpdateTime;
        /// <summary>
        /// Departure captured when the flight starts and reused on every rewrite.
        /// </summary>
        private string _departureAirfield = "";
        /// <summary>
        /// Simulation mode captured at flight start, which decides the source value written to the
        /// log.
        /// </summary>
        private bool _simModeFlight;
    }

    /// <summary>
    /// Holds one log's fields in file order; the defaults are the values a missing or unreadable
    /// log falls back to.
    /// </summary>
    public class FlightLogInfo
    {
        public FlightLogInfo()
        {
            RecordedTrackNames = new List<string>();
        }

        public string Filename = "";
        public FlightLogFileSource FlightLogFileSource;
        public DateTime FlightStartTime = DateTime.MinValue;
        public string DepartureAirfield = "";
        public DateTime FlightEndTime = DateTime.MinValue;
        public string ArrivalAirfield = "";
        /// <summary>
        /// Seconds for logs built from legacy tracks; otherwise whatever the flight plan's flight
        /// time is, truncated to int.
        /// </summary>
        public int FlightTime;
        public List<string> RecordedTrackNames;
    }
    /// <summary>
    /// Holds the values read from one track record: position, ground speed in knots, and the time
    /// converted from an OLE Automation date.
    /// </summary>
    internal class TrackPointInfo
    {
        public float Lat;
        public float Lon;
        public int GroundSpeed;
        public DateTime Time;
    }
}
