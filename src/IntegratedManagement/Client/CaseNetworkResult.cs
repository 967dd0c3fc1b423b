namespace IntegratedManagement.Client;

/// <param name="Id">機能内で一意な明細ID</param>
/// <param name="Title">タイトル</param>
/// <param name="Url">リンク先URL</param>
/// <param name="Snippet">概要や抜粋</param>
/// <param name="PlatformLabel">サイト／プラットフォーム表示名</param>
internal sealed record CaseNetworkResult(string Id, string Title, string Url, string Snippet, string PlatformLabel);
