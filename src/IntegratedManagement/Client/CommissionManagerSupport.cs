#pragma warning disable CS8981
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;

namespace IntegratedManagement.Client;
/// <summary>
/// Every amount and rate is decimal, which avoids binary floating-point rounding in money
/// arithmetic.
/// </summary>
internal sealed record UserCommissionSettings(
    long UserId,
    decimal FixedCommission,
    decimal SalesTask,
    decimal BaseCommissionRate,
    decimal SalesCost,
    decimal OverTaskCommissionRate,
    decimal GeneralTaxpayer,
    decimal SmallScale,
    decimal IndividualBusiness,
    decimal OtherCommission,
    decimal AccountantCommissionTask);
internal sealed record RoleOption(long Id, string Name);
/// <summary>
/// Fields from Gender onward are optional and default to null, so callers can supply only the
/// required account fields.
/// </summary>
internal sealed record ManagedUserInput(
    long Id,
    string Username,
    string Password,
    string RealName,
    long? DepartmentId,
    long? PositionId,
    long? RoleId,
    string Status,
    string Email,
    string Phone,
    string? Gender = null,
    string? BirthDate = null,
    string? EntryDate = null,
    string? IdCard = null,
    string? Education = null,
    string? Major = null,
    string? GraduationSchool = null,
    string? BankAccount = null,
    string? BankName = null,
    string? ContractStartDate = null,
    string? ContractEndDate = null,
    string? EmergencyContact = null,
    string? EmergencyPhone = null);
