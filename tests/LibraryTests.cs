/*
 * Covers three library parts in isolation: the hash worker's file list and hashes, the save and
 * load round trip of the TSA and user settings, and settings redirection. Each test instance gets
 * its own temporary folder, which Dispose deletes with everything in it. Test parallelization is
 * turned off for the whole assembly because SigningTests writes and deletes the shared settings
 * files and changes the current user's certificate store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using KDirSign4Lib;
using Xunit;
using static KDirSign4Lib.Signer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

public class LibraryTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void HashWorkerGivesRelativePathsAndSha512WithoutProtocolFiles()
    {
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alfa");
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "beta");
        // The protocol, signature and stamp names are created so that the test shows the worker
        // leaves them out of the file list.
        foreach (var name in new[] { "Overeni.txt", "Overeni.txt.p7s", "Overeni.txt.p7s.tsr" })
            File.WriteAllText(Path.Combine(dir, name), "x");

        var files = new List<Tools.FileHash>();
        var texts = new List<string>();
        var worker = Tools.mkHashWorker(dir);
        worker.ProgressChanged += (_, e) =>
        {
            if (e.UserState is Tools.FileHash f) files.Add(f);
            else texts.Add((string)e.UserState);
        };
        // The same context swap as the example's runWorker. The 30-second bound makes a hung
        // worker fail the test rather than block it.
        var done = new ManualResetEventSlim();
        worker.RunWorkerCompleted += (_, _) => done.Set();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new KDirSignExample.ImmediateContext());
        try { worker.RunWorkerAsync(); } finally { SynchronizationContext.SetSynchronizationContext(previous); }
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));

        Assert.Equal("Hashování hotovo\n", texts.Last());
        // Paths are relative to the folder and use the platform separator. They are sorted because
        // the worker's order is not part of the contract.
        Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, files.Select(f => f.RelativePath).OrderBy(p => p));
        var a = files.Single(f => f.RelativePath == "a.txt");
        // The stored hash is uppercase hex of the SHA-512 of the UTF-8 bytes of "alfa".
        Assert.Equal(Tools.formatHash(SHA512.HashData("alfa"u8.ToArray())).ToUpper(), a.Hash);
    }

    [Fact]
    public void SettingsSaveThenLoadGiveTheSameValuesWithoutPlainPassword()
    {
        string tsaFile = Path.Combine(dir, "tsa.ini"), userFile = Path.Combine(dir, "user.ini");
        var tsa = new TsaParameters("uzivatel", "TajneHeslo", "http://tsa.example/", false);
        tsa.Save(tsaFile);
        new UserParameters("ABCDEF0123").Save(userFile);

        // The loaded settings must compare equal to the saved ones, while the password must not
        // appear as plain text in the file.
        Assert.Equal(tsa, TsaParameters.Load(tsaFile));
        Assert.DoesNotContain("TajneHeslo", File.ReadAllText(tsaFile));
        Assert.Equal("ABCDEF0123", UserParameters.Load(userFile).Thumbprint);

        // A missing settings file loads as empty values instead of throwing.
        var missing = TsaParameters.Load(Path.Combine(dir, "none.ini"));
        Assert.True(string.IsNullOrEmpty(missing.Url) && string.IsNullOrEmpty(missing.Password));

        string noDir = Path.Combine(dir, "none");
        // A missing folder must raise an IOException or a subtype such as
        // DirectoryNotFoundException. ThrowsAny accepts either.
        Assert.ThrowsAny<IOException>(() => tsa.Save(Path.Combine(noDir, "tsa.ini")));
        Assert.ThrowsAny<IOException>(() => new UserParameters("ABCDEF0123").Save(Path.Combine(noDir, "user.ini")));
    }

    [Fact]
    public void RedirectedSettingsLoadFromTheTargetFile()
    {
        string shared = Path.Combine(dir, "shared.ini"), local = Path.Combine(dir, "local.ini");
        new TsaParameters("spolecny", "heslo", "http://shared.example/", false).Save(shared);
        TsaParameters.WriteRedirect(local, shared);

        // Loading the local file must return the shared file's values and set WasRedirected, while
        // loading the target itself must not set it.
        var loaded = TsaParameters.Load(local);
        Assert.True(loaded.WasRedirected);
        Assert.Equal(("spolecny", "heslo", "http://shared.example/"), (loaded.Username, loaded.Password, loaded.Url));
        Assert.False(TsaParameters.Load(shared).WasRedirected);

        // A file that redirects to itself loads as empty settings instead of looping.
        TsaParameters.WriteRedirect(local, local);
        Assert.True(string.IsNullOrEmpty(TsaParameters.Load(local).Url));
    }
}
