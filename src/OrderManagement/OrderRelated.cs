/*
 * Generic related-item row whose Amount is optional and defaults to null.
 */
namespace OrderManagement;

public sealed record OrderRelated(long Id, string Name, string Status, string Date, decimal? Amount = null);
