/*
 * Wraps Html.FromHtml and Html.ToHtml for all API levels. From Android N on, it calls the
 * overloads that take option flags. Below N, it uses the older flagless overloads.
 */
using Android.OS;
using Android.Text;

namespace EasyCockpitAndroid
{
    class AndroidCompatability
    {
        public static ISpanned FromHtml(string source)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                // ModeLegacy parses the same way as the older flagless call.
                return new SpannableString(Android.Text.Html.FromHtml(source, FromHtmlOptions.ModeLegacy));
            }
            
            return new SpannableString(Android.Text.Html.FromHtml(source));
        }

        public static string ToHtml(ISpanned text)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                return Android.Text.Html.ToHtml(text, ToHtmlOptions.ParagraphLinesConsecutive);
            }
            
            return Android.Text.Html.ToHtml(text);
            
        }

    }
}
