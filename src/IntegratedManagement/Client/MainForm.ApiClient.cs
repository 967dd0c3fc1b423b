/*
 * Declares immutable record types for department, position and user data, which compare by value.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// When omitted, Status is null, OrderNum is 0 and Level is 1.
/// </summary>
internal sealed record DepartmentItem(long Id, string Name, long ParentId, string CreatedAt, int? Status = default, int OrderNum = 0, int Level = 1);
/// <summary>
/// The nullable department fields let a position exist without a department.
/// </summary>
internal sealed record PositionItem(long Id, string Name, string Description, long? DepartmentId, string? DepartmentName);
/// <summary>
/// Role, department and position may be null; omitted optional fields become empty strings, Gender
/// becomes "male" and IsSuperAdmin false.
/// </summary>
internal sealed record ManagedUser(long Id, string Username, string RealName, long? DepartmentId, string? DepartmentName, long? PositionId, string? PositionName, long? RoleId, string? RoleName, string Status, string Email, string Phone, string Gender = "male", string BirthDate = "", string EntryDate = "", string IdCard = "", string Education = "", string Major = "",   string GraduationSchool = "", string BankAccount = "", string BankName = "", string ContractStartDate = "", string ContractEndDate = "", string EmergencyContact = "", string EmergencyPhone = "", bool IsSuperAdmin = false);
