namespace IntegratedManagement.Client;

/// <summary>
/// The customer editor of the list page: the customer form, which on OK hands back the entered
/// customer with the upload of its chosen files.
/// </summary>
internal sealed class CustomerEditorDialog : CustomerCreateDialog
{
    public CustomerEditorDialog(ClientApi api, CustomerDetail? customer = null)
        : base(api, customer)
    {
    }

    /// <summary>Null unless the dialog closed with OK.</summary>
    public CustomerDraft? SubmittedDraft => DialogResult == DialogResult.OK ? new CustomerDraft(Value, UploadPendingFilesAsync) : null;
}
