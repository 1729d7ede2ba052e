/*
 * Plain data holders passed between matching, merging and export. Tables and results keep rows as
 * string arrays. A match result sorts rows into matched, main-only and secondary-only lists and
 * also keeps the paired rows.
 */
namespace ExcelMatcher;

/// <summary>Вид сопоставления ключей.</summary>
public enum MatchKind
{
    Exact,
    Partial,
    Fuzzy
}

/// <summary>Таблица, прочитанная с листа Excel.</summary>
public sealed class TableData
{
    public string FilePath { get; set; } = "";
    public string SheetName { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    public int RowCount => Rows.Count;
}

/// <summary>Пара совпавших строк A и B.</summary>
public sealed class MatchPair
{
    public string[] RowA { get; set; } = Array.Empty<string>();
    public string[] RowB { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The tests see the Russian names of the match kinds here (exact, partial, fuzzy).
    /// </summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// On a 0–100 scale: exact and partial pairs score 100, and fuzzy pairs score their similarity
    /// percentage.
    /// </summary>
    public double Score { get; set; }
    public int BCount { get; set; }
}

/// <summary>Итог сопоставления двух таблиц.</summary>
public sealed class MatchResult
{
    public List<string[]> Matches { get; set; } = new();
    public List<string[]> OnlyMain { get; set; } = new();
    public List<string[]> OnlySecondary { get; set; } = new();
    public List<MatchPair> Pairs { get; set; } = new();
}

/// <summary>Совмещённая таблица A и B.</summary>
public sealed class MergeOutput
{
    public List<string> Columns { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    /// <summary>
    /// For each B column, its index in the merged columns. For example, {0, 1, 3} means B's columns
    /// 0 and 1 were joined to existing headers and column 2 was appended.
    /// </summary>
    public int[] SecondaryColumnMap { get; set; } = Array.Empty<int>();
}
