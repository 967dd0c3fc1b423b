using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

namespace StandIn.Server;

/// <summary>
/// The document tools (DocumentToolboxDialog): the client sends the paths of its files, which the
/// stand-in reads (it runs on the same machine), and the names of its tools (its Texts members,
/// each its own name). Merging PDFs or Word files, reading their text, PDF to Word, and the
/// information, text or images of PDFs are done for real, with PdfPig and DocumentFormat.OpenXml.
/// The other tools (PDF/A, PDF to image, watermark) have no served package that does them here:
/// for those this is a plain stand-in that returns the files it was given, unchanged.
/// Results are kept in the "documentToolFiles" collection, and their path is the row's id.
/// </summary>
public static partial class Api
{
    const string Pdf = "application/pdf", Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", PlainText = "text/plain";

    record ToolOutput(string Name, string ContentType, byte[] Content);

    record ToolResult(string? Text, string Note, string[][]? Rows, List<ToolOutput> Files);

    public static IResult RunDocumentTool(Store store, JsonObject body)
    {
        var operation = LogiRow.Text(body, "operation");
        var option = LogiRow.Text(body, "option");
        var paths = (body["paths"] as JsonArray ?? []).Select(path => path?.GetValue<string>() ?? "").ToArray();
        var missing = paths.FirstOrDefault(path => !Path.IsPathRooted(path) || !File.Exists(path));
        if (paths.Length == 0 || missing is not null)
            return Results.Json(new { code = 400, message = missing is null ? "no files" : $"file not found: {missing}" }, statusCode: 400);
        try
        {
            var result = operation switch
            {
                "DocMergeTitle" => MergeDocuments(paths),
                "DocExtractTitle" => ReadTexts(paths),
                "DocConvertTitle" when option == "WordDocx" => PdfsToWord(paths),
                "DocToolset" when option == "info" => new ToolResult(null, "info", paths.Select(DocumentInfo).ToArray(), []),
                "DocToolset" when option == "images" => PdfImages(paths),
                "DocToolset" => ReadTexts(paths),
                _ => new ToolResult(null, "unchanged (stand-in)", null, paths.Select(path => new ToolOutput(Path.GetFileName(path), ContentType(path), File.ReadAllBytes(path))).ToList()),
            };
            var files = result.Files.Select(file => store.Add("documentToolFiles", new JsonObject { ["name"] = file.Name, ["contentType"] = file.ContentType, ["content"] = Convert.ToBase64String(file.Content) }))
                .Zip(result.Files, (row, file) => new JsonObject { ["name"] = file.Name, ["contentType"] = file.ContentType, ["size"] = file.Content.Length, ["path"] = Long(row, "id").ToString() });
            return Ok(new JsonObject
            {
                ["text"] = result.Text,
                ["note"] = result.Note,
                ["rows"] = result.Rows is null ? null : new JsonArray(result.Rows.Select(row => (JsonNode)new JsonArray(row.Select(cell => (JsonNode?)cell).ToArray())).ToArray()),
                ["files"] = new JsonArray(files.ToArray<JsonNode?>()),
            });
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or OpenXmlPackageException or UglyToad.PdfPig.Core.PdfDocumentFormatException or IOException)
        {
            return Results.Json(new { code = 422, message = ex.Message }, statusCode: 422);
        }
    }

    /// <summary>A result file by its path (the row id).</summary>
    public static IResult DocumentToolFile(Store store, string? path) =>
        long.TryParse(path, out var id) && store.Find("documentToolFiles", id) is { } file
            ? Results.File(Convert.FromBase64String(LogiRow.Text(file, "content")), LogiRow.Text(file, "contentType"), LogiRow.Text(file, "name"))
            : Results.Json(new { code = 404, message = $"no result file {path}" }, statusCode: 404);

    /// <summary>PDFs merge into one PDF, Word files (.docx) into one document; kinds cannot be mixed.</summary>
    static ToolResult MergeDocuments(string[] paths)
    {
        if (paths.All(IsPdf))
            return Single("merged.pdf", Pdf, PdfMerger.Merge(paths));
        if (!paths.All(IsDocx))
            throw new InvalidDataException("merging takes PDF files or Word (.docx) files, of one kind");
        using var merged = new MemoryStream();
        merged.Write(File.ReadAllBytes(paths[0]));
        using (var document = WordprocessingDocument.Open(merged, true))
        {
            var body = document.MainDocumentPart!.Document.Body!;
            var section = body.Elements<SectionProperties>().LastOrDefault();
            foreach (var path in paths.Skip(1))
            {
                using var next = WordprocessingDocument.Open(path, false);
                foreach (var element in next.MainDocumentPart!.Document.Body!.ChildElements.Where(element => element is not SectionProperties))
                {
                    if (section is null) body.AppendChild(element.CloneNode(true));
                    else body.InsertBefore(element.CloneNode(true), section);
                }
            }
        }
        return Single("merged.docx", Docx, merged.ToArray());
    }

    /// <summary>The text of each file, shown and saved as a .txt file of the same name.</summary>
    static ToolResult ReadTexts(string[] paths)
    {
        var texts = paths.Select(path => (Path.GetFileNameWithoutExtension(path) + ".txt", string.Join(Environment.NewLine, PageTexts(path)))).ToList();
        return new ToolResult(string.Join(Environment.NewLine + Environment.NewLine, texts.Select(text => text.Item2)), "text", null,
            texts.Select(text => new ToolOutput(text.Item1, PlainText, System.Text.Encoding.UTF8.GetBytes(text.Item2))).ToList());
    }

    /// <summary>Each PDF becomes a Word document with one paragraph per line of its text.</summary>
    static ToolResult PdfsToWord(string[] paths)
    {
        if (!paths.All(IsPdf))
            throw new InvalidDataException("PDF to Word takes PDF files");
        var files = new List<ToolOutput>();
        foreach (var path in paths)
        {
            using var stream = new MemoryStream();
            using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var body = new Body(PageTexts(path).SelectMany(page => page.Split('\n')).Select(line => new Paragraph(new Run(new Text(line.TrimEnd('\r')) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))));
                document.AddMainDocumentPart().Document = new Document(body);
            }
            files.Add(new ToolOutput(Path.GetFileNameWithoutExtension(path) + ".docx", Docx, stream.ToArray()));
        }
        return new ToolResult(null, "docx", null, files);
    }

    /// <summary>The images embedded in the pages of the PDFs, as PNG where PdfPig can make one.</summary>
    static ToolResult PdfImages(string[] paths)
    {
        var files = new List<ToolOutput>();
        foreach (var path in paths.Where(IsPdf))
        {
            using var document = PdfDocument.Open(path);
            foreach (var page in document.GetPages())
            {
                var index = 0;
                foreach (var image in page.GetImages())
                {
                    index++;
                    var png = image.TryGetPng(out var bytes);
                    files.Add(new ToolOutput($"{Path.GetFileNameWithoutExtension(path)}-{page.Number}-{index}.{(png ? "png" : "bin")}", png ? "image/png" : "application/octet-stream", png ? bytes! : image.RawBytes.ToArray()));
                }
            }
        }
        return new ToolResult(null, "images", null, files);
    }

    /// <summary>Name, pages (paragraphs of a Word file), title and author.</summary>
    static string[] DocumentInfo(string path)
    {
        if (IsPdf(path))
        {
            using var pdf = PdfDocument.Open(path);
            return [Path.GetFileName(path), pdf.NumberOfPages.ToString(), pdf.Information.Title ?? "", pdf.Information.Author ?? ""];
        }
        using var word = WordprocessingDocument.Open(path, false);
        return [Path.GetFileName(path), word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Count().ToString(), word.PackageProperties.Title ?? "", word.PackageProperties.Creator ?? ""];
    }

    /// <summary>The text of each page of a PDF, or of each paragraph of a Word file.</summary>
    static IEnumerable<string> PageTexts(string path)
    {
        if (IsPdf(path))
        {
            using var pdf = PdfDocument.Open(path);
            return pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)).ToList();
        }
        if (!IsDocx(path))
            throw new InvalidDataException($"{Path.GetFileName(path)} is neither a PDF nor a Word (.docx) file");
        using var word = WordprocessingDocument.Open(path, false);
        return word.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(paragraph => paragraph.InnerText).ToList();
    }

    static ToolResult Single(string name, string contentType, byte[] content) =>
        new(null, name, [[name, content.Length.ToString()]], [new ToolOutput(name, contentType, content)]);

    static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    static bool IsDocx(string path) => Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase);

    static string ContentType(string path) => IsPdf(path) ? Pdf : IsDocx(path) ? Docx : "application/octet-stream";
}
