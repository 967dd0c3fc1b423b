/*
 * Records carrying dashboard announcements and schedules, with separate input records holding only
 * the fields a caller supplies; the schedule input keeps its date as a string, while a stored
 * schedule holds it as a DateTime.
 */
using System;
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// IsRead defaults to false when the caller omits it.
/// </summary>
internal sealed record DashboardAnnouncement(
    long Id,
    string Title,
    string Content,
    string CreatedBy,
    string CreatedAt,
    bool IsRead = false);

internal sealed record DashboardAnnouncementInput(
    string Title,
    string Content);

internal sealed record DashboardSchedule(
    long Id,
    string Title,
    string Description,
    DateTime ScheduleDate,
    string StartTime,
    string EndTime);

internal sealed record DashboardScheduleCalendar(
    string Month,
    Dictionary<string, int> Counts,
    List<DashboardSchedule> Items)
{
    /// <summary>
    /// Gives an empty month and new, empty collections, so Counts and Items are not null when built
    /// this way.
    /// </summary>
    public DashboardScheduleCalendar() : this(string.Empty, new(), new()) { }
}

internal sealed record DashboardScheduleInput(
    string ScheduleDate,
    string Title,
    string Description,
    string StartTime,
    string EndTime);
