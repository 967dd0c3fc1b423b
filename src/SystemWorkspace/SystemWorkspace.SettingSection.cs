/*
 * Immutable record giving a title to an array of SettingField entries.
 */
namespace SystemWorkspace;

public sealed record SettingSection(string Title, SettingField[] Fields);
