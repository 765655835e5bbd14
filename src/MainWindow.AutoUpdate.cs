/*
 * Checks an update server for a newer build of the running app, and when one exists it downloads
 * and verifies it, replaces the executable, starts the updated process and closes this window. The
 * outcomes up to date, missing manifest and error only change the settings status text and, for
 * manual checks, show a toast. The app is checked for being busy both before and after the
 * download. A busy app stores the target version in the deferred-update fields instead of
 * replacing anything. The manual flag locks the check button while it runs, and the finally block
 * unlocks it unless the window is closing.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Buffers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using RemoteSupport.App.Services;
using RemoteSupport.Core.Contracts;
using IoPath = System.IO.Path;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    private async Task RunAutoUpdateCheckCoreAsync(bool manual)
    {
        // Without a cancellation source the token is CancellationToken.None, so this check cannot
        // be cancelled through it.
        var token = _autoUpdateCancellation?.Token ?? CancellationToken.None;
        if (manual)
        {
            CheckUpdateButton.IsEnabled = false;
            CheckUpdateButton.Content = "확인 중…";
            SettingsUpdateStatusText.Text = "서버에서 최신 버전을 확인하고 있습니다…";
        }

        try
        {
            // An assembly with no version is treated as 0.0.0 before normalizing, so the check
            // still runs.
            var currentVersion = AutoUpdateService.NormalizeVersion(
                typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0));
            var serverUri = ResolveAutoUpdateServerUri();
            var result = await _autoUpdateService.CheckForUpdateAsync(serverUri, currentVersion, token);
            // After each await the window may be closing or the check cancelled, and returning
            // here keeps UI and files untouched during shutdown.
            if (_closing || token.IsCancellationRequested)
                return;

            switch (result.Outcome)
            {
                case AutoUpdateCheckOutcome.UpToDate:
                    _pendingDeferredUpdate = false;
                    _pendingDeferredUpdateVersion = null;
                    SettingsUpdateStatusText.Text = $"최신 버전 사용 중 ({GetDisplayVersion()} · 자동 동기화 활성)";
                    if (manual)
                        ShowToast($"현재 최신 버전({GetDisplayVersion()})을 사용 중입니다.");
                    return;

                case AutoUpdateCheckOutcome.ManifestUnavailable:
                    SettingsUpdateStatusText.Text = $"현재 {GetDisplayVersion()} · 서버 매니페스트 준비 대기 중";
                    if (manual)
                        ShowToast("서버에 아직 자동 업데이트 매니페스트가 게시되지 않았습니다.");
                    return;

                // Errors from automatic checks stay silent, and only a manual check shows the
                // message.
                case AutoUpdateCheckOutcome.Error:
                    if (manual)
                    {
                        SettingsUpdateStatusText.Text = result.ErrorMessage ?? "업데이트 서버를 확인하지 못했습니다.";
                        ShowToast(SettingsUpdateStatusText.Text);
                    }
                    return;
            }

            // Any other outcome still needs both a manifest and a version before anything is
            // downloaded.
            if (result.Manifest == null || result.LatestVersion == null)
                return;

            var latestVersion = result.LatestVersion;
            // Math.Max clamps a negative build number to 0, so major 2, minor 3 and build -1 give
            // v2.3.0.
            var targetLabel = $"v{latestVersion.Major}.{latestVersion.Minor}.{Math.Max(0, latestVersion.Build)}";

            // In-place replacement needs a self-contained executable, whose path is both the
            // replacement target and the base for the temporary download path.
            if (!AutoUpdateService.IsRunningSelfContainedExecutable(out var currentExePath))
            {
                SettingsUpdateStatusText.Text = $"새 버전 {targetLabel} 감지됨 (개발 런타임에서는 자동 교체를 건너뜁니다)";
                if (manual) ShowToast(SettingsUpdateStatusText.Text);
                return;
            }

            if (IsBusyForAutoUpdate())
            {
                _pendingDeferredUpdate = true;
                _pendingDeferredUpdateVersion = targetLabel;
                SettingsUpdateStatusText.Text = $"새 버전 {targetLabel} 대기 중 · 원격 세션 종료 후 자동으로 업데이트됩니다";
                if (manual && IsVisible)
                    ShowToast($"새 버전({targetLabel})이 확인되었습니다. 원격 세션 종료 후 자동 적용됩니다.");
                return;
            }

            SettingsUpdateStatusText.Text = $"새 버전 {targetLabel} 다운로드 및 무결성 검증 중…";
            if (manual && IsVisible)
                ShowToast($"새 버전 {targetLabel} 다운로드를 시작합니다…");

            // The download lands beside the executable, so App.exe is downloaded as
            // App.exe.update.part.
            var localTempPath = currentExePath + ".update.part";
            await _autoUpdateService.DownloadAndVerifyInstallerAsync(serverUri, result.Manifest, localTempPath, token);
            if (_closing || token.IsCancellationRequested)
                return;

            // A remote session may have started during the download, so the check repeats. The
            // downloaded file is then deleted on a best-effort basis and the update is deferred.
            if (IsBusyForAutoUpdate())
            {
                try
                {
                    File.Delete(localTempPath);
                }
                catch
                {
                }
                _pendingDeferredUpdate = true;
                _pendingDeferredUpdateVersion = targetLabel;
                SettingsUpdateStatusText.Text = $"새 버전 {targetLabel} 대기 중 · 원격 세션 종료 후 자동으로 업데이트됩니다";
                return;
            }

            var canonicalPermanentPath = WindowsLoginStartupService.TryGetDefaultPermanentExecutablePath();
            AutoUpdateService.ApplyVerifiedInstallerInPlace(localTempPath, currentExePath, canonicalPermanentPath);
            _pendingDeferredUpdate = false;
            _pendingDeferredUpdateVersion = null;
            SettingsUpdateStatusText.Text = $"새 버전 {targetLabel} 적용 완료 · 재시작 중…";

            // A hidden window asks the relaunched process to start in the background.
            var startInBackground = !IsVisible;
            AutoUpdateService.LaunchUpdatedProcess(currentExePath, Environment.ProcessId, startInBackground);

            // The updated process has already been given this process id, and the close is flagged
            // as a requested exit.
            _exitRequested = true;
            Close();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (!IsFatalException(ex))
        {
            // Failures during automatic checks leave the status text as it was.
            if (manual)
            {
                SettingsUpdateStatusText.Text = $"업데이트 실패: {FriendlyError(ex)}";
                if (IsVisible)
                    ShowToast($"업데이트 적용에 실패했습니다: {FriendlyError(ex)}");
            }
        }
        finally
        {
            if (!_closing)
            {
                CheckUpdateButton.IsEnabled = true;
                CheckUpdateButton.Content = "업데이트 확인";
            }
        }
    }

    /// <summary>
    /// Anything under a minute gets a fixed label, and longer spans use truncated whole minutes, so
    /// 90 seconds gives 1 and 150 seconds gives 2.
    /// </summary>
    private static string FormatShortDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes < 1)
            return "1분 미만";
        return $"{Math.Max(1, (int)duration.TotalMinutes)}분";
    }
}
