using System.Collections.Generic;
using Android.App;
using Android.Text;

namespace EasyCockpitAndroid
{
    [Activity(Label = "Scratch Pad")]
    public class ScratchPad : DialogViewController
    {
        /// <summary>
        /// Static, so the note stays while the program runs; it is not saved.
        /// </summary>
        private static string _note = "";

        protected override List<Element> GetElements()
        {
            EntryElement noteElement = new EntryElement("Note", _note, InputTypes.ClassText | InputTypes.TextFlagMultiLine | InputTypes.TextFlagNoSuggestions);
            noteElement.ValueChanged += () => _note = noteElement.Value;

            return new List<Element> { noteElement };
        }
    }
}
