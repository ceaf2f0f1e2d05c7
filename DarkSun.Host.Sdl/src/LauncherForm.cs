using System.Globalization;

namespace DarkSun.Host.Sdl;

internal sealed class LauncherForm
{
    public const int Width = 1280;
    public const int Height = 720;

    /// <summary>
    /// The settings card's layout: where its contents start and how wide they are, where its second column starts, and a row's height.
    /// </summary>
    private const int ContentX = 672, ContentWidth = 528, ColumnWidth = 260, SecondColumnX = 940, RowHeight = 38;

    /// <summary>
    /// The top of the MT-32 ROM folder's field and of its Browse and Default buttons.
    /// </summary>
    internal const int RomFieldY = 340;

    /// <summary>
    /// Says the folder holds another version's executable than the one this program reads.
    /// </summary>
    internal const string UnsupportedExecutable =
        "This DSUN.EXE is not the version 1.10 this program reads: the game will not play properly.";

    /// <param name="browse">Shows a folder picker, returning the chosen folder; <c>null</c> or empty takes nothing.</param>
    /// <param name="browseRoms">The MT-32 ROM folder's picker, which picks a folder of ROM images rather than the game's.</param>
    /// <param name="clipboard">The text on the clipboard, or <c>null</c>.</param>
    /// <param name="initialFolder">
    /// The folder shown when the <c>Game</c> setting names none.
    /// </param>
    public LauncherForm(HostSettings settings, string path, Func<string?> browse,
        Func<string?> clipboard, string? initialFolder, LauncherContext? context = null,
        Func<string?>? browseRoms = null)
    {
        Settings = settings;
        SettingsPath = path;
        _browse = browse;
        // Without a ROM picker, the ROM Change... button takes nothing.
        _browseRoms = browseRoms ?? (() => null);
        _clipboard = clipboard;
        _context = context ?? LauncherContext.None;

        // A saved game folder wins over the one suggested.
        Folder = settings.Game ?? initialFolder;
        Build();
    }

    public HostSettings Settings { get; }
    public string SettingsPath { get; }
    readonly Func<string?> _browse, _browseRoms, _clipboard;
    readonly LauncherContext _context;

    /// <summary>The chosen folder; <c>null</c> while none is chosen.</summary>
    public string? Folder { get; private set; }
    Item? _hover, _pressed;
    bool _busy;

    /// <summary>What the player chose: Play or Quit; <c>null</c> while the window is open.</summary>
    public LauncherResult? Result { get; private set; }

    /// <summary>
    /// Whether the settings should be written before the window closes: Play and Save and quit do, Escape does not.
    /// </summary>
    public bool SaveRequested { get; private set; }

    /// <summary>The tab the window is showing.</summary>
    public LauncherTab CurrentTab { get; private set; }

    /// <summary>Whether something changed since the last frame was drawn.</summary>
    public bool NeedsDraw { get; private set; } = true;

    /// <summary>The item under the pointer.</summary>
    internal Item? Hovered => _hover;

    /// <summary>The item a press started on, until it is released.</summary>
    internal Item? Pressed => _pressed;

    /// <summary>
    /// Checked in order: no folder, a problem the folder reports, then whether the executable is
    /// the supported one.
    /// </summary>
    public string Message => Folder is { } folder ? GameFolder.Describe(folder) is { Length: > 0 } problem ? problem : ExecutableSupported ? "Game files found." : UnsupportedExecutable : "Choose the folder the game is installed in.";
    public bool FolderValid => GameFolder.IsValid(Folder);

    /// <summary>Whether the folder holds the one executable the program reads: false shows why, and a warning rather than a fault.</summary>
    public bool ExecutableSupported => GameFolder.ExecutableSupported(Folder);

    public IReadOnlyList<Item> Items => [.. _items.Where(Visible)];

    /// <summary>Everything laid out, shown or not, for checking the ranges.</summary>
    public IReadOnlyList<Item> AllItems => _items;

    /// <summary>Only the tab being shown, and those that belong to no tab.</summary>
    bool Visible(Item item) => item.Tab is not { } tab || tab == CurrentTab;

    /// <summary>Takes a folder the player typed or pasted, keeping it as the game setting when it holds the game.</summary>
    public void SetFolder(string? text)
    {
        // Outer whitespace goes first, then quotes, so a pasted "C:\Games\DSUN" in quotes becomes
        // C:\Games\DSUN. Empty or blank text changes nothing.
        var folder = text?.Trim().Trim('"');
        if (string.IsNullOrEmpty(folder)) return;

        // A folder without the game is still shown, so Message can say why. Only a valid one is
        // stored, and as a full path, so it does not depend on the working directory.
        Folder = folder;
        NeedsDraw = true;
        if (GameFolder.IsValid(folder)) Settings.Game = Path.GetFullPath(folder);
    }

    /// <summary>The folder in effect: the player's choice, or where the ROM files are looked for by default.</summary>
    public string RomFolder => Mt32Roms.Folder(Settings.Mt32Roms, null);

    /// <summary>The ROM files in that folder, or <c>null</c> when there are none.</summary>
    public Mt32RomFiles? Roms => Mt32Roms.Find(RomFolder, out _);

    /// <summary>
    /// Why a chosen folder was not taken: a folder with no ROMs is the player's mistake to hear about, not a blank field to explain.
    /// </summary>
    public string? RomMessage { get; private set; }

    /// <summary>Takes a folder the player typed or pasted, keeping only a folder that holds ROM files: a mistake said about, not remembered.</summary>
    public void SetRomFolder(string? text)
    {
        var folder = text?.Trim().Trim('"');
        if (string.IsNullOrEmpty(folder)) return;

        NeedsDraw = true;
        // A folder without ROMs is reported but not stored, so the previous ROM setting stays in
        // effect.
        if (Mt32Roms.Find(folder, out _) is null)
        {
            RomMessage = "No MT-32 or CM-32L ROM files in " + folder + ".";
            return;
        }

        RomMessage = null;
        Settings.Mt32Roms = Path.GetFullPath(folder);
    }

    /// <summary>Puts the field back on the default the program looks in first: a recovery, so no message goes with it.</summary>
    public void DefaultRomFolder()
    {
        Settings.Mt32Roms = null;
        RomMessage = null;
        NeedsDraw = true;
    }

    /// <summary>Moves the window to another tab: the contents depend on it, and they are drawn afresh.</summary>
    public void SelectTab(LauncherTab tab)
    {
        CurrentTab = tab;
        // The hover and press belonged to the old tab's layout. Nothing is hovered again until the
        // pointer moves.
        _hover = null;
        _pressed = null;
        NeedsDraw = true;
    }

    public void Play()
    {
        // Enter reaches Play without the button, so the check here also covers the keyboard. An
        // invalid folder does nothing.
        if (FolderValid)
        {
            Settings.Game = Path.GetFullPath(Folder!);
            SaveRequested = true;
            Result = LauncherResult.Play;
        }
    }

    public void SaveAndQuit()
    {
        SaveRequested = true;
        Result = LauncherResult.Quit;
    }

    /// <summary>
    /// Quitting this way leaves SaveRequested unset, so the settings file is not written.
    /// </summary>
    public void Quit() => Result = LauncherResult.Quit;

    public void Move(int x, int y)
    {
        var hit = Items.FirstOrDefault(i => i.Contains(x, y));
        // Item is a record, so == would compare its members. Identity is what tells one laid-out
        // item from another.
        if (!ReferenceEquals(hit, _hover)) { _hover = hit; NeedsDraw = true; }
    }

    public void Down(int x, int y)
    {
        // While a picker is open nothing can be pressed, and a disabled item never takes a press.
        _pressed = _busy ? null : Items.FirstOrDefault(i => i.Contains(x, y) && i.Enabled());
        NeedsDraw = true;
    }

    public void Up(int x, int y)
    {
        var pressed = _pressed;
        _pressed = null;
        NeedsDraw = true;
        // A press dragged off its item and released elsewhere clicks nothing.
        if (pressed is not null && pressed.Contains(x, y)) Click(x, y);
    }

    public void Click(int x, int y)
    {
        // Ignores clicks while a picker's dialog is open, so a second Browse cannot open another
        // dialog.
        if (_busy)
        {
            return;
        }

        var item = Items.FirstOrDefault(i => i.Contains(x, y));
        // Enabled is checked again because the keyboard and the pointer reach items without a
        // press, and Play's state changes with the folder.
        if (item is null || !item.Enabled()) return;

        item.Click();
        NeedsDraw = true;
    }

    /// <summary>Enter plays, Escape quits, and Ctrl+V takes the clipboard.</summary>
    public void Key(int symbol, int modifiers)
    {
        // Every key asks for a redraw, even one that is ignored.
        NeedsDraw = true;
        const int Ctrl = 0x00C0; // Either Control key, as SDL sets the modifier bits.
        switch (symbol)
        {
            case 13: Play(); break;
            case 27: Quit(); break;

            case 'v':
                // On the Sound tab a pasted path goes to the ROM folder, elsewhere to the game
                // folder. A 'v' without Control does nothing.
                if ((modifiers & Ctrl) != 0 && CurrentTab == LauncherTab.Sound) SetRomFolder(_clipboard());
                else if ((modifiers & Ctrl) != 0) SetFolder(_clipboard());
                break;
        }
    }

    /// <summary>
    /// Steps to the first value above the current one and wraps to the first after the last, so the
    /// array must be sorted ascending and not empty. With the frame ticks, 8 goes to 12 and 24 back
    /// to 1. A value not in the list, such as 5, lands on the next one above it, 6.
    /// </summary>
    static int Next(int[] steps, int current) =>
        steps.FirstOrDefault(step => step > current, steps[0]);

    /// <summary>
    /// Scale 0 means the window fits the screen; any other value is a whole-number multiple.
    /// </summary>
    internal static string ScaleLabel(int scale) => scale == 0 ? "Fit window" : scale.ToString(CultureInfo.InvariantCulture) + "x";

    internal static string DeviceLabel(MusicDevice device) => device switch
    {
        MusicDevice.GeneralMidi => "General MIDI",
        MusicDevice.Fm => "FM synthesizer",
        MusicDevice.Mt32 => "Roland MT-32",
        _ => "Automatic",
    };

    /// <summary>
    /// Says, on the Sound tab's device row, what the music will be played on: for the MT-32 and for Automatic, whether the ROM folder holds ROM files.
    /// </summary>
    internal static string DeviceLabel(MusicDevice device, string romFolder)
    {
        // Only the MT-32 and Automatic depend on ROMs, so only those look in the folder.
        if (device is not (MusicDevice.Auto or MusicDevice.Mt32))
            return DeviceLabel(device);

        var found = Mt32Roms.Find(Mt32Roms.Folder(romFolder), out _) is not null;
        return device switch
        {
            MusicDevice.Mt32 => found ? "Roland MT-32" : "Roland MT-32 (no ROMs)",
            _ => found ? "Automatic (MT-32)" : "Automatic",
        };
    }

    /// <summary>
    /// The order of _items is both the drawing order and, for overlapping items, the hit order,
    /// since hit tests take the first match.
    /// </summary>
    void Build()
    {
        BuildSettingsCard();
        BuildButtons();
        BuildLeftCard();
    }

    void BuildSettingsCard()
    {
        var tabTop = SettingsCard.Y + 72;
        // Tabs are 124 wide and 132 apart (672, 804, 936), leaving an 8 gap.
        _items.Add(new Item("tab-general", ContentX, tabTop, 124, 40, LauncherKind.Tab, default,
            () => "General", () => null, () => SelectTab(LauncherTab.General), () => true));
        _items.Add(new Item("tab-sound", 804, tabTop, 124, 40, LauncherKind.Tab, default,
            () => "Sound", () => null, () => SelectTab(LauncherTab.Sound), () => true));
        _items.Add(new Item("tab-advanced", 936, tabTop, 124, 40, LauncherKind.Tab, default,
            () => "Advanced", () => null, () => SelectTab(LauncherTab.Advanced), () => true));

        // The field runs from 672 to 972. Change... fills 980 to 1088 and Paste 1096 to 1200,
        // which is ContentX + ContentWidth.
        Add(LauncherTab.General, "browse", 980, 208, 108, RowHeight, LauncherKind.Button, () => "Change...", () => null,
            () => Pick(_browse, SetFolder));
        Add(LauncherTab.General, "paste", 1096, 208, 104, RowHeight, LauncherKind.Button, () => "Paste path", () => null,
            () => SetFolder(_clipboard()));

        var y = 330;
        // The second column starts at 672 + 260 + 8 = 940 and, 260 wide, also ends at 1200.
        Cycle(LauncherTab.General, "scale", ContentX, y, "Window size", () => ScaleLabel(Settings.Scale),
            () => Settings.Scale = Next(s_scales, Settings.Scale));
        Toggle(LauncherTab.General, "fullscreen", SecondColumnX, y, "Fullscreen",
            () => Settings.Fullscreen, v => Settings.Fullscreen = v);
        y += 44;
        Cycle(LauncherTab.General, "filter", ContentX, y, "Picture filter",
            () => Settings.Linear ? "Smooth" : "Sharp pixels", () => Settings.Linear = !Settings.Linear);

        y = 208;
        Toggle(LauncherTab.Sound, "sound", ContentX, y, "Sound effects",
            () => Settings.Sound, v => Settings.Sound = v);
        Toggle(LauncherTab.Sound, "music", SecondColumnX, y, "Music",
            () => Settings.Music, v => Settings.Music = v);
        y += 44;
        Add(LauncherTab.Sound, "device", ContentX, y, ContentWidth, RowHeight, LauncherKind.Row, () => "Music device",
            () => DeviceLabel(Settings.MusicDevice, Settings.Mt32Roms),
            () => Settings.MusicDevice = s_devices[(Array.IndexOf(s_devices, Settings.MusicDevice) + 1) % s_devices.Length]);
        Add(LauncherTab.Sound, "roms-browse", 980, RomFieldY, 108, RowHeight, LauncherKind.Button, () => "Change...", () => null,
            () => Pick(_browseRoms, SetRomFolder));
        Add(LauncherTab.Sound, "roms-default", 1096, RomFieldY, 104, RowHeight, LauncherKind.Button, () => "Default",
            () => null, DefaultRomFolder);

        y = 208;
        Cycle(LauncherTab.Advanced, "ticks", ContentX, y, "Frame ticks", () => Settings.FrameTicks.ToString(CultureInfo.InvariantCulture),
            () => Settings.FrameTicks = Next(s_frameTicks, Settings.FrameTicks));
        Toggle(LauncherTab.Advanced, "smooth", SecondColumnX, y, "Smooth motion",
            () => Settings.Smooth, v => Settings.Smooth = v);
        y += 44;
        Toggle(LauncherTab.Advanced, "quick", ContentX, y, "Quick skip",
            () => Settings.QuickSkip, v => Settings.QuickSkip = v);
        Toggle(LauncherTab.Advanced, "intro", SecondColumnX, y, "Skip the intro",
            () => Settings.NoIntro, v => Settings.NoIntro = v);
        y += 44;
        Toggle(LauncherTab.Advanced, "cursor", ContentX, y, "System cursor",
            () => Settings.SystemCursor, v => Settings.SystemCursor = v);
        Toggle(LauncherTab.Advanced, "integer", SecondColumnX, y, "Integer scaling",
            () => Settings.IntegerScaling, v => Settings.IntegerScaling = v);
        y += 44;
        Toggle(LauncherTab.Advanced, "aspect", ContentX, y, "4:3 pixel aspect",
            () => Settings.AspectCorrect, v => Settings.AspectCorrect = v);
    }

    /// <summary>
    /// Takes a picker's answer into a setting, holding the buttons until it is taken: the picker runs a native dialog, and a second press of Browse
    /// while it is open would open it again, over the first.
    /// </summary>
    void Pick(Func<string?> picker, Action<string?> take)
    {
        // The finally releases the buttons even when the picker or the setter throws.
        _busy = true;
        try
        {
            take(picker());
        }
        finally
        {
            _busy = false;
        }
    }

    void BuildButtons()
    {
        _items.Add(new Item("savequit", SettingsCard.X, 580, 216, 84, LauncherKind.Button, default,
            () => "Save and quit", () => null, SaveAndQuit, () => true));
        // Play takes the card's width after Save and quit's 216 and a 20 gap: 592 - 236 = 356,
        // ending at the card's right edge, 1232.
        _items.Add(new Item("play", SettingsCard.X + 236, 580, SettingsCard.Width - 236, 84, LauncherKind.Play, default,
            () => "Play", () => null, Play, () => FolderValid));
    }

    void Add(LauncherTab tab, string id, int x, int y, int w, int h, LauncherKind kind,
             Func<string?> label, Func<string?> value, Action click) =>
        _items.Add(new Item(id, x, y, w, h, kind, tab, label, value, click, () => true));

    /// <param name="get">Whether it is on now, which is what the caption shows it is.</param>
    /// <param name="set">Takes the new value once the row is chosen.</param>
    void Toggle(LauncherTab tab, string id, int x, int y, string label, Func<bool> get, Action<bool> set) =>
        Add(tab, id, x, y, ColumnWidth, RowHeight, LauncherKind.Row, () => label,
            () => get() ? "on" : "off", () => set(!get()));

    void Cycle(LauncherTab tab, string id, int x, int y, string label, Func<string?> value, Action step) =>
        Add(tab, id, x, y, ColumnWidth, RowHeight, LauncherKind.Row, () => label, value, step);

    /// <summary>Fills a frame, replacing whatever was on it: the background is covered, so nothing is left behind.</summary>
    public void Draw(uint[] pixels)
    {
        NeedsDraw = false;
        LauncherCanvas canvas = new(Width, Height, pixels);
        // Built once and kept. Every frame starts from a copy of it, so nothing from the previous
        // frame survives.
        _background ??= MakeBackground();
        // Copies as many values as pixels holds, so the frame is expected to be Width × Height.
        Array.Copy(_background, pixels, pixels.Length);

        DrawTitle(canvas);
        DrawLeftCard(canvas);
        DrawSettingsCard(canvas);

        foreach (Item item in Items) DrawItem(canvas, item);

        LauncherTextFace hint = LauncherArt.Face(LauncherArt.Italic, CaptionSize);
        const string Hint = "Enter = Play     Esc = Quit     Alt+Enter = full screen";
        // Centred on the settings card: x = 640 + (592 - width) / 2.
        hint.Draw(canvas, Hint, SettingsCard.X + (SettingsCard.Width - hint.Measure(Hint)) / 2, 674, 0xFFD9C08A);
    }

    // ---- Drawing ---------------------------------------------------------------------------------------------------

    internal const int BodySize = 19, HeadingSize = 22, SubheadingSize = 19, CaptionSize = 15;

    static uint[] MakeBackground()
    {
        LauncherCanvas canvas = new(Width, Height, null);
        LauncherImage? art = LauncherArt.Picture("background");
        if (art is not null)
        {
            // The window is 16:9, so the art is cropped to that shape around its centre and not
            // stretched. For 1920×1200 art, the height is cut to 1920 / (16/9) = 1080, starting 60
            // down. For 2560×1080, the width is cut to 1920, starting 320 in.
            double target = 16.0 / 9;
            LauncherRect crop = (double)art.Width / art.Height > target
                ? new LauncherRect((int)((art.Width - art.Height * target) / 2), 0, (int)(art.Height * target), art.Height)
                : new LauncherRect(0, (int)((art.Height - art.Width / target) / 2), art.Width, (int)(art.Width / target));
            canvas.Image(art, new LauncherRect(0, 0, Width, Height), 1.0, crop);
            return canvas.Pixels;
        }

        DrawDusk(canvas);
        return canvas.Pixels;
    }

    /// <summary>
    /// The background when there is no artwork to load: a sky drawn programmatically, so the window is never plain.
    /// </summary>
    static void DrawDusk(LauncherCanvas canvas)
    {
        canvas.Paint(new LauncherRect(0, 0, Width, Height), (_, y) =>
        {
            double t = y / (double)Height;
            // Dark to red over the top 52%, then red to gold over the next 18%, reaching full gold
            // at t = 0.70, y ≈ 504.
            return t < 0.52
                ? LauncherColours.Lerp(0xFF2E0A06, 0xFFA8321A, t / 0.52)
                : LauncherColours.Lerp(0xFFA8321A, 0xFFEDA94C, (t - 0.52) / 0.18);
        });

        // Behind the mountains sits Athas's sun: a warm disc with a wide haze around it, on the right.
        const int SunX = 930, SunY = 330, SunRadius = 78, GlowRadius = 420;
        for (var y = 0; y < Height; y++)
        for (var x = 0; x < Width; x++)
        {
            double dx = x - SunX, dy = y - SunY, distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance < GlowRadius)
            {
                // Falls off as a power of the distance. At the centre the alpha is 150; halfway
                // out (210) it is about 150 × 0.22 ≈ 32.
                double warmth = Math.Pow(1 - distance / GlowRadius, 2.2);
                canvas.Blend(x, y, 0xFFFFC76A, (int)(150 * warmth));
            }
            if (distance < SunRadius)
                canvas.Blend(x, y, 0xFFFFE9A8, (int)(255 * Math.Clamp(SunRadius - distance, 0.0, 1.0)));
        }

        // Mountains, back to front: each darker and with its own slope, their crests two overlapping waves, drawn as solid
        // columns with a blended seam because a ridge's crest is not a horizontal line.
        Ridge(canvas, 470, 26, 0.0061, 0.4, 0xFF7A2814);
        Ridge(canvas, 530, 34, 0.0044, 2.1, 0xFF4E1A0E);
        Ridge(canvas, 600, 30, 0.0052, 4.0, 0xFF2C110A);

        // The red earth of the foothills, where the cards stand.
        canvas.Paint(new LauncherRect(0, 640, Width, 80), (_, y) =>
            LauncherColours.Lerp(0xFF2C110A, 0xFF120806, y / 80.0));
    }

    /// <summary>
    /// Draws one mountain ridge across the whole width: a soft edge pixel at each column's crest,
    /// solid colour from there to the bottom.
    /// </summary>
    static void Ridge(LauncherCanvas canvas, int baseline, double amplitude, double frequency, double phase, uint colour)
    {
        for (var x = 0; x < Width; x++)
        {
            // The crest strays up to 1.5 × amplitude from the baseline. With baseline 470 and
            // amplitude 26 it runs from 431 to 509.
            double crest = baseline + amplitude * (Math.Sin(x * frequency + phase) + 0.5 * Math.Sin(x * frequency * 2.3 + phase * 1.7));
            int seam = (int)Math.Floor(crest);
            // The seam pixel is blended by how much of it lies below the crest. For a crest of
            // 470.25 the seam is 470 with alpha 191, and the fill starts at 471.
            canvas.Blend(x, seam, colour, (int)((1 - (crest - seam)) * 255));
            canvas.Fill(new LauncherRect(x, seam + 1, 1, Height - seam - 1), colour);
        }
    }

    /// <summary>
    /// The title across the background: a heavy serif in pale gold with a dark edge, and the subtitle beneath it.
    /// </summary>
    static void DrawTitle(LauncherCanvas canvas)
    {
        LauncherTextFace title = LauncherArt.Face(LauncherArt.Display, 76);
        title.Draw(canvas, "Dark Sun", 56, 14, 0xFFF2DDA8, strokeWidth: 3, stroke: 0xFF2A0A04);
        LauncherTextFace subtitle = LauncherArt.Face(LauncherArt.Light, 27);
        subtitle.Draw(canvas, "Shattered Lands · Enhanced", 60, 106, 0xFFF0C98A, strokeWidth: 2, stroke: 0xFF2A0A04);
    }

    readonly List<Line> _lines = [];
    readonly List<LauncherRect> _dots = [];
    readonly List<int> _rules = [];

    internal IReadOnlyList<Line> Lines => _lines;

    void BuildLeftCard()
    {
        const int Text = BodySize;

        // The list's text is laid out here, so its position changes only with the lines and the window, never per frame.
        int x = LeftCard.X + 32, width = LeftCard.Width - 64;
        LauncherTextFace heading = LauncherArt.Face(LauncherArt.Heading, HeadingSize);
        LauncherTextFace subheading = LauncherArt.Face(LauncherArt.Heading, SubheadingSize);
        LauncherTextFace body = LauncherArt.Face(LauncherArt.Text, Text);
        LauncherTextFace caption = LauncherArt.Face(LauncherArt.Italic, CaptionSize);
        int wrappedLine = body.LineHeight + 4;
        var rights = caption.Wrap(RightsNotice, width);
        var about = body.Wrap(AboutText, width);
        int communityCount = _context.CommunityLinks.Count;
        // Step for step: the subheading and its 6, the about lines, 10, the problems link, the
        // Ctrl+F12 caption, one row per community link, 26, then the rights lines.
        int blockHeight = subheading.LineHeight + 6 + about.Count * body.LineHeight + 10
            + wrappedLine + caption.LineHeight
            + communityCount * wrappedLine + 26 + rights.Count * caption.LineHeight;

        // blockHeight has to add up exactly what the code below aboutTop draws, step for step. Add
        // or remove a line there without changing this sum and the about block no longer ends on
        // the card's foot.
        int aboutTop = LeftCard.Bottom - 26 - blockHeight;
        int y = LeftCard.Y + 26;
        _lines.Add(new Line(LauncherForm.Style.Heading, "What's new in " + _context.Version, x, y));
        y += heading.LineHeight + 10;

        // The notes stop above the about block, leaving HeadingSize of room and, when there is an
        // "All release notes" link, room for that link too.
        var limit = aboutTop - HeadingSize - (_context.ReleaseNotesPath is null ? 0 : wrappedLine + 4);
        string? notes = _context.ReleaseNotes;
        var bullets = notes is null ? null : LauncherReleaseNotes.Items(notes);
        // With no notes, or notes that yield no bullets, the one built-in line is shown so the
        // list is never empty.
        IReadOnlyList<string> items = bullets is { Count: > 0 } ? bullets : [BuiltInNews];
        foreach (var item in items)
        {
            var wrapped = body.Wrap(item, width - HeadingSize);
            // An item longer than NewsLines keeps its first line, and Fit squeezes everything else
            // onto the second.
            if (wrapped.Count > NewsLines)
                wrapped = [wrapped[0], body.Fit(string.Join(" ", wrapped.Skip(1)),
                    width - HeadingSize, false)];
            var height = wrapped.Count * body.LineHeight + 6;
            // The list stops at the first item that would cross the limit; later, shorter items
            // are not tried, so the notes keep their order.
            if (y + height > limit) break;

            // A 7×7 dot centred on the middle of the item's first line.
            _dots.Add(new LauncherRect(x + 2, y + body.LineHeight / 2 - 3, 7, 7));
            foreach (var line in wrapped)
            {
                _lines.Add(new LauncherForm.Line(LauncherForm.Style.Body, line, x + HeadingSize, y));
                y += body.LineHeight;
            }
            y += 6;
        }

        if (_context.ReleaseNotesPath is { } allNotes)
            AddLink("notes", "All release notes", x, y + 2,
                () => _context.Open(allNotes), () => true);

        // The about text sits at the card's foot, however far the notes above it reached.
        y = aboutTop;
        // The rule sits 12 above the heading. The one above the rights sits 13 into the 26 gap
        // before them.
        _rules.Add(y - 12);
        _lines.Add(new LauncherForm.Line(LauncherForm.Style.Heading, "About this project", x, y));
        y += subheading.LineHeight + 6;
        foreach (var line in about)
        {
            _lines.Add(new LauncherForm.Line(LauncherForm.Style.Body, line, x, y));
            y += body.LineHeight;
        }

        y += 10;
        AddLink("problems", "Something broken? Make a problem report", x, y,
            () => _context.ProblemsPath is { } mailbox && _context.Open(mailbox), () => _context.ProblemsPath is not null);
        y += wrappedLine;
        _lines.Add(new LauncherForm.Line(LauncherForm.Style.Caption,
            "In the game, Ctrl+F12 makes one at once.", x, y));
        y += caption.LineHeight;
        foreach (var (name, url) in _context.CommunityLinks)
        {
            // The id is built from the link's name, e.g. "Fan Forum" becomes
            // "community-fan-forum". Two links with the same name get the same id.
            AddLink("community-" + name.ToLowerInvariant().Replace(' ', '-'), name, x, y,
                () => _context.Open(url), () => true);
            y += wrappedLine;
        }

        y += 26;
        _rules.Add(y - 13);
        foreach (var line in rights)
        {
            _lines.Add(new LauncherForm.Line(LauncherForm.Style.Caption, line, x, y));
            y += caption.LineHeight;
        }
    }

    void AddLink(string id, string text, int x, int y, Func<bool> open, Func<bool> enabled)
    {
        LauncherTextFace face = LauncherArt.Face(LauncherArt.Strong, SubheadingSize);
        // A link's hit box is exactly its measured text, one line plus 4 tall.
        _items.Add(new Item(id, x, y, face.Measure(text), face.LineHeight + 4, LauncherKind.Link, default,
            () => text, () => null, () => open(), enabled));
    }

    internal static readonly LauncherRect LeftCard = new(48, 156, 560, 508);

    void DrawLeftCard(LauncherCanvas canvas)
    {
        // The release notes, so the player knows what changed since the version they last saw; below them the about
        // text, which stays put, and at its foot the game's rights.
        DrawCard(canvas, "card-left", LeftCard);
        LauncherTextFace heading = LauncherArt.Face(LauncherArt.Heading, HeadingSize);
        LauncherTextFace subheading = LauncherArt.Face(LauncherArt.Heading, SubheadingSize);
        LauncherTextFace body = LauncherArt.Face(LauncherArt.Text, BodySize);
        LauncherTextFace caption = LauncherArt.Face(LauncherArt.Italic, CaptionSize);

        foreach (var mark in _rules)
            Rule(canvas, LeftCard.X + 32, mark, LeftCard.Width - 64);
        foreach (var dot in _dots)
            canvas.Round(dot, 3, 0xFFB8391A);

        var firstHeading = true;
        foreach (var line in _lines)
        {
            if (line.Style is LauncherForm.Style.Heading)
            {
                if (firstHeading)
                {
                    firstHeading = false;
                    heading.Draw(canvas, line.Text, line.X, line.Y, 0xFF2E1B0E);
                }
                else
                    subheading.Draw(canvas, line.Text, line.X, line.Y, 0xFF2E1B0E);
            }
            else if (line.Style is LauncherForm.Style.Body)
                body.Draw(canvas, line.Text, line.X, line.Y, 0xFF2E1B0E);
            else
                caption.Draw(canvas, line.Text, line.X, line.Y, 0xFF6D5535);
        }
    }

    void DrawSettingsCard(LauncherCanvas canvas)
    {
        DrawCard(canvas, "card-settings", SettingsCard);
        const int ContentX = LauncherForm.ContentX, ContentWidth = LauncherForm.ContentWidth;
        // Finds a tab by the id TabId builds, "tab-" plus the lowercase enum name. Renaming a
        // tab's id in BuildSettingsCard or the enum member makes First throw here.
        LauncherForm.Item Tabv(LauncherTab tab) => _items.First(item => item.Id == TabId(tab));
        LauncherTextFace heading = LauncherArt.Face(LauncherArt.Heading, 30);
        heading.Draw(canvas, "Settings", ContentX, SettingsCard.Y + 20, 0xFF2E1B0E);
        // The tabs span SettingsCard.Y + 72 = 112 to 152, so the rule lies at 162.
        Rule(canvas, ContentX, Tabv(LauncherTab.General).Bounds.Bottom + 10, ContentWidth);

        LauncherTextFace row = LauncherArt.Face(LauncherArt.Text, SubheadingSize - 2);
        LauncherTextFace note = LauncherArt.Face(LauncherArt.Italic, SubheadingSize - 3);
        if (CurrentTab == LauncherTab.General)
        {
            Section(canvas, "GAME INSTALLATION", 176);
            LauncherRect field = new(ContentX, 208, 300, RowHeight);
            DrawPlate(canvas, "plate-stone", field, LauncherForm.State.Normal, 8, 0xFFF6EBCB, 0xFF8A6A3A);
            var folder = Folder ?? "(no folder chosen)";
            row.Draw(canvas, row.Fit(folder, field.Width - 24, true),
                field.X + 12, field.Y + (field.Height - row.LineHeight) / 2,
                FolderValid ? 0xFF2E1B0E : 0xFF6D5535);

            DrawStatus(canvas);
            Section(canvas, "DISPLAY", 302);
        }
        else if (CurrentTab == LauncherTab.Sound)
        {
            Section(canvas, "SOUND & MUSIC", 176);
            Section(canvas, "MT-32 ROMS", 310);
            LauncherRect field = new(ContentX, RomFieldY, 300, RowHeight);
            DrawPlate(canvas, "plate-stone", field, LauncherForm.State.Normal, 8, 0xFFF6EBCB, 0xFF8A6A3A);
            var found = Roms;
            // The "(default)" mark shows the path is the one looked in when no folder was chosen.
            var folder = RomFolder + (Settings.Mt32Roms is null ? " (default)" : "");
            row.Draw(canvas, row.Fit(folder, field.Width - 24, true),
                field.X + 12, field.Y + (field.Height - row.LineHeight) / 2,
                found is not null ? 0xFF2E1B0E : 0xFF6D5535);

            // The status sits 8 below the field, at 386, and the note starts at 412, below it.
            DrawRomStatus(canvas, found, RomFieldY + RowHeight + 8);
            const string NeedsRoms = "Automatic plays the music on the emulated MT-32 when your ROMs are found, else on Windows' General MIDI synthesizer (on Linux, the FM synthesizer). No ROM comes with the program: use copies of a module you own. Default is the MT32_ROMS folder beside the program.";
            var roms = note.Wrap(NeedsRoms, ContentWidth);
            var lineY = RomFieldY + RowHeight + 42;
            foreach (var line in roms)
            {
                note.Draw(canvas, line, ContentX, lineY, 0xFF6D5535);
                lineY += note.LineHeight;
            }
        }
        else
        {
            Section(canvas, "SWITCHES", 176);
            const string Notes = "Frame ticks are the ticks of the game's 96 Hz clock between two pictures of the world: fewer is smoother. Integer scaling keeps every pixel the same size; the 4:3 aspect stretches the picture to the shape of the original's monitors. In the game, Alt+Enter toggles fullscreen.";
            var lines = note.Wrap(Notes, ContentWidth);
            // Begins below the last Advanced row, which ends at 208 + 3 × 44 + 38 = 378.
            var y = 388;
            foreach (var line in lines)
            {
                note.Draw(canvas, line, ContentX, y, 0xFF6D5535);
                y += note.LineHeight;
            }

            Section(canvas, "SETTINGS FILE", y + 12);
            y += 40;
            row.Draw(canvas, row.Fit(SettingsPath, ContentWidth, true), ContentX, y, 0xFF2E1B0E);
            note.Draw(canvas, "Play and Save and quit write it; Esc leaves it as it was.", ContentX, y + row.LineHeight + 2, 0xFF6D5535);
        }

    }

    static string TabId(LauncherTab tab) => "tab-" + tab.ToString().ToLowerInvariant();

    /// <summary>
    /// Says whether the ROM folder holds ROM files and which module they are for, or why a chosen folder was not taken.
    /// </summary>
    void DrawRomStatus(LauncherCanvas canvas, Mt32RomFiles? roms, int y)
    {
        LauncherTextFace status = LauncherArt.Face(LauncherArt.Strong, SubheadingSize - 2);
        LauncherTextFace text = LauncherArt.Face(LauncherArt.Text, SubheadingSize - 3);
        string verdict, message;
        uint verdictColour;
        if (RomMessage is { } problem)
        {
            verdict = "Not taken.";
            message = " " + problem;
            verdictColour = 0xFFA32A1C;
        }
        else if (roms is null)
        {
            verdict = "Not found.";
            message = " Put your own MT-32 ROM files here (see MT32_ROMS\\README.txt).";
            verdictColour = 0xFFA32A1C;
        }
        else
        {
            verdict = "Found";
            message = " - " + roms.Module + " ROMs: the music plays as on a Roland module.";
            verdictColour = 0xFF2F6A2A;
        }

        var width = status.Draw(canvas, verdict, ContentX, y, verdictColour);
        // Draw returns where the verdict ended, so the message starts there and is fitted to end
        // at 1200, the content's right edge.
        text.Draw(canvas, text.Fit(message, 1200 - width, false), width, y + 1, 0xFF6D5535);
    }

    /// <summary>
    /// Says whether the folder holds the game's files, and if not, why. The sentence wraps inside the card onto a second line, so a path of any
    /// length is said rather than run off and clipped.
    /// </summary>
    void DrawStatus(LauncherCanvas canvas)
    {
        LauncherTextFace status = LauncherArt.Face(LauncherArt.Strong, SubheadingSize - 2);
        LauncherTextFace text = LauncherArt.Face(LauncherArt.Text, SubheadingSize - 3);
        if (FolderValid && ExecutableSupported)
        {
            var counted = status.Draw(canvas, "Found", ContentX, 254, 0xFF2F6A2A);
            text.Draw(canvas, " - the game files are there.", counted, 255, 0xFF6D5535);
            return;
        }

        var verdict = FolderValid ? "Other version." : "Not found.";
        var message = text.Wrap(verdict + " " + Message, ContentWidth);
        var width = status.Draw(canvas, verdict, ContentX, 254, 0xFFA32A1C);
        // The wrapped sentence starts with the verdict, which is drawn bold on its own. Only the
        // rest of the first line follows it in plain text, starting where the bold word ended.
        // Anything past the second line is dropped.
        text.Draw(canvas, message[0][verdict.Length..], width, 255, 0xFF6D5535);
        for (var line = 1; line < Math.Min(message.Count, 2); line++)
            text.Draw(canvas, text.Fit(message[line], ContentWidth, false), ContentX, 254 + line * (text.LineHeight + 1), 0xFF6D5535);
    }

    static void Section(LauncherCanvas canvas, string text, int y)
    {
        LauncherTextFace face = LauncherArt.Face(LauncherArt.Heading, CaptionSize);
        var end = face.Draw(canvas, text, ContentX, y, 0xFF8A2410);
        // The line runs from 12 past the heading's end to the content's right edge at 1200.
        canvas.HLine(end + 12, y + face.LineHeight / 2, ContentWidth - (end - ContentX) - 12, 0xFF8A6A3A, 140);
    }

    /// <summary>
    /// A rule between sections: a faint line with a small mark at its middle.
    /// </summary>
    static void Rule(LauncherCanvas canvas, int x, int y, int width)
    {
        canvas.HLine(x, y, width, 0xFF8A6A3A, 150);
        canvas.Round(new LauncherRect(x + width / 2 - 3, y - 3, 7, 7), 1, 0xFF8A2410, 0, 200);
    }

    /// <summary>
    /// A parchment card with the family's gold edge and shadow, in the art's own look when the file is there and drawn otherwise.
    /// </summary>
    static void DrawCard(LauncherCanvas canvas, string art, LauncherRect r)
    {
        canvas.Shadow(r, 16, 14, 8, 150);
        if (LauncherArt.Picture(art) is { } bitmap)
        {
            if (LauncherArt.Slice(art) is { } slice)
                canvas.NineSlice(bitmap, slice, r);
            else
                canvas.Image(bitmap, r);
            return;
        }

        canvas.Round(r, 16, y => LauncherColours.Lerp(0xFFEBDAB0, 0xFFD8BE88, (double)y / r.Height));
        canvas.Round(r, 16, 0xFF6B4A28, 2);
        canvas.Round(r.Inset(7), 11, 0xFFA07840, 1, 110);
    }

    void DrawItem(LauncherCanvas canvas, Item item)
    {
        // Precedence: disabled over pressed, pressed over the selected tab, and that over hover.
        State state = !item.Enabled()
            ? State.Disabled
            : ReferenceEquals(item, _pressed) ? State.Pressed
            : item.Kind == LauncherKind.Tab && item.Id == TabId(CurrentTab) ? State.Selected
            : ReferenceEquals(item, _hover) ? State.Hover : State.Normal;
        LauncherRect b = item.Bounds;

        switch (item.Kind)
        {
            case LauncherKind.Play: DrawPlay(canvas, item, state); break;
            case LauncherKind.Link: DrawLink(canvas, item, state); break;
            case LauncherKind.Tab:
                // A selected tab passes a fill, which makes DrawPlate skip the art and draw a dark
                // plate.
                DrawPlate(canvas, "plate-small", b, state, 9, state is State.Selected ? 0xFF2B1810 : null,
                    state is State.Selected ? 0xFFE0A24A : 0xFF8A6A3A);
                LauncherTextFace tabText = LauncherArt.Face(LauncherArt.Heading, 16);
                var label = item.Label()!;
                tabText.Draw(canvas, label, b.X + (b.Width - tabText.Measure(label)) / 2,
                    b.Y + (b.Height - tabText.LineHeight) / 2, state is State.Selected ? 0xFFF2DDA8 : 0xFF2E1B0E);
                break;

            case LauncherKind.Row:
                DrawPlate(canvas, "plate-small", b, state, 9, null, 0xFF8A6A3A);
                DrawRow(canvas, item, state);
                break;

            default: // Button
                DrawPlate(canvas, "plate-small", b, state, 9, null, 0xFF8A6A3A);
                LauncherTextFace label2 = LauncherArt.Face(LauncherArt.Strong, BodySize);
                var caption = item.Label()!;
                label2.Draw(canvas, caption, b.X + (b.Width - label2.Measure(caption)) / 2,
                    b.Y + (b.Height - label2.LineHeight) / 2,
                    state == State.Disabled ? 0xFF6D5535 : 0xFF2E1B0E);
                break;
        }
    }

    /// <summary>A settings row: its name on the left and what it presently is on the right, the whole row a switch that steps to the next.</summary>
    static void DrawRow(LauncherCanvas canvas, Item item, State state)
    {
        LauncherTextFace face = LauncherArt.Face(LauncherArt.Strong, SubheadingSize - 1);
        LauncherRect b = item.Bounds;
        var value = item.Value() ?? "";
        // Toggle rows report "on" or "off", shown capitalised in green or grey. Any other value is
        // a Cycle's and is drawn in red, so a Cycle value spelled "on" would look like a toggle.
        var shown = value switch
        {
            "on" => "On",
            "off" => "Off",
            _ => value,
        };
        var valueColour = value switch
        {
            "on" => 0xFF2F6A2A,
            "off" => 0xFF6D5535,
            _ => 0xFF8A2410,
        };
        var valueWidth = face.Measure(shown);
        var ty = b.Y + (b.Height - face.LineHeight) / 2;
        // The label gets what remains after the 14 margins on each side, the value and an 8 gap.
        face.Draw(canvas, face.Fit(item.Label()!, b.Width - 28 - valueWidth - 8, false),
            b.X + 14, ty, state == State.Disabled ? 0xFF6D5535 : 0xFF2E1B0E);
        face.Draw(canvas, shown, b.Right - 14 - valueWidth, ty, valueColour);
    }

    /// <summary>A link is its words, underlined: faintly at rest, fully under the pointer or a press.</summary>
    static void DrawLink(LauncherCanvas canvas, Item item, State state)
    {
        LauncherTextFace face = LauncherArt.Face(LauncherArt.Strong, SubheadingSize);
        var enabled = state != State.Disabled;
        var colour = enabled
            ? (state is State.Pressed or State.Hover ? 0xFFB8391A : 0xFF8A2410)
            : 0xFF2E1B0E;
        face.Draw(canvas, item.Label()!, item.X, item.Y, colour);
        if (enabled)
            canvas.HLine(item.X, item.Y + face.LineHeight + 1, item.W,
                colour, state == State.Normal ? 130 : 255);
    }

    static void DrawPlay(LauncherCanvas canvas, Item item, State state)
    {
        LauncherRect r = item.Bounds;
        // A hover or pressed plate is chosen only when its art exists. Otherwise the plain plate's
        // name is kept.
        var name = state == State.Pressed && LauncherArt.Picture("plate-red-pressed") is not null ? "plate-red-pressed"
            : state == State.Hover && LauncherArt.Picture("plate-red-hover") is not null ? "plate-red-hover"
            : "plate-red";

        canvas.Shadow(r, 16, 10, 6, 140);
        if (LauncherArt.Picture(name) is { } bitmap && LauncherArt.Slice(name) is { } slice)
        {
            canvas.NineSlice(bitmap, slice, r);
        }
        else
        {
            // The same red family without its art, so a missing file does not change what the button says.
            var (top, bottom, stroke) = state switch
            {
                State.Disabled => (0xFF4E403A, 0xFF30251F, 0xFF76665A),
                State.Pressed => (0xFF7A1F10, 0xFF3A0C06, 0xFFC98A38),
                State.Hover => (0xFFC03C22, 0xFF6A180D, 0xFFF2BC62),
                _ => (0xFFA8301A, 0xFF5A130B, 0xFFE0A24A),
            };
            canvas.Round(r, 16, y => LauncherColours.Lerp(top, bottom, (double)y / r.Height));
            canvas.Round(r, 16, stroke, 3);
            canvas.Round(r.Inset(8), 10, stroke, 1, 90);
        }

        LauncherTextFace face = LauncherArt.Face(LauncherArt.Display, 40);
        var label = item.Label()!;
        var labelX = r.X + (r.Width - face.Measure(label)) / 2;
        // A pressed label sinks 2 pixels, as the button does.
        var labelY = r.Y + (r.Height - face.LineHeight) / 2 + (state == State.Pressed ? 2 : 0);
        if (state == State.Disabled)
            face.Draw(canvas, label, labelX, labelY, 0xFF9C8A76);
        else
            face.Draw(canvas, label, labelX, labelY, 0xFFF2DDA8, strokeWidth: 2, stroke: 0xFF2A0A04);
    }

    static void DrawPlate(LauncherCanvas canvas, string art, LauncherRect r, State state, int radius, uint? fill, uint edge)
    {
        // A hover or press art, where the family ships one; otherwise the plate drawn in the button's own colours.
        var name = state switch
        {
            State.Hover when LauncherArt.Picture(art + "-hover") is not null => art + "-hover",
            State.Pressed when LauncherArt.Picture(art + "-pressed") is not null => art + "-pressed",
            _ => art,
        };

        // An explicit fill always gets the drawn plate. Art is used only when there is no fill and
        // both the picture and its slice exist.
        if (fill is null && LauncherArt.Picture(name) is { } bitmap && LauncherArt.Slice(name) is { } slice)
        {
            canvas.NineSlice(bitmap, slice, r);
            return;
        }

        var colour = fill ?? state switch
        {
            State.Hover => 0xFFE4CD98,
            State.Pressed => 0xFFC3A468,
            State.Disabled => 0xFFCDBB95,
            _ => 0xFFD7BD84,
        };
        // Shade runs from 0.1 at the top to 0.1 - 0.18 = -0.08 at the bottom, lighter above and
        // darker below.
        canvas.Round(r, radius, y => LauncherColours.Shade(colour, 0.1 - 0.18 * y / r.Height));
        canvas.Round(r, radius, state == State.Disabled ? 0xFFA89472 : edge, 1);
    }

    internal sealed record Item(string Id, int X, int Y, int W, int H, LauncherKind Kind, LauncherTab? Tab,
        Func<string?> Label, Func<string?> Value, Action Click, Func<bool> Enabled)
    {
        /// <summary>
        /// Half-open: an item covers X to X + W - 1, so two items touching at an edge never both
        /// claim a point.
        /// </summary>
        public bool Contains(int x, int y) => x >= X && x < X + W && y >= Y && y < Y + H;

        public LauncherRect Bounds => new(X, Y, W, H);
    }

    /// <param name="Text">Pre-wrapped, so <see cref="Draw"/> draws lines and measures nothing.</param>
    internal sealed record Line(LauncherForm.Style Style, string Text, int X, int Y);

    internal enum Style { Heading, Body, Caption }

    enum State { Normal, Hover, Pressed, Disabled, Selected }

    readonly List<Item> _items = [];
    uint[]? _background;
    static readonly int[] s_frameTicks = [1, 2, 3, 4, 6, 8, 12, 24];
    static readonly int[] s_scales = [0, 1, 2, 3, 4, 6];
    static readonly MusicDevice[] s_devices = [MusicDevice.Auto, MusicDevice.Mt32, MusicDevice.GeneralMidi, MusicDevice.Fm];
    internal static readonly LauncherRect SettingsCard = new(640, 40, 592, 520);
    const int NewsLines = 2;

    const string AboutText = "A free, open-source, fan-made enhanced version of Dark Sun: Shattered Lands. You need your own copy of the game: nothing from it is included, and the program only reads your installation.";
    const string BuiltInNews = "Plays Dark Sun: Shattered Lands natively, without DOSBox, from your own copy.";
    const string RightsNotice = "Dark Sun: Shattered Lands (c) 1993 SSI / TSR. Dark Sun is a trademark of its owner. This is an unofficial fan project, not affiliated with or endorsed by them.";
}
