/*
 * Holds the planning values for one aircraft, with defaults set in the constructor: speeds are
 * converted from knots and cruise altitude from feet, and fuel use is given in liters per hour.
 * The weight-and-balance data is a list of entries, each with a description, an arm and a weight.
 * Callers read that list or replace it through the two WeightAndBalanceEntries methods, and edit
 * it in place with the add and delete methods. Deleting matches entries through
 * WeightAndBalanceEntry.Equals, which compares description and arm but not weight.
 */
using System;

namespace EasyCore
{
    internal class AircraftSettings
    {
        public AircraftSettings()
        {
            Registration = "Zx-xxx";
            Type = "C-172";
            // Speeds are held in the converted unit, so code that reads TaxiSpeed, CruiseSpeed,
            // ClimbSpeed or DescentSpeed gets the result of Convert.KnotsToMetersPerSecond, not
            // knots.
            TaxiSpeed = Convert.KnotsToMetersPerSecond(30);
            GlideRatio = 8.5;
            TaxiConsumption = 9;
            ClimbConsumption = 36;
            CruiseConsumption = 28.8;
            DescentConsumption = 25.2;
            FuelOnboard = 100;
            FuelDensity = 0.7;
            CruiseSpeed = Convert.KnotsToMetersPerSecond(95);
            ClimbSpeed = Convert.KnotsToMetersPerSecond(80);
            DescentSpeed = Convert.KnotsToMetersPerSecond(80);
            CruiseAltitude = Convert.FeetToMeters(3000);
            SwitchFuelTankPeriod = 30;
            // Arms are in inches from the datum; each entry is an arm and a weight.
            _weightAndBalanceEntries = new()
            {
                new WeightAndBalanceEntry("Empty Weight", 39.1, 1491),
                new WeightAndBalanceEntry("Front Seats", 37, 360),
                new WeightAndBalanceEntry("Fuel", 47.9, 240),
                new WeightAndBalanceEntry("Rear Seats", 73, 180),
                new WeightAndBalanceEntry("Baggage Area 1", 95, 29),
                new WeightAndBalanceEntry("Baggage Area 2", 123, 0),
            };

        }

        public string Registration { set; get; }
        public string Type { set; get; }


        public double TaxiSpeed { set; get; }
        public double GlideRatio { set; get; }
        public double TaxiConsumption { set; get; } // [liter / hour]
        public double ClimbConsumption { set; get; } // [liter / hour]
        public double CruiseConsumption { set; get; } // [liter / hour]
        public double DescentConsumption { set; get; } // [liter / hour]
        public double FuelOnboard { set; get; } // [liter]
        public double FuelDensity { set; get; }

        public double CruiseSpeed { set; get; }
        public double CruiseAltitude { set; get; }
        public double DescentSpeed { set; get; }
        public double ClimbSpeed { set; get; }
        public int SwitchFuelTankPeriod { set; get; }

        /// <summary>
        /// Holds the only copy of the list; every accessor below works on this same instance.
        /// </summary>
        private List<WeightAndBalanceEntry> _weightAndBalanceEntries;
        /// <summary>
        /// Returns the live list rather than a snapshot, so later adds and deletes show through an
        /// enumerable the caller already holds.
        /// </summary>
        public IEnumerable<WeightAndBalanceEntry> WeightAndBalanceEntries()
        {
            return _weightAndBalanceEntries;
        }

        /// <summary>
        /// Stores the caller's list reference without copying it, so later changes the caller makes
        /// to that list also change these settings.
        /// </summary>
        public void WeightAndBalanceEntries(List<WeightAndBalanceEntry> entries)
        {
            _weightAndBalanceEntries = entries;
        }

        public void AddWeightAndBalanceEntry(WeightAndBalanceEntry entry)
        {
            _weightAndBalanceEntries.Add(entry);
        }

        /// <summary>
        /// List.Remove finds the first entry equal by the Equals below, so an entry with the same
        /// description and arm is removed even if its weight differs; returns false when nothing
        /// matches.
        /// </summary>
        public bool DeleteWeightAndBalanceEntry(WeightAndBalanceEntry entry)
        {
            return _weightAndBalanceEntries.Remove(entry);
        }


        public string DisplayName()
        {
            // With the defaults this gives "Zx-xxx  -  C-172", with two spaces on each side of the
            // dash.
            return Registration + "  -  " + Type;
        }

    }


    public class WeightAndBalanceEntry : IEquatable<WeightAndBalanceEntry>
    {
        public string Description;
        public double Arm; // [inch], distance between datum and weight
        public double Weight;

        public WeightAndBalanceEntry(string description, double arm, double weight)
        {
            Description = description;
            Arm = arm;
            Weight = weight;
        }

        /// <summary>
        /// Only description and arm decide equality, so ("Fuel", 47.9, 240) equals ("Fuel", 47.9,
        /// 100); a null argument gives false.
        /// </summary>
        public bool Equals(WeightAndBalanceEntry? other)
        {
            if (other == null)
                return false;

            if (this.Description == other.Description && this.Arm == other.Arm)
                return true;
            else
                return false;
        }
    }
}
