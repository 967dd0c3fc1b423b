/*
 * Round-trips a workbook through ReferenceExcel.Save and reads it back with ExcelDataReader. It
 * checks sheet names and their order, that header rows and the second sheet stay text, and which
 * data cells of the first sheet come back as numbers.
 */
using ExcelDataReader;

namespace IntegratedManagement.Client.Tests;

public class ReferenceExcelTests
{
    [Fact]
    public void Save_writes_sheets_that_read_back_with_the_same_cells_and_numbers_in_the_first_sheets_data()
    {
        // A GUID-named file in the temp folder keeps parallel runs apart, and the finally block
        // deletes it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ReferenceExcel.Ext);
        try
        {
            ReferenceExcel.Save(path,
            [
                ("Orders", new[] { new[] { "Name", "Code", "Amount" }, new[] { " Tea ", "007", "1,234.50" }, new[] { "Rice", "8", "n/a" } }),
                ("Notes", new[] { new[] { "Text", "1", "2.5" } })
            ]);

            var sheets = new List<(string Name, List<object[]> Rows)>();
            using (var stream = File.OpenRead(path))
            using (var reader = ExcelReaderFactory.CreateOpenXmlReader(stream))
            {
                // Each pass reads one worksheet to its end. NextResult moves to the next sheet and
                // returns false after the last one, so every sheet is collected in workbook order.
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue).ToArray());
                    sheets.Add((reader.Name, rows));
                } while (reader.NextResult());
            }

            Assert.Equal(["Orders", "Notes"], sheets.Select(sheet => sheet.Name));
            var orders = sheets[0].Rows;
            Assert.Equal(new object[] { "Name", "Code", "Amount" }, orders[0]);
            // Only data rows of the first sheet, from the third column on, become numbers.
            Assert.Equal(new object[] { " Tea ", "007", 1234.5 }, orders[1]);
            // "n/a" does not parse, so it stays text, and "8" stays text because it sits in the
            // second column.
            Assert.Equal(new object[] { "Rice", "8", "n/a" }, orders[2]);
            // Text that would parse, such as "2.5", stays text outside the first sheet.
            Assert.Equal(new object[] { "Text", "1", "2.5" }, sheets[1].Rows.Single());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
