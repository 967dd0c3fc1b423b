/*
 * Writes a minimal .xlsx package as a zip archive with one worksheet per entry in sheets. It holds
 * the content types, the root relationships, the workbook, the workbook relationships and the
 * worksheet parts. Every part refers to sheet i by the same i+1 number, so the sheet files, the
 * rId values and the content-type overrides must stay numbered together. Cells are inline strings,
 * except numeric values on the first sheet.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace IntegratedManagement.Client;

internal static partial class ReferenceExcel
{
    /// <summary>
    /// The file is opened with FileMode.Create, so an existing file at path is overwritten.
    /// </summary>
    public static void Save(string path, IReadOnlyList<(string Name, string[][] Rows)> sheets)
    {
        // The archive owns the FileStream and closes it when it is disposed at the end of Save.
        using var archive=new ZipArchive(new FileStream(path,FileMode.Create),ZipArchiveMode.Create);
        XNamespace types="http://schemas.openxmlformats.org/package/2006/content-types";
        XNamespace rels="http://schemas.openxmlformats.org/package/2006/relationships";
        XNamespace main="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace office="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Each entry stream is disposed before the next entry is created, because a ZipArchive in
        // Create mode allows only one open entry at a time.
        void Write(string name,XElement xml)
        {
            using var stream=archive.CreateEntry(name).Open();
            new XDocument(xml).Save(stream);
        }
        Write("[Content_Types].xml",new XElement(types+"Types",new XElement(types+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),new XElement(types+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),new XElement(types+"Override",new XAttribute("PartName","/xl/workbook.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),sheets.Select((s,i)=>new XElement(types+"Override",new XAttribute("PartName",$"/xl/worksheets/sheet{i+1}.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        Write("_rels/.rels",new XElement(rels+"Relationships",new XElement(rels+"Relationship",new XAttribute("Id","rId1"),new XAttribute("Type",office.NamespaceName+"/officeDocument"),new XAttribute("Target","xl/workbook.xml"))));
        // Sheet names come straight from s.Name, and the r:id must match the Id written into
        // workbook.xml.rels below.
        Write("xl/workbook.xml",new XElement(main+"workbook",new XAttribute(XNamespace.Xmlns+"r",office),new XElement(main+"sheets",sheets.Select((s,i)=>new XElement(main+"sheet",new XAttribute("name",s.Name),new XAttribute("sheetId",i+1),new XAttribute(office+"id",$"rId{i+1}"))))));
        Write("xl/_rels/workbook.xml.rels",new XElement(rels+"Relationships",sheets.Select((s,i)=>new XElement(rels+"Relationship",new XAttribute("Id",$"rId{i+1}"),new XAttribute("Type",office.NamespaceName+"/worksheet"),new XAttribute("Target",$"worksheets/sheet{i+1}.xml")))));
        for(int i=0;i<sheets.Count;i++)
        {
            // The column count is taken from the first row, so rows with no entries produce no col
            // elements; the first two columns get width 18 and the rest 16.
            var cols=new XElement(main+"cols",Enumerable.Range(1,sheets[i].Rows.FirstOrDefault()?.Length??0).Select(col=>new XElement(main+"col",new XAttribute("min",col),new XAttribute("max",col),new XAttribute("width",col<=2?18:16),new XAttribute("customWidth",1))));
            // Row numbers are 1-based, so row index 0 becomes r="1".
            var data=new XElement(main+"sheetData",sheets[i].Rows.Select((row,r)=>new XElement(main+"row",new XAttribute("r",r+1),row.Select((value,col)=>
            {
                // Only the first sheet's data rows (index 0 is the header) from the third column
                // on can become numbers, and only if they parse with thousands separators allowed.
                bool n=i==0&&r>0&&col>=2&&decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out _);
                // "1,234.50" is stored as 1234.50 because decimal keeps its scale, while any other
                // text stays an inline string with space="preserve" so its outer spaces survive.
                return new XElement(main+"c",new XAttribute("t",n?"n":"inlineStr"),n?new XElement(main+"v",decimal.Parse(value,CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)):new XElement(main+"is",new XElement(main+"t",new XAttribute(XNamespace.Xml+"space","preserve"),value)));
            }))));
            Write($"xl/worksheets/sheet{i+1}.xml",new XElement(main+"worksheet",cols,data));
        }
    }
}
