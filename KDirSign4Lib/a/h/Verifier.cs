/*
 * Static parsing values: a one-element encoding list holding UTF-8, and patterns for
 * Czech-labelled header lines and hash-carrying entry lines.
 */
using System;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Text;
using Microsoft.FSharp.Collections;
#nullable disable

namespace a.h {
    using System.Text.RegularExpressions;

    internal static class Verifier {
        internal static readonly FSharpList<Encoding> ENCODINGS =
            FSharpList<Encoding>.Cons(Encoding.UTF8, FSharpList<Encoding>.Empty);

        internal static readonly byte[] publicKey;

        /// <summary>
        /// Anchors span the whole input, so match one line at a time.
        /// </summary>
        internal static readonly Regex headerRegex = new Regex(@"^Evidenční číslo: (.*)$");

        /// <summary>
        /// Text, semicolon, exactly 128 hex digits (64 bytes); greedy (.+) lets the text contain
        /// semicolons.
        /// </summary>
        internal static readonly Regex lineRegex = new Regex(@"^(.+);([0-9A-Fa-f]{128})$");

        internal static readonly Regex dateRegex = new Regex(@"^Datum: (.*)$");

        internal static readonly Regex signatureRegex = new Regex(@"^Podepsal: (.*)$");

        internal static readonly DateTime referenceDate;
    }
}
