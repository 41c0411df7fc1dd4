using EasyCore.Geography;
using System;
using System.Collections.Generic;
using System.IO;

namespace EasyCore
{
    /// <summary>
    /// Records the aircraft position information to a track log when airborne.
    /// </summary>
    public class TrackRecording
    {
        private static TrackRecording _instance = null;

        private BinaryWriter _trackFile = null;
        private int _numberOfFixes = 0;
        private List<GeoPoint> _fixes = null;
        private TrackFeature _trackFeature = null;
        bool _isSimModeFlight = false;

        /// <summary>
        /// Singleton class so you should not be calling the constructor. Instead this static method
        /// should be called to obtain a reference to the singleton.
        /// </summary>
        /// <returns>The singleton class.</returns>
        public static TrackRecording Instance()
        {
            if (_instance == null)
            {
                _instance = new TrackRecording();
            }

            return _instance;
        }
        private string _currentTrackName = "";

        /// <summary>
        /// Constructor is private since this is a singleton class and you should use the static method to get a reference.
        /// </summary>
        private TrackRecording()
        {
            // create a new track feature.
            _fixes = new List<GeoPoint>();
            _trackFeature = new TrackFeature(_fixes);
        }

        /// <summary>
        /// Called to initialise the recording.
        /// </summary>
        public void Init()
        {
            // Subscribe to the motion data notification events
            MotionData.Instance().NotifyEvent += new MotionDataChange(ProcessUpdate);
        }

        /// <summary>
        /// Called to obtain the current flight track line
        /// </summary>
        /// <returns></returns>
        public IFeature GetCurrentTrackFeature()
        {
            return _trackFeature;
        }

        /// <summary>
        /// Name of the currently recording track.
        /// </summary>
        public string CurrentTrackName
        {
            get { return _currentTrackName; }
        }

        /// <summary>
        /// Called to update the recording
        /// </summary>
        /// <param name="motionData">Current aircraft motion data</param>
        public void ProcessUpdate(MotionData motionData)
        {
            if (!motionData.SignalIntegrity)
            {
                return;
            }

            

            Settings settings = Settings.GetInstance();

            // Turning recording off closes the file even mid-flight; re-enabling it in flight
            // starts a new file.
            if (_trackFile != null && !settings.TrackRecording)
            {
                // close down the recording if we have finished.
                _trackFile.Close();
                _trackFile = null;
                _currentTrackName = "";
                return;
            }

            if (!settings.TrackRecording)
            {
                // not doing a recording
                return;
            }

            FlightPlan.FlightState flightState = FlightPlan.Instance().GetFlightState();

            // A file is opened on the first InFlight update. Its name is the UTC start time down
            // to the minute, as year-MM-dd--HH-mm.
            if (_trackFile == null && flightState == FlightPlan.FlightState.InFlight)
            {
                // we have passed a start flight condition but track file not created yet so create it.
                DateTime utcNow = DateTime.UtcNow;
                _currentTrackName = string.Format("{0}-{1:D2}-{2:D2}--{3:D2}-{4:D2}", utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, utcNow.Minute);

                _trackFile = LocalFileStore.Instance().GetBinaryWriter(string.Format("FlightTracks/{0}.trk", _currentTrackName));
                _numberOfFixes = 0;
                WriteHeader();
                _fixes.Clear();
                FlightLogFile.Instance().AddTrackFile(_currentTrackName);
                // Simulation mode is captured at the start so later updates can compare against
                // it.
                _isSimModeFlight = settings.SimulationMode;
            }

            if (_trackFile != null && flightState == FlightPlan.FlightState.InFlight)
            {
                // a flight started in simulation mode is not recorded once simulation mode has been switched off
                if (!_isSimModeFlight || settings.SimulationMode)
                {
                    // Each record is 24 bytes, in this order: latitude negated and longitude as
                    // Single; ground speed in knots and magnetic track as Int16; UTC time as an
                    // OLE Automation double; altitude in feet as Int16; and a zero spare word. The
                    // Int16 casts drop fractions. RecordedTrack reads the same order and negates
                    // latitude back.
                    _trackFile.Seek(0, SeekOrigin.End);
                    // fixed 24 bytes per record
                    _trackFile.Write((Single)(-motionData.Position.Lat));
                    _trackFile.Write((Single)(motionData.Position.Lon));
                    _trackFile.Write((Int16)(Convert.MetersPerSecondToKnots(motionData.GroundSpeed)));
                    _trackFile.Write((Int16)(motionData.MagneticTrack));
                    _trackFile.Write(DateTime.UtcNow.ToOADate());
                    _trackFile.Write((Int16)(Convert.MetersToFeet(motionData.Altitude)));
                    _trackFile.Write((Int16)0);

                    // After each appended fix the writer rewinds and rewrites the header, so the
                    // fix count on disk always matches the records written.
                    _trackFile.Seek(0, SeekOrigin.Begin);
                    _numberOfFixes++;
                    WriteHeader();
                    _fixes.Add(new GeoPoint(motionData.Position.Lon, motionData.Position.Lat));
                }
            }

            // After EndFlight, the next InFlight update opens a new file.
            if (_trackFile != null && flightState == FlightPlan.FlightState.EndFlight)
            {
                // close down the recording if we have finished.
                _trackFile.Close();
                _trackFile = null;
                _currentTrackName = "";
            }
        }
        /// <summary>
        /// Writes the header of the track file.
        /// </summary>
        private void WriteHeader()
        {
            // The header is 84 bytes: identifier and flags, 60 zero bytes, a zero word, the fix
            // count twice and flags again. The counts sit at offsets 72 and 76, and the first
            // record starts at 84. It writes at the current position, so callers must be at offset
            // 0.
            int fileIdentifier = 1;
            int flags = 0;
            Int32 firstWord = 0;

            _trackFile.Write(fileIdentifier);
            _trackFile.Write(flags);

            _trackFile.Write(new byte[60]);
            _trackFile.Write(firstWord);
            _trackFile.Write(_numberOfFixes);
            _trackFile.Write(_numberOfFixes);
            _trackFile.Write(flags);
        }

    }
}
