/*
 * Immutable positional record holding one customer archive detail entry; its value equality
 * compares all fourteen fields.
 */
using System;
using System.Windows.Forms;

namespace IntegratedManagement.Client
{
    /// <summary>
    /// Only the two prices are decimal; CreateDate stays an unparsed string.
    /// </summary>
    internal sealed record CustomerArchiveDetailRecord(
        long Id,
        string Name,
        string ArchiveNumber,
        string Category,
        string Number,
        string Type,
        string ContactPerson,
        decimal ActualPrice,
        decimal CostPrice,
        string Salesman,
        string ManagerName,
        string OrderId,
        string CreateDate,
        string Status);
}
