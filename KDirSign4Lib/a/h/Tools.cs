/*
 * Shared static values: an F# string function, two fixed dates bounding a window, and a date
 * pattern.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;

namespace a.h {
    internal static class Tools {
        internal static readonly FSharpFunc<string, string> reencode =
            new KDirSign4Lib.Tools.bw(KDirSign4Lib.Tools.bu.dm, KDirSign4Lib.Tools.bv.dn);

        internal static readonly DateTime LIST_UNDER_DATE = new (2023, 7, 1);

        internal static readonly DateTime LIST_OVER_DATE = new (2024, 6, 30);

        /// <summary>
        /// Digit groups split by spaces, dots or slashes: "1. 2/3" yields 1, 2, 3.
        /// </summary>
        internal static readonly Regex DATE_REGEX = new Regex(@"^\s*(\d+)[\s./]+(\d+)[\s./]+(\d+)\s*$");
    }
}
