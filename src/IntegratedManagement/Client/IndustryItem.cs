namespace IntegratedManagement.Client;

/// <summary>
/// One industry of the two-level industry tree: Level 1 is a top industry (ParentId 0), Level 2 a
/// sub-industry under ParentId. List controls show the name.
/// </summary>
internal sealed record IndustryItem(long Id, string Name, int Level, long ParentId)
{
    public override string ToString() => Name;
}
