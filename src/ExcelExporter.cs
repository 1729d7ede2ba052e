/*
 * Builds one Excel workbook from the result of matching two tables and saves it to the given path.
 * ExportAll creates six sheets in a fixed tab order, then fills each one from the same
 * MatchResult. Pair rows are linked back to matched A rows by array reference, not by content.
 * Every data cell goes through SetCell, which stores a value as a number only when doing so keeps
 * its exact text. A sheet with no data rows gets a "Нет данных" placeholder in row 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace ExcelMatcher;

public static class ExcelExporter
{
    public static void ExportAll(
        string path, TableData main, TableData secondary, MatchResult result, MergeOutput? merged = null)
    {
        using var workbook = new XLWorkbook();

        // All sheets are added before any is filled, so the tab order in the saved file follows
        // this list whatever order the writers run in.
        var wsMerged = workbook.Worksheets.Add("Итог (совмещено)");
        var wsPairs = workbook.Worksheets.Add("Пары A↔B");
        var wsMatches = workbook.Worksheets.Add("Совпадения");
        var wsOnlyA = workbook.Worksheets.Add("Только в A");
        var wsOnlyB = workbook.Worksheets.Add("Только в B");
        var wsAna = workbook.Worksheets.Add("Аналитика");

        // Если MergeOutput не передан — собираем фоллбэк из совпадений A-строк.
        if (merged is null || merged.Rows.Count == 0)
        {
            // The fallback lays the matched A rows out under A's headers, so the merged sheet then
            // shows only A's side of each match.
            merged = new MergeOutput
            {
                Columns = main.Columns,
                Rows = result.Matches,
            };
        }

        WriteSheet(wsMerged, merged.Columns, merged.Rows);
        WritePairs(wsPairs, main, secondary, result);
        WriteMatches(wsMatches, main, result);
        WriteSheet(wsOnlyA, main.Columns, result.OnlyMain);
        WriteSheet(wsOnlyB, secondary.Columns, result.OnlySecondary);
        WriteAnalytics(wsAna, main, secondary, result);

        // The workbook is disposed by the using declaration only after SaveAs has written the
        // file.
        workbook.SaveAs(path);
    }

    private static void WriteMatches(IXLWorksheet ws, TableData main, MatchResult result)
    {
        var cols = new List<string>(main.Columns);
        // The three extra columns appear when any pairs exist. They also appear when A has no
        // columns, in which case the sheet holds only these headers.
        var hasExtras = result.Pairs.Count > 0 || main.Columns.Count == 0;
        if (hasExtras)
        {
            cols.Add("Тип");
            cols.Add("Сходство %");
            cols.Add("B-совпадений");
        }

        for (var c = 0; c < cols.Count; c++)
        {
            ws.Cell(1, c + 1).Value = cols[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
            ws.Cell(1, c + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEEFF");
        }

        var n = result.Matches.Count;
        for (var r = 0; r < n; r++)
        {
            var row = result.Matches[r];
            // Short rows are padded with empty cells, and any values past A's header count are
            // dropped.
            for (var c = 0; c < main.Columns.Count; c++)
                SetCell(ws, r + 2, c + 1, c < row.Length ? row[c] : "");

            if (hasExtras)
            {
                // `==` on string arrays compares references, so a pair counts only if it holds the
                // very same array as this Matches entry. Each match row scans every pair, so the
                // cost grows as Matches × Pairs.
                var ms = result.Pairs.Where(p => p.RowA == row).ToList();
                var type = ms.FirstOrDefault()?.Type ?? "";
                // The type comes from the first pair but the score is the best of all pairs. For
                // example, scores 72.5 and 88 show 88, and only when that first pair is
                // "нечёткое".
                var score = ms.Count == 0 ? 0 : ms.Max(p => p.Score);
                var bCount = ms.Count;
                SetCell(ws, r + 2, main.Columns.Count + 1, type);
                SetCell(ws, r + 2, main.Columns.Count + 2,
                    type == "нечёткое" ? score.ToString("0.#", CultureInfo.InvariantCulture) : "");
                SetCell(ws, r + 2, main.Columns.Count + 3,
                    bCount == 0 ? "" : bCount.ToString(CultureInfo.InvariantCulture));
            }
        }

        ws.Columns().AdjustToContents();
        // The placeholder is written after column sizing, so its width is not taken into account.
        if (n == 0)
            ws.Row(2).Cell(1).Value = "Нет данных";
    }

    private static void WritePairs(IXLWorksheet ws, TableData main, TableData secondary, MatchResult result)
    {
        var headers = new List<string>();
        foreach (var h in main.Columns) headers.Add("A: " + h);
        headers.Add("Тип");
        headers.Add("Сходство %");
        headers.Add("B-совпадений");
        foreach (var h in secondary.Columns) headers.Add("B: " + h);
        for (var c = 0; c < headers.Count; c++)
        {
            ws.Cell(1, c + 1).Value = headers[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
            ws.Cell(1, c + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEEFF");
        }

        var nA = main.Columns.Count;
        var nB = secondary.Columns.Count;
        for (var r = 0; r < result.Pairs.Count; r++)
        {
            var p = result.Pairs[r];
            var rowA = p.RowA;
            var rowB = p.RowB;
            // A's values fill columns 1..nA, the info columns take nA+1..nA+3, and B starts at
            // nA+4. With nA = 2, B's first value lands in column 6.
            for (var c = 0; c < nA; c++) SetCell(ws, r + 2, c + 1, c < rowA.Length ? rowA[c] : "");
            SetCell(ws, r + 2, nA + 1, p.Type);
            SetCell(ws, r + 2, nA + 2,
                p.Type == "нечёткое" ? p.Score.ToString("0.#", CultureInfo.InvariantCulture) : "");
            SetCell(ws, r + 2, nA + 3, p.BCount == 0 ? "" : p.BCount.ToString(CultureInfo.InvariantCulture));
            for (var c = 0; c < nB; c++) SetCell(ws, r + 2, nA + 3 + c + 1, c < rowB.Length ? rowB[c] : "");
        }

        ws.Columns().AdjustToContents();
        if (result.Pairs.Count == 0)
            ws.Row(2).Cell(1).Value = "Нет данных";
    }

    private static void WriteAnalytics(IXLWorksheet ws, TableData main, TableData secondary, MatchResult result)
    {
        ws.Cell(1, 1).Value = "Показатель";
        ws.Cell(1, 2).Value = "Значение";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 2).Style.Font.Bold = true;
        var r = 2;

        // The local function captures r and advances it, so the order of the calls below sets the
        // row order. Values are written as invariant-culture text, so an average of 1.5 shows as
        // "1.5" and is stored as a string, not a number.
        void Row(string name, object value)
        {
            ws.Cell(r, 1).Value = name;
            ws.Cell(r, 2).Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            r++;
        }

        Row("Всего в A", main.RowCount);
        Row("Всего в B", secondary.RowCount);
        Row("Совпадений (строк A)", result.Matches.Count);
        Row("Только в A", result.OnlyMain.Count);
        Row("Только в B", result.OnlySecondary.Count);
        Row("Пар A↔B", result.Pairs.Count);
        var exact = result.Pairs.Count(p => p.Type == "точное");
        var partial = result.Pairs.Count(p => p.Type == "частичное");
        var fuzzy = result.Pairs.Count(p => p.Type == "нечёткое");
        Row("Из них точных", exact);
        Row("Из них частичных", partial);
        Row("Из них нечётких", fuzzy);
        // Pairs are grouped per A row array and the first pair's BCount is taken once per row. For
        // example, rows with BCount 3 and 1 give an average of 2 and a maximum of 3.
        var bCounts = result.Pairs.GroupBy(p => p.RowA).Select(g => g.First().BCount).ToList();
        var avg = bCounts.Count == 0 ? 0.0 : Math.Round(bCounts.Average(), 2);
        var max = bCounts.Count == 0 ? 0 : bCounts.Max();
        Row("Среднее B-совпадений (N→M)", avg);
        Row("Максимум B-совпадений (N→M)", max);

        ws.Columns().AdjustToContents();
    }

    private static void WriteSheet(IXLWorksheet ws, List<string> columns, List<string[]> rows)
    {
        var cols = columns.Count;
        for (var c = 0; c < cols; c++)
        {
            ws.Cell(1, c + 1).Value = columns[c];
            ws.Cell(1, c + 1).Style.Font.Bold = true;
            ws.Cell(1, c + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEEFF");
        }

        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            // Values past the header count are dropped, and short rows leave their trailing cells
            // empty.
            for (var c = 0; c < row.Length && c < cols; c++)
                SetCell(ws, r + 2, c + 1, row[c]);
        }

        ws.Columns().AdjustToContents();
        if (rows.Count == 0)
        {
            ws.Row(2).Cell(1).Value = "Нет данных";
        }
    }

    private static void SetCell(IXLWorksheet ws, int row, int col, string value)
    {
        var cell = ws.Cell(row, col);
        // The round-trip check keeps text whose numeric form would change it. "12" becomes the
        // number 12, but "007", "1.50" and "1e5" stay text because 7, 1.5 and 100000 print
        // differently. "1,5" fails the invariant parse and also stays text.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num) &&
            num.ToString(CultureInfo.InvariantCulture) == value)
        {
            cell.Value = num;
        }
        else
        {
            cell.Value = value;
        }
    }
}
