using System;

namespace IntegratedManagement.Client;

/// <summary>
/// 출퇴근 관리 직원 선택 옵션.
/// </summary>
/// <param name="Id">사용자 ID</param>
/// <param name="Name">사용자 이름</param>
/// <param name="DepartmentId">부서 ID</param>
/// <param name="DepartmentName">부서명</param>
/// <param name="ManagerId">대표 관리자 사용자 ID</param>
internal sealed record AttendanceEmployee(long Id, string Name, long DepartmentId, string DepartmentName, long? ManagerId)
{
    /// <summary>
    /// 직원 선택 목록에 표시할 문자열.
    /// </summary>
    /// <returns>표시용 문자열</returns>
    public override string ToString() => Name;
}

/// <summary>
/// 출퇴근/휴가 표시 행.
/// </summary>
/// <param name="Id">기록 ID</param>
/// <param name="UserId">사용자 ID</param>
/// <param name="UserName">사용자 이름</param>
/// <param name="DepartmentId">부서 ID</param>
/// <param name="DepartmentName">부서명</param>
/// <param name="CheckTime">기준 시각(Local)</param>
/// <param name="CheckType">PUNCH_IN / PUNCH_OUT / LEAVE</param>
/// <param name="PunchMode">OFFICE / FIELD (LEAVE 행은 null)</param>
/// <param name="Status">NORMAL / LATE / EARLY / LEAVE</param>
/// <param name="Location">위치 좌표(위도,경도). 없으면 빈 문자열</param>
/// <param name="Address">주소</param>
/// <param name="Remark">비고</param>
/// <param name="LeaveType">연차/반차/병가/특가/기타 외출(LEAVE 행만)</param>
/// <param name="LeaveStart">yyyy-MM-dd(LEAVE 행만)</param>
/// <param name="LeaveEnd">yyyy-MM-dd(LEAVE 행만)</param>
/// <param name="LeavePeriod">전일/오전/오후(LEAVE 행만)</param>
internal sealed record AttendanceManagementRow(
    string Id,
    long UserId,
    string UserName,
    long DepartmentId,
    string DepartmentName,
    DateTime CheckTime,
    string CheckType,
    string? PunchMode,
    string Status,
    string Location,
    string Address,
    string Remark,
    string? LeaveType = null,
    string? LeaveStart = null,
    string? LeaveEnd = null,
    string? LeavePeriod = null);

/// <summary>
/// 직원별 출퇴근 현황 집계 행.
/// </summary>
/// <param name="UserId">사용자 ID</param>
/// <param name="UserName">사용자 이름</param>
/// <param name="DepartmentId">부서 ID</param>
/// <param name="DepartmentName">부서명</param>
/// <param name="AttendanceDays">출근 기록이 있는 서로 다른 날짜 수</param>
/// <param name="OfficeCount">OFFICE 건수</param>
/// <param name="FieldCount">FIELD 건수</param>
/// <param name="LeaveDays">휴가 일수</param>
/// <param name="LeaveCount">휴가 기록 건수</param>
/// <param name="LateCount">LATE 건수</param>
/// <param name="EarlyCount">EARLY 건수</param>
/// <param name="RecordCount">전체 기록 건수</param>
internal sealed record AttendanceEmployeeSummary(
    long UserId,
    string UserName,
    long DepartmentId,
    string DepartmentName,
    int AttendanceDays,
    int OfficeCount,
    int FieldCount,
    int LeaveDays,
    int LeaveCount,
    int LateCount,
    int EarlyCount,
    int RecordCount);
