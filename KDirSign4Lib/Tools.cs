/*
 * Computes SHA-512 hashes of the files below a directory and writes a protocol file that lists
 * each relative path with its upper-case hex hash, after header lines for the evidence number,
 * signer and date. ZiMode picks which protocol, signature and timestamp file names are written and
 * skipped. When signing it is chosen from today's date; when scanning, from whether the UOZI
 * protocol file exists. It also rejects dates outside its allowed range. FileHash computes its
 * hash lazily and raises PropertyChanged when the hash is set. mkHashWorker runs gathering and
 * hashing on a BackgroundWorker and reports messages and finished FileHash objects through
 * ReportProgress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

//module KDirSign4Lib.Tools

namespace KDirSign4Lib
{
    public static partial class Tools
    {
        public static string formatHash(byte[] bytes)
        {
            // Each byte becomes two lower-case hex digits, so {0x0A, 0xFF} gives "0aff" and an
            // empty array gives an empty string.
            return string.Join("", bytes.Select(b => b.ToString("x2")));
        }

        public static byte[] fileSHA512(string file)
        {
            // The using declaration closes the stream when the method returns, also when hashing
            // throws.
            using var stream = File.OpenRead(file);
            return System.Security.Cryptography.SHA512.HashData(stream);
        }

        public static FSharpFunc<string, string> fileSHA512str { 
            // A new function object is built on every read; it yields the 64-byte digest as 128
            // lower-case hex characters.
            get { return FSharpFunc<string, string>.FromConverter(file => formatHash(fileSHA512(file))); }
        }
        
        /// <summary>
        /// The pattern is not anchored, so it takes the first run of three dot-separated digit
        /// groups anywhere in the text.
        /// </summary>
        public static Regex DATE_REGEX { get; } = new Regex(@"(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Day.month.year, the form that parseDate reads back.
        /// </summary>
        public static string DATE_FORMAT { get; } = "d.M.yyyy";

        public static DateTime AZI_START_DATE { get; } = new DateTime(2020, 3, 1);
        public static DateTime UOZI_END_DATE { get; } = new DateTime(2025, 10, 14);

        public static DateTime parseDate(string s)
        {
            // Group 3 is the year, 2 the month and 1 the day. Every parse failure becomes one
            // Exception naming the input: no match (empty groups), numbers above short's range, or
            // a day or month that does not exist. The original exception is discarded.
            Match m = DATE_REGEX.Match(s);
            Func<int, int> g = n => {
                return short.Parse(m.Groups[n].Value);
            };
            try {
                return new DateTime(g(3), g(2), g(1));
            }
            catch (Exception) {
                throw new Exception($"Nepodařilo se načíst datum: {s}"); 
            }
        }

        public static string formatDate(DateTime d) {
            return d.ToString(DATE_FORMAT);
        }

        [Serializable]
        public partial class FileHash: INotifyPropertyChanged
        {
            /// <summary>
            /// fullPath is only read to open the file for hashing; the relative path is what gets
            /// shown and written.
            /// </summary>
            internal string fullPath;
            /// <summary>
            /// ev stores the handlers behind PropertyChanged.
            /// </summary>
            internal FSharpEvent<PropertyChangedEventHandler, PropertyChangedEventArgs> ev = new FSharpEvent<PropertyChangedEventHandler, PropertyChangedEventArgs> ();
            internal string _relPath;
            /// <summary>
            /// An empty or whitespace hash means "not computed yet", so both Hash and ComputeHash
            /// recompute it.
            /// </summary>
            internal string _hash = "";

            public FileHash(string fullPath, string relPath)
            {
                this.fullPath = fullPath;
                _relPath = relPath;
            }

            public string RelativePath => _relPath;

            public event PropertyChangedEventHandler PropertyChanged
            {
                add { ev.Publish.AddHandler(value); }
                remove { ev.Publish.RemoveHandler(value); }
            }

            public string Hash
            {
                // The first read hashes the file on the calling thread. Code that reads Hash, such
                // as formatFileInfo, can therefore do file I/O and raise PropertyChanged.
                get {
                    if(string.IsNullOrWhiteSpace(_hash))
                        ComputeHash();
                    return _hash;
                }
                // The event is raised on every set, even when the value is unchanged. Setting an
                // empty or whitespace value makes the next read hash the file again.
                set { _hash = value;
                    ev.Trigger(this, new PropertyChangedEventArgs("Hash"));
                }
            }

            public bool Include { get; set; } = true;

            public void ComputeHash()
            {
                // The result goes through the Hash setter so listeners are notified, and it is
                // stored upper-cased.
                if (string.IsNullOrWhiteSpace(_hash))
                    Hash = fileSHA512str.Invoke(fullPath).ToUpper();
            }
        }

        #region Modes

        /// <summary>
        /// ZiMode has exactly two cases, tag 0 for UOZI and tag 1 for AZI. Outside the assembly,
        /// the two static instances are the only values.
        /// </summary>
        [Serializable]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public sealed class ZiMode : IEquatable<ZiMode>, IStructuralEquatable, IComparable<ZiMode>, IComparable, IStructuralComparable
        {
            public static ZiMode UOZIMode
            {
                get
                {
                    return _unique_UOZIMode;
                }
            }
            public bool IsUOZIMode
            {
                get { return this._tag == 0; }
            }
            public static ZiMode AZIMode
            {
                get
                {
                    return _unique_AZIMode;
                }
            }
            public bool IsAZIMode
            {
                get { return this._tag == 1; }
            }
            public int Tag
            {
                get { return this._tag; }
            }

            #region odd stuff
            readonly int _tag;
            internal ZiMode(int _tag) { this._tag = _tag; }

            static readonly ZiMode _unique_UOZIMode = new ZiMode(0);
            static readonly ZiMode _unique_AZIMode = new ZiMode(1);

            internal object __DebugDisplay() { return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ZiMode, string>>(new PrintfFormat<FSharpFunc<ZiMode, string>, Unit, string, string, string>("%+0.8A")).Invoke(this); }

            public override string ToString() { return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ZiMode, string>>(new PrintfFormat<FSharpFunc<ZiMode, string>, Unit, string, string, ZiMode>("%+A")).Invoke(this); }

            /// <summary>
            /// Ordering follows the tag, so UOZI sorts before AZI and null sorts first;
            /// AZI.CompareTo(UOZI) returns 1.
            /// </summary>
            public int CompareTo(ZiMode obj) { return (this == null) ? ((obj == null) ? 0 : -1) : ((obj == null) ? 1 : ((this._tag == obj._tag) ? 0 : (this._tag - obj._tag))); }
            /// <summary>
            /// An argument that is not a ZiMode throws InvalidCastException from the cast.
            /// </summary>
            public int CompareTo(object obj) { return this.CompareTo((ZiMode)obj); }

            public int CompareTo(object obj, System.Collections.IComparer comp)
            {
                ZiMode objTyped = (ZiMode)obj;
                return (this == null) ? ((objTyped == null) ? 0 : -1) : ((objTyped == null) ? 1 : ((this._tag == objTyped._tag) ? 0 : (this._tag - objTyped._tag)));
            }

            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                // The comparer is ignored; the hash code is the tag.
                if (!(this != null))
                    return 0;
                else
                    return this._tag;
            }

            public sealed override int GetHashCode() { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }

            /// <summary>
            /// The comparer is ignored; only the tags are compared, and any object that is not a
            /// ZiMode is unequal.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (!(this != null))
                    return obj == null;
                else
                {
                    ZiMode tmp = obj as ZiMode;
                    if (!(tmp != null))
                    {
                        return false;
                    }

                    return this._tag == tmp._tag;
                }
            }

            #endregion

            #region mode stuff
            //This is used when using current year
            public static ZiMode FromTodayForSignature
            {
                get
                {
                    //i.e. if is UOZI end date smaller than today
                    return (DateTime.Compare(DateTime.Today, UOZI_END_DATE) > 0) ? AZIMode : UOZIMode;
                }
            }

            //This is used when opening (scanning) directories
            public static ZiMode FromDirectoryFiles(string dir)
            {
                // A missing directory also yields AZI, because File.Exists returns false.
                string dir2 = Path.Combine(dir, "Overeni_UOZI.txt");
                return File.Exists(dir2) ? UOZIMode : AZIMode;
            }

            public FSharpOption<string> ModeErrorForDate(DateTime d)
            {
                // AZI only has a lower bound, AZI_START_DATE, and UOZI only an upper one,
                // UOZI_END_DATE. Both bounds count as allowed, and null means no error.
                if (!IsUOZIMode)
                {
                    return DateTime.Compare(d, AZI_START_DATE) < 0 ? FSharpOption<string>.Some($"Chyba, mód AZI použit před {formatDate(AZI_START_DATE)}") : null;
                }

                if (DateTime.Compare(d, UOZI_END_DATE) > 0)
                    return FSharpOption<string>.Some($"Chyba, mód UOZI použit po {formatDate(UOZI_END_DATE)}");
                return null;
            }

            public string[] ExcludedNames
            {
                get
                {
                    // For AZI this gives "overeni.txt", "overeni.txt.p7s" and
                    // "overeni.txt.p7s.tsr". They are matched against the whole relative path, so
                    // only files directly in the directory are skipped; a same-named file in a
                    // subfolder stays in.
                    return new[] {
                                ProtocolName,
                                SignatureName,
                                TimestampNameWithExtension(".tsr"),
                            }
                        .Select(n => n.ToLower())
                        .ToArray();
                }
            }


            public string ProtocolName
            {
                get
                {
                    // FromDirectoryFiles recognises UOZI by this same UOZI file name.
                    return IsAZIMode ? "Overeni.txt" : "Overeni_UOZI.txt";
                }
            }

            public string SignatureName
            {
                get
                {
                    return ProtocolName + ".p7s";
                }
            }

            public string TimestampNameWithExtension(string ext)
            {
                // The extension is appended as given, so it must include its leading dot.
                return SignatureName + ext;
            }
            #endregion
            #region auto-generated FSharpEquals'
            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public bool Equals(ZiMode obj)
            {
                if (this == null)
                {
                    return obj == null;
                }
                else
                {
                    if (obj != null)
                    {
                        return _tag == obj._tag;
                    }
                    else
                    {
                        return false;
                    }
                }
            }


            [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            public sealed override bool Equals(object obj)
            {
                // Null or a value of another type gives false before the typed comparison runs.
                ZiMode y = obj as ZiMode;
                if (y != null)
                {
                    return Equals(y);
                }
                else
                {
                    return false;
                }
            }
            #endregion
        }
        #endregion

        #region Info info
        public static string formatFileInfo(FileHash info)
        {
            // Builds a "path;HASH" line. Reading Hash here hashes any file whose hash was not yet
            // computed.
            return $"{info.RelativePath};{info.Hash}";
        }

        /// <summary>
        /// Writes the protocol of today's mode into dir and returns its path: the evidence number,
        /// the signer and the date, then one line per file. A date the mode refuses is an error.
        /// </summary>
        public static string mkProtocol(FileHash[] files, string dir, string signerName, string evidenceNumber, DateTime date)
        {
            // The mode comes from today's date, not from the date argument. If today is past
            // UOZI_END_DATE and date is before AZI_START_DATE, the method throws and no file is
            // written.
            var mode = ZiMode.FromTodayForSignature;
            var error = mode.ModeErrorForDate(date);
            if (error != null)
                throw new Exception(error.Value);
            // An existing protocol with the same name is overwritten.
            string path = Path.Combine(dir, mode.ProtocolName);
            var lines = new[] {
                $"Evidenční číslo: {evidenceNumber}",
                $"Podepsal: {signerName}",
                $"Datum: {formatDate(date)}",
            }.Concat(files.Select(formatFileInfo));
            // The three header lines come first, then one line per file in array order.
            // Encoding.UTF8 writes a byte-order mark at the start.
            File.WriteAllLines(path, lines, Encoding.UTF8);
            return path;
        }
        #endregion

        #region Gather info 
        /// <summary>
        /// Every file below dir, with its path relative to dir.
        /// </summary>
        public static FileHash[] directoryFileInfos(string dir) {
            // Relative paths use the platform's directory separator.
            return Filesystem.filesBelow(dir)
                .Select(f => new FileHash(f, Path.GetRelativePath(dir, f)))
                .ToArray();
        }

        public static FileHash[] gatherInfosExcluding(string dir, string[] excludedNames)
        {
            // The relative path is lower-cased before the comparison, so excludedNames must
            // already be lower case, as ExcludedNames makes them.
            Func<FileHash, bool> filter = file => {
                return
                    !excludedNames
                    .Any(x => string.Equals(file.RelativePath.ToLower(), x));
            };
            return directoryFileInfos(dir)
                .Where(filter)
                .ToArray();
        }

        public static FileHash[] gatherInfos(string dir, ZiMode mode) {
            return gatherInfosExcluding(dir, mode.ExcludedNames);
        }

        /// <summary>
        /// The caller subscribes to ProgressChanged and then calls RunWorkerAsync. The user state
        /// is either a message string or a finished FileHash. The percentage is 0 for each file,
        /// 100 at the end and -1 on an error.
        /// </summary>
        public static BackgroundWorker mkHashWorker(string dir) {
            // BackgroundWorker is the component that can work with asynchronously...
            var worker = new BackgroundWorker();
            // ... but it needs to be configured so it reports progress:
            worker.WorkerReportsProgress = true;
            // Callback doWork is executed by calling worker.RunWorkerAsync()
            // within your code. It will be executed on a separate thread and
            // you should write there something that can take a while.
            Action<DoWorkEventArgs> doWork = (args) =>
            {
                try {
                    // The excluded names come from today's mode, matching the protocol that
                    // mkProtocol will write.
                    var files = gatherInfos(dir, ZiMode.FromTodayForSignature);
                    foreach (var info in files) {
                         worker.ReportProgress(0, $"Hashování souboru {info.RelativePath}\n");
                         info.ComputeHash();
                         // The FileHash is sent only after its hash is set. Its PropertyChanged
                         // event was raised on the worker thread.
                         worker.ReportProgress(0, info);
                    }
                    worker.ReportProgress(100, "Hashování hotovo\n");
                }
                catch(Exception ex) {
                    // The first error stops the loop and only its message is reported. The worker
                    // still completes without an Error, and files reported before the error remain
                    // reported.
                    worker.ReportProgress(-1, $"Došlo k chybě: {ex.Message}\n");
                }

            }; 
            // The sender is ignored and only the event arguments reach doWork.
            worker.DoWork += new DoWorkEventHandler((sender, args) => doWork(args));
            return worker;
        }

        #endregion
    
        #region Reencoding
        /// <summary>
        /// Composition: the result of f goes into g.
        /// </summary>
        [Serializable]
        internal sealed class bw : FSharpFunc<string, string>
        {
            internal readonly FSharpFunc<string, byte[]> f;
            internal readonly FSharpFunc<byte[], string> g;

            internal bw(FSharpFunc<string, byte[]> f, FSharpFunc<byte[], string> g)
            {
                this.f = f;
                this.g = g;
            }

            /// <summary>
            /// Applies f first and g second; composing bu.dm with bv.dn encodes a string as UTF-8
            /// bytes and decodes it back.
            /// </summary>
            public override string Invoke(string x) => g.Invoke(f.Invoke(x));
        }

        /// <summary>
        /// A string as its UTF-8 bytes.
        /// </summary>
        [Serializable]
        internal sealed class bu : FSharpFunc<string, byte[]>
        {
            /// <summary>
            /// dm is a shared instance, so no new object is needed for each use.
            /// </summary>
            internal static readonly bu dm = new bu();

            public override byte[] Invoke(string s) => Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// UTF-8 bytes as a string.
        /// </summary>
        [Serializable]
        internal sealed class bv : FSharpFunc<byte[], string>
        {
            internal static readonly bv dn = new bv();

            /// <summary>
            /// Bytes that are not valid UTF-8 are decoded to replacement characters rather than
            /// throwing.
            /// </summary>
            public override string Invoke(byte[] b) => Encoding.UTF8.GetString(b);
        }
        #endregion
    }
}
