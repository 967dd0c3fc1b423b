/*
 * Immutable record for one attachment, holding its key, name, uploader, date text and URL.
 */
namespace OrderManagement;

public sealed record OrderAttachment(string Key, string Name, string Uploader, string Date, string LegacyUrl);
