/*
 * Shows a caller-supplied list of strings as tick boxes and hands back the ticked positions
 * through static fields. The caller fills StringValues and the captions before starting the
 * activity, and reads SelectedIndexList once the result arrives.
 */
using System.Collections.Generic;

using Android.App;
using Android.OS;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Lists StringValues with a tick box each; the button confirms the ticked ones, whose indices
    /// are returned in SelectedIndexList (ascending) with Result.Ok. Going back returns
    /// Result.Canceled.
    /// </summary>
    [Activity(Label = "Select")]
    public class MultiStringSelectorViewController : DialogViewController
    {
        public static string MainCaption = "";
        public static string SectionCaption = "";
        public static string ButtonCaption = "OK";
        public static List<string> StringValues = new List<string>();
        public static List<int> SelectedIndexList = new List<int>();

        private List<BooleanElement> _valueElements;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Title = MainCaption;
        }

        protected override List<Element> GetElements()
        {
            // The list is emptied each time the rows are built, so a run that ends with Back
            // leaves it empty rather than holding an earlier run's selection.
            SelectedIndexList = new List<int>();
            _valueElements = new List<BooleanElement>();

            var result = new List<Element>();
            result.Add(new ButtonElement(ButtonCaption, OnConfirm));
            result.Add(new CategoryElement(SectionCaption));

            foreach (string value in StringValues)
            {
                var valueElement = new BooleanElement(value, false);
                _valueElements.Add(valueElement);
                result.Add(valueElement);
            }

            return result;
        }

        private void OnConfirm()
        {
            SelectedIndexList = new List<int>();
            // _valueElements is filled in StringValues order, so i is an index into StringValues;
            // ticking the first and third of four strings gives [0, 2].
            for (int i = 0; i < _valueElements.Count; i++)
            {
                if (_valueElements[i].Value)
                {
                    SelectedIndexList.Add(i);
                }
            }

            SetResult(Result.Ok);
            Finish();
        }
    }
}
