/*
 * Immutable positional record for one received-document row, with identifiers, trademark details
 * and the file location all kept as strings.
 */
using System.Text.Json;

namespace IntegratedManagement.Client
{
    internal sealed record ReceivedDocumentRow(
        string Id,
        string Category,
        string Date,
        string Applicant,
        string TrademarkName,
        string RegistrationNumber,
        string TrademarkClass,
        string DocumentType,
        string Source,
        string Remark,
        string FileUrl,
        string FileName,
        string Uploader,
        string ApplicationNumber = "",
        long? ArchiveId = null,
        string BusinessType = "",
        string ArchiveNumber = "");
}
