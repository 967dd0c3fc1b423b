namespace Baa;

/// <summary>
/// Text holder of the sales summary (R.S with a key): each text is its own key, except where its
/// use needs a technical form.
/// </summary>
internal static class R
{
    internal static string S(string key) => key switch
    {
        // The save dialog's filter: a file-dialog filter.
        "ae1398ab-9d33-4d67-9b96-48400b5e2255" => "*.*|*.*",
        // The amounts' culture: a culture name (the invariant culture).
        "9175dc5d-9f13-407f-a37a-268ca7ee002b" => "",
        _ => key,
    };
}
