/*
 * Verifies a signed folder in four parts: it reads the protocol and compares each listed file's
 * SHA-512 with the file on disk, checks the detached CMS signature over the protocol, and checks
 * that the RFC 3161 timestamp token was issued for that signature. Severity and Size are closed
 * sets of fixed instances, and Message bundles one of each with the report text. mkVerifyWorker
 * returns a BackgroundWorker whose DoWork runs the protocol, signature and stamp checks in that
 * order, each guarded so that a fault becomes an Error report. A flag collects every Error and
 * decides the final summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Pkcs = System.Security.Cryptography.Pkcs;
using Xca = System.Security.Cryptography.X509Certificates;
using static KDirSign4Lib.Tools;

namespace KDirSign4Lib
{
    public static class Verifier
    {
        /// <summary>
        /// The private constructor and the four static instances keep the set closed. Callers test
        /// a value with the Is* properties, which compare the tag, and not by equality.
        /// </summary>
        [Serializable]
        public sealed class Severity
        {
            readonly int _tag;
            Severity(int tag) { _tag = tag; }

            public static Severity Error { get; } = new Severity(0);
            public static Severity Warning { get; } = new Severity(1);
            public static Severity Info { get; } = new Severity(2);
            public static Severity Success { get; } = new Severity(3);

            public int Tag => _tag;
            public bool IsError => _tag == 0;
            public bool IsWarning => _tag == 1;
            public bool IsInfo => _tag == 2;
            public bool IsSuccess => _tag == 3;
        }

        /// <summary>
        /// Bigger marks only the final summary line that mkVerifyWorker sends at progress 100.
        /// </summary>
        [Serializable]
        public sealed class Size
        {
            readonly int _tag;
            Size(int tag) { _tag = tag; }

            public static Size Normal { get; } = new Size(0);
            public static Size Bigger { get; } = new Size(1);

            public int Tag => _tag;
            public bool IsBigger => _tag == 1;
        }

        /// <summary>
        /// Severity, size and text of one line of the verification report.
        /// </summary>
        [Serializable]
        public sealed class Message : Tuple<Severity, Size, string>
        {
            /// <summary>
            /// Readers get the severity as Item1, the size as Item2 and the text as Item3, as the
            /// example's verify handler does.
            /// </summary>
            public Message(Severity severity, Size size, string text) : base(severity, size, text) { }
        }

        /// <summary>
        /// The token in a TSA response; an error when the response holds none.
        /// </summary>
        public static TimeStampToken getTimestampToken(byte[] tsaResponse)
        {
            // Turning a missing token into an exception gives callers a single failure path for
            // every unusable response.
            return new TimeStampResponse(tsaResponse).TimeStampToken
                ?? throw new Exception("Odpověď TSA neobsahuje razítko");
        }

        /// <summary>
        /// The certificate among the token's own that signed the token.
        /// </summary>
        public static X509Certificate getTSACert(TimeStampToken token)
        {
            // The SignerID selector keeps only the certificate that signed the token. A response
            // whose token carries no certificates matches nothing, so a request that did not ask
            // for the certificate fails here.
            return token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault()
                ?? throw new Exception("Razítko neobsahuje certifikát TSA");
        }

        /// <summary>
        /// Reads the whole file once per encoding and returns the first decoding whose first line
        /// matches headerRegex. An empty file, or one where no encoding matches, throws with the
        /// file name.
        /// </summary>
        static string[] readProtocol(string path)
        {
            foreach (Encoding encoding in global::a.h.Verifier.ENCODINGS)
            {
                var lines = File.ReadAllLines(path, encoding);
                if (lines.Length > 0 && global::a.h.Verifier.headerRegex.IsMatch(lines[0]))
                    return lines;
            }
            throw new Exception($"Protokol {Path.GetFileName(path)} nelze přečíst");
        }

        /// <summary>
        /// Checks the folder's protocol, files, signature and timestamp; reports come as plain
        /// strings or Message values, and faults are reported, not thrown.
        /// </summary>
        public static Tuple<BackgroundWorker, ZiMode> mkVerifyWorker(string dir, bool verbose)
        {
            // The mode is worked out from the folder's files before the worker runs. It is
            // returned with the worker so the caller knows the file names the checks use.
            var mode = ZiMode.FromDirectoryFiles(dir);
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += (sender, args) =>
            {
                // Set by any Error report from any step. Warnings never set it.
                bool failed = false;
                Action<Severity, string> report = (severity, text) =>
                {
                    failed |= severity.IsError;
                    // Handlers run wherever the worker's captured context posts. Under
                    // ImmediateContext that means at once, in report order.
                    worker.ReportProgress(0, new Message(severity, Size.Normal, text + "\n"));
                };
                // A missing file gives one Error and skips its check. Any exception inside the
                // check becomes an Error carrying its message, so the later steps still run.
                Func<string, Action, bool> step = (file, thunk) =>
                {
                    if (!File.Exists(file))
                    {
                        report(Severity.Error, $"Chybí soubor {Path.GetFileName(file)}");
                        return false;
                    }
                    try { thunk(); return true; }
                    catch (Exception ex) { report(Severity.Error, $"Došlo k chybě: {ex.Message}"); return false; }
                };
                string protocol = Path.Combine(dir, mode.ProtocolName);
                string signature = Path.Combine(dir, mode.SignatureName);
                string stamp = Path.Combine(dir, mode.TimestampNameWithExtension(".tsr"));
                worker.ReportProgress(0, $"Ověřuje se adresář {dir}\n");

                step(protocol, () =>
                {
                    // Collects every path the protocol lists, ignoring case, so that unlisted
                    // files in the folder can be found afterwards.
                    var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in readProtocol(protocol))
                    {
                        var header = global::a.h.Verifier.headerRegex.Match(line);
                        var signer = global::a.h.Verifier.signatureRegex.Match(line);
                        var date = global::a.h.Verifier.dateRegex.Match(line);
                        var file = global::a.h.Verifier.lineRegex.Match(line);
                        // The patterns are tried in a fixed order and the first match decides how
                        // a line is handled. Lines that match none are skipped silently.
                        if (header.Success)
                            report(Severity.Info, $"Evidenční číslo: {header.Groups[1].Value}");
                        else if (signer.Success)
                            report(Severity.Info, $"Podepsal: {signer.Groups[1].Value}");
                        else if (date.Success)
                        {
                            var d = parseDate(date.Groups[1].Value);
                            report(Severity.Info, $"Datum: {formatDate(d)}");
                            // A null result means the date suits the folder's mode. Otherwise the
                            // returned text is reported as an Error and the checks go on.
                            var error = mode.ModeErrorForDate(d);
                            if (error != null) report(Severity.Error, error.Value);
                        }
                        else if (file.Success)
                        {
                            var relPath = file.Groups[1].Value;
                            var fullPath = Path.Combine(dir, relPath);
                            listed.Add(relPath);
                            // Group 2 holds the listed hex hash, compared without regard to case.
                            // For example, the line "a.txt;" followed by the uppercase SHA-512 of
                            // "alfa" passes only while a.txt still holds exactly "alfa".
                            if (!File.Exists(fullPath))
                                report(Severity.Error, $"Chybí soubor {relPath}");
                            else if (!string.Equals(fileSHA512str.Invoke(fullPath), file.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                                report(Severity.Error, $"Soubor {relPath} byl změněn");
                            else if (verbose)
                                report(Severity.Info, $"Soubor {relPath} v pořádku");
                        }
                    }
                    // Extra files give only a Warning, so they never make verification fail.
                    foreach (var info in gatherInfos(dir, mode).Where(i => !listed.Contains(i.RelativePath)))
                        report(Severity.Warning, $"Soubor {info.RelativePath} není v protokolu");
                });

                step(signature, () =>
                {
                    // The true argument makes the CMS detached, so the signature is checked
                    // against the protocol bytes read here. CheckSignature(true) verifies the
                    // signature alone, without building the certificate chain.
                    var cms = new Pkcs.SignedCms(new Pkcs.ContentInfo(File.ReadAllBytes(protocol)), true);
                    cms.Decode(File.ReadAllBytes(signature));
                    cms.CheckSignature(true);
                    var name = cms.SignerInfos[0].Certificate.GetNameInfo(Xca.X509NameType.SimpleName, false);
                    report(Severity.Success, $"Podpis platný, podepsal: {name}");
                });

                step(stamp, () =>
                {
                    var token = getTimestampToken(File.ReadAllBytes(stamp));
                    var tsaCert = getTSACert(token);
                    // The token is validated against its own TSA certificate. The imprint must
                    // then equal the SHA-256 of the signature file, which ties the stamp to this
                    // signature and not just to some valid stamp.
                    token.Validate(tsaCert);
                    var imprint = token.TimeStampInfo.GetMessageImprintDigest();
                    if (!imprint.SequenceEqual(SHA256.HashData(File.ReadAllBytes(signature))))
                        throw new Exception("Razítko nepatří k podpisu");
                    report(Severity.Success, $"Razítko platné, vydáno {formatDate(token.TimeStampInfo.GenTime)}");
                    // Warns when the TSA certificate expires less than five years after the stamp.
                    // For example, a stamp from 2026 with a certificate ending in 2029 gives 2031
                    // > 2029 and a warning.
                    if (token.TimeStampInfo.GenTime.AddYears(5) > tsaCert.NotAfter)
                        report(Severity.Warning, "Varování: Razítko nemá platnost min. 5 let !");
                });

                // Only Error reports make the summary a failure. It goes out at progress 100 with
                // Size.Bigger.
                worker.ReportProgress(100, failed
                    ? new Message(Severity.Error, Size.Bigger, "Ověření selhalo\n")
                    : new Message(Severity.Success, Size.Bigger, "Ověření proběhlo úspěšně\n"));
            };
            return Tuple.Create(worker, mode);
        }
    }
}
