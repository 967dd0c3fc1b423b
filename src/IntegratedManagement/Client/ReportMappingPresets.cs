/*
 * Two immutable value-equality records: nodes with defaulted type and flags, and source-target
 * string links.
 */
using System;

namespace IntegratedManagement.Client;

internal sealed record ReportMappingNode(string Key, string Label, string Type = "text", bool Enabled = true, string? Note = null, bool ReadOnly = false);

internal sealed record ReportMappingLink(string Source, string Target);
