/*
 * Keeps one shared record of the current motion state: geographic position, an optional projected
 * cartesian position, track, ground speed, altitude, signal status and fix time. It tells
 * subscribers through NotifyEvent when that record changes. Callers reach the record through
 * Instance(), which creates it on first use. Most setters store the value, mark the record dirty
 * and raise the event straight away unless notification is paused. UpdateFromDataProvider pauses
 * notification while it copies several hardware values, then resumes it so that subscribers see
 * the batch together. Setting Position or Altitude also recomputes the magnetic variation from the
 * model.
 */
using EasyCore.Geography;
using System;
using System.Linq;

namespace EasyCore
{
    public delegate void MotionDataChange(MotionData newMotionData);
    
    public class MotionData
    {
        public enum SignalStatusID
        {
            OKAY = 0,
            NO_GPSFIX,
            NO_GPSDATA
        };

        protected static MotionData _instance = null;
        protected GeoPoint _Position;
        protected Point _CartesianPosition;
        protected double _GPSTrack;
        protected double _MagneticVariation;
        protected double _GroundSpeed;
        protected double _GPSAltitude;
        protected SignalStatusID _SignalStatus;
        protected int _cSatellites;
        protected DateTime _TimeOfFixSystem;
        protected Int64 _TimeOfFixFile;
        protected double _TAS; // true air speed
        protected double _Heading; // the number from a hardware compass

        protected bool _NotifyListeners;
        protected bool _Dirty;

        /// <summary>
        /// Creates the object lazily on first call, with no locking, so every caller gets the same
        /// object.
        /// </summary>
        public static MotionData Instance()
        {
            if (_instance == null) {
                _instance = new MotionData();
            }

            return _instance;
        }

        protected MotionData()
        {
            _NotifyListeners = true;
            _Dirty = false;

            // GeoProjector is still null at this point, so the projection call below does nothing
            // and _CartesianPosition keeps its default value.
            _Position = new GeoPoint(18.608699798583984, -33.987300872802734);
            CalculateCartesianPosition();
            GeoProjector = null;
            _GroundSpeed = 0;
            _GPSTrack = 0;
            _MagneticVariation = 0;
            _GPSAltitude = 0;
            _TimeOfFixSystem = new DateTime();
            _SignalStatus = SignalStatusID.NO_GPSDATA;
            _cSatellites = 0;
            _TAS = -1;
            _Heading = 0;
        }

        public void UpdateFromDataProvider(IMotionDataProvider updateSource)
        {
            //Bail out if no provider
            if (updateSource == null) {
                return;
            }

            //Update from hardware if flagged
            if (updateSource.HardwareAvailable) {
                // Pauses the per-property events so that the updates below are announced when
                // notification is switched back on, provided something was marked dirty.
                NotifyListeners = false;
                //Everything updates in here
                //Position
                try {
                    // A latitude or longitude of exactly zero is treated as no data and the
                    // position is skipped; any other position must also fall within valid earth
                    // ranges.
                    if (updateSource.Position.Lat != 0 && updateSource.Position.Lon != 0) {
                        if (ValidEarthPosition(updateSource.Position)) {
                            Position = updateSource.Position;
                        }
                    }
                    Altitude = updateSource.Altitude;
                    GroundSpeed = updateSource.GroundSpeed;
                    TrueTrack = updateSource.TrueTrack;
                } catch (Exception) { }

                // Reached even when a provider property throws, because the exception is swallowed
                // above, so any changes already made are still announced.
                NotifyListeners = true;
            } else {
                // Without hardware only the position is copied. Its setter notifies at once unless
                // notification was switched off elsewhere.
                if (updateSource.Position.Lat != 0 && updateSource.Position.Lon != 0) {
                    if (ValidEarthPosition(updateSource.Position)) {
                        Position = updateSource.Position;
                    }
                }
            }
        }

        /// <summary>
        /// The bounds are inclusive: latitude 90 with longitude -180 passes, while latitude 91
        /// fails.
        /// </summary>
        private bool ValidEarthPosition(GeoPoint point)
        {
            if (!(point.Lat >= -90 && point.Lat <= 90)) { return false; }
            if (!(point.Lon >= -180 && point.Lon <= 180)) { return false; }

            return true;
        }
        
        public event MotionDataChange NotifyEvent;

        /// <summary>
        /// Every notifying setter goes through this gate. While _NotifyListeners is false, changes
        /// are only recorded through _Dirty.
        /// </summary>
        public void DoNotifyListeners()
        {
            if (_NotifyListeners) {
                OnRaiseNotifyEvent();
            }
        }

        protected virtual void OnRaiseNotifyEvent()
        {
            if (NotifyEvent != null) {
                NotifyEvent(this);
            }
        }

        // ----- Cartesian conversions ---
        protected void CalculateCartesianPosition()
        {
            // Without a projector, the cartesian position keeps whatever value it had before.
            if (GeoProjector != null) {
                _CartesianPosition = GeoProjector.Project(Position);
            }
        }

        public IProjection GeoProjector { get; set; }
        // ----- Cartesian conversion done ---

        public GeoPoint Position
        { 
            get { return _Position; }

            set { 
                _Position = value;
                CalculateCartesianPosition();
                _Dirty = true;
                // Variation is computed from the new position and the current altitude. Assigning
                // it through the property raises its own event, so one position change can notify
                // twice.
                MagneticVariation = MagneticVariationModel.CalculateMagneticVariation(
                    (float)Position.Lat, (float)Position.Lon, (float)Altitude);
                
                DoNotifyListeners();
            }
        }

        public Point CartesianPosition {
            get { return _CartesianPosition; }
        }
        
        public double TrueTrack
        {
            get { 
                return _GPSTrack; 
            }
            
            set { 
                _GPSTrack = value; 
                _Dirty = true; 
                DoNotifyListeners();
            }
        }

        public double MagneticVariation
        {
            get  { 
                return _MagneticVariation; 
            }
            
            set { 
                _MagneticVariation = value; 
                _Dirty = true; 
                DoNotifyListeners();
            }
        }

        public double MagneticTrack
        {
            get {
                // Adding 360 before the modulo keeps the result in 0 to 360 when the variation
                // exceeds the track. For example, a track of 10 with a variation of 15 gives (10 -
                // 15 + 360) % 360 = 355.
                return (TrueTrack - MagneticVariation + 360) % 360;
            }
        }

        /// <summary>
        /// In metres per second
        /// </summary>
        public double GroundSpeed
        {
            get  {
                return _GroundSpeed; 
            }
            
            set {
                _GroundSpeed = value; 
                _Dirty = true; 
                DoNotifyListeners();
            }
        }

        /// <summary>
        /// In metres
        /// </summary>
        public double Altitude
        {
            get { 
                return _GPSAltitude; 
            }
            
            set { 
                _GPSAltitude = value; 
                _Dirty = true;
                // Recomputes the variation with the new altitude and the current position, then
                // notifies again through the MagneticVariation setter.
                MagneticVariation = MagneticVariationModel.CalculateMagneticVariation(
                    (float)Position.Lat, (float)Position.Lon, (float)Altitude);
                DoNotifyListeners();
            }
        }

        public SignalStatusID SignalStatus
        {
            get {
                return _SignalStatus; 
            }
            
            set {
                // Only a real change of status marks the record dirty and notifies; repeating the
                // same status does nothing.
                if (_SignalStatus != value) {
                    _SignalStatus = value; 
                    _Dirty = true; 
                    DoNotifyListeners();
                }
            }
        }

        public bool SignalIntegrity
        {
            get {
                return SignalStatus == SignalStatusID.OKAY;
            }
        }

        public int NumberOfSatellites
        {
            get {
                return _cSatellites; 
            }
            
            set {
                _cSatellites = value; 
                _Dirty = true;  
                DoNotifyListeners();
            }
        }

        public DateTime TimeOfFixSystem
        {
            get {
                return _TimeOfFixSystem; 
            }
            
            set { 
                _TimeOfFixSystem = value; 
                // Keeps the file-time copy in step with the system time. ToFileTime throws for
                // times before 1601 UTC. This setter neither marks the record dirty nor notifies.
                _TimeOfFixFile = _TimeOfFixSystem.ToFileTime();
            }
        }

        public Int64 TimeOfFixFile
        {
            get {
                return _TimeOfFixFile; 
            }
        }

        /// <summary>
        /// TAS, like Heading below, is stored without marking the record dirty or notifying.
        /// </summary>
        public double TAS
        {
            get {
                return _TAS;
            }

            set {
                _TAS = value;
            }
        }

        public double Heading
        {
            get {
                return _Heading;
            }

            set {
                _Heading = value;
            }
        }

        public bool NotifyListeners
        {
            set {
                // The assignment inside the condition stores the flag and then tests the new
                // value. Setting it to false only pauses notification; setting it to true fires
                // one event if _Dirty is set.
                if (_NotifyListeners = value) {
                    if (_Dirty) { DoNotifyListeners(); }
                }
            }
        }
    }
}
