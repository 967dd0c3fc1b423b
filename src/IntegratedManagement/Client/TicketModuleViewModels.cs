/*
 * Immutable records for a ticket board: single tasks with cost, status and planned completion
 * time, and a result bundling tickets, tasks, status counts and total cost.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed record TicketBoardTask(
    long Id,
    long TicketId,
    string CustomerName,
    string SubjectName,
    decimal Cost,
    string Status,
    int AcceptStatus,
    DateTime? PlannedCompletionTime);

internal sealed record TicketBoardResult(
    List<TicketListItem> Tickets,
    List<TicketBoardTask> Tasks,
    long Pending,
    long Processing,
    long Completed,
    long Overdue,
    decimal TotalCost);
