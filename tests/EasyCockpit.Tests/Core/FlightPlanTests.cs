/*
 * Checks FlightPlan directly against the TestMap data and a temporary LocalFileStore. It covers
 * leg figures from wind, magnetic variation and fuel rate, and how deleting, direct-to and
 * reversing keep legs in step with their waypoints. It also covers reading a file in an older
 * layout, saving and loading a plan, and the simulator flying the demo plan. Each test first
 * clears, deletes or loads the plan from FlightPlan.Instance, since the same instance is reached
 * in every call.
 */
using EasyCore;
using EasyCore.Geography;
using Xunit;
using Convert = EasyCore.Convert;

namespace EasyCockpit.Tests
{
    public class FlightPlanTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a new temporary folder for
        /// its plan files.
        /// </summary>
        public FlightPlanTests()
        {
            TestMap.Instance();
            LocalFileStore.Instance().Init(Directory.CreateTempSubdirectory("easycockpit-files").FullName);
        }

        private static FlightPlan PlanOf(params string[] ids)
        {
            FlightPlan plan = FlightPlan.Instance();
            plan.Clear();
            foreach (string id in ids)
            {
                // Each id is looked up on the map; "Clifton" gives the ID CLIF, as later asserts
                // show.
                plan.AddWayPoint(new FlightPlanWayPoint(Controller.Instance().Map.FindFeature(id)));
            }
            return plan;
        }

        [Fact]
        public void LegFiguresFollowWindVariationAndFuelRate()
        {
            FlightPlan plan = PlanOf("FACT", "FASH");
            LegInfo leg = plan.GetLegInfo(0);
            leg.Speed = Convert.KnotsToMetersPerSecond(100);
            leg.FuelConsumptionRate = 36;
            leg.WindDirection = 90;
            // The cast truncates: 20 kt is about 10.29 m/s, so the wind speed is 10.
            leg.WindSpeed = (int)Convert.KnotsToMetersPerSecond(20);

            CalculateLegInfo info = plan.GetCalculateLegInfo(0);
            double range = AviationForumla.GreatCircleDistance(plan.WayPointForIndex(0).Position, plan.WayPointForIndex(1).Position);
            double variation = MagneticVariationModel.CalculateMagneticVariation((float)plan.WayPointForIndex(0).Lat, (float)plan.WayPointForIndex(0).Lon, (float)plan.WayPointForIndex(0).Height);

            Assert.Equal(range, info.Range, 3);
            // FACT to FASH runs roughly east, so the true course lies from 83 to 89.
            Assert.InRange(info.Course, 83u, 89u);
            // Into a 20 kt headwind (wind 10 m/s rounded down) the ground speed drops by about that much.
            Assert.InRange(info.GroundSpeed, leg.Speed - leg.WindSpeed - 0.5, leg.Speed - leg.WindSpeed + 0.5);
            // Magnetic course is the true course minus the variation, wrapped by AngularAddition
            // and rounded.
            Assert.Equal((uint)Math.Round(GeomUtils.AngularAddition(info.Course, -variation)), info.MagneticCourse);
            Assert.Equal((uint)(range / info.GroundSpeed), info.ETE);
            // Fuel is ETE in seconds × 36 l/h ÷ 3600; an ETE of 600 s gives 6.
            Assert.Equal(info.ETE * 36 / 3600.0, info.FuelUsed, 6);
            // The last waypoint starts no leg, so its range is 0.
            Assert.Equal(0, plan.GetCalculateLegInfo(1).Range);
        }

        [Fact]
        public void DeletingTheFirstWaypointDropsItsLegAndKeepsTheOthers()
        {
            FlightPlan plan = PlanOf("FACT", "Clifton", "FASH");
            // Leg 1 runs Clifton to FASH; after the first waypoint goes it is leg 0 and keeps its
            // speed.
            plan.GetLegInfo(1).Speed = 62;
            plan.DeleteWayPoint(0);

            Assert.Equal(new[] { "CLIF", "FASH" }, plan.WayPoints().Select(w => w.ID));
            Assert.Equal(62, plan.GetLegInfo(0).Speed);
            Assert.Null(plan.GetLegInfo(1));
        }

        [Fact]
        public void DirectToALaterWaypointDropsTheLegsOfThoseSkipped()
        {
            FlightPlan plan = PlanOf("FACT", "Caltex Refinery", "Clifton", "Kommetjie");
            plan.GetLegInfo(2).Speed = 62;
            // Direct to Kommetjie puts DT-F in place of the skipped waypoints, leaving FACT, DT-F,
            // Kommetjie.
            plan.DirectToWayPoint(3);

            Assert.Equal(3, plan.NoofWayPoints);
            Assert.Equal("DT-F", plan.WayPointForIndex(1).ID);
            Assert.Equal("Kommetjie", plan.WayPointForIndex(2).Name);
            Assert.Equal(2, plan.GetNextWaypointIndex());
            // The leg that ran into Kommetjie, set at index 2, is now leg 1 with its speed kept.
            Assert.Equal(62, plan.GetLegInfo(1).Speed);
            Assert.Null(plan.GetLegInfo(2));
        }

        [Fact]
        public void ADeletedPlanStartsAfreshAndAnEmptyOneReverses()
        {
            FlightPlan plan = PlanOf("FACT", "Clifton", "FASH");
            plan.Delete();
            // Reversing a deleted, empty plan must not throw; the two waypoints added after it
            // then form a one-leg plan.
            plan.Reverse();
            plan.AddWayPoint(new FlightPlanWayPoint(Controller.Instance().Map.FindFeature("FASH")));
            plan.AddWayPoint(new FlightPlanWayPoint(Controller.Instance().Map.FindFeature("FACT")));

            Assert.NotNull(plan.GetLegInfo(0));
            Assert.Null(plan.GetLegInfo(1));
            Assert.Equal(1, plan.GetNextWaypointIndex());
        }

        [Fact]
        public void AnOlderPlanFileGivesEachLegTheDataOfTheWaypointItLeaves()
        {
            using (BinaryWriter writer = LocalFileStore.Instance().GetBinaryWriter("Old.efp"))
            {
                // The file starts with the header and a count of 3, then each waypoint's id and
                // two doubles.
                writer.Write(FlightPlan.FUBAR_FLIGHTPLAN_VERSION_HEADER);
                writer.Write(3);
                string[] ids = { "FACT", "CLIF", "FASH" };
                for (int i = 0; i < 3; i++)
                {
                    writer.Write(ids[i]);
                    writer.Write(18.6 + i * 0.1);
                    writer.Write(-33.98);
                    // Only the first two waypoints carry leg data: four doubles, the second of
                    // them 50 or 60, then an int.
                    if (i < 2)
                    {
                        writer.Write(1000.0);
                        writer.Write(50.0 + i * 10);
                        writer.Write(30.0);
                        writer.Write(0.0);
                        writer.Write(0);
                    }
                }
            }

            FlightPlan plan = FlightPlan.Instance();
            Assert.True(plan.Load("Old.efp"));
            // Each waypoint's leg data becomes the leg leaving it, so legs 0 and 1 get speeds 50
            // and 60.
            Assert.Equal(new[] { 50.0, 60.0 }, new[] { plan.GetLegInfo(0).Speed, plan.GetLegInfo(1).Speed });
            Assert.Null(plan.GetLegInfo(2));
        }

        [Fact]
        public void SavedPlanLoadsBackWithItsWaypointsAndLegs()
        {
            FlightPlan plan = PlanOf("FACT", "Clifton", "FASH");
            // +Abeam goes in at index 2; the LegInfo given with it is read back below as leg 1,
            // CLIF to +Abeam.
            plan.InsertWayPoint(new FlightPlanWayPoint(new BasicFeature("+Abeam", 18.5, -34.0, "")), 2, new LegInfo(1500, 30, 55, 0, 0));
            Assert.True(plan.Save("Test.efp"));

            plan.Clear();
            Assert.True(plan.Load("Test.efp"));

            Assert.Equal(new[] { "FACT", "CLIF", "+Abeam", "FASH" }, plan.WayPoints().Select(w => w.ID));
            Assert.Equal(-34.0, plan.WayPointForIndex(2).Lat);
            // Four waypoints give three legs, all of them restored.
            Assert.Equal(3, Enumerable.Range(0, 3).Count(i => plan.GetLegInfo(i) != null));
            Assert.Equal(55, plan.GetLegInfo(1).Speed);
            Assert.Equal(30, plan.GetLegInfo(1).FuelConsumptionRate);
            Assert.Equal(1500, plan.GetLegInfo(1).CruiseAltitude);
        }

        [Fact]
        public void SimulatorFliesTheDemoPlanAndPassesItsWaypoints()
        {
            Settings settings = Settings.GetInstance();
            settings.SimulationMode = true;
            settings.CurrentSimulationType = Settings.SimulationType.FLY_DEMO_FLIGHTPLAN;
            settings.CreateDemoPlanRequest = true;
            FlightPlan plan = FlightPlan.Instance();
            // With the demo-plan request set, Instance holds the 8-waypoint demo plan.
            Assert.Equal(8, plan.NoofWayPoints);
            MotionData.Instance().SignalStatus = MotionData.SignalStatusID.OKAY;

            // The first update puts the simulated position at waypoint 0.
            Controller.Instance().ProcessPeriodicUpdate();
            GeoPoint start = MotionData.Instance().Position;
            Assert.Equal(plan.WayPointForIndex(0).Lat, start.Lat, 2);
            // 239 more updates make 240, and the altitude check counts each update as one second.
            for (int second = 1; second < 240; second++)
            {
                Controller.Instance().ProcessPeriodicUpdate();
            }

            MotionData motion = MotionData.Instance();
            Assert.Equal(settings.SimulationGroundSpeed, motion.GroundSpeed, 3);
            // Climb starts at waypoint 0's height, floored at 0, and adds the vertical speed for
            // each of the 240 updates.
            Assert.Equal(Math.Max(plan.WayPointForIndex(0).Height, 0) + settings.SimulationVerticalSpeed * 240, motion.Altitude, 1);
            // FACT to Caltex Refinery is about 15 km: 240 s at 200 kt is 24.7 km, so the plan has moved on.
            Assert.True(plan.GetNextWaypointIndex() >= 2);
            // Passing waypoint 1 set its UTC passing time.
            Assert.NotEqual(default, plan.WayPointForIndex(1).UTCTimeOfPassing);
        }
    }
}
