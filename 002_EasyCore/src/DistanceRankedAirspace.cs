/*
 * Holds one airspace's identity, altitude limits, frequency and range figures, plus whether the
 * aircraft is inside, entering or leaving it.
 */
using EasyCore.Geography;

namespace EasyCore{
	public class DistanceRankedAirspace{
		public double intersectionDistanceFactor;
		public int id;
		public string name;
		public double altMin;
		public double altMax;
		public string freq;
		public double rangeInMetres;
		public double verticalRange;
		public double altMinFeet;
		public double altMaxFeet;
		public LayerType airspaceType;

		public enum AirspaceStatusTypes { INSIDE, ENTERING, LEAVING };
		public AirspaceStatusTypes AirspaceStatus;

	}
}
