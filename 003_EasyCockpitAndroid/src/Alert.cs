/*
 * Static helpers that build and show an AlertDialog with a title, a message and up to three
 * buttons. Each button can run an optional callback. Show returns without waiting for a choice, so
 * any work that depends on the choice must go in the callbacks.
 */
using System;
using Android.App;
using Android.Content;

namespace EasyCockpitAndroid
{
    public class Alert
    {
        /// <summary>
        /// A single OK button with an empty handler; pressing it just closes the dialog.
        /// </summary>
        public static void ShowAlert(Context context, string title, string message)
        {
            var alert = new AlertDialog.Builder(context).Create();
            alert.SetTitle(title);
            alert.SetMessage(message);
            alert.SetButton("OK", (s, ev) =>
                                {
                                });
            alert.Show();
        }

        /// <summary>
        /// The OK button is always added. Passing null for cancelButton leaves a one-button dialog.
        /// A null action makes its button only close the dialog.
        /// </summary>
        public static void ShowAlertConfirmation(Context context, string title, string message, string okButton = "OK", string cancelButton = "Cancel", Action okAction = null, Action cancelAction = null)
        {
            var alert = new AlertDialog.Builder(context).Create();
            alert.SetTitle(title);
            alert.SetMessage(message);
            // SetButton fills the positive slot, and the next call's SetButton2 fills the negative
            // slot.
            alert.SetButton(okButton, (s, ev) =>
                                            {
                                                if (okAction != null)
                                                {
                                                    okAction();
                                                }
                                            });
            if (cancelButton != null)
            {
                alert.SetButton2(cancelButton, (s, ev) =>
                                                {
                                                    if (cancelAction != null)
                                                    {
                                                        cancelAction();
                                                    }
                                                });
            }
            alert.Show();
        }

        /// <summary>
        /// function1Button is always shown. Passing null for function2Button or function3Button
        /// omits that button.
        /// </summary>
        public static void ShowFunctionSelection(Context context, string title, string message, string function1Button = "Function1", string function2Button = "Function2", string function3Button = "Function3", Action function1Action = null, Action function2Action = null, Action function3Action = null)
        {
            var alert = new AlertDialog.Builder(context).Create();
            alert.SetTitle(title);
            alert.SetMessage(message);
            alert.SetButton(function1Button, (s, ev) =>
                                            {
                                                if (function1Action != null)
                                                {
                                                    function1Action();
                                                }
                                            });
            if (function2Button != null)
            {
                alert.SetButton2(function2Button, (s, ev) =>
                                                {
                                                    if (function2Action != null)
                                                    {
                                                        function2Action();
                                                    }
                                                });
            }
            if (function3Button != null)
            {
                // SetButton3 fills the neutral slot, next to the positive and negative buttons.
                alert.SetButton3(function3Button, (s, ev) =>
                                                {
                                                    if (function3Action != null)
                                                    {
                                                        function3Action();
                                                    }
                                                });
            }
            alert.Show();
        }
    }
}
