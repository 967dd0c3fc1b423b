/*
 * Text keys for the ticket pool pages. Most constants use nameof on themselves, so each value is
 * just the constant's own name. The column keys instead take the name of a member of
 * TicketListItem or TicketBoardTask, so their value differs from the constant's name. Renaming one
 * of those members through the compiler updates the key with it, and the grid column stays bound.
 * For example, AssignedStaff holds "HandlerNames". The Dto-prefixed status keys form a set
 * separate from the plain status keys, although the words match.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// Texts of the ticket pools (TicketBoardPage); each text is its own name, except the column keys that
/// bind a grid column to a member of the rows (TicketListItem, TicketBoardTask), which are those members.
/// </summary>
internal static partial class ClientText
{
    internal const string Accepted = nameof(Accepted);
    internal const string Actions = nameof(Actions);
    internal const string All = nameof(All);
    /// <summary>
    /// The value is "HandlerNames", the TicketListItem member this column binds to.
    /// </summary>
    internal const string AssignedStaff = nameof(TicketListItem.HandlerNames);
    internal const string BoardLoadFailed = nameof(BoardLoadFailed);
    internal const string Cancelled = nameof(Cancelled);
    internal const string Closed = nameof(Closed);
    internal const string Completed = nameof(Completed);
    internal const string CountSuffix = nameof(CountSuffix);
    internal const string Create = nameof(Create);
    internal const string CreateAdjustmentTask = nameof(CreateAdjustmentTask);
    internal const string CreateTicket = nameof(CreateTicket);
    internal const string CurrencyYuanSymbol = nameof(CurrencyYuanSymbol);
    /// <summary>
    /// The value is "CustomerName".
    /// </summary>
    internal const string Customer = nameof(TicketListItem.CustomerName);
    internal const string Dispatching = nameof(Dispatching);
    internal const string DisplayNotAvailable = nameof(DisplayNotAvailable);
    internal const string DtoActionPlaceholder = nameof(DtoActionPlaceholder);
    /// <summary>
    /// The Dto status keys are distinct strings from Accepted, Cancelled and the other plain status
    /// keys above, so the two sets never compare equal.
    /// </summary>
    internal const string DtoStatusAccepted = nameof(DtoStatusAccepted);
    internal const string DtoStatusCancelled = nameof(DtoStatusCancelled);
    internal const string DtoStatusClosed = nameof(DtoStatusClosed);
    internal const string DtoStatusCompleted = nameof(DtoStatusCompleted);
    internal const string DtoStatusDispatching = nameof(DtoStatusDispatching);
    internal const string DtoStatusPending = nameof(DtoStatusPending);
    internal const string DtoStatusPendingReview = nameof(DtoStatusPendingReview);
    internal const string DtoStatusProcessing = nameof(DtoStatusProcessing);
    internal const string DtoTaskCost = nameof(DtoTaskCost);
    internal const string DtoTaskId = nameof(DtoTaskId);
    internal const string DtoTaskJoinCost = nameof(DtoTaskJoinCost);
    internal const string DtoTicketAssignedStaffSummary = nameof(DtoTicketAssignedStaffSummary);
    internal const string DtoTicketCustomer = nameof(DtoTicketCustomer);
    internal const string DtoTicketId = nameof(DtoTicketId);
    internal const string DtoTicketServiceType = nameof(DtoTicketServiceType);
    internal const string DtoTicketStatus = nameof(DtoTicketStatus);
    internal const string DtoTicketTitle = nameof(DtoTicketTitle);
    internal const string DtoTicketWorkCost = nameof(DtoTicketWorkCost);
    internal const string Id = nameof(Id);
    internal const string InProgress = nameof(InProgress);
    internal const string NoTickets = nameof(NoTickets);
    internal const string Pending = nameof(Pending);
    internal const string PendingAcceptance = nameof(PendingAcceptance);
    internal const string PendingReview = nameof(PendingReview);
    /// <summary>
    /// The Route keys hold their own names, not paths; RouteTaskDetailPrefix is the string
    /// "RouteTaskDetailPrefix".
    /// </summary>
    internal const string RouteCreateAdjustmentTask = nameof(RouteCreateAdjustmentTask);
    internal const string RouteCreateTicket = nameof(RouteCreateTicket);
    internal const string RouteTaskDetailPrefix = nameof(RouteTaskDetailPrefix);
    /// <summary>
    /// The value is "SubjectName", so the service-type column binds to TicketListItem.SubjectName.
    /// </summary>
    internal const string ServiceType = nameof(TicketListItem.SubjectName);
    internal const string StatCompleted = nameof(StatCompleted);
    internal const string StatInProgress = nameof(StatInProgress);
    internal const string StatOverdue = nameof(StatOverdue);
    internal const string StatPending = nameof(StatPending);
    internal const string StatPendingAcceptance = nameof(StatPendingAcceptance);
    internal const string StatProcessing = nameof(StatProcessing);
    internal const string StatTaskCompleted = nameof(StatTaskCompleted);
    internal const string StatTotalWorkCost = nameof(StatTotalWorkCost);
    internal const string Status = nameof(Status);
    internal const string TaskBoardListTitle = nameof(TaskBoardListTitle);
    /// <summary>
    /// The value is "Cost", a member of TicketBoardTask.
    /// </summary>
    internal const string TaskCompanyCosts = nameof(TicketBoardTask.Cost);
    /// <summary>
    /// The value is "PlannedCompletionTime", so the column this key binds shows that member,
    /// whatever the constant is called.
    /// </summary>
    internal const string TaskCosts = nameof(TicketBoardTask.PlannedCompletionTime);
    internal const string TaskPlaceholderActions = nameof(TaskPlaceholderActions);
    internal const string TicketBoardView = nameof(TicketBoardView);
    internal const string TicketListTitle = nameof(TicketListTitle);
    internal const string TicketPlaceholderActions = nameof(TicketPlaceholderActions);
    internal const string Title = nameof(Title);
    /// <summary>
    /// The value is "TotalCost", the TicketListItem member behind the work-cost column.
    /// </summary>
    internal const string WorkCost = nameof(TicketListItem.TotalCost);
}
