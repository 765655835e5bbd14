using System.Net;
using System.Security.Cryptography;
using RemoteSupport.App.Models;
using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class ManagementTests
{
    private static readonly ManagementCredential OperatorKey = ManagementCredential.FromPlaintext(StubServerProcess.OperatorKey);

    [Fact]
    public async Task EnrolledDeviceIsListedOnlineRenamedAndDeleted()
    {
        using var server = await StubServerProcess.StartAsync();
        using var client = ManagementApiClient.CreateDefault(server.BaseUri);
        var enrollment = await EnrollAsync(client);

        await client.SendHeartbeatAsync(enrollment);
        var device = Assert.Single((await client.GetDevicesAsync(OperatorKey)).Devices);
        Assert.Equal(enrollment.DeviceId, device.Id);
        Assert.Equal(("PC-01", "Plant A"), (device.Name, device.SiteName));
        Assert.Equal(ManagedDeviceStatus.Online, device.Status);
        Assert.True(device.IsConnectable);

        var renamed = await client.UpdateDeviceAsync(OperatorKey, device.Id, new ManagementDeviceMetadataUpdate("PC-02", "Plant B", "Line 2"));
        Assert.Equal(("PC-02", "Plant B", "Line 2"), (renamed.Name, renamed.SiteName, renamed.GroupName));
        Assert.Equal("PC-02", Assert.Single((await client.GetDevicesAsync(OperatorKey)).Devices).Name);

        await client.DeleteDeviceAsync(OperatorKey, device.Id);
        Assert.Empty((await client.GetDevicesAsync(OperatorKey)).Devices);
    }

    [Fact]
    public async Task SessionRequestReachesTheDeviceAndItsReadyReportReachesTheOperator()
    {
        const string RouteId = "AAAAAAAAAAAAAAAAAAAAAA";
        using var server = await StubServerProcess.StartAsync();
        using var client = ManagementApiClient.CreateDefault(server.BaseUri);
        var enrollment = await EnrollAsync(client);
        var online = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var requested = new TaskCompletionSource<PendingManagedSessionGrant>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var presence = new ManagedDevicePresenceService(
            client,
            enrollment,
            new ManagementHeartbeatMetadata(null, "1.0.0", "Windows 11", true));
        presence.StateChanged += (_, e) =>
        {
            if (e.Status.State == ManagedDevicePresenceState.Online)
            {
                online.TrySetResult();
            }
        };
        presence.SessionRequested += async (request, cancellationToken) =>
        {
            requested.TrySetResult(request);
            await client.ReportDeviceSessionReadyAsync(
                enrollment,
                request.RequestId,
                RouteId,
                "abcd-efgh-jkmn",
                request.ExpiresAtUtc,
                request.RequestControl,
                request.OperatorPublicKey,
                cancellationToken);
        };
        presence.Start();
        await online.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var grant = await client.RequestDeviceSessionAsync(OperatorKey, enrollment.DeviceId, "Operator", true, "0.9.6");

        var request = await requested.Task;
        Assert.Equal(("Operator", true), (request.OperatorName, request.RequestControl));
        Assert.Equal((request.RequestId, RouteId, "ABCDEFGHJKMN", true), (grant.RequestId, grant.RouteId, grant.AccessCode, grant.ControlGranted));
        Assert.Equal(new Uri($"ws://127.0.0.1:{server.Port}/relay"), grant.RelayUri);
    }

    [Fact]
    public async Task WrongOperatorKeyAndUsedEnrollmentCodeAreRefused()
    {
        using var server = await StubServerProcess.StartAsync();
        using var client = ManagementApiClient.CreateDefault(server.BaseUri);

        var wrongKey = await Assert.ThrowsAsync<ManagementApiException>(
            () => client.GetDevicesAsync(ManagementCredential.FromPlaintext("wrong-key")));
        Assert.Equal(HttpStatusCode.Unauthorized, wrongKey.StatusCode);

        var ticket = await client.CreateEnrollmentCodeAsync(OperatorKey);
        var identity = new ManagementDeviceIdentity("PC-01", null, null, "1.0.0", "Windows 11", true);
        await client.EnrollDeviceAsync(ticket.Code, identity);
        var usedCode = await Assert.ThrowsAsync<ManagementApiException>(() => client.EnrollDeviceAsync(ticket.Code, identity));
        Assert.Equal("enrollment_code_used", usedCode.ErrorCode);
    }

    [Fact]
    public void SealedAccessCodeOpensOnlyForTheSameRequest()
    {
        var (keyPair, publicKey) = UnattendedSessionCrypto.CreateOperatorKeyPair();
        using var _ = keyPair;
        var sealedCode = UnattendedSessionCrypto.SealAccessCode(publicKey, "ABCDEFGHJKMN", "device-0123456789", "request", "route", true);

        Assert.Equal("ABCDEFGHJKMN", UnattendedSessionCrypto.OpenAccessCode(keyPair, sealedCode, "device-0123456789", "request", "route", true));
        Assert.ThrowsAny<CryptographicException>(
            () => UnattendedSessionCrypto.OpenAccessCode(keyPair, sealedCode, "device-0123456789", "request", "route", false));
    }

    private static async Task<ManagementDeviceEnrollment> EnrollAsync(ManagementApiClient client)
    {
        var ticket = await client.CreateEnrollmentCodeAsync(OperatorKey, new ManagementEnrollmentDefaults(null, "Plant A", null));
        return await client.EnrollDeviceAsync(ticket.Code, new ManagementDeviceIdentity("PC-01", null, null, "1.0.0", "Windows 11", true));
    }
}
