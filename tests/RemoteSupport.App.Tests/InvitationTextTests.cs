using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class InvitationTextTests
{
    private const string RouteId = "AbCdEfGhIjKlMnOpQr_-12";

    [Fact]
    public void InternetInvitationRoundTrips()
    {
        var text = InternetInvitationText.Create(RouteId, "abcd-efgh-jkmn");

        Assert.True(InternetInvitationText.TryParse(text, out var invitation));
        Assert.Equal(RouteId, invitation.RouteId);
        Assert.Equal("ABCDEFGHJKMN", invitation.AccessCode);
    }

    [Fact]
    public void LanInvitationAsTheHostCopiesItParses()
    {
        var text = $"LAN 주소: 192.168.0.25:47831{Environment.NewLine}일회용 코드: ABCD-EFGH-JKMN";

        Assert.True(LanInvitationText.TryParse(text, out var invitation));
        Assert.Equal("192.168.0.25:47831", invitation.Address);
        Assert.Equal("ABCDEFGHJKMN", invitation.AccessCode);
    }

    [Fact]
    public void MalformedInvitationsAreRefused()
    {
        Assert.False(InternetInvitationText.TryParse($"인터넷 연결 ID: {RouteId[..20]}\n일회용 코드: ABCD-EFGH-JKMN", out _));
        Assert.False(LanInvitationText.TryParse("LAN 주소: 192.168.0.25\n일회용 코드: ABCD-EFGH", out _));
        Assert.Throws<ArgumentException>(() => InternetInvitationText.Create("short", "ABCD-EFGH-JKMN"));
    }
}
