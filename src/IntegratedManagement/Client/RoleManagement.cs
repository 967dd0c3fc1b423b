/*
 * Immutable records for role and menu data: full role views, a paged role list, input shapes, and
 * menu trees nested through Children lists.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record ManagedRole(
    long Id,
    string Name,
    string Code,
    string Description,
    int Status,
    string DataScope);

internal sealed record RoleListResponse(
    List<ManagedRole> Data,
    CustomerPagination? Pagination)
{
    /// <summary>
    /// Starts with an empty Data list and no Pagination, so Data is not null after this
    /// constructor.
    /// </summary>
    public RoleListResponse() : this(new(), null) { }
}

internal sealed record ManagedRoleInput(
    long Id,
    string Name,
    string Code,
    string Description,
    int Status);

internal sealed record RoleMenuNode(
    long Id,
    string Name,
    string Path,
    List<RoleMenuNode> Children);

internal sealed record ManagedMenuNode(
    long Id,
    string Name,
    string Path,
    string Icon,
    long ParentId,
    int Sort,
    int Status,
    List<ManagedMenuNode> Children);

/// <summary>
/// Has no Id or Children, so it describes a single menu entry placed by ParentId.
/// </summary>
internal sealed record ManagedMenuInput(
    string Name,
    string Path,
    string Icon,
    long ParentId,
    int Sort,
    int Status);
