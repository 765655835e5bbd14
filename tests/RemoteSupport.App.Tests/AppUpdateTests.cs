using System.Security.Cryptography;
using RemoteSupport.App.Services;
using RemoteSupport.Core.Contracts;

namespace RemoteSupport.App.Tests;

public sealed class AppUpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rs-app-update-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void StartupSettingsAreSavedAndLoadedBack()
    {
        var store = new UserSettingsStore(Path.Combine(_folder, "RemoteSupport", "user-settings.json"));
        var saved = UserStartupSettings.Disabled with
        {
            StartWithWindows = true,
            StartHostAfterLogin = true,
            StartMinimized = true,
            AutoHostTransportKind = SessionTransportKind.Lan,
            OperatorDisplayName = "  Kim Support  ",
            PreferredRemoteView = RemoteViewPreference.Zoom150
        };

        store.Save(saved);
        var loaded = store.Load();

        Assert.False(loaded.RecoveredFromInvalidFile);
        Assert.Equal(saved.Normalize(), loaded.Settings);
        Assert.Equal("Kim Support", loaded.Settings.OperatorDisplayName);
    }

    [Fact]
    public void DamagedSettingsFileTurnsAutostartOff()
    {
        var path = Path.Combine(_folder, "user-settings.json");
        File.WriteAllText(path, "{\"startWithWindows\": true, ");

        var loaded = new UserSettingsStore(path).Load();

        Assert.True(loaded.RecoveredFromInvalidFile);
        Assert.False(loaded.Settings.StartWithWindows);
    }

    [Fact]
    public async Task NewerVersionIsDownloadedVerifiedStagedAndSwappedIn()
    {
        var payload = RandomNumberGenerator.GetBytes(200_000);
        var published = Path.Combine(_folder, "RemoteSupport.App.exe");
        File.WriteAllBytes(published, payload);
        using var server = await StubServerProcess.StartAsync("--update-file", published, "--update-version", "v2.4.1");
        var service = new AutoUpdateService();

        var result = await service.CheckForUpdateAsync(server.BaseUri, new Version(2, 4, 0, 7), CancellationToken.None);

        Assert.Equal(AutoUpdateCheckOutcome.UpdateAvailable, result.Outcome);
        Assert.Equal(new Version(2, 4, 1), result.LatestVersion);
        var executable = Path.Combine(_folder, "agent.exe");
        File.WriteAllText(executable, "old build");
        var staged = executable + ".update.part";
        await service.DownloadAndVerifyInstallerAsync(server.BaseUri, result.Manifest!, staged, CancellationToken.None);
        Assert.Equal(payload, File.ReadAllBytes(staged));

        AutoUpdateService.ApplyVerifiedInstallerInPlace(staged, executable, permanentExecutablePath: null);

        Assert.Equal(payload, File.ReadAllBytes(executable));
        Assert.False(File.Exists(staged));
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        var published = Path.Combine(_folder, "RemoteSupport.App.exe");
        File.WriteAllBytes(published, [1, 2, 3]);
        using var server = await StubServerProcess.StartAsync("--update-file", published, "--update-version", "2.4.0");

        var result = await new AutoUpdateService().CheckForUpdateAsync(server.BaseUri, new Version(2, 4, 0), CancellationToken.None);

        Assert.Equal(AutoUpdateCheckOutcome.UpToDate, result.Outcome);
        Assert.Null(result.Manifest);
        Assert.False(AutoUpdateService.IsNewerVersionAvailable("v2.4.0", "2.4.0"));
        Assert.True(AutoUpdateService.IsNewerVersionAvailable("v2.4.0", "2.10.0"));
    }

    [Fact]
    public async Task FileWhoseHashDoesNotMatchIsRefusedAndRemoved()
    {
        var published = Path.Combine(_folder, "RemoteSupport.App.exe");
        File.WriteAllBytes(published, RandomNumberGenerator.GetBytes(4096));
        var otherHash = Convert.ToHexString(SHA256.HashData([9, 9, 9]));
        using var server = await StubServerProcess.StartAsync(
            "--update-file", published, "--update-version", "3.0.0", "--update-sha256", otherHash);
        var service = new AutoUpdateService();
        var result = await service.CheckForUpdateAsync(server.BaseUri, new Version(2, 4, 0), CancellationToken.None);
        var staged = Path.Combine(_folder, "agent.exe.update.part");

        await Assert.ThrowsAsync<InvalidDataException>(
            () => service.DownloadAndVerifyInstallerAsync(server.BaseUri, result.Manifest!, staged, CancellationToken.None));

        Assert.False(File.Exists(staged));
    }
}
