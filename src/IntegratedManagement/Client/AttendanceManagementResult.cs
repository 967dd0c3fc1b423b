/*
 * Groups one month's attendance review data into a single immutable record of lists and aggregate
 * counts.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// Record equality compares these lists by reference, not by contents.
/// </summary>
internal sealed record AttendanceManagementResult(
    bool CanReview,
    string Month,
    List<AttendanceEmployee> Employees,
    List<AttendanceEmployeeSummary> UserStats,
    List<AttendanceManagementRow> Records,
    int EmployeeCount,
    int AttendanceDays,
    int OfficeCount,
    int FieldCount,
    int LateCount,
    int EarlyCount);
