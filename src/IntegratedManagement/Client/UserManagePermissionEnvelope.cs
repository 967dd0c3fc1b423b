/*
 * Wraps one CanManage flag inside a Data object, so JSON shaped that way is read in a single step.
 */
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed record UserManagePermissionEnvelope
{
    [JsonConstructor]
    public UserManagePermissionEnvelope(UserManagePermission Data)
    {
        this.Data = Data;
    }

    public UserManagePermission Data { get; init; }

    public void Deconstruct(out UserManagePermission Data)
    {
        Data = this.Data;
    }
}

internal sealed record UserManagePermission
{
    [JsonConstructor]
    public UserManagePermission(bool CanManage)
    {
        this.CanManage = CanManage;
    }

    public bool CanManage { get; init; }

    public void Deconstruct(out bool CanManage)
    {
        CanManage = this.CanManage;
    }
}
