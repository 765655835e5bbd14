using RemoteSupport.App.Services;

namespace RemoteSupport.App.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void EnrollOptionsAcceptSpacedAndEqualsForms()
    {
        var options = AppLaunchOptions.Parse(
            ["--background", "--enroll", "ABCD-2345", "--name=Front Desk", "--site", "Seoul", "--group=Ops", "--server", "http://127.0.0.1:5080/"]);

        Assert.True(options.StartInBackground);
        Assert.True(options.HasEnrollmentRequest);
        Assert.Equal("ABCD-2345", options.EnrollmentCode);
        Assert.Equal("Front Desk", options.DeviceName);
        Assert.Equal("Seoul", options.SiteName);
        Assert.Equal("Ops", options.GroupName);
        Assert.Equal("http://127.0.0.1:5080/", options.ServerUrl);
        Assert.False(options.StartedAtWindowsLogon);
    }

    [Fact]
    public void QuickSupportLinkIsReadFromItsQuery()
    {
        var options = AppLaunchOptions.Parse(
            ["fenvebex-remote://quick-support?requestId=req-42&secret=s%3Dx&name=Kim%20Min"]);

        Assert.True(options.HasQuickSupportUri);
        Assert.Equal("req-42", options.QuickSupportRequestId);
        Assert.Equal("s=x", options.QuickSupportWebSecret);
        Assert.Equal("Kim Min", options.QuickSupportRequesterName);
    }

    [Fact]
    public void UpdatePidIsKeptOnlyWhenPositive()
    {
        Assert.Equal(4321, AppLaunchOptions.Parse(["--windows-logon", "--wait-for-update-pid", "4321"]).WaitForUpdateProcessId);
        Assert.Null(AppLaunchOptions.Parse(["--wait-for-update-pid=-5"]).WaitForUpdateProcessId);
    }
}
