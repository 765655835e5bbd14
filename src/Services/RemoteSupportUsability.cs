/*
 * Turns requested session permissions, an invitation's expiry time and the session state into the
 * check-box states, countdown text and progress line that the approval dialog and operator window
 * show. Each member is a pure static function or constant, so no state is shared between calls.
 */
using System;

namespace RemoteSupport.App.Services;

/// <summary>
/// 현장 PC 승인창과 운영자 화면이 다시 계산하지 않도록 권한 상태·문구를 제공합니다.
/// 이 값은 UI 보조 값입니다.
/// </summary>
internal static class RemoteSupportUsability {
    // 화면 관찰과 제어를 함께 요청합니다.
    public const bool DefaultRequestControl = true;
    public const SessionPermissions DefaultOperatorRequestedPermissions =
        SessionPermissions.ViewScreen | SessionPermissions.ControlInput;

    /// <summary>
    /// The view box mirrors the request but is never editable, while the control box is editable
    /// only when control was requested, so an unrequested control permission stays unchecked and
    /// locked.
    /// </summary>
    public static ApprovalDialogPermissionState CreateApprovalDialogPermissionState(SessionPermissions requestedPermissions) {
        var viewRequested = requestedPermissions.HasFlag(SessionPermissions.ViewScreen);
        var controlRequested = requestedPermissions.HasFlag(SessionPermissions.ControlInput);
        return new ApprovalDialogPermissionState(
            ViewChecked: viewRequested,
            ViewEnabled: false,
            ControlChecked: controlRequested,
            ControlEnabled: controlRequested);
    }

    public static InvitationCountdownView FormatInvitationCountdown(DateTimeOffset expiresAt, DateTimeOffset now) {
        var remaining = expiresAt - now;
        // The invitation counts as expired once now reaches or passes expiresAt.
        if (remaining <= TimeSpan.Zero) {
            return new InvitationCountdownView("코드가 만료되었습니다.", true);
        }

        // Partial seconds round up, so 90.2 seconds left shows "남은 시간 01:31"; minutes are not
        // capped at 59, so 3700 seconds shows "61:40".
        var totalSeconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
        return new InvitationCountdownView(
            $"남은 시간 {totalSeconds / 60:00}:{totalSeconds % 60:00}",
            false);
    }

    // 상태를 받는 사람이 다음 행동을 판단할 수 있도록 접속 여정을 하나의 문구로 정리합니다.
    public static string DescribeOperatorJourney(RemoteSessionState state) => state switch {
        RemoteSessionState.Starting => "1/4 · 연결정보 확인 중",
        RemoteSessionState.Authenticating => "2/4 · 보안 연결 확인 중",
        RemoteSessionState.AwaitingApproval => "3/4 · 현장 PC의 승인을 기다리는 중",
        RemoteSessionState.Connected => "4/4 · 원격 지원 연결 완료",
        RemoteSessionState.Ending => "연결 권한 차단 완료 · 연결 자원 정리 중",
        RemoteSessionState.Faulted => "연결하지 못했습니다 · 안내를 확인하고 다시 시도하세요",
        _ => "초대정보를 붙여넣어 연결을 시작하세요"
    };

}

/// <summary>
/// IsExpired is true only together with the expiry message; otherwise Text holds the minutes and
/// seconds countdown.
/// </summary>
internal readonly record struct InvitationCountdownView(string Text, bool IsExpired);

internal readonly record struct ApprovalDialogPermissionState(
    bool ViewChecked,
    bool ViewEnabled,
    bool ControlChecked,
    bool ControlEnabled);
