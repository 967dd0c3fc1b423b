using System.Collections.Concurrent;

namespace IntegratedManagement.Client;

// Payloads of the desktop SQL channel and the sign-in steps (ClientApi.cs), in the shapes the
// client reads. Page models are used where the payload is one.

/// <summary>The common answer of the sign-in steps; an upload ticket also carries the fields of its storage form.</summary>
internal sealed class Result<T>
{
    public int Code { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; }
    public T Data { get; set; }
    public string Key { get; set; }
    public string Policy { get; set; }
    public string Signature { get; set; }
    public string Access { get; set; }
    public string Host { get; set; }
    public bool Fallback { get; set; }
    public string FallbackEndpoint { get; set; }

    public Result<T> GetPageOrThrow() =>
        Success || Code == 0 ? this : throw new ClientApiException(Code, Message ?? LocalizationConstants.InvalidServerDataFormat);
}

internal sealed record PasswordVerifyResponse(string ApiAccount, string PasswordKey, string VerifyCode, string Token, string DeviceToken, string DeviceInfo, string DevicePlatform, string Adapter, string SqlRoute, AgentSetting AgentSetting);

internal sealed record AgentSetting(string SqlRouteTokenKey);

internal sealed record CloudQueryResponse(long OrganizationID, string OrganizationName, string Adapter, string Route);

internal sealed record SqlDesktopLoginResult(ClientUser User, string Configuration, long OrganizationID, string Adapter, string Route);

internal sealed record SecureEnvelope(long Timestamp, string Nonce, string Iv, string Data, string Mac);

internal sealed record LoginTokenResponse(int Code, string Message, string Nonce, LoginTokenData Data);

internal sealed record LoginTokenData(string Token, long UserId, long OrganizationId, string Realname, string Username, List<string> Effective, List<ClientMenu> Cores, string Avatar, long? RoleId = null);

internal sealed record UploadTokenResponse(int Code, string Message, UploadTicket Data);

internal sealed record UploadTicket(string Key, string Policy, string Signature, string Access, string Host, bool Fallback, string FallbackEndpoint);

internal sealed record DesktopUploadPolicyResult(string Path, string Key, string Policy, string Signature, string Host);

internal sealed record MenuResult(List<ClientMenu> List);

internal sealed record DesktopIdPayload(long Id);

internal sealed record DesktopReadResult(bool Completed, string Route, string Code, string Name);

internal sealed record DesktopWorkbenchModuleResult(List<DashboardAnnouncement> Announcements, List<DashboardSchedule> Schedules, DashboardScheduleCalendar CalendarData);

internal sealed record DesktopAttendanceListData(List<AttendanceRecord> List, long TotalCount);

internal sealed record DesktopTicketListResult(List<TicketListItem> List, long TotalCount, long PendingCount, long ProcessingCount, long CompletedCount);

internal sealed record DesktopTicketDetailResult(long? ParentId);

internal sealed record DesktopTicketTypeListResult(List<DesktopTicketTypeRow> List);

internal sealed record DesktopTicketTypeRow(long Id, string Name, int Status, long SubjectId, long RoleId, int EstimatedDays, decimal CostPrice);

internal sealed record DesktopCustomerListResult(List<TicketCustomerOption> Customers);

internal sealed record CaseCategoryListResult(List<CaseCategory> List);

internal sealed record CaseExampleListResult(List<CaseExample> List);

/// <summary>Where a notice leads. Length is that of its module, so an empty answer reads as none.</summary>
internal sealed record NavigationResult(string Module, string Action, string Target, string Params)
{
    public int Length => Module?.Length ?? 0;
}

internal sealed record NavigationRecord(string Module, string Action, string Target, string Params);

internal sealed record DashboardDestination(string Route, string Code, string Name);

/// <summary>Destinations that completed notices point to, in order, for the dashboard to open.</summary>
internal static class DashboardDestinationRegistry
{
    private static readonly ConcurrentQueue<DashboardDestination> Pending = new();

    internal static void Queue(DashboardDestination destination) => Pending.Enqueue(destination);

    internal static bool TryDequeue(out DashboardDestination destination) => Pending.TryDequeue(out destination);
}

/// <summary>A notice whose target is a route opens that route.</summary>
internal static class NoticePresentationService
{
    internal static DashboardDestination ToDestination(NavigationRecord record) =>
        record.Target.StartsWith("/", StringComparison.Ordinal) ? new DashboardDestination(record.Target, record.Module, record.Action) : null;
}

/// <summary>Any other notice opens its module's page.</summary>
internal static class DashboardNoticeNavigation
{
    internal static DashboardDestination ToDestination(NavigationRecord record) =>
        string.IsNullOrWhiteSpace(record.Module) ? null : new DashboardDestination("/" + record.Module.Trim('/') + (string.IsNullOrWhiteSpace(record.Action) ? "" : "/" + record.Action.Trim('/')), record.Module, record.Action);
}

/// <summary>The arguments of the announcement and schedule commands.</summary>
internal sealed record NoticeCommandPayload(long? Id, string Title, string Content, string ScheduleDate, string StartTime, string EndTime)
{
    internal static NoticeCommandPayload FromInput(DashboardAnnouncementInput input) => new(null, input.Title, input.Content, null, null, null);

    internal static NoticeCommandPayload FromInput(DashboardScheduleInput input) => new(null, input.Title, input.Description, input.ScheduleDate, input.StartTime, input.EndTime);
}

/// <summary>The signed-in user's own profile (ProfilePage, MainForm).</summary>
internal sealed record PersonalProfile
{
    public long Id { get; init; }
    public string Username { get; init; } = "";
    public string RealName { get; init; } = "";
    public string DepartmentName { get; init; } = "";
    public string PositionName { get; init; } = "";
    public string RoleName { get; init; } = "";
    public string Status { get; init; } = "";
    public string Email { get; init; } = "";
    public string Phone { get; init; } = "";
    public string EmployeeId { get; init; } = "";
    public string EntryDate { get; init; } = "";
    public string ContractStartDate { get; init; } = "";
    public string ContractEndDate { get; init; } = "";
    public string Avatar { get; init; } = "";
    /// <summary>Whether the account is bound to the mini program (the profile page's notification card).</summary>
    public bool MiniBound { get; init; }
}

internal sealed record MenuIconUploadResult(string Url);

internal sealed record ManagedUserStatusInput(bool Enabled);

internal sealed record DesktopAttendanceRuleData(AttendanceRuleInfo Rule);
