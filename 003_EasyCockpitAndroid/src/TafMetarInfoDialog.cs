using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using EasyCore;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Shows the METARs and TAFs of one feature. Callers set the statics before starting the
    /// activity; each report is its two lines, as TafsMetarsDialog shows them.
    /// </summary>
    [Activity(Label = "METAR / TAF")]
    public class TafMetarInfoDialog : DialogViewController
    {
        public static IFeature Feature;
        public static List<Tuple<string, string>> Tafs = new List<Tuple<string, string>>();
        public static List<Tuple<string, string>> Metars = new List<Tuple<string, string>>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (Feature != null)
            {
                Title = Feature.Label + " - METAR / TAF";
            }
        }

        protected override List<Element> GetElements()
        {
            var elements = new List<Element>();
            PopulateTafMetar(elements, Metars, "METAR");
            PopulateTafMetar(elements, Tafs, "TAFS");
            return elements;
        }

        private void PopulateTafMetar(List<Element> root, List<Tuple<string, string>> tafMetars, string type)
        {
            if (tafMetars == null)
            {
                return;
            }

            for (int i = 0; i < tafMetars.Count; i++)
            {
                // Only the first report of each kind gets the type as its header.
                root.Add(new CategoryElement(i == 0 ? type : " "));
                root.Add(new MultilineElement(tafMetars[i].Item1, null));
                root.Add(new MultilineElement(tafMetars[i].Item2, null));
            }
        }
    }
}
