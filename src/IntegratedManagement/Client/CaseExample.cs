namespace IntegratedManagement.Client;

/// <summary>
/// An actual case that describes a sample action
/// </summary>
/// <param name="Id">The unique identifier</param>
/// <param name="CategoryId">The category the case belongs to</param>
/// <param name="CategoryName">The name of said category</param>
/// <param name="Title">The title of the case</param>
/// <param name="Description">Overview of the case</param>
/// <param name="SourceFileName">The name of the source file</param>
/// <param name="SourceFileUrl">The Url to the file</param>
internal sealed record CaseExample(long Id, long CategoryId, string CategoryName, string Title, string Description, string SourceFileName, string SourceFileUrl);
