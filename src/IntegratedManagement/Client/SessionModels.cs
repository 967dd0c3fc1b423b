/*
 * Immutable records for a signed-in client session: a success flag, an optional token, the user's
 * profile, permission strings and a menu tree.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed record ClientSession(
    bool Success,
    string? Token,
    ClientUser User,
    List<string> Permissions,
    List<ClientMenu> Menus);

internal sealed record ClientUser(
    long Id,
    string Username,
    string RealName,
    string? DepartmentName,
    string? RoleName,
    string? PositionName,
    string? Avatar,
    long? RoleId = null);

internal sealed record SoftwareBranding(
    string? SoftwareName,
    string? CompanyName,
    long? CustomerNo);

/// <summary>
/// Menus nest through Children, so one menu list forms a tree of any depth.
/// </summary>
internal sealed record ClientMenu(
    long Id,
    string Name,
    string? Path,
    string? Icon,
    List<ClientMenu> Children)
{
    /// <summary>
    /// These access flags are init-only properties outside the constructor, so each stays false
    /// unless an object initializer or deserialization sets it.
    /// </summary>
    public bool CanView { get; init; }
    public bool CanManage { get; init; }
    public bool CanApprove { get; init; }
}
