/*
 * Packs a typed message into a five-element object array for sending, and checks and sanitizes
 * such arrays on receipt. Encode emits version, kind byte, target int, text and outcome byte in
 * that order. Decode accepts only arrays with exactly those types and the current version, and
 * returns null for anything else.
 */
using System;

namespace SummitWatch.Core
{
    public sealed class SwMessage
    {
        public readonly SwKind Kind;
        public readonly int Target;     // target/requester actor
        public readonly string Text;    // payload text
        public readonly byte Outcome;   // KickNotice outcome byte
        public SwMessage(SwKind kind, int target, string text, byte outcome)
        {
            Kind = kind;
            Target = target;
            // Null text becomes empty, so Text is never null.
            Text = text ?? "";
            Outcome = outcome;
        }
    }

    public static class SwMessages
    {
        public const byte Version = 1;
        public const int MaxTextLength = 12000;

        // raw values; Decode sanitizes on receipt
        public static object[] Encode(SwMessage m)
        {
            return new object[] { Version, (byte)m.Kind, m.Target, m.Text ?? "", m.Outcome };
        }

        // Rejects anything that does not look like an Encode output.
        public static SwMessage Decode(object data)
        {
            var a = data as object[];
            if (a == null || a.Length != 5) return null;
            // The type tests need exact boxed types: an int 1 in the version slot fails the byte
            // check and the message is dropped.
            if (!(a[0] is byte) || (byte)a[0] != Version) return null;
            if (!(a[1] is byte) || !Enum.IsDefined(typeof(SwKind), (byte)a[1])) return null;
            if (!(a[2] is int) || !(a[3] is string) || !(a[4] is byte)) return null;
            int target = (int)a[2];
            string text = (string)a[3];
            if (text.Length > MaxTextLength) return null;
            var kind = (SwKind)(byte)a[1];
            // the list payload is character-whitelisted at parse time,
            // escapes here would corrupt it
            text = kind == SwKind.TrustList ? text
                 : (kind == SwKind.KickNotice ? WarningText.SanitizeName(text) : WarningText.Sanitize(text));
            byte outcome = (byte)a[4];
            // The outcome byte is validated only for KickNotice; other kinds pass any byte
            // through.
            if (kind == SwKind.KickNotice && !Enum.IsDefined(typeof(KickOutcome), outcome)) return null;
            return new SwMessage(kind, target, text, outcome);
        }
    }
}
