/*
 * Immutable input that carries only the text content of an order record.
 */
namespace OrderManagement;

public sealed record OrderRecordInput(string Content);
