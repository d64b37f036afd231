/*
 * Builds and keeps up to date a UI Toolkit music panel. It clones a UXML tree and looks up its
 * named elements. It then creates one button row for each in-season album, and one for each
 * in-season song of the selected album. Static helpers turn an AudioCatalog into the names and
 * lengths shown. Refresh repaints every text and class from MusicLibrary, MusicDownloads and
 * localized keys, then calls RefreshPack and ApplyTouch; it runs on MusicLibrary.Changed and on
 * language changes, while a season change rebuilds the lists. After Dispose the handlers are
 * detached and Refresh, RefreshPack and RebuildLists do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The music player window: the albums, the songs of the selected album, what is playing
/// and the selected album's download. It holds no audio and no file. It shows
/// <see cref="MusicLibrary"/> and <see cref="MusicDownloads"/>, asks <see cref="MusicDownloads"/>
/// to fetch or remove a pack, and hands a tapped song to <see cref="MusicLibrary"/>. A song that is
/// not on the device is shown locked and is not played.</summary>
public sealed class MusicPlayerWindowView : IDisposable
{
    /// <summary>
    /// Name of the UXML asset loaded from Resources; the constructor throws when it is not found.
    /// </summary>
    public const string ASSET = "MusicPlayerPanel";
    /// <summary>
    /// Class that marks the chosen mode button, the selected album row and the playing song row;
    /// Refresh turns it on and off.
    /// </summary>
    public const string Selected = "ll-tab-selected";
    /// <summary>
    /// Element name of the lock icon inside each song row; SelectAlbum creates it under this name
    /// and Refresh finds it by it.
    /// </summary>
    public const string TrackLock = "Music/TrackLock";

    /// <summary>The smallest width of the switch beside a pack's name.</summary>
    private const float ALBUM_SWITCH_MIN_WIDTH = 110f;

    private readonly VisualElement root;
    private readonly VisualElement header;
    private readonly VisualElement albumList;

    private readonly VisualElement trackList;

    /// <summary>
    /// Wraps the AlbumList element; album rows go into its Content, which albumList points at, not
    /// into the element itself.
    /// </summary>
    private readonly PagedFlow albumsFlow;

    private readonly PagedFlow tracksFlow;

    private readonly Button close;
    private readonly Button artistLink;
    private readonly Button previous;
    private readonly Button pause;
    private readonly Button next;
    private readonly Button modeMap;
    private readonly Button modeAlbums;
    private readonly Button download;
    private readonly Button remove;

    private readonly Label title;
    private readonly Label artistTab;
    private readonly Label artist;
    private readonly Label nowTab;
    private readonly Label nowTitle;
    private readonly Label nowAlbum;
    private readonly Label modeTab;
    private readonly Label modeNote;
    private readonly Label albumsTab;
    private readonly Label packTab;
    private readonly Label packLine;
    private readonly Label tracksTab;
    private readonly Label trackNote;

    /// <summary>
    /// Read again at every build and refresh, so a catalog swapped behind the function shows on the
    /// next paint; never null, since the constructor replaces a null function.
    /// </summary>
    private readonly Func<AudioCatalog> catalogSource;

    /// <summary>
    /// Album id to its row, song count label and on/off switch, compared ordinally; only in-season
    /// albums have an entry, and RebuildLists uses the keys to tell whether an album is still
    /// listed.
    /// </summary>
    private readonly Dictionary<string, (Button row, Label count, Button switcher)>
        albumRows = new Dictionary<string, (Button, Label, Button)>(StringComparer.Ordinal);

    /// <summary>
    /// Song to its row, for the selected album only; SelectAlbum clears and refills it.
    /// </summary>
    private readonly Dictionary<AudioCatalog.MusicTrack, Button>
        trackRows = new Dictionary<AudioCatalog.MusicTrack, Button>();

    /// <summary>
    /// Selected album id; null when no album is listed, and then the song list is empty and
    /// RefreshPack paints nothing.
    /// </summary>
    private string album;
    /// <summary>
    /// Message shown in place of the song hint after a tap on a song not on the device; cleared on
    /// a new album or on a tap that plays.
    /// </summary>
    private string lockedNote;
    /// <summary>
    /// Key of what the pack line last showed; -1 means not painted. While the counts are not
    /// negative, running keys start at zero and idle keys at -2, so neither can equal -1, and
    /// setting it forces the next RefreshPack to paint.
    /// </summary>
    private long shownPackTenths = -1;
    /// <summary>
    /// Smallest button size, replaced by SetViewport from the scale.
    /// </summary>
    private float touch = 52f;
    private bool disposed;

    public Action CloseRequested;
    /// <summary>
    /// Opens the artist page; replaceable, and defaults to the platform's URL opener.
    /// </summary>
    public Action<string> OpenUrl = Application.OpenURL;
    /// <summary>
    /// The default runs the download at once, so any replacement that asks first must call the
    /// given action itself to start it.
    /// </summary>
    public Action<Action> ConfirmMobileData = go => go();

    public MusicPlayerWindowView(VisualElement parent, Func<AudioCatalog> catalog)
    {
        // A null catalog function becomes one returning null, so later code calls catalogSource
        // without a check.
        catalogSource = catalog ?? (() => null);
        var asset = Resources.Load<VisualTreeAsset>(ASSET);
        if (asset == null)
            throw new InvalidOperationException("MusicPlayerPanel UXML not found");
        // The tree is cloned into the parent, and every element after it is found by name under
        // Music/Root.
        asset.CloneTree(parent);
        root = parent.Q("Music/Root");

        header = root.Q("Music/Header");
        title = root.Q<Label>("Music/Title");
        close = root.Q<Button>("Music/Close");
        InventoryPresentation.BindFlowClose(close);
        close.clicked += () => CloseRequested?.Invoke();

        artistTab = root.Q<Label>("Music/ArtistTab");
        artist = root.Q<Label>("Music/Artist");
        artistLink = root.Q<Button>("Music/ArtistLink");
        artistLink.clicked += () =>
        {
            // The catalog is read at click time, not when the button is set up.
            var url = ArtistUrl(catalogSource());
            if (url != null) OpenUrl?.Invoke(url);
        };

        nowTab = root.Q<Label>("Music/NowTab");
        nowTitle = root.Q<Label>("Music/NowTitle");
        nowAlbum = root.Q<Label>("Music/NowAlbum");
        previous = root.Q<Button>("Music/Previous");
        pause = root.Q<Button>("Music/Pause");
        next = root.Q<Button>("Music/Next");
        // Transport buttons call MusicLibrary directly and keep no state in this view.
        previous.clicked += MusicLibrary.Previous;
        pause.clicked += MusicLibrary.TogglePause;
        next.clicked += MusicLibrary.Next;

        // The mode is what the audio is (see MusicLibrary); the rule lives there, not here.
        modeTab = root.Q<Label>("Music/ModeTab");
        modeMap = root.Q<Button>("Music/ModeMap");
        modeAlbums = root.Q<Button>("Music/ModeAlbums");
        modeMap.clicked += () => MusicLibrary.Mode = MusicLibrary.PlayMode.Map;
        modeAlbums.clicked += () => MusicLibrary.Mode = MusicLibrary.PlayMode.Albums;
        modeNote = root.Q<Label>("Music/ModeNote");

        albumsTab = root.Q<Label>("Music/AlbumsTab");
        albumsFlow = new PagedFlow(root.Q("Music/AlbumList"));
        albumList = albumsFlow.Content;
        packTab = root.Q<Label>("Music/PackTab");
        packLine = root.Q<Label>("Music/PackLine");
        download = root.Q<Button>("Music/Download");
        remove = root.Q<Button>("Music/Remove");
        download.clicked += DownloadOrCancel;
        remove.clicked += () => { if (album != null) MusicDownloads.Remove(album); };

        tracksTab = root.Q<Label>("Music/TracksTab");
        trackNote = root.Q<Label>("Music/TrackNote");
        tracksFlow = new PagedFlow(root.Q("Music/TrackList"));
        trackList = tracksFlow.Content;

        // Rich text is switched off on every label in the cloned tree, so catalog titles and
        // translations show angle brackets as typed; labels created later switch it off one by
        // one.
        foreach (var label in root.Query<Label>().ToList())
            label.enableRichText = false;
        PanelWindowSizing.Header(header);
        // After the shared header sizing, the height is set back to auto so it follows its
        // content.
        header.style.height = StyleKeyword.Auto;

        // The lists are built and painted once before the handlers are attached; the season
        // handler rebuilds, the others only repaint.
        RebuildLists();
        MusicLibrary.Changed += Refresh;
        MusicLibrary.SeasonChanged += RebuildLists;
        LocalizationManager.LocalizationChanged += LanguageChanged;
    }

    public VisualElement Root => root;
    public string Album => album;

    /// <summary>
    /// Localized text for a key, with the given English as fallback.
    /// </summary>
    public static string L(string key, string fallback)
        => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    /// <summary>The catalog's artist, and the page of that artist, with a default when the catalog
    /// names none.</summary>
    public static string ArtistName(AudioCatalog catalog)
        => catalog != null && !string.IsNullOrEmpty(catalog.musicArtist) ? catalog.musicArtist : "Sample Composer";

    /// <summary>
    /// Like ArtistName, falls back to a fixed page when the catalog is null or names none, so it
    /// never returns null.
    /// </summary>
    public static string ArtistUrl(AudioCatalog catalog)
        => catalog != null && !string.IsNullOrEmpty(catalog.musicArtistUrl)
            ? catalog.musicArtistUrl : "https://composer.example/";

    /// <summary>An album's own artist; an album with none, or one not found, reads as none.</summary>
    public static string AlbumArtist(AudioCatalog catalog, string albumId)
    {
        // A null or empty id reads as no artist without searching.
        if (string.IsNullOrEmpty(albumId)) return string.Empty;
        var albums = Albums(catalog);
        for (int i = 0; i < albums.Length; i++)
            if (albums[i] != null && albums[i].id == albumId)
                return string.IsNullOrEmpty(albums[i].artist) ? string.Empty : albums[i].artist;
        return string.Empty;
    }

    public static string AlbumTitle(AudioCatalog catalog, string id)
    {
        // The first album with the id gives its title; with no match the id itself comes back, or
        // empty for a null id.
        var albums = Albums(catalog);
        for (int i = 0; i < albums.Length; i++)
            if (albums[i] != null && albums[i].id == id)
                return albums[i].title;
        return id ?? string.Empty;
    }

    /// <summary>How an album heads its lists. A bought pack that names an artist reads as that
    /// artist; every other album reads as its title.</summary>
    public static string AlbumDisplayTitle(AudioCatalog catalog, string id)
    {
        var albums = Albums(catalog);
        for (int i = 0; i < albums.Length; i++)
        {
            if (albums[i] == null || albums[i].id != id)
                continue;
            // Example: a bought pack with its artist set shows that artist; the same pack with an
            // empty artist, or any other album, shows its title.
            return BoughtPackIds.Contains(albums[i].id) && !string.IsNullOrEmpty(albums[i].artist)
                ? albums[i].artist : albums[i].title;
        }
        return id ?? string.Empty;
    }

    public static string Length(float seconds)
    {
        // Rounds to whole seconds and clamps at zero: 125.6 gives 126, shown as 2:06, and -3 gives
        // 0:00. Minutes are not capped, so 3725 seconds shows as 62:05.
        int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
        return (s / 60).ToString(CultureInfo.InvariantCulture) + ":" +
               (s % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Binary megabytes to one decimal in the current culture: 1,572,864 bytes gives 1.5, written
    /// 1,5 where a comma is the decimal mark.
    /// </summary>
    private static string Megabytes(long bytes)
        => (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.CurrentCulture);

    private void BuildAlbums()
    {
        // Clearing the visual list and the map together keeps them in step; the count labels stay
        // empty until Refresh fills them.
        albumList.Clear();
        albumRows.Clear();
        var catalog = catalogSource();
        foreach (var item in Albums(catalog))
        {
            if (item == null) continue;
            // A pack out of its season is no pack at all — not disabled, not shown.
            if (MusicLibrary.AlbumOutOfSeason(catalog, item.id)) continue;
            // Copied into a local so each row's click handler keeps its own album id.
            string id = item.id;
            var box = new VisualElement();
            box.AddToClassList("mus-album-row");

            var row = new Button(() => SelectAlbum(id)) { name = "Music/Album/" + id };
            row.AddToClassList("ll-btn");
            row.AddToClassList("ll-v3-button");
            row.AddToClassList("mus-album");
            // The bought pack's artist reads first.
            var title = new Label(AlbumDisplayTitle(catalog, id)) { pickingMode = PickingMode.Ignore };
            title.enableRichText = false;
            title.AddToClassList("mus-name");
            var count = new Label { pickingMode = PickingMode.Ignore };
            count.enableRichText = false;
            count.AddToClassList("ll-v3-small");
            count.AddToClassList("mus-count");
            row.Add(title);
            row.Add(count);

            // The row opens the album; the switch beside it turns the album's songs on or off.
            var switcher = new Button(() => MusicLibrary.SetAlbum(id, !MusicLibrary.AlbumOn(id)))
            { name = "Music/AlbumOn/" + id };
            switcher.AddToClassList("ll-btn");
            switcher.AddToClassList("ll-v3-button");
            switcher.AddToClassList("mus-album-switch");

            box.Add(row);
            box.Add(switcher);
            albumList.Add(box);
            // Rows are looked up by id for repaints; the switch handler reads AlbumOn at click
            // time and flips it.
            albumRows[id] = (row, count, switcher);
        }
    }

    /// <summary>Builds the album rows again and keeps the selected album when it is still listed;
    /// otherwise the first listed album is selected.</summary>
    private void RebuildLists()
    {
        if (disposed)
            return;
        BuildAlbums();
        // Keeps the current album only if it still has a row. Otherwise it takes the first album
        // in catalog order that has one; with none, keep stays null and SelectAlbum shows an empty
        // song list.
        string keep = album != null && albumRows.ContainsKey(album) ? album : null;
        if (keep == null)
            foreach (var item in Albums(catalogSource()))
                if (item != null && albumRows.ContainsKey(item.id))
                {
                    keep = item.id;
                    break;
                }
        SelectAlbum(keep);
    }

    public void SelectAlbum(string id)
    {
        album = id;
        lockedNote = null;
        // The pack line is painted again for the new album.
        shownPackTenths = -1;
        // Song rows are rebuilt from the catalog for the new album, in catalog order.
        trackList.Clear();
        trackRows.Clear();
        var catalog = catalogSource();
        if (catalog != null && catalog.music != null && id != null)
            foreach (var t in catalog.music)
            {
                // Songs are matched by an exact string compare of their album field with the id.
                if (t == null || t.album != id)
                    continue;
                // A song out of its season is not listed (see MusicLibrary.OutOfSeason).
                if (MusicLibrary.OutOfSeason(t))
                    continue;
                // Copied so each row's handler plays its own song.
                var song = t;
                var row = new Button(() => TapTrack(song)) { name = "Music/Track/" + t.id };
                row.AddToClassList("ll-btn");
                row.AddToClassList("ll-v3-button");
                row.AddToClassList("mus-track");
                // A lock over a song that is not on the device, with the shop's pilot lock icon.
                var lockIcon = new VisualElement { name = TrackLock, pickingMode = PickingMode.Ignore };
                lockIcon.AddToClassList("mus-lock");
                // The resources instance may be null, and then a null sprite is handed to
                // AtlasIcon.
                AtlasIcon.Set(lockIcon, list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock"), true);
                row.Add(lockIcon);
                // The song's name, then its length.
                var name = new Label(t.title) { pickingMode = PickingMode.Ignore };
                name.enableRichText = false;
                name.AddToClassList("mus-name");
                var count = new Label(Length(t.seconds)) { pickingMode = PickingMode.Ignore };
                count.enableRichText = false;
                count.AddToClassList("ll-v3-small");
                count.AddToClassList("mus-count");
                row.Add(name);
                row.Add(count);
                trackList.Add(row);
                trackRows[t] = row;
            }
        // One Refresh paints the new rows' locks and selection, and paints the pack line, whose
        // key was reset above.
        Refresh();
    }

    private void TapTrack(AudioCatalog.MusicTrack track)
    {
        // A song not on the device is never played; the tap only sets the note, which depends on
        // whether downloads are offered at all.
        if (!MusicLibrary.OnDevice(track))
        {
            lockedNote = MusicDownloads.CanDownload ? L("ui.music.locked", "Download this album to play this song.") :
                L("ui.music.locked.nohost", "This song is not in the game yet.");
            Refresh();
            return;
        }
        lockedNote = null;
        MusicLibrary.PlayNow(track);
        Refresh();
    }

    private void DownloadOrCancel()
    {
        if (album == null)
            return;
        // The id is taken now, so a confirmation that completes after another album is selected
        // still downloads this one.
        string id = album;
        // The same button cancels a running download of this album instead of starting a second
        // one.
        if (MusicDownloads.State(id, catalogSource()).Running)
        {
            MusicDownloads.Cancel(id);
            return;
        }
        // On carrier data the download waits on ConfirmMobileData; on any other reachability,
        // including none, it starts at once.
        if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            ConfirmMobileData?.Invoke(() => MusicDownloads.Download(id));
        else
            MusicDownloads.Download(id);
    }

    private void LanguageChanged() => Refresh();

    public void Refresh()
    {
        if (disposed)
            return;
        var catalog = catalogSource();

        title.text = L("ui.music.title", "Music");
        string artistName = ArtistName(catalog);
        artistTab.text = L("ui.music.tab.artist", "Artist");
        artist.text = string.Format(L("ui.music.by", "Music by {0}"), artistName);
        artistLink.text = L("ui.music.artist.link", "Visit the artist page");

        nowTab.text = L("ui.music.tab.now", "Now playing");
        // A song out of its season is not shown as playing.
        var current = MusicLibrary.OutOfSeason(MusicLibrary.Current) ? null : MusicLibrary.Current;
        nowTitle.text = current != null ? current.title : L("ui.music.now.none", "No song");
        // The album's artist; without one the line is hidden.
        string nowWho = current != null ? AlbumArtist(catalog, current.album) : string.Empty;
        nowAlbum.text = nowWho;
        nowAlbum.style.display = string.IsNullOrEmpty(nowWho) ? DisplayStyle.None : DisplayStyle.Flex;
        previous.text = L("ui.music.previous", "Previous");
        // The button names the action it will take: Play while the music is paused.
        pause.text = GameAudio.MusicPaused ? L("ui.music.play", "Play") : L("ui.music.pause", "Pause");
        next.text = L("ui.music.next", "Next");

        modeTab.text = L("ui.music.tab.mode", "What plays");
        modeMap.text = L("ui.music.mode.map", "Map music");
        modeAlbums.text = L("ui.music.mode.albums", "My albums");
        bool albumsMode = MusicLibrary.Mode == MusicLibrary.PlayMode.Albums;
        modeMap.EnableInClassList(Selected, !albumsMode);
        modeAlbums.EnableInClassList(Selected, albumsMode);
        modeNote.text = albumsMode
            ? L("ui.music.mode.albums.note", "Only the albums you switch on play, on every map.")
            : L("ui.music.mode.map.note", "The songs of the map you are on.");

        albumsTab.text = L("ui.music.tab.albums", "Albums");
        // Each listed album's count comes from its download state; the selected mark and the
        // switch label come from the album id and MusicLibrary.
        foreach (var pair in albumRows)
        {
            var state = MusicDownloads.State(pair.Key, catalog);
            pair.Value.count.text = string.Format(L("ui.music.album.songs", "{0} songs"), state.Songs);
            pair.Value.row.EnableInClassList(Selected, pair.Key == album);
            bool on = MusicLibrary.AlbumOn(pair.Key);
            pair.Value.switcher.text = on ? L("ui.music.album.on", "On") : L("ui.music.album.off", "Off");
        }

        // Example: with title T and artist R the songs heading reads T · R; for a bought pack
        // shown by its artist both strings are R, so only R shows.
        string albumTitle = album != null ? AlbumDisplayTitle(catalog, album) : string.Empty;
        string albumWho = album != null ? AlbumArtist(catalog, album) : string.Empty;
        packTab.text = albumTitle;
        // Reset so RefreshPack paints even when its key is unchanged, since the text may now be in
        // another language.
        shownPackTenths = -1;
        RefreshPack();

        // The artist follows the title, unless the title already is the artist.
        tracksTab.text = album == null
            ? string.Empty
            : (!string.IsNullOrEmpty(albumWho) && !string.Equals(albumTitle, albumWho, StringComparison.Ordinal)
                ? albumTitle + " · " + albumWho : albumTitle);
        // The locked note, when set, replaces the hint until the album changes or a song plays.
        trackNote.text = lockedNote ?? L("ui.music.tracks.note", "Tap a song to play it now.");
        foreach (var pair in trackRows)
        {
            bool on = MusicLibrary.OnDevice(pair.Key);
            // Only the very object that is current is marked as playing; a locked row gets the
            // locked class and shows its lock icon.
            pair.Value.EnableInClassList(Selected, ReferenceEquals(pair.Key, current));
            pair.Value.EnableInClassList("ll-btn-locked", !on);
            pair.Value.Q(TrackLock).style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
        }
        // Run last so rows built since the last viewport change also get the touch floor.
        ApplyTouch();
    }

    /// <summary>Paints the selected album's pack line and its download and remove buttons, and only
    /// when what they show has changed.</summary>
    public void RefreshPack()
    {
        // Without a selected album nothing is painted and the last pack text stays.
        if (disposed || album == null)
            return;
        var state = MusicDownloads.State(album, catalogSource());
        // Bytes on hand: the pack size less what is missing, plus what the running download has
        // received so far.
        long done = state.PackBytes - state.MissingBytes + state.ReceivedBytes;
        // While downloading, a paint for every tenth of a megabyte; otherwise whenever the missing
        // count or the failure changes.
        long key = state.Running ? done / 104858L : -2 - state.Missing - (state.Failed ? 1000 : 0);
        if (key == shownPackTenths)
            return;
        shownPackTenths = key;
        bool offers = MusicDownloads.CanDownload;
        if (state.Running)
            packLine.text = string.Format(L("ui.music.pack.running", "Downloading: {0} of {1} MB"),
                Megabytes(done), Megabytes(state.PackBytes));
        else if (state.Missing > 0 && offers)
            packLine.text = string.Format(L("ui.music.pack.more", "{0} songs in the game, {1} more to download ({2} MB)"),
                state.InGame, state.Missing, Megabytes(state.MissingBytes)) +
                (state.Failed ? " " + L("ui.music.pack.failed", "The download stopped. Try again.") : string.Empty);
        else if (state.Downloaded > 0)
            packLine.text = string.Format(L("ui.music.pack.done", "{0} songs in the game, {1} downloaded"),
                state.InGame, state.Downloaded);
        else
            packLine.text = string.Format(L("ui.music.pack.ingame", "{0} songs in the game"), state.InGame);
        // Download shows only when downloads are offered and something is running or missing; it
        // reads Cancel while running, matching DownloadOrCancel.
        download.style.display = offers && (state.Running || state.Missing > 0) ? DisplayStyle.Flex : DisplayStyle.None;
        download.text = state.Running ? L("ui.music.cancel", "Cancel") : L("ui.music.download", "Download");
        // Remove shows only when idle with at least one song downloaded.
        remove.style.display = !state.Running && state.Downloaded > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        remove.text = L("ui.music.remove", "Remove download");
    }

    /// <summary>
    /// Running state of the selected album's download; album may be null here.
    /// </summary>
    public bool Downloading => MusicDownloads.Running(album);

    /// <summary>Places the window with <see cref="PanelWindowSizing.PlacePixels"/> and sets the
    /// touch floor for the scale.</summary>
    public void SetViewport(Vector2 pixels, Rect safe, float scale)
    {
        PanelWindowSizing.PlacePixels(root, safe, pixels, scale);
        // The floor is kept so ApplyTouch can use it again after Refresh or a rebuild adds rows.
        touch = UiScale.TouchFloor(scale);
        ApplyTouch();
    }

    /// <summary>Every pickable button but the close button gets the touch floor as its smallest
    /// size; an album switch is never narrower than its own minimum width.</summary>
    private void ApplyTouch()
    {
        // Queries all buttons on each call, so rows built since the last call are included.
        // Example: with a floor of 52 an album switch gets width 110 and height 52; with a floor
        // of 120 it gets 120 for both.
        foreach (var button in root.Query<Button>().ToList())
            if (button != close && button.pickingMode != PickingMode.Ignore)
            {
                button.style.minWidth = button.ClassListContains("mus-album-switch")
                    ? Mathf.Max(touch, ALBUM_SWITCH_MIN_WIDTH) : touch;
                button.style.minHeight = touch;
            }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (disposed)
            return;
        // Set first, so any Refresh, RefreshPack or RebuildLists called after this point returns
        // at once.
        disposed = true;
        MusicLibrary.Changed -= Refresh;
        MusicLibrary.SeasonChanged -= RebuildLists;
        LocalizationManager.LocalizationChanged -= LanguageChanged;
        // The cloned tree is taken out of its parent; the button handlers stay on the removed
        // elements.
        root.RemoveFromHierarchy();
    }

    /// <summary>The album ids that are bought packs (exact match); they are shown by their
    /// artist.</summary>
    private static readonly HashSet<string> BoughtPackIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "ultimate_game_music",
        "gwriterstudio",
    };

    /// <summary>
    /// A missing catalog or album array becomes an empty array, so callers loop without null
    /// checks.
    /// </summary>
    private static AudioCatalog.MusicAlbum[] Albums(AudioCatalog catalog)
        => catalog != null && catalog.albums != null ? catalog.albums : new AudioCatalog.MusicAlbum[0];
}
