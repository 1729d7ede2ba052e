/*
 * Matches rows of a main table against a secondary table on selected key columns, then builds
 * either a two-sided summary or a single merged table. Key cells are normalized according to
 * MatchOptions. MatchMain then produces one Candidate per main row, in row order, holding the
 * matched secondary rows with their scores, and it also returns the secondary rows left unmatched.
 * RunAll turns these candidates into matched rows, pairs and one-sided lists, while Merge uses
 * them to build a combined column layout with one output row per pair. Dedupe and KeyCoverage are
 * standalone row checks on a single table.
 */
using System.Text;

namespace ExcelMatcher;

/// <summary>Параметры сравнения таблиц.</summary>
public sealed class MatchOptions
{
    /// <summary>
    /// Per-column flags for each table. The positions of true flags become key columns, and the
    /// i-th selected main column is compared with the i-th selected secondary column, so both
    /// arrays must select the same number of columns.
    /// </summary>
    public bool[]? MainUsed { get; set; }
    public bool[]? SecondaryUsed { get; set; }

    /// <summary>
    /// When false, key cells are compared exactly as stored; when true, they pass through the
    /// normalizer chosen by ExtendedNormalize.
    /// </summary>
    public bool IgnoreCaseAndSpaces { get; set; } = true;
    /// <summary>
    /// Takes priority over Synonyms: when true, the letters-and-digits normalizer runs and the
    /// synonym table is not applied.
    /// </summary>
    public bool ExtendedNormalize { get; set; } = true;
    /// <summary>
    /// A percentage that fuzzy matching divides by 100, so 80 accepts rows whose similarity is at
    /// least 0.8.
    /// </summary>
    public int FuzzyThreshold { get; set; } = 80;
    public MatchKind Kind { get; set; } = MatchKind.Exact;

    /// <summary>Правило «любая из выбранных колонок» для нечёткого и частичного поиска.</summary>
    public bool UseOr { get; set; }

    /// <summary>
    /// Replacements applied only by the basic normalizer, in the dictionary's enumeration order.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Synonyms { get; set; }
    public CancellationToken Token { get; set; }

    /// <summary>
    /// Copies the flag arrays so that edits to the clone do not reach this instance; Synonyms stays
    /// the same dictionary reference and Token is copied as a value.
    /// </summary>
    public MatchOptions Clone()
    {
        return new MatchOptions
        {
            MainUsed = (bool[]?)MainUsed?.Clone(),
            SecondaryUsed = (bool[]?)SecondaryUsed?.Clone(),
            IgnoreCaseAndSpaces = IgnoreCaseAndSpaces,
            ExtendedNormalize = ExtendedNormalize,
            FuzzyThreshold = FuzzyThreshold,
            Kind = Kind,
            UseOr = UseOr,
            Synonyms = Synonyms,
            Token = Token
        };
    }
}

#pragma warning disable CA1416 // Совместимость платформ
public static class TableMatcher
{
    /// <summary>
    /// Turns flags into the indexes of the true entries in order, e.g. [false, true, true] gives
    /// [1, 2].
    /// </summary>
    private static List<int> KeyIndexes(bool[] used) =>
        used.Select((u, i) => (u, i)).Where(x => x.u).Select(x => x.i).ToList();

    #region Метрики

    /// <summary>
    /// Returns a similarity in [0, 1]: one minus the edit distance divided by the longer length,
    /// e.g. "кот" and "код" differ by one edit over length 3, giving about 0.667. Equal strings,
    /// including two empty ones, return 1 before the length check.
    /// </summary>
    public static double Similarity(string a, string b)
    {
        if (a == b) return 1.0;
        if (a.Length == 0 || b.Length == 0) return 0.0;
        int dist = Levenshtein(a, b);
        int max = Math.Max(a.Length, b.Length);
        return 1.0 - (double)dist / max;
    }

    /// <summary>Расстояние Левенштейна с двумя строками памяти О(n).</summary>
    private static int Levenshtein(string a, string b)
    {
        int[] prev = new int[b.Length + 1];
        int[] cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Takes the minimum of insertion (left cell), deletion (cell above) and
                // substitution or match (diagonal plus cost).
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // The swap at the end of each pass leaves the last computed row in prev; if a is empty no
        // pass runs, and the result is b.Length.
        return prev[b.Length];
    }

    #endregion

    #region Нормализация

    private static string NormalizeBase(string s, IReadOnlyDictionary<string, string>? synonyms)
    {
        string r = s;
        // Synonyms are replaced case-insensitively before spaces are removed, so a key containing
        // spaces can still match the raw cell text; each later replacement sees the output of the
        // earlier ones.
        if (synonyms is not null)
            foreach (var (k, v) in synonyms)
                r = r.Replace(k, v, StringComparison.OrdinalIgnoreCase);
        // Only spaces and tabs are dropped, while other whitespace and punctuation stay; ё is
        // folded to е after lowercasing.
        return r.Replace(" ", "").Replace("\t", "").ToLowerInvariant().Replace('ё', 'е');
    }

    /// <summary>Сравнение в смысловом ядре: только буквы и цифры, без организационно-правовой формы в начале.</summary>
    private static string NormalizeCore(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Every character that is not a letter or digit is dropped, so "ООО «Ромашка»" becomes
        // "оооромашка" before prefix removal.
        foreach (char c in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        string r = sb.ToString().Replace('ё', 'е');
        // Only the first matching prefix is cut, and only when at least two characters remain:
        // "оооромашка" becomes "ромашка", while "ооо1" stays as it is.
        foreach (string form in new[] { "ооо", "зао", "оао", "тоо", "пао" })
            if (r.StartsWith(form, StringComparison.Ordinal) && r.Length > form.Length + 1)
            {
                r = r[form.Length..];
                break;
            }
        return r;
    }

    /// <summary>Итоговое значение ключа с учётом настроек.</summary>
    private static string NormValue(string s, bool ignore, MatchOptions o)
    {
        // Without the ignore flag the raw cell is the key, so matching is case- and
        // space-sensitive.
        if (!ignore) return s;
        return o.ExtendedNormalize ? NormalizeCore(s) : NormalizeBase(s, o.Synonyms);
    }

    #endregion

    #region Сопоставление строк

    /// <summary>Части ключа строки, по порядку ключевых колонок.</summary>
    private static string[] RowParts(string[] row, List<int> keyIndexes, int take, MatchOptions o)
    {
        var parts = new string[take];
        for (int i = 0; i < take; i++)
            parts[i] = keyIndexes[i] < row.Length ? NormValue(row[keyIndexes[i]], o.IgnoreCaseAndSpaces, o) : "";
        return parts;
    }

    private static bool IsEmptyParts(string[] parts) => parts.All(string.IsNullOrEmpty);

    /// <summary>Составной ключ как одна строка.</summary>
    private static string JoinKey(string[] parts) =>
        string.Concat(parts.Select(part => $"{part.Length}:{part};"));

    /// <summary>Поколоночное сходство. orMode — достаточно любой непустой колонки.</summary>
    private static double ColumnSim(string[] a, string[] b, bool orMode)
    {
        double sum = 0;
        int n = 0;
        double best = 0;
        for (int j = 0; j < a.Length; j++)
        {
            // In AND mode, two empty cells count as a full match and one empty cell counts as
            // zero, and both enter the average; e.g. parts ["abc","x"] against ["abd","x"] average
            // 0.667 and 1 to about 0.833.
            if (a[j].Length == 0 && b[j].Length == 0 && !orMode) { sum += 1.0; n++; continue; }
            if (a[j].Length == 0 || b[j].Length == 0) { if (!orMode) { sum += 0.0; n++; } continue; }
            double s = Similarity(a[j], b[j]);
            // OR mode keeps only the best similarity among columns where both cells are non-empty,
            // and returns 0 if no column qualifies.
            if (orMode) { if (s > best) best = s; }
            else { sum += s; n++; }
        }
        return orMode ? best : (n == 0 ? 0.0 : sum / n);
    }

    /// <summary>Кандидаты из второй таблицы для каждой строки первой.</summary>
    private static List<Candidate> MatchMain(TableData main, TableData secondary, MatchOptions o,
        out List<string[]> onlySecondary)
    {
        var mainIdx = KeyIndexes(o.MainUsed!);
        var secIdx = KeyIndexes(o.SecondaryUsed!);
        // Keys pair up by position, so unequal counts cannot be compared and are rejected before
        // any work is done.
        if (mainIdx.Count != secIdx.Count)
            throw new ArgumentException("Выберите одинаковое число ключевых колонок в обеих таблицах.");

        int keyCount = mainIdx.Count;
        onlySecondary = new List<string[]>();
        // Even with no keys, the method returns one candidate per main row so that indexes stay
        // aligned, and every secondary row is reported as unmatched.
        if (keyCount == 0)
        {
            // Ключи не выбраны вовсе — совпадений нет.
            onlySecondary.AddRange(secondary.Rows);
            return main.Rows.Select(_ => new Candidate()).ToList();
        }

        var token = o.Token;
        bool orMode = o.UseOr;
        // Every branch adds exactly one candidate per main row, in row order; RunAll and Merge
        // rely on candidate i belonging to main row i.
        var candidates = new List<Candidate>(main.RowCount);

        if (o.Kind == MatchKind.Exact)
        {
            if (!orMode)
            {
                // «Все ключи совпали»: строки второй таблицы группируются по составному ключу.
                var mainHashes = new HashSet<string>(StringComparer.Ordinal);
                // Collects the complete main keys, which are used only to decide which secondary
                // rows stay unmatched; rows with any empty key part are left out.
                foreach (var row in main.Rows)
                {
                    var parts = RowParts(row, mainIdx, keyCount, o);
                    if (parts.All(part => !string.IsNullOrEmpty(part)))
                        mainHashes.Add(JoinKey(parts));
                }

                var secHashes = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
                foreach (var row in secondary.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    var parts = RowParts(row, secIdx, keyCount, o);
                    // Secondary rows with an empty key part never match; the final loop reports
                    // them as unmatched.
                    if (parts.Any(string.IsNullOrEmpty)) continue;
                    string hash = JoinKey(parts);
                    // Groups keep secondary table order, so all secondary rows sharing a key are
                    // attached to the main row in that order with a score of 100.
                    if (secHashes.TryGetValue(hash, out var list)) list.Add(row);
                    else secHashes[hash] = new List<string[]> { row };
                }

                foreach (var row in main.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    var parts = RowParts(row, mainIdx, keyCount, o);
                    if (parts.Any(string.IsNullOrEmpty))
                    {
                        candidates.Add(new Candidate());
                        continue;
                    }

                    string hash = JoinKey(parts);
                    if (secHashes.TryGetValue(hash, out var matched))
                        candidates.Add(new Candidate
                        {
                            Type = "точное",
                            BRows = matched.Select(row2 => (row2, 100.0)).ToList()
                        });
                    else
                        candidates.Add(new Candidate());
                }

                foreach (var row in secondary.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    var parts = RowParts(row, secIdx, keyCount, o);
                    if (parts.Any(string.IsNullOrEmpty) || !mainHashes.Contains(JoinKey(parts)))
                        onlySecondary.Add(row);
                }
            }
            else
            {
                // ИЛИ: добавляется строка второй таблицы, у которой хотя бы одна выбранная колонка совпала целиком.
                var mainParts = new HashSet<string>[keyCount];
                // Holds one set of distinct main values per key column; a secondary row counts as
                // matched when any of its non-empty cells appears in the set for the same column.
                for (int j = 0; j < keyCount; j++)
                    mainParts[j] = new HashSet<string>(StringComparer.Ordinal);
                foreach (var row in main.Rows)
                {
                    var parts = RowParts(row, mainIdx, keyCount, o);
                    if (IsEmptyParts(parts)) continue;
                    for (int j = 0; j < keyCount; j++)
                        if (parts[j].Length > 0) mainParts[j].Add(parts[j]);
                }

                // Maps each value to its secondary row indexes per column, so each main row finds
                // its partners by lookup instead of a scan.
                var secParts = new Dictionary<string, List<int>>[keyCount];
                for (int j = 0; j < keyCount; j++)
                    secParts[j] = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                for (int i = 0; i < secondary.Rows.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var parts = RowParts(secondary.Rows[i], secIdx, keyCount, o);
                    if (IsEmptyParts(parts)) continue;
                    for (int j = 0; j < keyCount; j++)
                    {
                        if (parts[j].Length == 0) continue;
                        string key = parts[j];
                        if (secParts[j].TryGetValue(key, out var indices)) indices.Add(i);
                        else secParts[j][key] = new List<int> { i };
                    }
                }

                foreach (var row in main.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    var parts = RowParts(row, mainIdx, keyCount, o);
                    if (IsEmptyParts(parts))
                    {
                        candidates.Add(new Candidate());
                        continue;
                    }

                    // The HashSet keeps a secondary row that matches on several columns from being
                    // attached twice, and ordering the indexes restores secondary table order.
                    var matched = new HashSet<int>();
                    for (int j = 0; j < keyCount; j++)
                    {
                        if (parts[j].Length == 0) continue;
                        if (secParts[j].TryGetValue(parts[j], out var idxList))
                            foreach (int idx in idxList) matched.Add(idx);
                    }

                    // The candidate gets its label even with no matches; RunAll decides by whether
                    // BRows is empty, so such a row still lands in the main-only list.
                    var c = new Candidate { Type = "точное" };
                    foreach (int idx in matched.OrderBy(index => index))
                        c.BRows.Add((secondary.Rows[idx], 100.0));
                    candidates.Add(c);
                }

                foreach (var row in secondary.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    var parts = RowParts(row, secIdx, keyCount, o);
                    // Rows with no key at all are reported as unmatched.
                    if (IsEmptyParts(parts)) { onlySecondary.Add(row); continue; }
                    bool added = false;
                    for (int j = 0; j < keyCount; j++)
                        if (parts[j].Length > 0 && mainParts[j].Contains(parts[j])) { added = true; break; }
                    if (!added) onlySecondary.Add(row);
                }
            }

            return candidates;
        }

        // Частичное и нечёткое: перебор всех строк второй таблицы.
        var sec = secondary.Rows.Select(row => (Row: row, Parts: RowParts(row, secIdx, keyCount, o))).ToList();
        // Secondary key parts are computed once and reused for every main row, because this path
        // compares each main row with each secondary row.
        var secondaryMatched = new bool[sec.Count];

        foreach (var row in main.Rows)
        {
            token.ThrowIfCancellationRequested();
            var mp = RowParts(row, mainIdx, keyCount, o);
            // An all-empty key never matches; in AND mode, a single empty part is enough to skip
            // the row.
            if (IsEmptyParts(mp) || (!orMode && mp.Any(string.IsNullOrEmpty)))
            {
                candidates.Add(new Candidate());
                continue;
            }

            var c = new Candidate { Type = o.Kind == MatchKind.Partial ? "частичное" : "нечёткое" };
            if (o.Kind == MatchKind.Partial)
            {
                for (int i = 0; i < sec.Count; i++)
                {
                    var s = sec[i];
                    // Partial matching means one cell contains the other, in either direction,
                    // using ordinal comparison on normalized text; every match scores 100.
                    if (orMode ? AnyColContains(mp, s.Parts) : PartsContain(mp, s.Parts))
                    {
                        secondaryMatched[i] = true;
                        c.BRows.Add((s.Row, 100.0));
                    }
                }
            }
            else
            {
                double thr = o.FuzzyThreshold / 100.0;
                for (int i = 0; i < sec.Count; i++)
                {
                    var s = sec[i];
                    // In AND mode, secondary rows with an empty part are skipped, so ColumnSim
                    // averages only filled columns here.
                    if (!orMode && s.Parts.Any(string.IsNullOrEmpty)) continue;
                    double sim = ColumnSim(mp, s.Parts, orMode);
                    if (sim < thr) continue;
                    secondaryMatched[i] = true;
                    // The score is a percentage with one decimal, e.g. a similarity of 0.8333
                    // becomes 83.3; one secondary row may be attached to several main rows.
                    c.BRows.Add((s.Row, Math.Round(sim * 100, 1)));
                }
            }
            candidates.Add(c);
        }

        // A secondary row is unmatched only if no main row picked it.
        for (int i = 0; i < sec.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            if (secondaryMatched[i]) continue;
            onlySecondary.Add(sec[i].Row);
        }

        return candidates;
    }

    /// <summary>И-правило для частичного поиска: во всех выбранных колонках есть перекрытие.</summary>
    private static bool PartsContain(string[] a, string[] b)
    {
        // Both cells must be non-empty in every column, and one must contain the other, e.g.
        // "ромашка" and "ромашкаплюс" overlap; a single empty cell fails the whole row.
        for (int j = 0; j < a.Length; j++)
        {
            if (string.IsNullOrEmpty(a[j]) || string.IsNullOrEmpty(b[j]))
                return false;
            if (!a[j].Contains(b[j], StringComparison.Ordinal) && !b[j].Contains(a[j], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>ИЛИ-правило для частичного поиска: в любой выбранной колонке есть перекрытие.</summary>
    private static bool AnyColContains(string[] a, string[] b)
    {
        // Returns true at the first column where both cells are non-empty and one contains the
        // other, and false when no column qualifies.
        for (int j = 0; j < a.Length; j++)
            if (a[j].Length > 0 && b[j].Length > 0 &&
                (a[j].Contains(b[j], StringComparison.Ordinal) || b[j].Contains(a[j], StringComparison.Ordinal)))
                return true;
        return false;
    }

    #endregion

    #region Публичные операции

    /// <summary>Сопоставление с полной сводкой по обеим таблицам.</summary>
    public static MatchResult RunAll(TableData main, TableData secondary, MatchOptions o)
    {
        var candidates = MatchMain(main, secondary, o, out var onlySecondary);
        var matches = new List<string[]>();
        var pairs = new List<MatchPair>();
        var onlyMain = new List<string[]>();

        // Bounds the loop by both counts, so neither the candidate list nor the table is indexed
        // past its end.
        int n = Math.Min(candidates.Count, main.RowCount);
        for (int i = 0; i < n; i++)
        {
            o.Token.ThrowIfCancellationRequested();
            var c = candidates[i];
            if (c.BRows.Count == 0)
            {
                onlyMain.Add(main.Rows[i]);
                continue;
            }

            // A matched main row appears once in Matches but once per secondary partner in Pairs;
            // BCount repeats the partner count, e.g. three partners give three pairs, each with
            // BCount 3.
            matches.Add(main.Rows[i]);
            foreach (var (bRow, score) in c.BRows)
                pairs.Add(new MatchPair
                {
                    RowA = main.Rows[i],
                    RowB = bRow,
                    Type = c.Type,
                    Score = score,
                    BCount = c.BRows.Count
                });
        }

        return new MatchResult { Matches = matches, Pairs = pairs, OnlyMain = onlyMain, OnlySecondary = onlySecondary };
    }

    /// <summary>Совместимость со старыми вызовами.</summary>
    public static MatchResult RunAll(TableData main, TableData secondary,
        bool[] mainUsed, bool[] secondaryUsed, bool ignore)
        => RunAll(main, secondary, new MatchOptions { MainUsed = mainUsed, SecondaryUsed = secondaryUsed, IgnoreCaseAndSpaces = ignore });

    /// <summary>Совместимость со старыми вызовами.</summary>
    public static MatchResult RunAll(TableData main, TableData secondary,
        bool[] mainUsed, bool[] secondaryUsed, bool ignore, bool partial)
        => RunAll(main, secondary, new MatchOptions
        {
            MainUsed = mainUsed,
            SecondaryUsed = secondaryUsed,
            IgnoreCaseAndSpaces = ignore,
            Kind = partial ? MatchKind.Partial : MatchKind.Exact
        });

    /// <summary>Объединение результата в одну таблицу вместо встык.</summary>
    public static MergeOutput Merge(TableData main, TableData secondary, MatchOptions o,
        bool mergeColumnsByHeader = true)
    {
        // Only matched pairs are used: the unmatched secondary rows are discarded, and main rows
        // without a match produce no output row.
        var candidates = MatchMain(main, secondary, o, out _);

        // The output layout starts with every main column in place, so main cells keep their
        // indexes; secondary columns either reuse a main column or are appended.
        var columns = new List<string>(main.Columns);
        int[] map = new int[secondary.Columns.Count];
        int[] byHeader = Enumerable.Repeat(-1, secondary.Columns.Count).ToArray();
        var usedMainColumns = new HashSet<int>();
        bool[] columnConflict = new bool[secondary.Columns.Count];
        if (mergeColumnsByHeader)
        {
            for (int j = 0; j < secondary.Columns.Count; j++)
            {
                // Each secondary column takes the first unclaimed main column whose trimmed header
                // matches case-insensitively, so two secondary columns never share one main
                // column.
                byHeader[j] = Enumerable.Range(0, main.Columns.Count)
                    .FirstOrDefault(c => !usedMainColumns.Contains(c)
                        && string.Equals(main.Columns[c].Trim(), secondary.Columns[j].Trim(),
                            StringComparison.OrdinalIgnoreCase), -1);
                if (byHeader[j] >= 0)
                    usedMainColumns.Add(byHeader[j]);
            }
        }

        // A header-matched column is marked as conflicting when any matched pair holds two
        // different non-blank values in it; one such pair is enough to give the secondary column
        // its own output column.
        for (int i = 0; i < candidates.Count && i < main.RowCount; i++)
            foreach (var (bRow, _) in candidates[i].BRows)
                for (int j = 0; j < secondary.Columns.Count; j++)
                {
                    int col = byHeader[j];
                    if (col < 0)
                        continue;
                    string left = col < main.Rows[i].Length ? main.Rows[i][col] : "";
                    string right = j < bRow.Length ? bRow[j] : "";
                    if (!string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
                        !string.Equals(left, right, StringComparison.Ordinal))
                        columnConflict[j] = true;
                }

        for (int j = 0; j < secondary.Columns.Count; j++)
        {
            // A header match without conflict shares the main column.
            if (mergeColumnsByHeader && byHeader[j] >= 0 && !columnConflict[j])
            {
                map[j] = byHeader[j];
                continue;
            }

            string header = secondary.Columns[j];
            // The "B: " prefix marks an appended secondary column when header merging is off, when
            // the header matched but conflicted, or when the name already exists in the output.
            if (!mergeColumnsByHeader || byHeader[j] >= 0 ||
                columns.Contains(header, StringComparer.OrdinalIgnoreCase))
                header = "B: " + header;

            map[j] = AddOutputColumn(header);
        }

        // A local function that appends a column with a unique name: a blank header becomes a
        // default label, and repeated names get " (2)", " (3)" and so on, e.g. a second "B: Цена"
        // becomes "B: Цена (2)". It returns the new column index.
        int AddOutputColumn(string header)
        {
            string h = string.IsNullOrWhiteSpace(header) ? "Колонка B" : header;
            string candidate = h;
            int suffix = 2;
            while (columns.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                candidate = $"{h} ({suffix++})";
            columns.Add(candidate);
            return columns.Count - 1;
        }

        var rows = new List<string[]>();
        for (int i = 0; i < candidates.Count && i < main.RowCount; i++)
        {
            o.Token.ThrowIfCancellationRequested();
            foreach (var (bRow, _) in candidates[i].BRows)
            {
                // All columns are added before this loop, so the row width is final; cells start
                // as empty strings.
                var row = new string[columns.Count];
                Array.Fill(row, "");
                for (int c = 0; c < main.Columns.Count; c++)
                    if (c < main.Rows[i].Length)
                        row[c] = main.Rows[i][c];
                for (int c = 0; c < map.Length; c++)
                {
                    string value = c < bRow.Length ? bRow[c] : "";
                    int target = map[c];
                    // In a shared column, the secondary value only fills a blank main cell, since
                    // without a conflict any two non-blank values are equal; appended columns take
                    // the secondary value directly.
                    if (byHeader[c] >= 0 && !columnConflict[c])
                    {
                        if (string.IsNullOrWhiteSpace(row[target]))
                            row[target] = value;
                    }
                    else
                        row[target] = value;
                }
                rows.Add(row);
            }
        }

        return new MergeOutput { Columns = columns, Rows = rows, SecondaryColumnMap = map };
    }

    /// <summary>Совместимость со старыми вызовами. Нечёткий поиск отключён и требует параметров.</summary>
    public static MergeOutput Merge(TableData main, TableData secondary,
        bool[] mainUsed, bool[] secondaryUsed, bool ignoreCaseAndSpaces, bool partial = false,
        bool mergeColumnsByHeader = true)
        => Merge(main, secondary, new MatchOptions
        {
            MainUsed = mainUsed,
            SecondaryUsed = secondaryUsed,
            IgnoreCaseAndSpaces = ignoreCaseAndSpaces,
            Kind = partial ? MatchKind.Partial : MatchKind.Exact
        }, mergeColumnsByHeader);

    /// <summary>Устранение полных дублей строк с сохранением первого вхождения.</summary>
    public static (TableData table, int removed) Dedupe(TableData table, bool[] used, bool ignore, MatchOptions? template = null)
    {
        // Options are cloned from the template or created with defaults, and the loop reads their
        // cancellation token.
        var o = template?.Clone() ?? new MatchOptions();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var keep = new List<string[]>();
        int removed = 0;

        foreach (var row in table.Rows)
        {
            o.Token.ThrowIfCancellationRequested();
            // The key covers every cell of the row, with null cells treated as empty, and is
            // compared ordinally, so rows that differ only in case or spacing are both kept.
            var cells = row.Select(value => value ?? "").ToArray();
            string key = JoinKey(cells);
            // HashSet.Add returns false for a key already seen, so the first occurrence is kept
            // and later ones are counted as removed.
            if (!seen.Add(key))
            {
                removed++;
                continue;
            }

            keep.Add(row);
        }

        // The result shares Columns with the input table and keeps the original row arrays.
        return (new TableData
        {
            FilePath = table.FilePath,
            SheetName = table.SheetName,
            Columns = table.Columns,
            Rows = keep
        }, removed);
    }

    /// <summary>Число строк с пустыми ключевыми колонками.</summary>
    public static (int empty, int total) KeyCoverage(TableData table, bool[] used, MatchOptions? o = null)
    {
        var idx = KeyIndexes(used);
        int empty = 0;
        foreach (var row in table.Rows)
        {
            // Without key columns, a row counts as empty only when every cell is null or empty; a
            // whitespace-only cell makes the row non-empty here.
            if (idx.Count == 0)
            {
                if (row.All(string.IsNullOrEmpty)) empty++;
                continue;
            }

            bool isEmpty = true;
            // With key columns, a row is empty when every key cell is missing, null or
            // whitespace-only; e.g. keys [0, 2] on the row ["", "x", " "] make it count as empty.
            foreach (int i in idx)
                if (i < row.Length && !string.IsNullOrWhiteSpace(row[i])) { isEmpty = false; break; }
            if (isEmpty) empty++;
        }
        return (empty, table.RowCount);
    }
    #endregion

    /// <summary>
    /// Holds one result per main row: the match label and the matched secondary rows with scores
    /// from 0 to 100.
    /// </summary>
    private sealed class Candidate
    {
        public string Type = "";
        public List<(string[] Row, double Score)> BRows = new();
    }
}
#pragma warning restore CA1416
