/*
 * Immutable record for one received document; Id and Date are strings, and HasFile is stored apart
 * from FileName.
 */
using System.Windows.Forms;

namespace IntegratedManagement.Client
{
    internal sealed record CustomerReceivedDocumentRecord(
        string Id,
        string Title,
        string TrademarkName,
        string ApplicationNumber,
        string DocumentType,
        string Date,
        string FileName,
        bool HasFile);
}
