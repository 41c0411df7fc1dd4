using EasyCore.Geography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;

namespace EasyCore
{
    /// <summary>
    /// Loads a binary track log and makes it available as a feature so it can be plotted on the map.
    /// </summary>
    public class RecordedTrack
    {
        private static RecordedTrack _instance = null;
        private TrackFeature _trackFeature = null;

        /// <summary>
        /// Singleton class so you should not be calling the constructor. Instead this static method
        /// should be called to obtain a reference to the singleton.
        /// </summary>
        /// <returns>The singleton class.</returns>
        public static RecordedTrack Instance()
        {
            if (_instance == null)
            {
                _instance = new RecordedTrack();
            }

            return _instance;
        }

        private string _loadedRecordedTrack = "";

        /// <summary>
        /// Provides the track line feature of the recorded track.
        /// </summary>
        /// <param name="trackFile">The name of the track log, without extension.</param>
        /// <returns>The feature for rendering the track line.</returns>
        public IFeature GetRecordedTrackFeature(string trackFile)
        {
            // "None" is the selection meaning there is no track to plot.
            if (trackFile == "None")
            {
                return null;
            }

            // The loaded track is cached by name, and the file is only read again when a different
            // name is asked for.
            if (trackFile != _loadedRecordedTrack)
            {
                // need to load the file
                _trackFeature = null;

                BinaryReader trk;

                try
                {
                    trk = LocalFileStore.Instance().GetBinaryReader(string.Format("FlightTracks/{0}.trk",trackFile));
                    
                    if (trk == null)
                    {
                        return null;
                    }

                }
                catch (System.Exception)
                {
                    return null;
                }

                // Offset 76 holds the second copy of the fix count written by TrackRecording. The
                // next Int32 is the flags word, which leaves the reader at 84, where records
                // begin.
                trk.BaseStream.Seek(76, SeekOrigin.Begin);

                Int32 numberOfFixes = trk.ReadInt32();
                Int32 flags = trk.ReadInt32();

                List<GeoPoint> fixes = new List<GeoPoint>(numberOfFixes);

                for (int i = 0; i < numberOfFixes; i++)
                {
                    // TrackRecording stores latitude negated, so it is flipped back here.
                    Single Latitude = trk.ReadSingle();
                    Latitude *= -1; //  negate this
                    Single Longitude = trk.ReadSingle();


                    fixes.Add(new GeoPoint(Longitude, Latitude));
                    // Skips the rest of the 24-byte record: speed 2, track 2, time 8, altitude 2
                    // and spare 2 bytes.
                    trk.BaseStream.Seek(16, SeekOrigin.Current); // have to skip speed, track, datetine, altitude, & spare for now
                }
                _trackFeature = new TrackFeature(fixes);
                _loadedRecordedTrack = trackFile;
                trk.Close();

            }
            return _trackFeature;
        }

        /// <summary>
        /// Returns the .kml version of the track
        /// </summary>
        /// <param name="trackFile">the track's file name, with its .trk extension</param>
        /// <returns>KML file as a long string</returns>
        public string GetKML(string trackFile)
        {
            if (trackFile == _loadedRecordedTrack)
            {
                return null;
            }

            string kmlHead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                             "<kml xmlns=\"http://www.opengis.net/kml/2.2\">\r\n" +
                             "<Document>\r\n" +
                                "    <Style id=\"Style1\">\r\n" +
                                "    <PolyStyle>\r\n" +
                                "        <color>77ff8822</color>\r\n" +
                                "    </PolyStyle>\r\n" +
                                "    <LineStyle>\r\n" +
                                "        <color>ffff8822</color>\r\n" +
                                "        <width>2</width>\r\n" +
                                "    </LineStyle>\r\n" +
                                "    </Style>\r\n" +
                             "<Placemark>\r\n" +
                                "    <styleUrl>#Style1</styleUrl>\r\n" +
                                "    <LineString>\r\n" +
                                "    <extrude>1</extrude>\r\n" +
                                "    <tessellate>1</tessellate>\r\n" +
                                "    <altitudeMode>absolute</altitudeMode>\r\n" +
                                "    <coordinates>\r\n";

            string kmlTail = "    </coordinates>\r\n" +
                             "    </LineString>\r\n" +
                             "</Placemark>\r\n" +
                             "</Document>\r\n" +
                             "</kml>\r\n";

            BinaryReader trk;

            try
            {
                trk = LocalFileStore.Instance().GetBinaryReader(string.Format("FlightTracks/{0}", trackFile));

                if (trk == null)
                {
                    return null;
                }

            }
            catch (System.Exception)
            {
                return null;
            }

            trk.BaseStream.Seek(76, SeekOrigin.Begin);

            Int32 numberOfFixes = trk.ReadInt32();
            Int32 flags = trk.ReadInt32();

            // Capacity allows about 55 characters per coordinate line.
            StringBuilder kmlFile = new StringBuilder(kmlHead, numberOfFixes * 55);

            // en-US formatting forces a '.' decimal separator, since KML uses commas between the
            // values of a coordinate.
            CultureInfo en = new CultureInfo("en-US");

            for (int i = 0; i < numberOfFixes; i++)
            {
                Single Latitude = trk.ReadSingle();
                Latitude *= -1; //  negate this
                Single Longitude = trk.ReadSingle();

                Int16 speed = trk.ReadInt16(); //not used
                Int16 track = trk.ReadInt16();//not used

                double rectime = trk.ReadDouble(); //not used

                Int16 Altitude = trk.ReadInt16();

                Int16 spare = trk.ReadInt16();//not used

                float alt_m = (float)Convert.FeetToMeters(Altitude);  // convert to metres

                // KML coordinates are longitude, latitude, altitude. Altitude is converted from
                // the stored feet to metres for altitudeMode absolute.
                kmlFile.AppendFormat(en, "{0:F12},{1:F12},{2:F12}\r\n", (double)Longitude, (double)Latitude, (double)alt_m);
            }

            kmlFile.AppendFormat(kmlTail);
            trk.Close();
            return kmlFile.ToString();
        }
    }
}
