/*
 * A short start for the library's jobs on machines where the WPF windows do not run. It does the
 * signing window's part (settings, shared-settings redirect, hashing and signing a folder) and the
 * verifying window's part from the command line, through the same library calls in the same order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using static KDirSign4Lib.Signer;
using static KDirSign4Lib.Tools;
using static KDirSign4Lib.Verifier;

namespace KDirSignExample;

/// <summary>
/// Runs posted callbacks at once, so BackgroundWorker reports reach the console in order.
/// </summary>
public sealed class ImmediateContext : SynchronizationContext
{
    /// <summary>
    /// Runs the callback synchronously on the posting thread. BackgroundWorker's progress and
    /// completion posts then run on the worker thread in the order they are raised, instead of
    /// being queued to the thread pool.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => d(state);
}

public static class Program
{
    /// <summary>
    /// Tests call Run directly with a StringWriter to capture the log.
    /// </summary>
    public static int Main(string[] args) => Run(args, Console.Out);

    private static void runWorker(BackgroundWorker worker)
    {
        // RunWorkerCompleted is posted through ImmediateContext on the worker thread, so waiting
        // here on the calling thread cannot deadlock. Handlers must be attached before this call.
        var done = new ManualResetEventSlim();
        worker.RunWorkerCompleted += (_, _) => done.Set();
        var previous = SynchronizationContext.Current;
        // BackgroundWorker captures the current context when RunWorkerAsync is called. The context
        // is set only around that call and restored at once, so the caller's thread keeps its own
        // context.
        SynchronizationContext.SetSynchronizationContext(new ImmediateContext());
        try { worker.RunWorkerAsync(); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
        done.Wait();
    }

    /// <summary>
    /// Writes the step's message first and returns true when the action threw, after logging the
    /// exception message. Callers therefore map true to exit code 1.
    /// </summary>
    private static bool CatchError(TextWriter log, string msg, Action thunk)
    {
        log.Write(msg);
        try { thunk(); }
        catch (Exception e)
        {
            log.Write("Došlo k chybě: " + e.Message + "\n");
            return true;
        }
        return false;
    }

    public static int Run(string[] args, TextWriter log)
    {
        // No arguments give null, which falls through to the usage text and exit code 2.
        switch (args.FirstOrDefault())
        {
            case "settings" when args.Length is 4 or 5:
                return CatchError(log, "", () =>
                {
                    // The constructor takes username, password, URL, then a flag, so args[2] is
                    // the user, args[3] the password and args[1] the URL. Without a fifth argument
                    // an empty thumbprint is saved.
                    new TsaParameters(args[2], args[3], args[1], false).Save();
                    new UserParameters(args.Length == 5 ? args[4] : "").Save();
                }) ? 1 : 0;
            case "redirect" when args.Length == 2:
                // This call is not wrapped in CatchError, so a failure leaves Run as an exception.
                TsaParameters.WriteRedirect(tsaConfigName, args[1]);
                return 0;
            case "sign" when args.Length == 4:
                return sign(args[1], args[2], parseDate(args[3]), log);
            case "verify" when args.Length == 2:
                return verify(args[1], log);
            default:
                log.Write("Použití: settings URL USER PASSWORD [THUMBPRINT] | redirect PATH | sign DIR EVIDENCE DATE | verify DIR\n");
                return 2;
        }
    }

    /// <summary>
    /// The steps depend on each other in order: the signature signs the protocol file, and the
    /// timestamp is requested over the ".p7s" file that signing writes.
    /// </summary>
    private static int sign(string dir, string evidenceNumber, DateTime date, TextWriter log)
    {
        var tsaConfig = TsaParameters.Load();
        var userConfig = UserParameters.Load();

        var files = new List<FileHash>();
        var hashWorker = mkHashWorker(dir);
        hashWorker.ProgressChanged += (_, e) =>
        {
            if (e.UserState is string s) log.Write(s);
            else if (e.UserState is FileHash f) files.Add(f);
        };
        runWorker(hashWorker);

        // These checks run only after the full hash pass, so a blank evidence number is caught
        // after the folder has been hashed.
        if (string.IsNullOrWhiteSpace(evidenceNumber))
        {
            log.Write("Vyplňte číslo z evidence výsledků ...\n");
            return 1;
        }
        // The Uri constructor throws on a null, empty or relative URL, and the bare catch treats
        // every such case as unusable.
        try { new Uri(tsaConfig.Url); }
        catch
        {
            log.Write("Nevyplněná / nepoužitelá URL TSA: '" + tsaConfig.Url + "'");
            return 1;
        }
        // Empty credentials only warn, because some TSAs need no login.
        if (string.IsNullOrWhiteSpace(tsaConfig.Username) || string.IsNullOrWhiteSpace(tsaConfig.Password))
        {
            log.Write("Jméno a/nebo heslo prázdné, orazítkování pravděpodobně neprojde ...");
        }
        var cert = userConfig.GetOrPickCert();
        if (cert == null)
        {
            log.Write("Žádný certifikát, nepodepisujeme ...\n");
            return 1;
        }

        string protocolFilename = null;
        // Only files marked Include go into the protocol. If mkProtocol throws, for example on a
        // date the mode refuses, no signature file is created.
        if (CatchError(log, "Vytváří se protokol\n", () => protocolFilename = mkProtocol(files.Where(f => f.Include).ToArray(),
                dir, cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false), evidenceNumber, date)))
            return 1;
        if (CatchError(log, "Vytváří se podpis\n", () => signFile(protocolFilename, cert)))
            return 1;

        bool checkFailed = false;
        bool error = CatchError(log, "Žádáme o razítko\n", () =>
        {
            // Two non-negative 31-bit random values, the first shifted up 32 bits, give a positive
            // 64-bit value below 2^63. For example, 1 and 5 give 4294967301.
            var challenge = ((long)System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue) << 32) + System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue);
            byte[] tsaResponse = getTimestamp(File.ReadAllBytes(protocolFilename + ".p7s"), challenge, tsaConfig);
            // The response is saved before it is checked, so the ".tsr" file exists even when the
            // check fails. If getTimestamp throws, as with wrong credentials, nothing is written.
            File.WriteAllBytes(protocolFilename + ".p7s.tsr", tsaResponse);
            log.Write("Razítko zapsané, kontrola platnosti:\n");
            // The inner try keeps a failed check (checkFailed) apart from a failed request
            // (error). Both end with exit code 1.
            try
            {
                var token = getTimestampToken(tsaResponse);
                var tsaCert = getTSACert(token);
                if (token.TimeStampInfo.GenTime.AddYears(5) > tsaCert.NotAfter)
                {
                    log.Write("\nVarování: Razítko nemá platnost min. 5 let !\n");
                }
                log.Write("\nHotovo ;-)\n");
            }
            catch (Exception except)
            {
                checkFailed = true;
                log.Write("\nDošlo k chybě: " + except.Message + "\n");
            }
        });
        return error || checkFailed ? 1 : 0;
    }

    private static int verify(string dir, TextWriter log)
    {
        // Set from Error messages as they arrive. This is separate from the worker's own flag,
        // which only picks the summary text.
        bool failed = false;
        var (worker, _) = mkVerifyWorker(dir, true);
        worker.ProgressChanged += (_, e) =>
        {
            switch (e.UserState)
            {
                case string msg:
                    log.Write(msg);
                    break;
                case Message msg:
                    // Any severity that is not Error, Warning or Success is tagged as INFO. A
                    // newline is added only when the text lacks one.
                    var tag = msg.Item1.IsError ? "CHYBA" : msg.Item1.IsWarning ? "VAROVÁNÍ" : msg.Item1.IsSuccess ? "OK" : "INFO";
                    if (msg.Item1.IsError) failed = true;
                    log.Write("[" + tag + "] " + msg.Item3 + (msg.Item3.EndsWith("\n") ? "" : "\n"));
                    break;
            }
        };
        runWorker(worker);
        return failed ? 1 : 0;
    }
}
