/*
 * Tests the update pipeline without a network, using temporary directories. UpdateChecker decides
 * availability and verifies the signed manifest. UpdateInstaller downloads, applies, rolls back
 * and commits, and UpdateService combines these with a device lease and a verification callback.
 * HTTP answers come from an in-memory URL table, and update zips are built in memory. Each test
 * owns its files through TempDir.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyroTo.Core;
using CyroTo.Core.Update;

namespace CyroTo.Tests.Core;

public class UpdateTests
{
    /// <summary>An HTTP server answering from a table of URL → bytes; anything else is 404.</summary>
    private sealed class TableHandler(Dictionary<string, byte[]> table) : HttpMessageHandler
    {
        /// <summary>
        /// Matches the request URI string exactly, so any difference in query or trailing slash
        /// yields 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(table.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Builds a manifest with one artifact for the current runtime identifier, or for rid when one
    /// is given.
    /// </summary>
    private static UpdateManifest Manifest(string version, string? minimum = null, string? rid = null) => new()
    {
        Version = version, MinUpgradableFrom = minimum,
        Artifacts = { new UpdateArtifact { Rid = rid ?? UpdateManifest.CurrentRid(), Url = "https://dl.example/u.zip", Size = 1, Sha256 = new string('0', 64) } },
    };

    /// <summary>
    /// Builds a zip in memory. The ZipArchive must be disposed at the end of its using block before
    /// ToArray, or the archive's central directory is not yet written.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return ms.ToArray();
    }

    /// <summary>
    /// Describes the zip exactly, with its real length and uppercase hex SHA-256, so DownloadAsync
    /// accepts it.
    /// </summary>
    private static UpdateArtifact Artifact(byte[] zip) =>
        new() { Rid = UpdateManifest.CurrentRid(), Url = "https://dl.example/u.zip", Size = zip.Length, Sha256 = Convert.ToHexString(SHA256.HashData(zip)) };

    [Fact]
    public void A_newer_release_is_available_unless_blocked_by_its_minimum_or_a_missing_build()
    {
        // Against installed 1.2.0, release 1.3.0 is available, while 1.2.0 (equal) and 1.1.9-beta
        // (older) are not.
        var installed = new Version(1, 2, 0);
        var newer = UpdateChecker.Evaluate(Manifest("1.3.0"), installed);
        Assert.True(newer.Available && !newer.Blocked);
        Assert.Equal(("1.2.0", "1.3.0"), (newer.CurrentVersion, newer.LatestVersion));
        Assert.NotNull(newer.Artifact);

        Assert.False(UpdateChecker.Evaluate(Manifest("1.2.0"), installed).Available);
        Assert.False(UpdateChecker.Evaluate(Manifest("1.1.9-beta"), installed).Available);
        // A MinUpgradableFrom of 1.2.5 is above the installed 1.2.0, so it blocks the update and
        // the blocker text names 1.2.5. A minimum of 1.1.0 does not block.
        Assert.Contains("1.2.5", UpdateChecker.Evaluate(Manifest("1.3.0", minimum: "1.2.5"), installed).Blocker);
        Assert.False(UpdateChecker.Evaluate(Manifest("1.3.0", minimum: "1.1.0"), installed).Blocked);
        // With no artifact for the current runtime, the release is blocked and no artifact is
        // chosen.
        var foreign = UpdateChecker.Evaluate(Manifest("1.3.0", rid: "plan9-mips"), installed);
        Assert.True(foreign.Blocked);
        Assert.Null(foreign.Artifact);
    }

    [Fact]
    public async Task Only_a_manifest_signed_by_the_release_key_counts()
    {
        // Signs the serialized manifest with a fresh P-256 key and checks it against the base64
        // SubjectPublicKeyInfo. One appended space, or a signature that is not base64, makes
        // VerifyManifest return false instead of throwing.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(Manifest("99.0.0"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256));
        var ownKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        Assert.True(UpdateChecker.VerifyManifest(manifest, signature, ownKey));
        Assert.False(UpdateChecker.VerifyManifest([.. manifest, (byte)' '], signature, ownKey));
        Assert.False(UpdateChecker.VerifyManifest(manifest, "not base64!", ownKey));

        // The feed serves the manifest and its .sig, but CheckFeedAsync takes no key argument, so
        // a manifest signed with this test key is refused with InvalidDataException. A URL absent
        // from the table gets a 404, which surfaces as HttpRequestException.
        var feed = new Dictionary<string, byte[]> { ["https://feed.example/latest.json"] = manifest, ["https://feed.example/latest.json.sig"] = Encoding.ASCII.GetBytes(signature) };
        using var http = new HttpClient(new TableHandler(feed));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.CheckFeedAsync(http, "https://feed.example/latest.json"));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateChecker.CheckFeedAsync(http, "https://feed.example/other.json"));
    }

    [Fact]
    public async Task A_simulated_release_is_available_but_can_never_be_installed()
    {
        // UpdateSimulation reports 9.9.9 as available over installed 1.0 and not blocked.
        var result = UpdateSimulation.Result("9.9.9", new Version(1, 0))!;
        Assert.True(result.Available && !result.Blocked);
        using var dir = new TempDir();
        var installer = new UpdateInstaller(dir.Path, Path.Combine(dir.Path, "work"), new HttpClient(new TableHandler(new())));
        // Installing the simulated artifact fails with InvalidDataException and leaves the
        // directory empty.
        var service = new UpdateService(null!, installer, () => null);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(result.Artifact!, null, _ => Task.FromResult(true)));
        Assert.Empty(Directory.GetFileSystemEntries(dir.Path));
    }

    [Fact]
    public async Task Download_refuses_a_wrong_size_or_hash()
    {
        // Downloads go into the same directory here, so the download-* files can be counted
        // directly.
        var zip = Zip(("app.dll", "new"));
        using var dir = new TempDir();
        var installer = new UpdateInstaller(dir.Path, dir.Path, new HttpClient(new TableHandler(new() { ["https://dl.example/u.zip"] = zip })));
        var progress = new List<int>();

        // A matching artifact downloads, and the file holds exactly the zip bytes.
        var path = await installer.DownloadAsync(Artifact(zip), new Progress<int>(progress.Add));
        Assert.Equal(zip, File.ReadAllBytes(path));

        // A size one short, a size one long, or a wrong hash each throw InvalidDataException.
        var shorter = Artifact(zip); shorter.Size--;
        var longer = Artifact(zip); longer.Size++;
        var tampered = Artifact(zip); tampered.Sha256 = new string('A', 64);
        foreach (var bad in new[] { shorter, longer, tampered })
            await Assert.ThrowsAsync<InvalidDataException>(() => installer.DownloadAsync(bad));
        // Only the first good download remains, so each refused download leaves no download-* file
        // behind.
        Assert.Single(Directory.GetFiles(dir.Path, "download-*"));
    }

    [Fact]
    public async Task Apply_then_rollback_restores_the_old_files_and_commit_is_confirmed_by_its_own_id_only()
    {
        using var dir = new TempDir();
        // The install directory holds app.dll containing old. The zip replaces that file and adds
        // lib/extra.dll.
        var install = Path.Combine(dir.Path, "app");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "app.dll"), "old");
        var zip = Zip(("app.dll", "new"), ("lib/extra.dll", "extra"));
        var zipPath = Path.Combine(dir.Path, "u.zip");
        File.WriteAllBytes(zipPath, zip);
        var installer = new UpdateInstaller(install, Path.Combine(dir.Path, "work"));

        // Apply replaces the files in place and returns a transaction. Rollback restores app.dll
        // and removes the file the update added.
        var transaction = installer.Apply(zipPath);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "app.dll")));
        installer.Rollback(transaction);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.dll")));
        Assert.False(File.Exists(Path.Combine(install, "lib", "extra.dll")));

        // An entry named ../evil.dll would resolve outside the install directory. Apply refuses
        // it, and no such file appears in the parent directory.
        File.WriteAllBytes(zipPath, Zip(("../evil.dll", "x")));
        Assert.Throws<InvalidDataException>(() => installer.Apply(zipPath));
        Assert.False(File.Exists(Path.Combine(dir.Path, "evil.dll")));

        File.WriteAllBytes(zipPath, zip);
        var committed = installer.Apply(zipPath);
        // After Commit, only the committed transaction's own Id confirms startup; another id, or
        // null, does not.
        installer.Commit(committed);
        Assert.False(installer.ConfirmStartup("someone-else"));
        Assert.False(installer.ConfirmStartup(null));
        Assert.True(installer.ConfirmStartup(committed.Id));
        // CleanupAfterStart removes the backup directory while the new files stay.
        installer.CleanupAfterStart();
        Assert.False(Directory.Exists(committed.BackupDir));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "app.dll")));

        // CompleteAsync returns true with the first set of arguments and no id, and false with the
        // second set, which passes the committed id.
        Assert.True(await UpdateStartup.CompleteAsync(installer, () => Task.FromResult(true), true, () => true, false, null));
        Assert.False(await UpdateStartup.CompleteAsync(installer, () => Task.FromResult(true), false, () => true, true, committed.Id));
    }

    [Fact]
    public async Task Install_rolls_back_when_the_new_build_does_not_verify_and_holds_the_device_lease_meanwhile()
    {
        var zip = Zip(("app.dll", "new"));
        using var dir = new TempDir();
        File.WriteAllText(Path.Combine(dir.Path, "app.dll"), "old");
        var installer = new UpdateInstaller(dir.Path, Path.Combine(dir.Path, "work"), new HttpClient(new TableHandler(new() { ["https://dl.example/u.zip"] = zip })));
        // Two fake USB worlds back a DeviceManager; its IsBusy shows whether the install holds the
        // device lease.
        await using var devices = new DeviceManager(new Fakes.FakeUsbWorld(), new Fakes.FakeUsbWorld());
        var service = new UpdateService(devices, installer, () => null);
        var stopped = false;

        // The verifier passes only if the lease is held and app.dll reads broken. The installed
        // file reads new, so verification fails and the install rolls back, after the stop
        // callback has run.
        var outcome = await service.InstallAsync(Artifact(zip), () => { stopped = true; return Task.CompletedTask; },
            _ => Task.FromResult(devices.IsBusy && File.ReadAllText(Path.Combine(dir.Path, "app.dll")) == "broken"));
        Assert.Equal(UpdateOutcome.RolledBack, outcome);
        Assert.True(stopped);
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir.Path, "app.dll")));
        // The lease is released even when the install rolls back.
        Assert.False(devices.IsBusy);

        // With a passing verifier and no stop callback, the install is kept.
        Assert.Equal(UpdateOutcome.Installed, await service.InstallAsync(Artifact(zip), null, _ => Task.FromResult(true)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir.Path, "app.dll")));
        // A non-null string from the third constructor argument, here debugger, makes InstallAsync
        // throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new UpdateService(devices, installer, () => "debugger").InstallAsync(Artifact(zip), null, _ => Task.FromResult(true)));
    }
}
