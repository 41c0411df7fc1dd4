/*
 * Reads a text file of weather reports grouped under headers of the form <!ID!>. Within each block
 * the first line is the METAR and the rest is the TAF. GetTafMetar gathers every block for one ID
 * as (METAR, TAF) pairs, and GetAirfields lists the IDs of all headers made of four capital
 * letters, in file order and with repeats. Both return an empty list when the file does not exist.
 */
using System.Text.RegularExpressions;

namespace EasyCore
{
    public class TafMetars
    {
        public static List<Tuple<string, string>> GetTafMetar(string filename, string icaoID)
        {
            List<Tuple<string, string>> tafsMetars = new();
            if (!File.Exists(filename))
                return tafsMetars;

            string text = File.ReadAllText(filename);
            string sheader = string.Format("<!{0}!>", icaoID);
            int index = text.IndexOf(sheader);
            // Loops over every header for this ID, so repeated blocks each add a pair.
            while (index != -1)
            {
                // A block ends at the next header, or at the end of the file for the last block.
                int nextIndex = text.IndexOf("<!", index + sheader.Length);
                if (nextIndex == -1)
                    nextIndex = text.Length;

                int taftStartIndex = index + sheader.Length;
                string tafText = text.Substring(taftStartIndex, nextIndex - taftStartIndex);

                // Splits at the first CRLF; a block without one adds no pair.
                int metarEndIndex = tafText.IndexOf("\r\n");
                if (metarEndIndex != -1)
                {
                    string metar = tafText.Substring(0, metarEndIndex);
                    // The TAF part starts at the CRLF itself, and TrimStart removes it along with
                    // any leading blank space.
                    string taf = tafText.Substring(metarEndIndex, tafText.Length - metarEndIndex).TrimStart();
                    tafsMetars.Add(new Tuple<string, string>(metar, taf));
                }

                // Resumes at the next header so text already consumed is not searched again.
                index = text.IndexOf(sheader, nextIndex);
            }

            return tafsMetars;
        }

        public static List<string> GetAirfields(string filename)
        {
            List<string> fileds = new();
            if (!File.Exists(filename))
                return fileds;

            string text = File.ReadAllText(filename);
            string pattern = @"<!([A-Z]{4})!>";
            try
            {
                // "<!ABCD!>" yields "ABCD", while shorter or lower-case IDs are not listed. A
                // match taking over one second throws, and the empty catch then returns the IDs
                // gathered so far.
                Regex expression = new(pattern, RegexOptions.Compiled, TimeSpan.FromSeconds(1));
                for (Match m = expression.Match(text); m.Success; m = m.NextMatch())
                {
                    fileds.Add(m.Groups[1].Value);
                }
            }
            catch (Exception ) { }

            return fileds;
        }
    }
}
