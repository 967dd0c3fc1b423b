namespace IntegratedManagement.Client;

/// <summary>
/// Texts of the document toolbox (DocumentToolboxDialog). Each returns its own name, except the
/// file-dialog filters, which must be filters.
/// </summary>
internal static class Texts
{
    // A file-dialog filter that the caller ends with the file's extension ("*|*" + ".pdf").
    internal const string AllFiles = "*|*";
    /// <summary>
    /// These return their own names, so renaming a member changes its value. The three filter
    /// constants are the exception: they are real filters and must keep the "pattern|pattern" form.
    /// </summary>
    internal const string Cancelled = nameof(Cancelled);
    internal const string DocAll = nameof(DocAll);
    internal const string DocConvertAction = nameof(DocConvertAction);
    internal const string DocConvertDescription = nameof(DocConvertDescription);
    internal const string DocConvertTitle = nameof(DocConvertTitle);
    internal const string DocExtractAction = nameof(DocExtractAction);
    internal const string DocExtractDescription = nameof(DocExtractDescription);
    internal const string DocExtractTitle = nameof(DocExtractTitle);
    internal const string DocInfo = nameof(DocInfo);
    internal const string DocLimits = nameof(DocLimits);
    internal const string DocMergeAction = nameof(DocMergeAction);
    internal const string DocMergeDescription = nameof(DocMergeDescription);
    internal const string DocMergeTitle = nameof(DocMergeTitle);
    internal const string DocPdfImageAction = nameof(DocPdfImageAction);
    internal const string DocPdfImageDescription = nameof(DocPdfImageDescription);
    internal const string DocPdfImageTitle = nameof(DocPdfImageTitle);
    internal const string DocReadText = nameof(DocReadText);
    internal const string DocToolset = nameof(DocToolset);
    internal const string DocWatermarkAction = nameof(DocWatermarkAction);
    internal const string DocWatermarkDescription = nameof(DocWatermarkDescription);
    internal const string DocWatermarkTitle = nameof(DocWatermarkTitle);
    internal const string Downloaded = nameof(Downloaded);
    internal const string ExcludeLastPage = nameof(ExcludeLastPage);
    internal const string ExecuteProcess = nameof(ExecuteProcess);
    /// <summary>
    /// Inside a Control subclass, a bare Font or Text means the control's own property, so these
    /// two must be written as Texts.Font and Texts.Text there.
    /// </summary>
    internal const string Font = nameof(Font);
    internal const string Images = nameof(Images);
    internal const string IncludeAllPages = nameof(IncludeAllPages);
    internal const string Info = nameof(Info);
    internal const string PageText = nameof(PageText);
    internal const string PdfA = nameof(PdfA);
    // A file-dialog filter: PDF files.
    internal const string PdfFiles = "*.pdf|*.pdf";
    internal const string Processing = nameof(Processing);
    internal const string SaveAll = nameof(SaveAll);
    internal const string SaveFile = nameof(SaveFile);
    internal const string Saved = nameof(Saved);
    internal const string SelectDocuments = nameof(SelectDocuments);
    internal const string SelectFiles = nameof(SelectFiles);
    internal const string SelectPdfs = nameof(SelectPdfs);
    internal const string Selected = nameof(Selected);
    internal const string SelectedSuffix = nameof(SelectedSuffix);
    internal const string Skipped = nameof(Skipped);
    internal const string SkippedSuffix = nameof(SkippedSuffix);
    internal const string Staging = nameof(Staging);
    internal const string TabSeparatedText = nameof(TabSeparatedText);
    internal const string Target = nameof(Target);
    internal const string Text = nameof(Text);
    internal const string WordDocx = nameof(WordDocx);
    // A file-dialog filter: Word and PDF files.
    internal const string WordPdfFiles = "*.doc;*.docx;*.pdf|*.doc;*.docx;*.pdf";
}
