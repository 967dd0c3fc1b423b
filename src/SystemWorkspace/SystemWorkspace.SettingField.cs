/*
 * Immutable setting descriptor of key and label, with four flags all defaulting to false.
 */
namespace SystemWorkspace;

public sealed record SettingField(string Key, string Label, bool Secret = false, bool Toggle = false, bool Multiline = false, bool ReadOnly = false);
