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
        // The amounts' number formats: the month and total columns, the CSV and the stat cards and print.
        "b106d1bf-2389-4cb2-af4d-bd40b10f71c7" or "f76afcc4-5a95-46bb-8f05-d7af3b4452ad" or "1f56cb55-5313-4d92-8e68-049cb36e64b3" or "ad9e74ec-f2e0-4197-b399-6015128e2cbe" => "0.00",
        // The CSV's pieces: the field delimiter and its escaped form, the byte order mark that starts the file (its encoder
        // writes none) and the file name's extension.
        "b844227e-dcec-41da-8a91-fd105508be15" => "\"",
        "b9e98be8-5a58-41ff-8ace-66abe2386373" => "\"\"",
        "9bb332bd-e593-4b91-aa73-2e6ae7363930" => "\uFEFF",
        "f76653ca-267d-40f7-9c36-0e31212c3015" => ".csv",
        _ => key,
    };
}
