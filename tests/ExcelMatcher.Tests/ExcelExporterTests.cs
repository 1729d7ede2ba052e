/*
 * Round-trip tests for the Excel export. Each test runs matching, writes a workbook to a unique
 * temporary file, then reopens it with ClosedXML to check sheet names and cells. The Table helper
 * comes from TableMatcherTests through the static using. xUnit creates a new instance for each
 * test, so every test gets its own path, which Dispose deletes.
 */
using ClosedXML.Excel;
using static ExcelMatcher.Tests.TableMatcherTests;

namespace ExcelMatcher.Tests;

public sealed class ExcelExporterTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.xlsx");

    public void Dispose() => File.Delete(_path);

    private static readonly TableData Main = Table(new[] { "Код", "Название" },
        new[] { "0123", "Ромашка" }, new[] { "42", "Лютик" });

    private static readonly TableData Secondary = Table(new[] { "Код", "Цена" }, new[] { "0123", "10" });

    /// <summary>
    /// Keys on the code column only, leaving the other options at their defaults.
    /// </summary>
    private static readonly MatchOptions ByCode = new() { MainUsed = new[] { true, false }, SecondaryUsed = new[] { true, false } };

    [Fact]
    public void ExportAllWritesSixSheetsOfResults()
    {
        var result = TableMatcher.RunAll(Main, Secondary, ByCode);
        var merged = TableMatcher.Merge(Main, Secondary, ByCode);

        ExcelExporter.ExportAll(_path, Main, Secondary, result, merged);

        using var workbook = new XLWorkbook(_path);
        // Expected sheet order: merged result, A↔B pairs, matches, only in A, only in B,
        // analytics.
        Assert.Equal(new[] { "Итог (совмещено)", "Пары A↔B", "Совпадения", "Только в A", "Только в B", "Аналитика" },
            workbook.Worksheets.Select(ws => ws.Name));
        var mergedSheet = workbook.Worksheet(1);
        Assert.Equal("Цена", mergedSheet.Cell(1, 3).GetString());
        // The price text "10" is read back as a number, so numeric-looking values are written as
        // numbers.
        Assert.Equal(10.0, mergedSheet.Cell(2, 3).GetDouble());
        Assert.Equal("B: Цена", workbook.Worksheet(2).Cell(1, 7).GetString());
        Assert.Equal("Лютик", workbook.Worksheet(4).Cell(2, 2).GetString());
        // B's only row matches, so the only-in-B sheet holds a "no data" placeholder instead of
        // being left empty.
        Assert.Equal("Нет данных", workbook.Worksheet(5).Cell(2, 1).GetString());
        Assert.Equal("1", workbook.Worksheet(6).Cell(4, 2).GetString());
    }

    [Fact]
    public void ExportAllWithoutMergeFallsBackToMatchedRowsAndKeepsLeadingZerosAsText()
    {
        // Compares a table with itself and calls ExportAll without a merge output, so the first
        // sheet is filled from the matched rows under A's headers.
        var result = TableMatcher.RunAll(Main, Main, ByCode);

        ExcelExporter.ExportAll(_path, Main, Main, result);

        using var workbook = new XLWorkbook(_path);
        var mergedSheet = workbook.Worksheet(1);
        Assert.Equal("Название", mergedSheet.Cell(1, 2).GetString());
        // "0123" must stay text to keep its leading zero, while "42" on the next row becomes a
        // number.
        Assert.Equal(XLDataType.Text, mergedSheet.Cell(2, 1).DataType);
        Assert.Equal("0123", mergedSheet.Cell(2, 1).GetString());
        Assert.Equal(XLDataType.Number, mergedSheet.Cell(3, 1).DataType);
    }
}
