/*
 * Supplies the archive category page and the document preview with their texts, as read-only
 * properties of the partial AppText class that other files extend with more members. Each property
 * is an expression body over a compile-time constant, so renaming a property also changes the text
 * it returns. The file-dialog filter lets every file through, so it is the check of the %PDF-
 * header in ArchiveImageEditor.Pick that holds a picked file to a PDF.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// Texts of the archive category page and the document preview. Each returns its own name, except
/// the file-dialog filter.
/// </summary>
internal static partial class AppText
{
    /// <summary>
    /// For example, AppText.ArchiveAddRoot yields "ArchiveAddRoot", so renaming this property
    /// changes the text it returns and not only the code.
    /// </summary>
    internal static string ArchiveAddRoot => nameof(ArchiveAddRoot);
    internal static string ArchiveCannotDelete => nameof(ArchiveCannotDelete);
    internal static string ArchiveCategories => nameof(ArchiveCategories);
    internal static string ArchiveCategoryAddChild => nameof(ArchiveCategoryAddChild);
    internal static string ArchiveCategoryDelete => nameof(ArchiveCategoryDelete);
    internal static string ArchiveCategoryEdit => nameof(ArchiveCategoryEdit);
    internal static string ArchiveCategoryHasChildren => nameof(ArchiveCategoryHasChildren);
    internal static string ArchiveDeleteCategoryConfirmPrefix => nameof(ArchiveDeleteCategoryConfirmPrefix);
    internal static string ArchiveDeleteCategoryConfirmSuffix => nameof(ArchiveDeleteCategoryConfirmSuffix);
    internal static string ArchiveDeleteCategoryConfirmTitle => nameof(ArchiveDeleteCategoryConfirmTitle);
    internal static string ArchiveDeleteCategoryFailed => nameof(ArchiveDeleteCategoryFailed);
    internal static string CartaPrintHtmlPrefix => nameof(CartaPrintHtmlPrefix);
    internal static string CartaPrintHtmlSuffix => nameof(CartaPrintHtmlSuffix);
    internal static string CartaPrintHtmlTail => nameof(CartaPrintHtmlTail);
    internal static string Document => nameof(Document);
    internal static string DocumentPdf => nameof(DocumentPdf);
    internal static string DocumentPreviewPrefix => nameof(DocumentPreviewPrefix);
    internal static string Failed => nameof(Failed);
    internal static string ImagePreviewFile => nameof(ImagePreviewFile);
    internal static string ImageTooLarge => nameof(ImageTooLarge);
    internal static string LandscapeBody => nameof(LandscapeBody);
    internal static string LandscapeCss => nameof(LandscapeCss);
    internal static string NoPreview => nameof(NoPreview);
    internal static string PageLoadFailed => nameof(PageLoadFailed);
    /// <summary>
    /// The dot is part of the text, so appending it to a bare file name, e.g. "report" +
    /// PdfExtension, gives "report.pdf" with nothing needed in between.
    /// </summary>
    internal static string PdfExtension => ".pdf"; // file extension
    // A file-dialog filter needs a description and a pattern: the plainest valid one.
    internal static string PdfFilter => "*.*|*.*";
    internal static string PdfRenderFailed => nameof(PdfRenderFailed);
    internal static string PortraitBody => nameof(PortraitBody);
    internal static string PortraitCss => nameof(PortraitCss);
    internal static string PreparingImagePreview => nameof(PreparingImagePreview);
    internal static string PreviewOpenFailed => nameof(PreviewOpenFailed);
    internal static string PreviewReadyTimeout => nameof(PreviewReadyTimeout);
    internal static string PreviewSaveTail => nameof(PreviewSaveTail);
    internal static string PreviewSplashUri => nameof(PreviewSplashUri);
    internal static string PreviewStatus => nameof(PreviewStatus);
    internal static string PrintPageHtml => nameof(PrintPageHtml);
    internal static string ProductFolder => nameof(ProductFolder);
    internal static string ProductTemp => nameof(ProductTemp);
    internal static string SaveFile => nameof(SaveFile);
    internal static string WebViewDataFolder => nameof(WebViewDataFolder);
}
