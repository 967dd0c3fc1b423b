namespace IntegratedManagement.Client;

/// <summary>
/// An industry; level 1 rows are top-level, level 2 rows hang under ParentId. List controls show
/// ToString, so pickers show the name.
/// </summary>
internal sealed record IndustryItem(long Id, string Name, long ParentId, int Level)
{
    public override string ToString()
    {
        return Name;
    }
}
