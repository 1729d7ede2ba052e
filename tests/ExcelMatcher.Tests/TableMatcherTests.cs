/*
 * Unit tests for TableMatcher: the three match kinds, AND versus OR over key columns, synonyms,
 * errors, merging, deduplication, key coverage and similarity. Options uses one flag array for
 * both sides, so key columns pair up by position. The shared Main and Secondary tables differ only
 * in the name column, so normalisation alone decides their single match.
 */
namespace ExcelMatcher.Tests;

public sealed class TableMatcherTests
{
    internal static TableData Table(string[] columns, params string[][] rows) =>
        new() { SheetName = "Лист1", Columns = columns.ToList(), Rows = rows.ToList() };

    private static MatchOptions Options(MatchKind kind, bool[] used, bool useOr = false) =>
        new() { Kind = kind, MainUsed = used, SecondaryUsed = used, UseOr = useOr };

    /// <summary>
    /// The third name is a single space, which should count as blank and must not match Secondary's
    /// empty name.
    /// </summary>
    private static readonly TableData Main = Table(new[] { "Код", "Название" },
        new[] { "1", "ООО Ромашка" }, new[] { "2", "Лютик" }, new[] { "3", " " });

    private static readonly TableData Secondary = Table(new[] { "Код", "Название" },
        new[] { "7", "ромашка" }, new[] { "8", "Василёк" }, new[] { "9", "" });

    private static readonly bool[] ByName = { false, true };

    [Fact]
    public void ExactMatchNormalisesKeysAndSortsRowsIntoMatchesAndOnlyLists()
    {
        var result = TableMatcher.RunAll(Main, Secondary, Options(MatchKind.Exact, ByName));

        // "ООО Ромашка" equals "ромашка" only if normalisation drops case and the leading prefix.
        Assert.Equal(new[] { Main.Rows[0] }, result.Matches);
        var pair = Assert.Single(result.Pairs);
        Assert.Same(Secondary.Rows[0], pair.RowB);
        Assert.Equal(("точное", 100.0, 1), (pair.Type, pair.Score, pair.BCount));
        Assert.Equal(new[] { Main.Rows[1], Main.Rows[2] }, result.OnlyMain);
        Assert.Equal(new[] { Secondary.Rows[1], Secondary.Rows[2] }, result.OnlySecondary);
    }

    [Fact]
    public void OlderRunAllOverloadsPassIgnoreAndPartialOn()
    {
        var main = Table(new[] { "Название" }, new[] { "Ромашка" });
        var secondary = Table(new[] { "Название" }, new[] { "ромашка плюс" });
        bool[] used = { true };

        // "Ромашка" is contained in "ромашка плюс" only when case is ignored, so a pair needs both
        // the third (ignore) and fourth (partial) arguments set.
        Assert.Empty(TableMatcher.RunAll(main, secondary, used, used, true).Pairs);
        Assert.Single(TableMatcher.RunAll(main, secondary, used, used, true, true).Pairs);
        Assert.Empty(TableMatcher.RunAll(main, secondary, used, used, false, true).Pairs);
    }

    [Fact]
    public void PartialMatchFindsSubstringEitherWay()
    {
        var main = Table(new[] { "Название" }, new[] { "Ромашка" }, new[] { "Садовая ромашка белая" });
        var secondary = Table(new[] { "Название" }, new[] { "ромашка белая" }, new[] { "Лютик" });

        var result = TableMatcher.RunAll(main, secondary, Options(MatchKind.Partial, new[] { true }));

        // Containment works both ways: "Ромашка" lies inside "ромашка белая", which lies inside
        // "Садовая ромашка белая", so both A rows pair with the same B row.
        Assert.Equal(main.Rows, result.Matches);
        Assert.All(result.Pairs, p => Assert.Equal(("частичное", 100.0), (p.Type, p.Score)));
        Assert.Equal(new[] { secondary.Rows[1] }, result.OnlySecondary);
    }

    [Fact]
    public void FuzzyMatchScoresBySimilarityAndThresholdIsInclusive()
    {
        var main = Table(new[] { "Название" }, new[] { "abcd" });
        var secondary = Table(new[] { "Название" }, new[] { "abce" }, new[] { "wxyz" });
        var options = Options(MatchKind.Fuzzy, new[] { true });
        options.FuzzyThreshold = 75;

        var result = TableMatcher.RunAll(main, secondary, options);

        var pair = Assert.Single(result.Pairs);
        // "abcd" and "abce" differ by one edit in four characters: 1 − 1/4 = 0.75, reported as 75.
        // At threshold 76 the pair disappears, so a score equal to the threshold passes.
        Assert.Equal(("нечёткое", 75.0, 1), (pair.Type, pair.Score, pair.BCount));
        Assert.Equal(new[] { secondary.Rows[1] }, result.OnlySecondary);

        options.FuzzyThreshold = 76;
        Assert.Empty(TableMatcher.RunAll(main, secondary, options).Pairs);
    }

    [Theory]
    [InlineData(MatchKind.Exact)]
    [InlineData(MatchKind.Partial)]
    [InlineData(MatchKind.Fuzzy)]
    public void AndNeedsEveryKeyColumnWhileOrNeedsAny(MatchKind kind)
    {
        var main = Table(new[] { "ИНН", "Название" }, new[] { "7701", "Ромашка" });
        var secondary = Table(new[] { "ИНН", "Название" }, new[] { "7701", "Лютик" });
        bool[] both = { true, true };

        // The codes agree but the names differ, so AND rejects the row for every kind while OR
        // accepts it on the code alone.
        Assert.Empty(TableMatcher.RunAll(main, secondary, Options(kind, both)).Matches);
        Assert.Single(TableMatcher.RunAll(main, secondary, Options(kind, both, useOr: true)).Matches);
    }

    [Fact]
    public void SynonymsApplyOnlyWithBasicNormalisation()
    {
        var main = Table(new[] { "Название" }, new[] { "Acme Ltd" });
        var secondary = Table(new[] { "Название" }, new[] { "acme limited" });
        var options = Options(MatchKind.Exact, new[] { true });
        options.Synonyms = new Dictionary<string, string> { ["ltd"] = "Limited" };

        // Under the default extended normalisation the synonym has no effect. With basic
        // normalisation "Ltd" maps to "Limited", ignoring case on both sides.
        Assert.Empty(TableMatcher.RunAll(main, secondary, options).Matches);
        options.ExtendedNormalize = false;
        Assert.Single(TableMatcher.RunAll(main, secondary, options).Matches);
    }

    [Fact]
    public void BadKeysAndCancellationThrow()
    {
        var unequal = new MatchOptions { MainUsed = new[] { true, true }, SecondaryUsed = new[] { false, true } };
        // Two key columns on A against one on B cannot be paired by position, so RunAll rejects
        // them.
        Assert.Throws<ArgumentException>(() => TableMatcher.RunAll(Main, Secondary, unequal));

        var cancelled = Options(MatchKind.Exact, ByName);
        cancelled.Token = new CancellationToken(true);
        Assert.ThrowsAny<OperationCanceledException>(() => TableMatcher.RunAll(Main, Secondary, cancelled));
    }

    [Fact]
    public void MergeJoinsMatchedRowsAndFillsOnlyBlankMainCells()
    {
        var main = Table(new[] { "Код", "Город", "Телефон" },
            new[] { "1", "", "111" }, new[] { "2", "Тверь", "" });
        var secondary = Table(new[] { "код", "Город", "Цена" },
            new[] { "1", "Москва", "10" }, new[] { "2", "", "20" });
        bool[] used = { true, false, false };

        var merged = TableMatcher.Merge(main, secondary, Options(MatchKind.Exact, used));

        Assert.Equal(new[] { "Код", "Город", "Телефон", "Цена" }, merged.Columns);
        // A's blank city takes "Москва" from B, while "Тверь" is kept; B's "код" joins A's "Код"
        // regardless of case, and "Цена" is appended.
        Assert.Equal(new[] { new[] { "1", "Москва", "111", "10" }, new[] { "2", "Тверь", "", "20" } }, merged.Rows);
        Assert.Equal(new[] { 0, 1, 3 }, merged.SecondaryColumnMap);
    }

    [Fact]
    public void MergeGivesConflictingOrUnmergedColumnsTheirOwnBColumn()
    {
        var main = Table(new[] { "Код", "Город" }, new[] { "1", "Тверь" });
        var secondary = Table(new[] { "Код", "Город" }, new[] { "1", "Москва" });
        bool[] used = { true, false };

        var merged = TableMatcher.Merge(main, secondary, Options(MatchKind.Exact, used));
        // A and B both fill the city with different values, so B's value gets its own "B: " column
        // instead of overwriting A's.
        Assert.Equal(new[] { "Код", "Город", "B: Город" }, merged.Columns);
        Assert.Equal(new[] { "1", "Тверь", "Москва" }, Assert.Single(merged.Rows));

        var unmerged = TableMatcher.Merge(main, secondary, used, used, true, mergeColumnsByHeader: false);
        Assert.Equal(new[] { "Код", "Город", "B: Код", "B: Город" }, unmerged.Columns);
    }

    [Fact]
    public void DedupeKeepsFirstOfEachFullRow()
    {
        var table = Table(new[] { "Код", "Название" },
            new[] { "1", "Ромашка" }, new[] { "1", "Ромашка" }, new[] { "1", "ромашка" });

        // Only the identical second row is removed; "ромашка" differs in case and is kept, and the
        // sheet name carries over.
        var (deduped, removed) = TableMatcher.Dedupe(table, new[] { true, false }, true);

        Assert.Equal(1, removed);
        Assert.Equal(new[] { table.Rows[0], table.Rows[2] }, deduped.Rows);
        Assert.Equal("Лист1", deduped.SheetName);
    }

    [Fact]
    public void KeyCoverageCountsRowsWithBlankKeys()
    {
        var table = Table(new[] { "Код", "Название" },
            new[] { "1", "" }, new[] { " ", "Лютик" }, new[] { "", "" }, new[] { "" });

        // With "Код" as key, three rows have a blank key (a single space counts as blank). With no
        // key column selected the count is 2, which equals the number of rows with every cell
        // blank.
        Assert.Equal((3, 4), TableMatcher.KeyCoverage(table, new[] { true, false }));
        Assert.Equal((2, 4), TableMatcher.KeyCoverage(table, new[] { false, false }));
    }

    [Fact]
    public void SimilarityIsOneMinusLevenshteinOverLongerLength()
    {
        // kitten→sitting takes three edits over seven characters: 1 − 3/7 ≈ 0.571. Two empty
        // strings are identical, and one empty side gives 0.
        Assert.Equal(1 - 3.0 / 7, TableMatcher.Similarity("kitten", "sitting"), 9);
        Assert.Equal(1.0, TableMatcher.Similarity("", ""));
        Assert.Equal(0.0, TableMatcher.Similarity("abc", ""));
    }
}
