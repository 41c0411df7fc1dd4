using EasyCore.Geography;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EasyCore
{
    /// <summary>
    /// The simulator: each Advance moves the aircraft one step along the current flight plan (the
    /// demo or the user's plan) towards the plan's next waypoint, or along the recorded track
    /// chosen as the other track, at the simulation ground speed. It climbs from the start
    /// point's elevation at the simulation vertical speed (per second) to the simulation altitude
    /// and stops at the end of the route.
    /// </summary>
    public class FixedTrackDataProvider : IFixedTrackDataProvider
    {
        private GeoPoint _position;
        private double _altitude;
        private double _groundSpeed;
        private double _trueTrack;
        private object _route;
        private int _trackIndex;

        public FixedTrackDataProvider()
        {
            _position = MotionData.Instance().Position;
        }

        public GeoPoint Position { get { return _position; } }
        public double Altitude { get { return _altitude; } }
        public double GroundSpeed { get { return _groundSpeed; } }
        public double TrueTrack { get { return _trueTrack; } }
        public bool HardwareAvailable { get { return true; } }

        public void Advance(uint step = 1)
        {
            Settings settings = Settings.GetInstance();

            if (settings.CurrentSimulationType == Settings.SimulationType.PRE_RECORDED_TRACK)
            {
                IFeature track = RecordedTrack.Instance().GetRecordedTrackFeature(settings.OtherTrackFile);
                List<GeoPoint> points = track?.Points?.ToList() ?? new List<GeoPoint>();
                if (points.Count < 2)
                {
                    _groundSpeed = 0;
                    return;
                }
                if (settings.SimulationResetFlag || track != _route)
                {
                    Restart(track, points[0], 0.0);
                    _trackIndex = 1;
                }
                if (FlyTowards(points[_trackIndex], step) && ++_trackIndex == points.Count)
                {
                    Land(0.0);
                }
                return;
            }

            FlightPlan plan = FlightPlan.Instance();
            if (plan.NoofWayPoints < 2)
            {
                _groundSpeed = 0;
                return;
            }
            FlightPlanWayPoint start = plan.WayPointForIndex(0);
            if (settings.SimulationResetFlag || start != _route)
            {
                Restart(start, start.Position, start.Height);
                plan.ResetNextWaypointIndex();
            }
            int next = plan.GetNextWaypointIndex();
            FlightPlanWayPoint target = plan.WayPointForIndex(next);
            // Reaching a waypoint leaves the aircraft on it; the flight plan then moves on to the
            // next one, and reaching the last one ends the flight.
            if (target != null && FlyTowards(target.Position, step) && next == plan.NoofWayPoints - 1)
            {
                Land(target.Height);
            }
        }

        private void Restart(object route, GeoPoint position, double height)
        {
            Settings.GetInstance().SimulationResetFlag = false;
            _route = route;
            _position = position;
            _altitude = Math.Max(height, 0.0);
            _groundSpeed = 0;
        }

        /// <summary>
        /// Moves one step towards the target and returns true when the target is reached.
        /// </summary>
        private bool FlyTowards(GeoPoint target, uint seconds)
        {
            Settings settings = Settings.GetInstance();
            double travel = settings.SimulationGroundSpeed * seconds;
            double distance = AviationForumla.GreatCircleDistance(_position, target);
            bool reached = distance <= travel;

            if (!reached)
            {
                _trueTrack = AviationForumla.RhumbLineTrueCourse(_position, target);
            }
            _position = reached ? target : AviationForumla.PositionWithBearingAndDistance(_position, _trueTrack, travel);
            _groundSpeed = settings.SimulationGroundSpeed;
            if (_altitude < settings.SimulationAltitude)
            {
                _altitude = Math.Min(_altitude + settings.SimulationVerticalSpeed * seconds, settings.SimulationAltitude);
            }
            return reached;
        }

        private void Land(double height)
        {
            _groundSpeed = 0;
            _altitude = Math.Max(height, 0.0);
        }
    }
}
