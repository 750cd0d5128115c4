/*
 * Checks two helpers nested in SpecsEditorForm. JsonHelper turns a product catalogue list into
 * JSON and back. CsvXlsxHelper.ParseXlsxSheets reads an .xlsx file, which the test builds itself
 * from raw XML zip entries so that each layout case is under its control.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using SolneRix.UI;
using Xunit;

namespace Loader.Tests
{
    public class SpecsTests
    {
        [Fact]
        public void CatalogueJsonRoundTripsAndCountsAsAnArray()
        {
            // The first item has quotes and a newline, which the serializer must escape. The
            // second keeps IsFixed at its default and has zero weight.
            var list = new List<SpecsEditorForm.ProductItem>
            {
                new SpecsEditorForm.ProductItem { Name = "红枣 \"特级\"", Keywords = "红枣,大枣", WeightGrams = 500, Unit = "袋", IsFixed = true, Note = "a\nb" },
                new SpecsEditorForm.ProductItem { Name = "样品", Keywords = "样品", WeightGrams = 0, Unit = "件" }
            };
            string json = SpecsEditorForm.JsonHelper.Serialize(list);
            var back = SpecsEditorForm.JsonHelper.ParseList(json);
            Assert.Equal(2, back.Count);
            Assert.Equal("红枣 \"特级\"", back[0].Name);
            Assert.Equal("红枣,大枣", back[0].Keywords);
            Assert.Equal(500, back[0].WeightGrams);
            Assert.True(back[0].IsFixed);
            Assert.Equal("a\nb", back[0].Note);
            Assert.False(back[1].IsFixed);
            // The output is a plain JSON array, so a standard serializer reads it as two elements.
            Assert.Equal(2, new JavaScriptSerializer().Deserialize<ArrayList>(json).Count);
            // A JSON object instead of an array gives an empty list, not an exception.
            Assert.Empty(SpecsEditorForm.JsonHelper.ParseList("{}"));
        }

        [Fact]
        public void XlsxReaderTakesFirstSheetWithDataKeepingColumns()
        {
            string path = Path.Combine(Path.GetTempPath(), "specs-test-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The empty sheet is listed first and maps through rId2 to sheet2.xml. The real
                // sheet maps through rId1 to sheet1.xml, so the reader has to follow the
                // relationships and skip sheets without data.
                Add(zip, "xl/workbook.xml", "<workbook xmlns=\"" + ns + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                    + "<sheet name=\"空\" sheetId=\"1\" r:id=\"rId2\"/><sheet name=\"价格\" sheetId=\"2\" r:id=\"rId1\"/></sheets></workbook>");
                Add(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"worksheets/sheet2.xml\"/></Relationships>");
                // Shared string 1 is split into two rich-text runs, and the reader joins them into
                // "首重".
                Add(zip, "xl/sharedStrings.xml", "<sst xmlns=\"" + ns + "\"><si><t>省份</t></si><si><r><t>首</t></r><r><t>重</t></r></si><si><t>江苏</t></si></sst>");
                Add(zip, "xl/worksheets/sheet2.xml", "<worksheet xmlns=\"" + ns + "\"><sheetData/></worksheet>");
                // Row 1 is empty, so row 2 becomes the header. Column C is absent in both rows,
                // and cells are placed by their reference, giving an empty string in that
                // position.
                Add(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + ns + "\"><sheetData>"
                    + "<row r=\"1\"/>"
                    + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>0</v></c><c r=\"B2\" t=\"inlineStr\"><is><t>1kg</t></is></c><c r=\"D2\" t=\"s\"><v>1</v></c></row>"
                    + "<row r=\"3\"><c r=\"A3\" t=\"s\"><v>2</v></c><c r=\"B3\"><v>4.5</v></c><c r=\"D3\"><v>6</v></c></row>"
                    + "</sheetData></worksheet>");
            }
            List<string> headers;
            List<string[]> rows;
            SpecsEditorForm.CsvXlsxHelper.ParseXlsxSheets(path, out headers, out rows);
            File.Delete(path);
            // A2 is shared string 0, B2 is inline text, C2 is missing and gives "", and D2 is
            // shared string 1.
            Assert.Equal(new[] { "省份", "1kg", "", "首重" }, headers);
            Assert.Single(rows);
            // B3 and D3 have no type, so their numbers come back as their text "4.5" and "6".
            Assert.Equal(new[] { "江苏", "4.5", "", "6" }, rows[0]);
        }

        private static void Add(ZipArchive zip, string name, string xml)
        {
            // The encoding is UTF-8 without a byte-order mark.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }
    }
}
