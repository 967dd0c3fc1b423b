/*
 * Immutable record pairing an id with PayrollStatementLine rows, though the list itself stays
 * mutable.
 */
using System.Collections.Generic;

namespace SalaryWorkspace;

public sealed record StatementSave(long Id, List<PayrollStatementLine> Rows);
