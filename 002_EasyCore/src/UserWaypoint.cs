/*
 * Represents a user waypoint read from and written to a one-line text record of key=value pairs.
 * String values are in single quotes, and numbers are unquoted and end at a space. The line
 * constructor pulls out each field, turns elevation in feet into Height while keeping the original
 * text for output, and flips the sign of latitude. EasyPlanFormat writes the same keys back and
 * flips latitude again, so a read and write keep the stored sign. Label shows ID, or Name when ID
 * is empty, and InitLabel must be called again after either one changes.
 */
using EasyCore.Geography;
using System.Globalization;

namespace EasyCore
{

    public class UserWaypoint : IFeature, ICloneable
    {
        public UserWaypoint()
        {
            Name = "";
            ID = "";
            CountryCode = "";
            Frequency = "";
            InfoFile = "";
            PictureFile = "";
        }

        /// <summary>
        /// Raw elevation text, written back unchanged by EasyPlanFormat; changing Height does not
        /// update it, and it stays empty for waypoints made with the default constructor.
        /// </summary>
        private String _elevation = "";

        public UserWaypoint(string line)
        {
            Name = GetString("Name", line);
            ID = GetString("Designation", line);
            CountryCode = GetString("CountryCode", line);
            Frequency = GetString("Freq", line);
            InfoFile = GetString("InfoFile", line);
            PictureFile = GetString("PictureFile", line);

            _elevation = GetString("Elevation", line);
            double d;
            // Parsed with invariant culture; text that does not parse leaves Height at 0.
            if (double.TryParse(_elevation, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                Height = Convert.FeetToMeters(d);
            }

            // Int32.Parse throws on a non-numeric Type value.
            Type = GetInt("Type", line);
            // The key is lower-case "long"; matching is case-sensitive, so "Long=" would not be
            // found.
            Lon = GetDouble("long", line);
            Lat = GetDouble("Lat", line);
            // The stored latitude has the opposite sign, so Lat=-47.5 in the line gives 47.5 here.
            Lat *= -1;
            InitLabel();
        }

        public void InitLabel()
        {
            if (ID.Length == 0)
            {
                Label = Name;
            }
            else
            {
                Label = ID;
            }
        }

        /// <summary>
        /// Takes the text between name=' and the next quote, so "Name='Field X' Designation='AB'"
        /// gives "Field X" for Name; a missing key or closing quote gives an empty string.
        /// </summary>
        private string GetString(string name, string line)
        {
            string result = "";

            string searchString = name + "='";
            int index = line.IndexOf(searchString);
            if (index != -1)
            {
                int substringStart = index + searchString.Length;
                int endIndex = line.IndexOf(@"'", substringStart);
                if (endIndex != -1)
                {
                    int substringLength = endIndex - substringStart;
                    result = line.Substring(substringStart, substringLength);
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the text after name= up to the next space, so "Type=3 Lat=..." gives 3. A key at
        /// the very end of the line has no trailing space and gives 0.
        /// </summary>
        private int GetInt(string name, string line)
        {
            int result = 0;
            string searchString = name + "=";
            int index = line.IndexOf(searchString);
            if (index != -1)
            {
                int sub_string_end_index = line.IndexOf(" ", index + searchString.Length);
                if (sub_string_end_index != -1)
                {
                    int sub_string_start_index = index + searchString.Length;
                    int sub_string_length = sub_string_end_index - sub_string_start_index;
                    result = Int32.Parse(line.Substring(sub_string_start_index, sub_string_length));
                }
            }

            return result;
        }

        /// <summary>
        /// Same rule as GetInt, with the text converted by Utils.DoubleParse; a missing key or one
        /// at the end of the line gives 0.
        /// </summary>
        private double GetDouble(string name, string line)
        {
            double result = 0;
            string searchString = name + "=";
            int index = line.IndexOf(searchString);
            if (index != -1)
            {
                int sub_string_end_index = line.IndexOf(" ", index + searchString.Length);
                if (sub_string_end_index != -1)
                {
                    int sub_string_start_index = index + searchString.Length;
                    int sub_string_length = sub_string_end_index - sub_string_start_index;

                    result = Utils.DoubleParse(line.Substring(sub_string_start_index, sub_string_length));
                }
            }

            return result;
        }

        public string EasyPlanFormat()
        {
            // Invariant culture keeps a decimal point in any locale. Coordinates get seven
            // decimals, the ID is cut to 10 characters, and Lat*-1 undoes the sign flip made when
            // reading.
            return string.Format(CultureInfo.InvariantCulture.NumberFormat,
                "Name='{0}' Designation='{1}' CountryCode='{2}' Type={3} Lat={4:0.0000000} long={5:0.0000000} Freq='{6}' Elevation='{7}' InfoFile='{8}' PictureFile='{9}'",
                CleanString(Name, -1), CleanString(ID, 10), CleanString(CountryCode), Type, Lat*-1, Lon, CleanString(Frequency), _elevation, InfoFile, PictureFile);
        }

        /// <summary>
        /// Removes single quotes so that GetString can read the value back intact; a maxlen of -1
        /// means no length limit.
        /// </summary>
        private string CleanString(string input, int maxlen=-1)
        {
            string ret = input.Replace("'", "");
            if (maxlen != -1 && ret.Length > maxlen)
                ret = ret.Substring(0, maxlen);
            return ret;
        }

        public string ID { set; get; }
        public string Name { set; get; }
        public string Label { set; get; }
        public string Frequency { set; get; }
        public double Lat { set; get; }
        public double Lon { set; get; }
        public LayerType LayerType { get { return LayerType.UserWaypoints; } }
        public double Height { set; get; }
        /// <summary>
        /// Always null, since a waypoint is drawn as a single point.
        /// </summary>
        public IEnumerable<GeoPoint> Points { get { return null; } }
        public string CountryCode { set; get; }
        public int Type { set; get; }
        public string InfoFile { set; get; } // info file to show on Double Click
        public string PictureFile { set; get; } // picture file to show on Double Click

        /// <summary>
        /// Shallow copy; every field is a string or a number, so changing a property on the clone
        /// does not affect the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
