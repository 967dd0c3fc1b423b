/*
 * Positional records that hold attendance data: single punch records, a paged list of them, the
 * assigned rule with its check times and location radius, and the input for a new check. Three of
 * them also get parameterless constructors that fill in defaults.
 */
using System;
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record AttendanceRecord(
    long Id,
    long UserId,
    string UserName,
    DateTime CheckTime,
    string CheckType,
    string Status,
    string Location,
    string PunchMode,
    string Address,
    string Remark,
    int DistanceMeters)
{
    /// <summary>
    /// Starts with CheckTime at DateTime.MinValue and PunchMode "GPS".
    /// </summary>
    public AttendanceRecord() : this(0, 0, "", DateTime.MinValue, "", "", "", "GPS", "", "", 0)
    {
    }
}

internal sealed record AttendancePageResult(
    List<AttendanceRecord> List,
    long Total,
    int Page,
    int Limit)
{
    /// <summary>
    /// Empty list on page 1 with a limit of 10.
    /// </summary>
    public AttendancePageResult() : this(new(), 0, 1, 10)
    {
    }
}

internal sealed record AttendanceRuleInfo(
    bool Assigned,
    string Name,
    string CheckInTime,
    string CheckOutTime,
    string LocationName,
    string Address,
    decimal? Latitude,
    decimal? Longitude,
    int RadiusMeters)
{
    /// <summary>
    /// Unassigned rule: 09:00 to 18:00, no coordinates, 300-meter radius.
    /// </summary>
    public AttendanceRuleInfo() : this(false, "", "09:00", "18:00", "", "", null, null, 300)
    {
    }
}

internal sealed record AttendanceCheckInput(
    string CheckType,
    string PunchMode,
    decimal? Latitude,
    decimal? Longitude,
    string Address,
    string Remark);
