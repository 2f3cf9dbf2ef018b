namespace TorbeRex.DalvoNex;

/// <summary>How many new month files a run wrote, kept, and pruned, and how many requests it made.</summary>
public sealed record ArchiveResult(int Written, int Kept, int Removed, int Requests);

/// <summary>
/// The local mirror of monthly-bounded datasets. A month is fetched with two date filters and kept
/// as its own file under .torberex/clay/{rut}/{dataset}/ so a re-run fetches only the months it does
/// not have, stays idempotent, and is resumable after a crash. The last <c>liveMonths</c> calendar
/// months are cleared every run, so the live window is never frozen.
/// </summary>
public static class ClayArchive
{
    public static string Folder(string projectFolder) => Path.Combine(projectFolder, ".torberex", "clay");

    /// <summary>First month of the live window: <c>liveMonths</c> calendar months ending at <c>today</c>.</summary>
    public static DateOnly FirstLiveMonth(DateOnly today, int liveMonths)
        => new DateOnly(today.Year, today.Month, 1).AddMonths(-(Math.Max(1, liveMonths) - 1));

    /// <summary>Every month from the one <paramref name="from"/> falls in up to, not including, <paramref name="untilExclusive"/>.</summary>
    public static IEnumerable<DateOnly> Months(DateOnly from, DateOnly untilExclusive)
    {
        // The start is moved back to the 1st, so a mid-month from still includes its own month.
        var month = new DateOnly(from.Year, from.Month, 1);
        while (month < untilExclusive) { yield return month; month = month.AddMonths(1); }
    }

    /// <summary>
    /// A dataset with slashes becomes nested folders, one per bank account for per-account series.
    /// </summary>
    public static string MonthFile(string projectFolder, string rut, string dataset, DateOnly month)
        => Path.Combine([Folder(projectFolder), rut, .. dataset.Split('/'), $"{month:yyyy-MM}.json"]);

    private static string Date(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Brings the archive up to date for each company. Months outside the live window are skipped
    /// when already on disk. <paramref name="rebuild"/> refetches everything.
    /// </summary>
    public static async Task<ArchiveResult> SyncAsync(
        ClayClient client, string projectFolder, IReadOnlyList<string> companies,
        IEnumerable<ClayTable> tables, DateOnly from, DateOnly today, int liveMonths,
        bool rebuild = false, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        int written = 0, kept = 0, removed = 0;
        // The request count is taken as a difference, so only this run's requests are reported.
        int before = client.Requests;
        // With today 2024-05-17 and liveMonths 3 this is 2024-03-01. A liveMonths of zero or less
        // counts as 1, so the current month is always live.
        var firstLive = FirstLiveMonth(today, liveMonths);

        // The live window is reset rather than refetched. Pruned months become ordinary archived
        // months once they leave the window, and the next sync writes them then.
        var specs = tables.SelectMany(t => t.Monthly).DistinctBy(m => m.Dataset).ToList();
        foreach (var rut in companies)
        {
            // Per-account datasets (the bank-statement tables) have the account on the path, so each
            // company has several series instead of one. The accounts are fetched once per company,
            // and only when a table asks for them.
            List<string>? accounts = null;
            foreach (var spec in specs)
            {
                var sets = new List<(string Dataset, Dictionary<string, string> Query)>();
                if (spec.PerBankAccount)
                {
                    // The accounts are fetched at most once per company.
                    accounts ??= await client.BankAccountsAsync(rut, ct).ConfigureAwait(false);
                    sets.AddRange(accounts.Select(a => (spec.Dataset + "/" + a, new Dictionary<string, string> { ["account_number"] = a })));
                }
                else sets.Add((spec.Dataset, new Dictionary<string, string>()));

                foreach (var (dataset, query) in sets)
                {
                    // Only files whose name parses as a month at or after firstLive are deleted,
                    // so archived months and other files stay.
                    var firstLiveDir = Path.GetDirectoryName(MonthFile(projectFolder, rut, dataset, firstLive))!;
                    if (Directory.Exists(firstLiveDir))
                        foreach (var file in Directory.GetFiles(firstLiveDir, "*.json"))
                            if (DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file) + "-01", "yyyy-MM-dd", out var m) && m >= firstLive)
                            { File.Delete(file); removed++; }

                    // Only months before the live window are fetched, so live months stay absent
                    // on disk after a run. A rebuild refetches every archived month and overwrites
                    // it.
                    var pending = Months(from, firstLive).Where(m => rebuild || !File.Exists(MonthFile(projectFolder, rut, dataset, m))).ToList();
                    kept += Months(from, firstLive).Count() - pending.Count;

                    foreach (var month in pending)
                    {
                        // Months already written before a cancellation stay on disk.
                        ct.ThrowIfCancellationRequested();
                        progress?.Report($"{rut}: {dataset} {month:yyyy-MM}");
                        // The to-date is the month's last day, for example 2024-02-01 gives
                        // 2024-02-29. Copying the query keeps the account filter shared by every
                        // month unchanged.
                        var q = new Dictionary<string, string>(query) { ["company_rut"] = rut, [spec.FromName] = Date(month), [spec.ToName] = Date(month.AddMonths(1).AddDays(-1)) };
                        var rows = await client.ItemsAsync(spec.Path, q, 500, ct).ConfigureAwait(false);

                        var file = MonthFile(projectFolder, rut, dataset, month);
                        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                        // Writing to a temp file and then moving it means a month file exists only
                        // once it is complete. The existence check for pending months relies on
                        // this to resume after a crash.
                        var tmp = file + ".tmp";
                        await File.WriteAllBytesAsync(tmp, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(rows), ct).ConfigureAwait(false);
                        File.Move(tmp, file, overwrite: true);
                        written++;
                    }
                }
            }
        }
        return new ArchiveResult(written, kept, removed, client.Requests - before);
    }

    /// <summary>Per dataset, the months on disk: first, last, count.</summary>
    public static IReadOnlyList<(string Company, string Dataset, int Months, string? First, string? Last)> Summary(string projectFolder)
    {
        var root = Folder(projectFolder);
        var rows = new List<(string, string, int, string?, string?)>();
        if (!Directory.Exists(root)) return rows;
        foreach (var company in Directory.GetDirectories(root))
            foreach (var dir in Directory.GetFiles(company, "*.json", SearchOption.AllDirectories).GroupBy(f => Path.GetDirectoryName(f)))
            {
                var months = dir.Select(f => Path.GetFileNameWithoutExtension(f)).Order().ToList();    // "yyyy-MM", so lexicographic == chronological
                // Gives the dataset name in the same form MonthFile uses.
                rows.Add((Path.GetFileName(company), Path.GetRelativePath(company, dir.Key!).Replace('\\', '/'), months.Count, months.FirstOrDefault(), months.LastOrDefault()));
            }
        return rows;
    }
}
