/*
 * Defines the shapes that JSON is read into: a page of users with its pagination, the department,
 * position and role choices, and five counts. Each record marks its parameterised constructor with
 * JsonConstructor, so System.Text.Json builds it through that constructor and fills each parameter
 * from the property of the same name. Each record also has a Deconstruct method for positional
 * unpacking.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed record UserListResponse
{
    /// <summary>
    /// Starts with an empty list but leaves Pagination null, so code using this constructor must
    /// set Pagination or check it before reading it.
    /// </summary>
    public UserListResponse() : this(new List<ManagedUser>(), null!) { }

    [JsonConstructor]
    public UserListResponse(List<ManagedUser> Data, CustomerPagination Pagination)
    {
        this.Data = Data;
        this.Pagination = Pagination;
    }

    public List<ManagedUser> Data { get; init; }
    public CustomerPagination Pagination { get; init; }

    /// <summary>
    /// Allows var (users, pagination) = response; the list handed out is the same instance the
    /// record holds, not a copy.
    /// </summary>
    public void Deconstruct(out List<ManagedUser> Data, out CustomerPagination Pagination)
    {
        Data = this.Data;
        Pagination = this.Pagination;
    }
}

/// <summary>
/// There is no parameterless constructor, so a list missing from the JSON arrives as null, not
/// empty.
/// </summary>
internal sealed record UserManagementOptions
{
    [JsonConstructor]
    public UserManagementOptions(List<DepartmentItem> Departments, List<PositionItem> Positions, List<RoleOption> Roles)
    {
        this.Departments = Departments;
        this.Positions = Positions;
        this.Roles = Roles;
    }

    public List<DepartmentItem> Departments { get; init; }
    public List<PositionItem> Positions { get; init; }
    public List<RoleOption> Roles { get; init; }

    public void Deconstruct(out List<DepartmentItem> Departments, out List<PositionItem> Positions, out List<RoleOption> Roles)
    {
        Departments = this.Departments;
        Positions = this.Positions;
        Roles = this.Roles;
    }
}

internal sealed record UserManagementStatistics
{
    /// <summary>
    /// Gives a value with all five counts set to zero.
    /// </summary>
    public UserManagementStatistics() : this(0, 0, 0, 0, 0) { }

    [JsonConstructor]
    public UserManagementStatistics(long Total, long Active, long DepartmentNodes, long PositionCount, long RoleCount)
    {
        this.Total = Total;
        this.Active = Active;
        this.DepartmentNodes = DepartmentNodes;
        this.PositionCount = PositionCount;
        this.RoleCount = RoleCount;
    }

    public long Total { get; init; }
    public long Active { get; init; }
    public long DepartmentNodes { get; init; }
    public long PositionCount { get; init; }
    public long RoleCount { get; init; }

    public void Deconstruct(out long Total, out long Active, out long DepartmentNodes, out long PositionCount, out long RoleCount)
    {
        Total = this.Total;
        Active = this.Active;
        DepartmentNodes = this.DepartmentNodes;
        PositionCount = this.PositionCount;
        RoleCount = this.RoleCount;
    }
}
