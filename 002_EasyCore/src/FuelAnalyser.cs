/*
 * Deducts an estimated fuel burn from the onboard fuel figure in Settings on each motion update. A
 * single shared FuelAnalyser subscribes to MotionData notifications through Init. About every 15
 * seconds it picks a consumption rate from ground speed and vertical speed, multiplies it by the
 * milliseconds since the last deduction, and subtracts only the newly added burn.
 */
using System;

namespace EasyCore {
    public class FuelAnalyser {

        private static FuelAnalyser _instance;

        private DateTime _lastTick;
        private double _climbDescentRate;
        private double _fuelBurnt=0;
        private double _lastFuelBurnt=0;
        private double _lastAltitude = 0;

        public static FuelAnalyser Instance() {
            if(_instance==null) {
                _instance = new FuelAnalyser();
            }

            return _instance;
        }

        private FuelAnalyser() {
            // The vertical-speed threshold is 200 feet per minute, compared against altitude
            // change in the same length unit the Convert call yields.
            _climbDescentRate = Convert.FeetToMeters(200);
            _fuelBurnt = 0;
            _lastFuelBurnt = 0;
            _lastAltitude = 0;
            _lastTick = DateTime.UtcNow;
        }

        public void Init() {
            MotionData.Instance().NotifyEvent += ProcessUpdate;
        }

        public double FuelRemaining() {
            return Settings.GetInstance().FuelOnboard;
        }

        public double FuelUsed() {
            return _fuelBurnt;
        }

        public void UpdateFuelOnboard(double fuelOnboard) {
            Settings.GetInstance().FuelOnboard = fuelOnboard;

            //reset for the new calculation
            _fuelBurnt=0;
            // _lastTick is not reset here, so the next deduction still covers the time since the
            // previous one.
            _lastFuelBurnt=0;
        }

        public void ProcessUpdate(MotionData motionData) {
            if(!motionData.SignalIntegrity) {
                //can't do anything, don't have signal integrity
                return;
            }

            //check if enough time has elapsed since the last check
            if((DateTime.UtcNow - _lastTick).TotalSeconds>14) {
                //calculate the time elapsed and current consumption rate to determine the burn
                _fuelBurnt += GetCurrentConsumptionRate(motionData) * TimeElapsed();
                // Only the increment since the last deduction is taken away, and the result is
                // clamped at zero.
                double newOnboard = Settings.GetInstance().FuelOnboard - (_fuelBurnt - _lastFuelBurnt);
                Settings.GetInstance().FuelOnboard = Math.Max(0, newOnboard);
                _lastFuelBurnt = _fuelBurnt;
            }
        }

        private double GetCurrentConsumptionRate(MotionData motionData) {
            Settings settings = Settings.GetInstance();
            double cr = settings.AircraftClimbConsumption;

            if(motionData.GroundSpeed < Convert.KnotsToMetersPerSecond(2)) {
                cr = 0;
            } else if(motionData.GroundSpeed < settings.AircraftTaxiSpeed) {
                cr = settings.AircraftTaxiConsumption;
            } else {
                // Vertical speed is scaled to a per-minute figure: a 30 rise over 15 seconds gives
                // 2 per second, or 120 per minute.
                double wVel = (((motionData.Altitude) - _lastAltitude) / (DateTime.UtcNow - _lastTick).TotalSeconds) * 60;
                // _lastAltitude is updated only in this branch, so after taxiing or standing still
                // the first climb check uses an older altitude.
                _lastAltitude = motionData.Altitude;


                if(wVel > _climbDescentRate) {
                    cr = settings.AircraftClimbConsumption;
                } else if(wVel < -_climbDescentRate) {
                    cr = settings.AircraftDescentConsumption;
                } else {
                    cr = settings.AircraftCruiseConsumption;
                }
            }

            return ConvertConsumptionRate(cr);
        }

        private int TimeElapsed() {
            DateTime now = DateTime.UtcNow;
            int elapsedms = (int)(now - _lastTick).TotalMilliseconds;
            _lastTick = now;

            return elapsedms;
        }

        private double ConvertConsumptionRate(double hourly) {
            // Dividing an hourly rate by 3,600,000 gives a per-millisecond rate: 36 per hour
            // becomes 0.00001, or 0.15 over 15,000 ms.
            return hourly / 3600000;
        }
    }

}
