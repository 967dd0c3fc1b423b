namespace IntegratedManagement.Client;

/// <summary>Text holder of the position page; each text is its own name.</summary>
internal static class FrontUi
{
    internal static class Strings
    {
        internal static string CommonConfirm => nameof(CommonConfirm);
        internal static string CommonDelete => nameof(CommonDelete);
        internal static string CommonError => nameof(CommonError);
        internal static string CommonRefresh => nameof(CommonRefresh);
        internal static string CommonSaveFailed => nameof(CommonSaveFailed);
        internal static string CommonTenPagination => nameof(CommonTenPagination);
        internal static string CustomerNext => nameof(CustomerNext);
        internal static string CustomerPage => nameof(CustomerPage);
        internal static string CustomerPageUnit => nameof(CustomerPageUnit);
        internal static string CustomerPrev => nameof(CustomerPrev);
        internal static string CustomerReset => nameof(CustomerReset);
        internal static string CustomerSearch => nameof(CustomerSearch);
        internal static string CustomerTotal => nameof(CustomerTotal);
        internal static string CustomerUnit => nameof(CustomerUnit);
        internal static string OrderDeleteConfirmSuffix => nameof(OrderDeleteConfirmSuffix);
        internal static string PositionAdd => nameof(PositionAdd);
        internal static string PositionAllDepartments => nameof(PositionAllDepartments);
        internal static string PositionDeleteConfirm => nameof(PositionDeleteConfirm);
        internal static string PositionDeleteFailed => nameof(PositionDeleteFailed);
        internal static string PositionDepartmentLoadFailed => nameof(PositionDepartmentLoadFailed);
        internal static string PositionGridCode => nameof(PositionGridCode);
        internal static string PositionGridDepartment => nameof(PositionGridDepartment);
        internal static string PositionGridDescription => nameof(PositionGridDescription);
        internal static string PositionGridName => nameof(PositionGridName);
        internal static string PositionKeyword => nameof(PositionKeyword);
        internal static string PositionReset => nameof(PositionReset);
        internal static string PositionStat => nameof(PositionStat);
        internal static string PositionStatDepartment => nameof(PositionStatDepartment);
        internal static string PositionStatDepartmentDescription => nameof(PositionStatDepartmentDescription);
        internal static string PositionStatDescription => nameof(PositionStatDescription);
        internal static string PositionStatPageDescription => nameof(PositionStatPageDescription);
        internal static string PositionStatStatus => nameof(PositionStatStatus);
        internal static string PositionStatStatusDescription => nameof(PositionStatStatusDescription);
        internal static string PositionStat_ => nameof(PositionStat_);
        internal static string PositionSubtitle => nameof(PositionSubtitle);
        internal static string PositionTip => nameof(PositionTip);
        internal static string PositionTitle => nameof(PositionTitle);
        internal static string SystemRolePermissions => nameof(SystemRolePermissions);
    }
}

/// <summary>Error titles of the user management page; each text is its own name.</summary>
internal static class ReferenceMessages
{
    internal static string SuperAdminSaveGuard => nameof(SuperAdminSaveGuard);
    internal static string UserOptionsFailed => nameof(UserOptionsFailed);
    internal static string UserSaveFailed => nameof(UserSaveFailed);
    internal static string UsersFailed => nameof(UsersFailed);
}

/// <summary>
/// Permission keys of the system pages. ClientApi looks them up among the loaded menus, which are
/// keyed by path, so each key is the path of the menu entry that grants it.
/// </summary>
internal static class PermissionCodes
{
    internal static string PositionAdd => nameof(PositionAdd);
}

/// <summary>Permission keys of the knowledge base, looked up like <see cref="PermissionCodes"/>.</summary>
internal static class AppPermissions
{
    internal static string KnowledgeManage => nameof(KnowledgeManage);
}

/// <summary>
/// Keys of the AI tools catalog: the two sections (Tp, Ti), the routes that read (Wcg, Wcgg) and
/// write (WcIa + section, then ItemSeparator and the row id to delete) them, and the grid columns.
/// </summary>
internal static class WorkspaceJsonKeys
{
    internal static string Tp => nameof(Tp);
    internal static string Ti => nameof(Ti);
    internal static string Wcg => nameof(Wcg);
    internal static string Wcgg => nameof(Wcgg);
    internal static string WcIa => nameof(WcIa);
    internal static string ItemSeparator => nameof(ItemSeparator);
    internal static string AApN => nameof(AApN);
    internal static string AApSb => nameof(AApSb);
    // The grid columns bind to WorkspaceCatalogEntry, so these keys are the names of its
    // properties.
    internal static string NaM => nameof(SystemWorkspace.WorkspaceCatalogEntry.Name);
    internal static string AdR => nameof(SystemWorkspace.WorkspaceCatalogEntry.Address);
    internal static string Ct => nameof(SystemWorkspace.WorkspaceCatalogEntry.Category);
    internal static string Nts => nameof(SystemWorkspace.WorkspaceCatalogEntry.Notes);
    internal static string IcoN => nameof(SystemWorkspace.WorkspaceCatalogEntry.Icon);
    internal static string Sor => nameof(SystemWorkspace.WorkspaceCatalogEntry.Sort);
    internal static string Ena => nameof(SystemWorkspace.WorkspaceCatalogEntry.Enabled);
}
