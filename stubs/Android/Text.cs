/*
 * Imitates Android's text types, keeping every text as a plain string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 0x1,
        ClassNumber = 0x2,
        NumberFlagSigned = 0x1000,
        NumberFlagDecimal = 0x2000,
        TextFlagMultiLine = 0x20000,
        TextFlagNoSuggestions = 0x80000,
    }

    public enum SpanTypes
    {
    }

    public enum FromHtmlOptions
    {
        ModeLegacy = 0,
    }

    public enum ToHtmlOptions
    {
        ParagraphLinesConsecutive = 0,
    }

    public interface ISpanned : Java.Lang.ICharSequence
    {
        Java.Lang.Object[] GetSpans(int start, int end, Java.Lang.Class type);
        int GetSpanStart(Java.Lang.Object tag);
        int GetSpanEnd(Java.Lang.Object tag);
    }

    public interface ISpannable : ISpanned
    {
        void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags);
    }

    /// <summary>Text that keeps its HTML as it came: the stand-in's Html and Linkify pass text through unchanged.</summary>
    public class SpannableString : Java.Lang.Object, ISpannable
    {
        internal readonly string Source;

        public SpannableString(Java.Lang.ICharSequence source) => Source = source?.ToString() ?? "";

        internal SpannableString(string source) => Source = source ?? "";

        public int Length() => Source.Length;

        /// <summary>
        /// Spans are never kept: this always returns an empty array and SetSpan discards its
        /// arguments, unlike Android.
        /// </summary>
        public Java.Lang.Object[] GetSpans(int start, int end, Java.Lang.Class type) => new Java.Lang.Object[0];

        public int GetSpanStart(Java.Lang.Object tag) => -1;

        public int GetSpanEnd(Java.Lang.Object tag) => -1;

        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { }

        public override string ToString() => Source;
    }

    public static class Html
    {
        public static ISpanned FromHtml(string source) => new SpannableString(source);

        public static ISpanned FromHtml(string source, FromHtmlOptions flags) => new SpannableString(source);

        /// <summary>
        /// Returns the plain text itself, without the escaping and paragraph tags that Android's
        /// Html.toHtml adds.
        /// </summary>
        public static string ToHtml(ISpanned text) => text.ToString();

        public static string ToHtml(ISpanned text, ToHtmlOptions option) => text.ToString();
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text) => Text = text;

        public IEnumerable<char> Text { get; }
    }
}

namespace Android.Text.Method
{
    public interface IKeyListener
    {
    }

    public abstract class NumberKeyListener : Java.Lang.Object, IKeyListener
    {
    }

    /// <summary>Accepts only the given characters; the driver's typing goes through it.</summary>
    public class DigitsKeyListener : NumberKeyListener
    {
        readonly string _accepted;

        DigitsKeyListener(string accepted) => _accepted = accepted;

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted);

        internal string Filter(string text) => new string(text.Where(c => _accepted.IndexOf(c) >= 0).ToArray());
    }
}

namespace Android.Text.Style
{
    public class URLSpan : Java.Lang.Object
    {
    }
}

namespace Android.Text.Util
{
    [Flags]
    public enum MatchOptions
    {
        All = 0x0f,
    }

    public static class Linkify
    {
        public static bool AddLinks(ISpannable text, MatchOptions mask) => false;
    }
}
