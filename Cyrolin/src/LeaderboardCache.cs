/*
 * Caches leaderboard pages by board index and optional class, each with its own reload time. Load
 * fetches one page through the fetch delegate and stores either its rows or an error with a
 * growing retry wait; Busy allows one fetch at a time. RefreshAll reloads the catalog when it is
 * due, then ScanNext loads the due listed boards one by one, each started from the last load's
 * callback. Cancel raises a generation count that every callback checks. The overall ranking is
 * built on demand and dropped when a board loads or the catalog's ids change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

/// <summary>
/// The leaderboards of the game's website, fetched one at a time and kept for 15 minutes.
/// The catalog comes from {base}/actions.php?action=leaderboards&amp;format=json as
/// {"boards":[{"id","name","listed"}]}; a board from the same address with &amp;by={id} (and
/// &amp;class={class} for class pages) as {"published":unix seconds|null,"not_published":bool,
/// "rows":[{"rank","name","class","value","rebirth","step","reached_at","league","week"}]}.
/// A failed load waits before it is tried again, longer after each failure.
/// The overall ranking gives 3, 2 and 1 points for the top three of every shown board.
/// </summary>
public sealed class LeaderboardCache
{
    /// <summary>
    /// Both the wait after a successful load, for the catalog and for every board, and the upper
    /// limit of the growing retry wait.
    /// </summary>
    private const double REFRESH_SECONDS = 15 * 60;
    private const double FIRST_RETRY_SECONDS = 30;
    private const string LIVE_BASE = "https://game.example";

    /// <summary>Class names of the class pages.</summary>
    public static readonly string[] Classes = ClassesCatalog.Names;

    public sealed class Board
    {
        public string Id;
        public string Name;
        public bool Listed;
    }

    public sealed class Row
    {
        public int Rank;
        public string Name;
        public string Class;
        public long Value;
        public long Rebirth;
        /// <summary>
        /// Firsts, Seconds and Thirds are counted only for overall ranking rows; pages read from
        /// the server leave them at zero.
        /// </summary>
        public int Firsts;
        public int Seconds;
        public int Thirds;
        public string Step;
        public string ReachedAt;
        public string League;
        public string Week;
    }

    public sealed class Page
    {
        public readonly List<Row> Rows = new List<Row>();
        public DateTimeOffset? Published;
        public bool NotPublished;
    }

    /// <summary>What is known of one board page: its rows, or why they could not be had.</summary>
    public sealed class Entry
    {
        public Page Page;
        public string Error;
        /// <summary>
        /// Clock time before which the page should not load again; a new entry starts at zero, so
        /// it is due at once.
        /// </summary>
        internal double NextAt;
        /// <summary>
        /// Failures in a row, reset by a successful load; RetrySeconds turns it into the next wait.
        /// </summary>
        internal int Failures;
    }

    private readonly Func<double> clock;
    private readonly Action<string, Action<string, string>> fetch;
    private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    private double catalogNextAt;
    /// <summary>
    /// Captured by each fetch and compared in its callback; Cancel raises it so that answers still
    /// on their way are ignored.
    /// </summary>
    private int generation;
    private string activeClass;
    private Action scanChanged;
    private Page overall;

    public string BaseUrl { get; }
    public List<Board> Catalog { get; } = new List<Board>();
    public string CatalogError { get; private set; }
    /// <summary>A load is under way.</summary>
    public bool Busy { get; private set; }
    /// <summary>RefreshAll is going through the catalog and the stale boards.</summary>
    public bool Scanning { get; private set; }
    /// <summary>The board being loaded, -2 while the catalog is, -1 when none.</summary>
    public int ActiveBoard { get; private set; } = -1;

    /// <summary>fetch(url, done(text, error)) gets a page; null uses the web.</summary>
    public LeaderboardCache(string baseUrl, Func<double> clock, Action<string, Action<string, string>> fetch)
    {
        BaseUrl = baseUrl;
        this.clock = clock;
        this.fetch = fetch ?? WebFetch;
    }

    /// <summary>The website of the live game, or this machine's content server otherwise.</summary>
    public static string ConnectionBase(bool live) =>
        live ? LIVE_BASE : (ObjectHelper.Current != null ? ObjectHelper.Current._endpoint_base : null);

    public static bool HasClassPages(string id) => id == "Experience" || id == "Rebirths";

    /// <summary>The league of a Quest Ladder league board ("QuestLadderGold" is 2), else -1.</summary>
    public static int LeagueOfBoard(string id)
    {
        if (id == null || !id.StartsWith("QuestLadder", StringComparison.Ordinal)) return -1;
        // The suffix after the prefix is lowercased and looked up in QuestLadder.LEAGUE_KEYS, so a
        // suffix that is not a key also gives -1.
        return Array.IndexOf(QuestLadder.LEAGUE_KEYS, id.Substring("QuestLadder".Length).ToLowerInvariant());
    }

    public int LeagueBoardIndex(int league) =>
        Catalog.FindIndex(board => LeagueOfBoard(board.Id) == league);

    public Entry Get(int board, string cls = null)
    {
        // A board without a class gets a key like "2|", kept apart from every class page of the
        // same board.
        string key = board + "|" + cls;
        if (!entries.TryGetValue(key, out Entry entry)) entries[key] = entry = new Entry();
        return entry;
    }

    public bool IsLoading(int board, string cls) => Busy && ActiveBoard == board && activeClass == cls;

    /// <summary>Whole seconds before the board may load again; 0 when it may now.</summary>
    public int WaitSeconds(int board, string cls = null) =>
        (int)Math.Ceiling(Math.Max(0, Get(board, cls).NextAt - clock()));

    /// <summary>Listed boards with published rows: the ones the overall ranking counts.</summary>
    public List<int> VisibleBoards => Enumerable.Range(0, Catalog.Count).Where(i =>
        Catalog[i].Listed && Get(i).Page is Page page && !page.NotPublished && page.Rows.Count > 0).ToList();

    /// <summary>A listed board that the overall ranking still waits for.</summary>
    public bool OverallPagesMissing => Enumerable.Range(0, Catalog.Count).Any(i =>
        Catalog[i].Listed && Get(i).Page == null && Get(i).Error == null);

    /// <summary>
    /// Unlike NextDueBoard this picks only listed boards that have neither rows nor an error, and
    /// whose wait has passed; -1 when none.
    /// </summary>
    public int NextMissingOverallPage()
    {
        for (int i = 0; i < Catalog.Count; i++)
            if (Catalog[i].Listed && Get(i).Page == null && Get(i).Error == null && WaitSeconds(i) == 0) return i;
        return -1;
    }

    /// <summary>The overall ranking; the same object until a board changes.</summary>
    public Page Overall()
    {
        if (overall != null) return overall;
        // Scores are merged by player name, so one name across boards adds up; the class comes
        // from the first row seen for it.
        var scores = new Dictionary<string, Row>();
        foreach (int board in VisibleBoards)
            foreach (Row row in Get(board).Page.Rows)
            {
                // Only ranks one to three score, and rows without a name are skipped.
                if (row.Rank < 1 || row.Rank > 3 || string.IsNullOrEmpty(row.Name)) continue;
                if (!scores.TryGetValue(row.Name, out Row score)) scores[row.Name] = score = new Row { Name = row.Name, Class = row.Class };
                // Rank 1 earns 3 points, rank 2 earns 2 and rank 3 earns 1: a player first on one
                // board and third on another has 4 points, one first and one third.
                score.Value += 4 - row.Rank;
                if (row.Rank == 1) score.Firsts++;
                else if (row.Rank == 2) score.Seconds++;
                else score.Thirds++;
            }
        overall = new Page();
        // Ties on points go to more firsts, then seconds, then thirds, and last to the name in
        // ordinal order.
        overall.Rows.AddRange(scores.Values.OrderByDescending(r => r.Value).ThenByDescending(r => r.Firsts)
            .ThenByDescending(r => r.Seconds).ThenByDescending(r => r.Thirds).ThenBy(r => r.Name, StringComparer.Ordinal));
        for (int i = 0; i < overall.Rows.Count; i++) overall.Rows[i].Rank = i + 1;
        return overall;
    }

    /// <summary>Lets a failed board (or, with board -1, every failed board the filter picks) load now.</summary>
    public void AllowRetry(int board, string cls, Func<int, bool> filter)
    {
        if (board < 0)
        {
            if (CatalogError != null) catalogNextAt = 0;
            for (int i = 0; i < Catalog.Count; i++)
                if (Get(i).Error != null && (filter == null || filter(i))) Get(i).NextAt = 0;
            return;
        }
        // Only a board that failed is made due; a loaded board keeps its refresh wait.
        if (Get(board, cls).Error != null) Get(board, cls).NextAt = 0;
    }

    public void Load(int board, Action done) => Load(board, null, done);

    public void Load(int board, string cls, Action done)
    {
        // A call while another load runs, or for an index outside the catalog, returns without
        // ever calling done.
        if (Busy || board < 0 || board >= Catalog.Count) return;
        Busy = true;
        ActiveBoard = board;
        activeClass = cls;
        int started = generation;
        string url = BaseUrl + "/actions.php?action=leaderboards&by=" + Uri.EscapeDataString(Catalog[board].Id)
            + (cls != null ? "&class=" + Uri.EscapeDataString(cls) : "") + "&format=json";
        fetch(url, (text, error) =>
        {
            if (started != generation) return;
            Entry entry = Get(board, cls);
            // Text that ReadPage cannot read counts as a failure, like a network error.
            Page page = error == null ? ReadPage(text) : null;
            if (page != null)
            {
                entry.Page = page;
                entry.Error = null;
                entry.Failures = 0;
                entry.NextAt = clock() + REFRESH_SECONDS;
            }
            else
            {
                // The previous Page stays in place, so a board that loaded once keeps showing its
                // old rows next to the error.
                entry.Error = error ?? "unreadable";
                entry.Failures++;
                entry.NextAt = clock() + RetrySeconds(entry.Failures);
            }
            overall = null;
            // Load state is cleared before done runs, so done may start the next Load, as ScanNext
            // does.
            Busy = false;
            ActiveBoard = -1;
            activeClass = null;
            done?.Invoke();
        });
    }

    /// <summary>Reloads the catalog and every listed board when they are due, one after the other.</summary>
    public void RefreshAll(Action changed)
    {
        if (Busy || Scanning) return;
        bool catalogDue = clock() >= catalogNextAt;
        if (!catalogDue && NextDueBoard() < 0) return;
        Scanning = true;
        scanChanged = changed;
        if (catalogDue) LoadCatalog();
        else ScanNext();
    }

    /// <summary>Stops the scan and forgets the load under way.</summary>
    public void Cancel()
    {
        // Fetches already sent still finish, but their callbacks see a different generation and
        // change nothing.
        generation++;
        Busy = false;
        Scanning = false;
        ActiveBoard = -1;
        activeClass = null;
        scanChanged = null;
    }

    private void LoadCatalog()
    {
        Busy = true;
        ActiveBoard = -2;
        int started = generation;
        fetch(BaseUrl + "/actions.php?action=leaderboards&format=json", (text, error) =>
        {
            if (started != generation) return;
            List<Board> boards = error == null ? ReadCatalog(text) : null;
            Busy = false;
            ActiveBoard = -1;
            if (boards == null)
            {
                CatalogError = error ?? "unreadable";
                // A failed catalog waits a fixed FIRST_RETRY_SECONDS, keeps the old Catalog and
                // ends the scan.
                catalogNextAt = clock() + FIRST_RETRY_SECONDS;
                Scanning = false;
                scanChanged?.Invoke();
                return;
            }
            // Entries are keyed by index, so any change in the ids or their order drops every
            // cached page and the overall ranking; the same ids in the same order keep them, while
            // names and Listed are still updated.
            if (!boards.Select(b => b.Id).SequenceEqual(Catalog.Select(b => b.Id)))
            {
                entries.Clear();
                overall = null;
            }
            Catalog.Clear();
            Catalog.AddRange(boards);
            CatalogError = null;
            catalogNextAt = clock() + REFRESH_SECONDS;
            scanChanged?.Invoke();
            ScanNext();
        });
    }

    private void ScanNext()
    {
        if (!Scanning) return;
        int board = NextDueBoard();
        if (board < 0)
        {
            Scanning = false;
            scanChanged?.Invoke();
            return;
        }
        Action changed = scanChanged;
        Load(board, () =>
        {
            changed?.Invoke();
            // Each board that just loaded or failed now has a future NextAt, so it is not picked
            // again and the chain ends once no listed board is due.
            ScanNext();
        });
    }

    private int NextDueBoard()
    {
        // Due boards include ones with stale rows and ones whose retry wait has passed; boards not
        // listed are never loaded by a scan.
        for (int i = 0; i < Catalog.Count; i++)
            if (Catalog[i].Listed && WaitSeconds(i) == 0) return i;
        return -1;
    }

    /// <summary>
    /// With 30 seconds first, failures 1 to 5 wait 30, 60, 120, 240 and 480 seconds, and the sixth
    /// would wait 960 but is capped at 900.
    /// </summary>
    private static double RetrySeconds(int failures) =>
        Math.Min(REFRESH_SECONDS, FIRST_RETRY_SECONDS * Math.Pow(2, Math.Max(0, failures - 1)));

    private static List<Board> ReadCatalog(string text)
    {
        try
        {
            JArray boards = JObject.Parse(text)["boards"] as JArray;
            if (boards == null) return null;
            // Array items that are not objects or have no id are left out; a missing name falls
            // back to the id and a missing listed flag to true.
            return boards.OfType<JObject>().Where(b => b.Value<string>("id") != null).Select(b => new Board
            {
                Id = b.Value<string>("id"),
                Name = b.Value<string>("name") ?? b.Value<string>("id"),
                Listed = b.Value<bool?>("listed") ?? true,
            }).ToList();
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is FormatException || e is InvalidCastException)
        {
            return null;
        }
    }

    private static Page ReadPage(string text)
    {
        try
        {
            JObject json = JObject.Parse(text);
            var page = new Page { NotPublished = json.Value<bool?>("not_published") ?? false };
            long? published = json.Value<long?>("published");
            // A timestamp that DateTimeOffset cannot hold throws ArgumentOutOfRangeException,
            // which the catch below turns into an unreadable page.
            if (published.HasValue) page.Published = DateTimeOffset.FromUnixTimeSeconds(published.Value);
            // Without a rows array the page is empty; a row without a rank takes its position, so
            // a third row lacking one gets 3.
            if (json["rows"] is JArray rows)
                foreach (JObject row in rows.OfType<JObject>())
                    page.Rows.Add(new Row
                    {
                        Rank = row.Value<int?>("rank") ?? page.Rows.Count + 1,
                        Name = row.Value<string>("name"),
                        Class = row.Value<string>("class"),
                        Value = row.Value<long?>("value") ?? 0,
                        Rebirth = row.Value<long?>("rebirth") ?? 0,
                        Step = row.Value<string>("step"),
                        ReachedAt = row.Value<string>("reached_at"),
                        League = row.Value<string>("league"),
                        Week = row.Value<string>("week"),
                    });
            return page;
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is FormatException || e is InvalidCastException
                                   || e is ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static void WebFetch(string url, Action<string, string> done)
    {
        UnityWebRequest request = UnityWebRequest.Get(url);
        request.SendWebRequest().completed += _ =>
        {
            try
            {
                if (request.result == UnityWebRequest.Result.Success) done(request.downloadHandler.text, null);
                else done(null, request.error ?? "request failed");
            }
            finally
            {
                request.Dispose();
            }
        };
    }
}
