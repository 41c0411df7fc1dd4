using System.Collections.Generic;

using Android.App;
using Android.OS;

namespace EasyCockpitAndroid
{
    /// <summary>
    /// Lists StringValues and returns the index of the one picked. Callers set the statics before
    /// starting the activity and read SelectedIndex when it returns with Result.Ok; going back
    /// returns Result.Canceled.
    /// </summary>
    [Activity(Label = "Select")]
    public class StringSelectorViewController : DialogViewController
    {
        public static string MainCaption = "";
        public static string SectionCaption = "";
        public static List<string> StringValues = new List<string>();
        public static int SelectedIndex;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Title = MainCaption;
        }

        protected override List<Element> GetElements()
        {
            SelectedIndex = -1;

            var result = new List<Element>();
            result.Add(new CategoryElement(SectionCaption));

            for (int i = 0; i < StringValues.Count; i++)
            {
                // Each row's callback needs its own copy of the index.
                int index = i;
                result.Add(new StringElement(StringValues[i], () =>
                {
                    this.OnSelected(index);
                }));
            }

            return result;
        }

        private void OnSelected(int index)
        {
            SelectedIndex = index;
            SetResult(Result.Ok);
            Finish();
        }
    }
}
