/*
 * Builds two small in-memory tables, matches and merges them, writes everything to an Excel
 * workbook and prints the output path and the match counts. The workbook path is the first
 * command-line argument, or result.xlsx if none is given. RunAll and Merge each receive the same
 * tables and options separately, and ExportAll takes both of their outputs.
 */
namespace ExcelMatcher.Example;

/// <summary>Пример: сравнение и совмещение двух небольших таблиц с выгрузкой в Excel.</summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : "result.xlsx";

        var main = new TableData
        {
            SheetName = "A",
            Columns = new() { "Компания", "Город" },
            Rows = new()
            {
                new[] { "ООО Ромашка", "Москва" },
                new[] { "Лютик", "" },
                new[] { "Одуванчик", "Казань" }
            }
        };
        var secondary = new TableData
        {
            SheetName = "B",
            Columns = new() { "Название", "Город", "Телефон" },
            Rows = new()
            {
                new[] { "Ромашко", "Москва", "111-11-11" },
                new[] { "Лютик", "Тверь", "222-22-22" },
                new[] { "Василёк", "Омск", "333-33-33" }
            }
        };

        // Only the first column of each table is a key, so city and phone do not affect matching.
        // The threshold uses the same 0–100 scale as pair scores.
        var options = new MatchOptions
        {
            Kind = MatchKind.Fuzzy,
            FuzzyThreshold = 80,
            MainUsed = new[] { true, false },
            SecondaryUsed = new[] { true, false, false }
        };

        MatchResult result = TableMatcher.RunAll(main, secondary, options);
        MergeOutput merged = TableMatcher.Merge(main, secondary, options);
        ExcelExporter.ExportAll(path, main, secondary, result, merged);

        Console.WriteLine($"Записано: {Path.GetFullPath(path)}");
        Console.WriteLine($"Совпадений: {result.Matches.Count}, пар: {result.Pairs.Count}, " +
            $"только в A: {result.OnlyMain.Count}, только в B: {result.OnlySecondary.Count}");
    }
}
