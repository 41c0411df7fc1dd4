/*
 * Shows a "Switch Fuel" warning once each time the flight time crosses another multiple of the
 * configured tank-switch period. A single shared instance subscribes to MotionData notifications
 * through Init, and _warningsIssued counts the periods already warned for.
 */
namespace EasyCore {
    public class FuelTankSwitchReminder {
        private static FuelTankSwitchReminder _instance;
        private int _warningsIssued;

        public static FuelTankSwitchReminder Instance(){	
            if(_instance == null){
                _instance = new FuelTankSwitchReminder();
            }
            return _instance;
        }

        private FuelTankSwitchReminder(){
        }

        public void Init(){
            MotionData.Instance().NotifyEvent += ProcessUpdate;
        }

        public void ProcessUpdate(MotionData motionData){
            if(!motionData.SignalIntegrity){
                //can't do anything, don't have signal integrity
                return;
            }

            Settings settings = Settings.GetInstance();
            FlightPlan flightPlan = FlightPlan.Instance();
            if(settings.SwitchFuelTankWarnings && settings.SwitchFuelTankPeriod>0){
                double flightTime = flightPlan.GetFlightTime();
                // Flight time under 10 clears the count, so the next flight starts warning from
                // zero.
                if(flightTime<10){
                    _warningsIssued=0;
                    return;
                }
                // For example, a flight time of 1900 with a period of 30 gives 1900 / 1800 = 1.
                int warningIterations = (int)(flightTime / (settings.SwitchFuelTankPeriod*60));

                //check that we haven't issued too many warnings...for example if the time was changed accidentally
                if(_warningsIssued < warningIterations) {
                    Warnings.Instance().AddWarning("Switch Fuel", WarningCategory.FUEL_CATEGORY, 0, 120000, "SwitchFuelTank");
                    _warningsIssued = warningIterations;
                } else if(_warningsIssued > warningIterations) {
                    // If the period or flight time drops, the count is lowered without warning, so
                    // later crossings warn again.
                    _warningsIssued = warningIterations;
                }
            }
        }
    }
}
