/*
 * Hosts the whole game window: it owns the current Run, the Table 3D view and three stacked
 * canvases, and turns mouse, keyboard and button input into calls on Run. Each state-changing
 * action follows the same order: mutate the run, call table.Sync so the 3D scene matches, save
 * through the profile, then Refresh, which rebuilds the HUD and overlay from scratch. A per-frame
 * Frame handler keeps input locked for a short time after a stage starts or a play is scored. When
 * that time runs out it releases the lock or moves to the page matching the run's new phase. Sound
 * cues are built in memory as WAV data on first use and kept for reuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace MosaicRoll.ThreeD;

/// <summary>
/// Everything is laid out on a fixed 1280×800 canvas that a Viewbox scales uniformly to the window.
/// All coordinates below are therefore canvas units, whatever the window size.
/// </summary>
sealed class Game3D : Window
{
    static readonly Brush Ink = Meshes.Solid(0x0E1725);
    static readonly Brush Panel = Meshes.Solid(0x142437);
    static readonly Brush Edge = Meshes.Solid(0x3B526A);
    static readonly Brush Gold = Meshes.Solid(0xF1C781);
    static readonly Brush Ivory = Meshes.Solid(0xF7EED9);
    static readonly Brush Muted = Meshes.Solid(0xADBFD1);
    static readonly Brush Aqua = Meshes.Solid(0x83E0D7);
    static readonly FontFamily Serif = new("Georgia");
    static readonly FontFamily Sans = new("Segoe UI");
    static readonly string[] Romans = { "I", "II", "III" };
    const double CanvasWidth = 1280, CanvasHeight = 800;
    /// <summary>
    /// Loads and saves the run and the sound setting; Save is called after every change to the run.
    /// </summary>
    readonly WorkshopProfile profile;
    readonly Random random;
    readonly Stopwatch clock;
    readonly Table table;
    readonly BitmapSource cover, tileArt;
    /// <summary>
    /// Cached players keyed by cue index 0–4. Each player owns the MemoryStream built by MakeSound,
    /// and the Closed handler disposes both.
    /// </summary>
    readonly Dictionary<int, SoundPlayer> cues = new();
    /// <summary>
    /// May be null when the profile holds no run. Resume, Frame and Refresh each check for that
    /// before using it.
    /// </summary>
    Run run;
    /// <summary>
    /// Matches from the last scored play. While set, DrawHud tags these instead of the live
    /// preview; Frame clears it once the post-score lock ends.
    /// </summary>
    List<Match> settledMatches;
    /// <summary>
    /// returnPage records where Help and Restart go back to, so those dialogs can open over either
    /// the title or a game page.
    /// </summary>
    Page page = Page.Title, returnPage = Page.Title;
    /// <summary>
    /// dragged turns true only once a pressed hand die has moved more than 6 pixels; rotating is
    /// true while the right button orbits the camera.
    /// </summary>
    bool sound, chiseling, dragged, rotating, fullscreen;
    /// <summary>
    /// All four use -1 for "none". hover holds a pick id: a cell index, or 10 plus a hand slot.
    /// focus is the keyboard-highlighted cell, and dragSlot is the hand slot pressed for a possible
    /// drag.
    /// </summary>
    int selected = -1, hover = -1, focus = -1, dragSlot = -1;
    /// <summary>
    /// down is where the left button went down, used for the drag threshold; pointer is the last
    /// position during an orbit.
    /// </summary>
    Point down, pointer;
    /// <summary>
    /// Both are times in seconds on clock, with 0 meaning unset. Input waits until lockedUntil;
    /// outcomeAt is when to leave the play page after the run's phase has changed.
    /// </summary>
    double lockedUntil, outcomeAt;
    /// <summary>
    /// Window state and resize mode saved on entering fullscreen, so leaving it can restore them.
    /// </summary>
    WindowState previousState;
    ResizeMode previousResize;
    /// <summary>
    /// Stacking order inside surface: backdrop image, the 3D world border, then hud, then overlay.
    /// The overlay therefore covers the HUD when a modal or the title is shown.
    /// </summary>
    readonly Canvas surface = new() { Width = CanvasWidth, Height = CanvasHeight, ClipToBounds = true };
    readonly Canvas hud = new() { Width = CanvasWidth, Height = CanvasHeight };
    readonly Canvas overlay = new() { Width = CanvasWidth, Height = CanvasHeight };
    /// <summary>
    /// Pairs each match with the tag drawn for it, so PositionMatches can move the tags whenever
    /// the camera or view size changes. Refresh clears it together with the HUD, which holds the
    /// tags.
    /// </summary>
    readonly List<KeyValuePair<Match, Border>> matchTags = new();
    Border world;
    /// <summary>
    /// Built once in BuildUi and shared by every button, because buttons are recreated on each
    /// Refresh.
    /// </summary>
    Style buttonStyle;

    public Game3D(WorkshopProfile profile, Random random)
    {
        this.profile = profile;
        this.random = random;
        // The loaded run can be null, and can be in any phase; the title page offers Continue or
        // Play based on that.
        run = profile.Load(random);
        sound = profile.SoundEnabled();
        clock = Stopwatch.StartNew();
        cover = Bitmap("cover");
        tileArt = Bitmap("ceramic");
        table = new Table(Bitmap("mat"), tileArt);
        Title = "Mosaic Roll 3D";
        Icon = Bitmap("icon");
        Background = Meshes.Solid(0x0A101B);
        // The window is capped at 1310×865 and kept 28 pixels inside the work area on smaller
        // screens.
        Width = Math.Min(1310, SystemParameters.WorkArea.Width - 28);
        Height = Math.Min(865, SystemParameters.WorkArea.Height - 28);
        MinWidth = 770; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BuildUi();
        table.View.Focusable = true;
        table.View.MouseLeftButtonDown += StartPointer;
        table.View.MouseLeftButtonUp += EndPointer;
        table.View.MouseMove += MovePointer;
        // Hover is kept during a drag, because the drop target shown by hover must survive the
        // pointer leaving the view.
        table.View.MouseLeave += (_, _) => { if (!dragged) SetHover(-1); };
        table.View.MouseRightButtonDown += StartOrbit;
        table.View.MouseRightButtonUp += EndOrbit;
        // One wheel notch forward (Delta 120) passes .91 to Zoom and one notch back passes about
        // 1.099. The tags are then repositioned because their anchors move with the camera.
        table.View.MouseWheel += (_, e) => { table.Zoom(Math.Pow(.91, e.Delta / 120.0)); PositionMatches(); e.Handled = true; };
        table.View.SizeChanged += (_, _) => PositionMatches();
        // Capture can be lost outside EndPointer or EndOrbit, for example when the window
        // deactivates. CancelPointer then resets drag and orbit state.
        table.View.LostMouseCapture += (_, _) => CancelPointer();
        PreviewKeyDown += KeyPress;
        // Frame runs once per rendered frame for the life of the window; Closed unhooks it so the
        // static event does not keep the window alive.
        CompositionTarget.Rendering += Frame;
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= Frame;
            foreach (var player in cues.Values)
            {
                player.Stop(); player.Stream.Dispose(); player.Dispose();
            }
        };
        Refresh();
    }

    /// <summary>
    /// Seconds since the window was created; all lock and outcome times are measured on this clock.
    /// </summary>
    double Now => clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Gate for every play action: the play page is shown, the run is in its play phase and no lock
    /// time is pending.
    /// </summary>
    bool Ready => page == Page.Play && run.Phase == Phase.Play && Now >= lockedUntil;

    /// <summary>
    /// Drives the post-action timers each frame. The outcome branch comes first: when a commit ends
    /// the play phase, outcomeAt equals lockedUntil, so the page change happens instead of a plain
    /// unlock.
    /// </summary>
    void Frame(object sender, EventArgs e)
    {
        // The title page shows no board, so the table is not ticked there.
        if (page == Page.Title || run == null) return;
        var now = Now;
        table.Tick(now);
        // Only fires while the play page is showing. Opening pause or help in the meantime leaves
        // outcomeAt set, and it fires on return to play.
        if (outcomeAt > 0 && now >= outcomeAt && page == Page.Play)
        {
            outcomeAt = 0; settledMatches = null;
            table.Sync(run, now, false, false);
            // EnterRun picks the shop, won or lost page from the phase set by Commit. Cue 4 plays
            // for every outcome except a loss.
            EnterRun();
            if (run.Phase != Phase.Lost) PlaySound(4);
        }
        else if (lockedUntil > 0 && now >= lockedUntil && page == Page.Play)
        {
            // The lock has passed with the phase still play: drop the settled tags and redraw so
            // the live preview and enabled buttons come back.
            lockedUntil = 0; settledMatches = null; table.Sync(run, now, false, false); Refresh();
        }
    }

    /// <summary>
    /// Any drag or orbit is cancelled first so mouse capture and a floating die do not carry over
    /// to the new page.
    /// </summary>
    void ChangePage(Page next)
    {
        CancelPointer();
        page = next;
        Refresh();
        // Keyboard focus goes back to the 3D view so digit, arrow and space keys act on the board
        // right away.
        if (page == Page.Play) table.View.Focus();
    }

    /// <summary>
    /// Maps the run's phase to the page that shows it, with the title page as fallback for any
    /// other phase.
    /// </summary>
    void EnterRun() => ChangePage(run.Phase switch
    {
        Phase.Play => Page.Play,
        Phase.Shop => Page.Shop,
        Phase.Won => Page.Won,
        Phase.Lost => Page.Lost,
        _ => Page.Title
    });

    void Begin()
    {
        run = Run.New(random);
        BeginStage();
    }

    /// <summary>
    /// Sets up a fresh stage: clears selection, chisel mode and tags, and locks input for .92
    /// seconds while the table is rebuilt. It saves the run, then shows the page for its phase.
    /// </summary>
    void BeginStage()
    {
        selected = hover = focus = -1;
        chiseling = false;
        settledMatches = null; outcomeAt = 0;
        lockedUntil = Now + .92;
        table.Clear();
        table.Focus(-1, -1, -1, false);
        table.Sync(run, Now, true, false);
        profile.Save(run);
        EnterRun();
        PlaySound(2);
    }

    /// <summary>
    /// A missing or finished run can't be continued, so Continue or Enter starts a new one instead.
    /// </summary>
    void Resume()
    {
        if (run == null || run.Phase is Phase.Won or Phase.Lost) { Begin(); return; }
        table.Sync(run, Now, false, false);
        EnterRun();
    }

    /// <summary>
    /// Help and Restart both use returnPage, so opening help from one of them would overwrite the
    /// page to go back to; the guard prevents that.
    /// </summary>
    void OpenHelp()
    {
        if (page is Page.Help or Page.Restart) return;
        returnPage = page; ChangePage(Page.Help);
    }
    void ConfirmRestart() { returnPage = page; ChangePage(Page.Restart); }

    void ToggleSound()
    {
        sound = !sound; profile.SaveSound(sound);
        if (sound) PlaySound(0);
        else foreach (var player in cues.Values) player.Stop();
        Refresh();
    }

    /// <summary>
    /// Switches between a borderless maximized window and the saved normal settings. The state
    /// passes through Normal first, so the Maximized set afterward applies to the window with its
    /// new style.
    /// </summary>
    void Fullscreen()
    {
        if (fullscreen)
        {
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = previousResize;
            WindowState = previousState;
        }
        else
        {
            previousState = WindowState; previousResize = ResizeMode;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        fullscreen = !fullscreen;
    }

    /// <summary>
    /// Clicking or pressing the selected slot again clears the selection, and any selection ends
    /// chisel mode. Empty hand slots are ignored.
    /// </summary>
    void Select(int slot)
    {
        if (!Ready || run.Hand[slot] == null) return;
        selected = selected == slot ? -1 : slot;
        chiseling = false;
        PlaySound(0);
        Refresh();
    }

    /// <summary>
    /// Applies a click or Enter on a board cell. In chisel mode it chips a stone. Otherwise it
    /// first tries to take a die back from the cell and only places the selected die if that fails.
    /// Every rejected action returns before sound, sync, save or redraw.
    /// </summary>
    void UseCell(int cell)
    {
        // Keyboard use can pass focus -1, or a FindIndex result of -1 when the board is full, so
        // the range check rejects those here.
        if (!Ready || cell < 0 || cell >= run.Board.Length) return;
        if (chiseling)
        {
            if (!run.Chip(cell)) return;
            chiseling = false;
            PlaySound(3);
        }
        else
        {
            // Remove is tried first, so clicking a cell that holds a removable die always takes it
            // back rather than placing on it.
            if (!run.Remove(cell) && !run.Place(selected, cell)) return;
            selected = -1;
            PlaySound(1);
        }
        table.Sync(run, Now, false, true);
        profile.Save(run);
        Refresh();
    }

    /// <summary>
    /// Chisel mode is offered only with at least one charge left and at least one stone die on the
    /// board.
    /// </summary>
    bool HasStone =>
        run != null && run.Chisels > 0 &&
        run.Board.Any(die => die != null && die.Stone);

    void Chisel()
    {
        if (!Ready || !HasStone) return;
        selected = -1;
        chiseling = !chiseling;
        PlaySound(0);
        Refresh();
    }

    /// <summary>
    /// Scores the dice placed this turn; at least one must be placed, and Run.Commit may still
    /// refuse by returning null. Input is locked for .92 seconds if play continues, or .6 seconds
    /// otherwise. In the second case outcomeAt is set to the same moment, and Frame then moves to
    /// the shop, won or lost page.
    /// </summary>
    void Commit()
    {
        if (!Ready || run.Placed == 0) return;
        var score = run.Commit(random);
        if (score == null) return;
        selected = -1; chiseling = false;
        var playing = run.Phase == Phase.Play;
        lockedUntil = Now + (playing ? .92 : .6);
        if (!playing) outcomeAt = lockedUntil;
        // Kept so the scored matches stay tagged on the board during the lock; the live preview
        // would no longer show them after the commit.
        settledMatches = score.Matches;
        table.Sync(run, Now, playing, false, settledMatches);
        profile.Save(run);
        Refresh();
        ScoreFlash(score.Total);
        // Cue 4 when the play scored any match, cue 2 otherwise.
        PlaySound(score.Matches.Count > 0 ? 4 : 2);
    }

    /// <summary>
    /// Run.BuyTile decides price and stock; a refused purchase changes nothing and makes no sound.
    /// </summary>
    void BuyTile(Perk perk)
    {
        if (!run.BuyTile(perk)) return;
        profile.Save(run);
        PlaySound(1);
        Refresh();
    }

    void BuyDie(int slot)
    {
        if (!run.BuyDie(slot)) return;
        profile.Save(run);
        PlaySound(1);
        Refresh();
    }

    /// <summary>
    /// Only valid from the shop. BeginStage then rebuilds the table, locks input briefly and saves.
    /// </summary>
    void Advance()
    {
        if (run.Phase != Phase.Shop) return;
        run.Advance(random);
        BeginStage();
    }

    void TopView()
    {
        table.TopView();
        PositionMatches();
    }

    void ResetView()
    {
        table.ResetCamera();
        PositionMatches();
    }

    /// <summary>
    /// Stores the pick id and redraws only the table highlights, without the full HUD rebuild that
    /// Refresh would do.
    /// </summary>
    void SetHover(int id)
    {
        hover = id;
        table.Focus(selected, hover, focus, chiseling);
    }

    /// <summary>
    /// Left press on the board. A hand die (pick id 10 or higher) is selected and the mouse
    /// captured so a drag can follow. A cell is acted on at once. Presses are ignored while locked
    /// or orbiting.
    /// </summary>
    void StartPointer(object sender, MouseButtonEventArgs e)
    {
        if (!Ready || rotating) return;
        table.View.Focus();
        focus = -1;
        var point = e.GetPosition(table.View);
        var picked = table.Pick(point, false);
        // Pick ids of 10 and above are hand slots; for example 12 is slot 2. Ids from 0 up are
        // board cells, and negative means nothing was hit.
        if (picked >= Table.HandStart)
        {
            var slot = picked - Table.HandStart;
            if (run.Hand[slot] != null)
            {
                dragSlot = slot; down = point;
                table.View.CaptureMouse();
                Select(slot);
            }
        }
        else if (picked >= 0) UseCell(picked);

        SetHover(picked);
        e.Handled = true;
    }

    /// <summary>
    /// Handles both camera orbit and die dragging, and always updates hover and the cursor from
    /// what lies under the pointer.
    /// </summary>
    void MovePointer(object sender, MouseEventArgs e)
    {
        if (page != Page.Play) return;
        var point = e.GetPosition(table.View);
        if (rotating)
        {
            var delta = point - pointer;
            // Each pixel of horizontal movement orbits by -.30 and each vertical pixel by .25.
            // Moving 10 pixels right passes -3 and 0.
            table.Orbit(-delta.X * .30, delta.Y * .25);
            PositionMatches();
            pointer = point;
            return;
        }
        if (dragSlot >= 0 && e.LeftButton == MouseButtonState.Pressed)
        {
            // A drag starts only after the pointer moves more than 6 pixels from the press, so a
            // plain click just selects the die.
            if ((point - down).Length > 6 && Ready)
            {
                // Pressing an already selected die toggled it off in StartPointer, so the drag
                // re-selects the slot explicitly.
                if (!dragged) { dragged = true; selected = dragSlot; chiseling = false; Refresh(); }
                table.Drag(run.Hand[dragSlot], point);
            }
        }
        // The second argument is true during a drag, so the drop target is picked the same way
        // EndPointer will pick it.
        var picked = table.Pick(point, dragged);
        // Any mouse movement drops the keyboard highlight, so only one cell shows as focused.
        if (focus >= 0) focus = -1;
        table.View.Cursor = dragged ? Cursors.SizeAll : picked >= 0 ? Cursors.Hand : Cursors.Arrow;
        SetHover(picked);
    }

    /// <summary>
    /// Finishes a left-button press that began on a hand die. A plain click needs nothing more,
    /// because the die was selected on press.
    /// </summary>
    void EndPointer(object sender, MouseButtonEventArgs e)
    {
        if (dragSlot < 0) return;
        var wasDragged = dragged;
        var slot = dragSlot;
        // State is cleared before releasing capture, because the release raises LostMouseCapture.
        // CancelPointer then finds nothing to cancel instead of rebuilding the table a second
        // time.
        dragged = false; dragSlot = -1;
        table.View.ReleaseMouseCapture();
        if (wasDragged)
        {
            var target = table.Pick(e.GetPosition(table.View), true);
            // A drop is placed only if the game is still ready and the run accepts the slot on
            // that cell. Otherwise the table is rebuilt from the unchanged run.
            if (Ready && run.CanPlace(slot, target)) UseCell(target);
            else table.Sync(run, Now, false, false);
        }
        e.Handled = true;
    }

    void StartOrbit(object sender, MouseButtonEventArgs e)
    {
        // Orbiting is refused while a hand die is pressed, so the two captures never overlap.
        if (page != Page.Play || dragSlot >= 0) return;
        rotating = true;
        pointer = e.GetPosition(table.View);
        table.View.CaptureMouse();
        table.View.Cursor = Cursors.ScrollAll;
        e.Handled = true;
    }

    void EndOrbit(object sender, MouseButtonEventArgs e)
    {
        if (!rotating) return;
        rotating = false;
        table.View.ReleaseMouseCapture();
        table.View.Cursor = Cursors.Arrow;
        e.Handled = true;
    }

    /// <summary>
    /// Cancels a drag, pressed die or orbit without acting on it. The table is rebuilt only if a
    /// die was actually being dragged.
    /// </summary>
    void CancelPointer()
    {
        if (!dragged && !rotating && dragSlot < 0) return;
        var wasDragged = dragged;
        rotating = dragged = false; dragSlot = -1;
        if (table.View.IsMouseCaptured) table.View.ReleaseMouseCapture();
        if (wasDragged && run != null) table.Sync(run, Now, false, false);
    }

    /// <summary>
    /// Escape backs out one layer at a time. Help and Restart return to where they were opened,
    /// pause resumes play, and in play a drag and then a selection or chisel mode are cleared
    /// before pausing. Any other page goes to the title.
    /// </summary>
    void Escape()
    {
        if (page is Page.Help or Page.Restart) { ChangePage(returnPage); return; }
        if (page == Page.Pause) { ChangePage(Page.Play); return; }
        if (page == Page.Play)
        {
            if (dragSlot >= 0) CancelPointer();
            if (selected >= 0 || chiseling) { selected = -1; chiseling = false; Refresh(); return; }
            ChangePage(Page.Pause); return;
        }
        if (page != Page.Title) ChangePage(Page.Title);
    }

    void KeyPress(object sender, KeyEventArgs e)
    {
        // Held keys repeat only for the arrows, so holding space or a digit cannot fire several
        // commits or toggles.
        if (e.IsRepeat && e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;
        e.Handled = true;
        switch (e.Key)
        {
            case Key.F11: Fullscreen(); return;
            case Key.F1: OpenHelp(); return;
            case Key.Escape: Escape(); return;
            case Key.M: ToggleSound(); return;
            // On the title, Enter continues or starts a game unless a button has keyboard focus,
            // in which case the key falls through to the button.
            case Key.Return when page == Page.Title && Keyboard.FocusedElement is not System.Windows.Controls.Button: Resume(); return;
        }
        // The remaining keys act only in play with no die pressed. Marking them unhandled lets Tab
        // and button keys work on other pages.
        if (page != Page.Play || dragSlot >= 0) { e.Handled = false; return; }
        // Maps the digit keys 1–4 on either row or keypad to hand slots 0–3; for example D3 gives
        // 2 and NumPad1 gives 0. Any other key gives -1.
        var slot = (int)e.Key - (int)Key.D1 is >= 0 and <= 3
            ? (int)e.Key - (int)Key.D1 : (int)e.Key - (int)Key.NumPad1 is >= 0 and <= 3
            ? (int)e.Key - (int)Key.NumPad1 : -1;
        if (slot >= 0)
        {
            // Selecting from the keyboard starts the highlight on the first empty cell, so Enter
            // can place right away. It stays -1 when the board is full.
            if (focus < 0) focus = Array.FindIndex(run.Board, die => die == null);
            Select(slot); table.View.Focus(); return;
        }
        var moved = e.Key is Key.Left or Key.Right or Key.Up or Key.Down;
        // Moves the highlight on a board three cells wide. From cell 4, Up gives 1 and Left gives
        // 3. Left and Right stop at a row's edge, and Down stops at the last row. The first arrow
        // press only highlights cell 0.
        if (moved)
        {
            if (focus < 0) focus = 0;
            else if (e.Key == Key.Left && focus % Run.Columns > 0) focus--;
            else if (e.Key == Key.Right && focus % Run.Columns < Run.Columns - 1) focus++;
            else if (e.Key == Key.Up && focus >= Run.Columns) focus -= Run.Columns;
            else if (e.Key == Key.Down && focus + Run.Columns < run.Board.Length) focus += Run.Columns;
            table.View.Focus();
            // Mouse hover is cleared so the keyboard highlight is the only one shown.
            SetHover(-1);
            return;
        }
        switch (e.Key)
        {
            case Key.Return:
                // When a HUD button has keyboard focus, Enter is left to activate that button
                // instead of using the cell.
                if (Keyboard.FocusedElement is System.Windows.Controls.Button) { e.Handled = false; return; }
                UseCell(focus); break;
            case Key.Space: Commit(); break;
            case Key.C: Chisel(); break;
            case Key.V: TopView(); break;
            case Key.R: ResetView(); break;
            default: e.Handled = false; break;
        }
    }

    /// <summary>
    /// Reads an embedded resource by name and keeps the widest frame, which matters for multi-size
    /// images such as icons. OnLoad caching decodes everything before the stream is disposed.
    /// </summary>
    static BitmapSource Bitmap(string name)
    {
        using var stream = typeof(Game3D).Assembly.GetManifestResourceStream(name);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return decoder.Frames.OrderByDescending(frame => frame.PixelWidth).First();
    }

    /// <summary>
    /// Builds each cue once on first use, then replays the cached player. Playback errors of type
    /// InvalidOperationException are ignored, so a failed sound never interrupts play.
    /// </summary>
    void PlaySound(int cue)
    {
        if (!sound) return;
        try
        {
            if (!cues.ContainsKey(cue)) cues[cue] = MakeSound(cue);
            cues[cue].Play();
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Synthesizes a cue as 16-bit mono PCM WAV at 22050 samples per second. Each row of notes
    /// holds frequencies in hertz, started one gap apart and mixed together.
    /// </summary>
    static SoundPlayer MakeSound(int cue)
    {
        int[][] notes =
        {
            new[] { 880 },
            new[] { 610, 1320 },
            new[] { 380, 550, 402, 720 },
            new[] { 290, 196 },
            new[] { 392, 523, 659, 784 }
        };
        var gap = cue switch { 4 => .085, 2 => .105, _ => .032 };
        // Length is .25 seconds plus one gap per extra note. Cue 4 has four notes with a gap of
        // .085: 22050 × (.25 + .255) = 11135 samples. Cue 0 has one note: 22050 × .25 gives 5512.
        var samples = (int)(22050 * (.25 + gap * (notes[cue].Length - 1)));
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(0x46464952); // "RIFF"
        // RIFF chunk size is the data bytes plus the 36 header bytes that follow this field; each
        // sample takes 2 bytes.
        writer.Write(samples * 2 + 36);
        writer.Write(0x45564157); // "WAVE"
        writer.Write(0x20746D66); // "fmt "
        // Format block: 16 bytes, PCM (1), one channel, 22050 samples per second, 44100 bytes per
        // second, block align 2, 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(22050);
        writer.Write(44100);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(0x61746164); // "data"
        writer.Write(samples * 2);
        for (var n = 0; n < samples; n++)
        {
            double sum = 0;
            for (var k = 0; k < notes[cue].Length; k++)
            {
                // Note k starts k × gap seconds in, so its local time t is negative, and it is
                // skipped, until then.
                var t = n / 22050.0 - k * gap;
                if (t < 0) continue;
                var phase = t * notes[cue][k] * 2 * Math.PI;
                // Each note is a sine plus a weaker partial at 2.63 times the frequency that dies
                // off faster. A fade-in reaches full level after about 1.8 ms (t × 550 = 1), and
                // the whole note decays by exp(-22t). One note peaks below 1.36, so four notes
                // times 3400 stay under 18500, inside the 16-bit range.
                sum += (Math.Sin(phase) + .36 * Math.Sin(phase * 2.63) * Math.Exp(-46 * t)) * Math.Min(t * 550, 1) * Math.Exp(-22 * t);
            }
            writer.Write((short)(sum * 3400));
        }
        writer.Flush();
        // Rewound so SoundPlayer reads the WAV from its start; the stream must stay open while the
        // player lives.
        stream.Position = 0;
        return new SoundPlayer(stream);
    }

    /// <summary>
    /// Puts the faint cover backdrop, the bordered 3D world, the HUD and the overlay onto the fixed
    /// canvas, and scales it all to the window through a Viewbox.
    /// </summary>
    void BuildUi()
    {
        buttonStyle = ButtonStyle();
        surface.Background = new LinearGradientBrush(Meshes.ColorOf(0x1E3149), Meshes.ColorOf(0x0C1422), 44);
        var backdrop = new Image { Source = cover, Stretch = Stretch.UniformToFill, Opacity = .085, IsHitTestVisible = false };
        Put(surface, backdrop, 0, 0, CanvasWidth, CanvasHeight);
        world = new Border { BorderBrush = Edge, BorderThickness = new Thickness(1), Background = Ink, Child = table.View, ClipToBounds = true };
        AutomationProperties.SetName(table.View, "Tablero tridimensional de Mosaic Roll");
        // The world's size here is what PositionMatches uses to keep match tags inside the 3D
        // view.
        Put(surface, world, 34, 107, 874, 595);
        surface.Children.Add(hud);
        surface.Children.Add(overlay);
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = surface };
    }

    /// <summary>
    /// Rebuilds every HUD and overlay element from the current state; nothing is updated in place.
    /// Help or Restart opened from the title keeps the title art behind the dialog and hides the 3D
    /// world.
    /// </summary>
    void Refresh()
    {
        var titleShown = page == Page.Title || (page is Page.Help or Page.Restart) && returnPage == Page.Title;
        world.Visibility = titleShown ? Visibility.Hidden : Visibility.Visible;
        hud.Children.Clear();
        matchTags.Clear();
        overlay.Children.Clear();
        overlay.Background = null;
        // The overlay takes clicks only while it shows something over the game, and the HUD takes
        // clicks only during play. Pause, shop and end screens therefore block the HUD buttons
        // beneath them.
        overlay.IsHitTestVisible = page != Page.Play;
        hud.IsEnabled = page == Page.Play;
        hud.IsHitTestVisible = page == Page.Play;
        if (!titleShown && run != null) DrawHud();
        if (titleShown) DrawTitle();
        if (page != Page.Play && page != Page.Title) DrawModal();
        // The table highlights are redrawn on every refresh so they follow changes to selection
        // and chisel mode.
        table.Focus(selected, hover, focus, chiseling);
    }

    /// <summary>
    /// Draws the cover, a left-to-right shade that fades to clear, and the logo. The menu buttons
    /// are drawn only on the title page itself, not when a dialog opened from it is showing.
    /// </summary>
    void DrawTitle()
    {
        var art = new Image { Source = cover, Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
        Put(overlay, art, 0, 0, CanvasWidth, CanvasHeight);
        var shade = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(249, 8, 17, 30), 0));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(186, 8, 17, 30), .44));
        shade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 8, 17, 30), 1));
        Put(overlay, new Rectangle { Fill = shade, IsHitTestVisible = false }, 0, 0, CanvasWidth, CanvasHeight);
        Put(overlay, new Border { CornerRadius = new CornerRadius(12), BorderBrush = new SolidColorBrush(Color.FromArgb(113, 242, 203, 145)), BorderThickness = new Thickness(1), IsHitTestVisible = false }, 25, 25, 1230, 750);
        Diamond(overlay, 108, 113, 9, Gold);
        Text(overlay, "EDICIÓN 3D", 127, 105, 13, Gold, false, true);
        Text(overlay, "MOSAIC", 93, 136, 88, Ivory, true, true);
        Text(overlay, "ROLL", 96, 223, 88, Gold, true, true);
        Text(overlay, "Dados y azulejos", 102, 342, 22, Muted);
        if (page != Page.Title) return;
        // A run that is already won or lost cannot be continued, so the main button says Jugar and
        // no restart button is offered.
        var resumable = run != null && run.Phase != Phase.Won && run.Phase != Phase.Lost;
        Button(overlay, resumable ? "Continuar" : "Jugar", 102, 409, 296, 59, Resume, true, true);
        double top = 480;
        if (resumable)
        {
            Button(overlay, "Nueva partida", 102, top, 296, 49, ConfirmRestart);
            top += 59;
        }
        Button(overlay, "Cómo jugar", 102, top, 296, 49, OpenHelp);
        Button(overlay, "Salir", 102, top + 59, 296, 49, Close);
        Button(overlay, SoundLabel(), 1068, 50, 155, 37, ToggleSound);
        Text(overlay, "INTRO  Jugar    ·    F11  Pantalla completa", 102, 717, 13, Muted);
    }

    /// <summary>
    /// Draws the whole play HUD from run state: stage header, score against goal, turns, chisel
    /// button, the combination table, the preview of the current play, hints and match tags.
    /// </summary>
    void DrawHud()
    {
        Button(hud, "‹  Pausa", 34, 41, 100, 38, () => ChangePage(Page.Pause));
        // Romans is indexed by run.Stage, so this expects stages 0 to 2; stage 1 reads "MOSAICO II
        // DE III".
        Text(hud, "MOSAICO " + Romans[run.Stage] + " DE III  ·  " + run.Rows + " × " + Run.Columns, 155, 23, 12, Gold, false, true);
        Text(hud, Run.StageNames[run.Stage], 152, 43, 43, Ivory, true);
        for (var i = 0; i < 3; i++)
        {
            // Diamonds up to and including the current stage are gold; in stage 1 the first two
            // are lit.
            Diamond(hud, 1027 + i * 32, 58, 7, i <= run.Stage ? Gold : Edge);
            if (i < 2) Rule(hud, 1038 + i * 32, 58, 10, Edge);
        }
        Button(hud, SoundLabel(), 1122, 39, 124, 38, ToggleSound);
        Text(hud, "PUNTUACIÓN", 940, 110, 12, Gold, false, true);
        var points = Text(hud, run.Points.ToString(), 938, 127, 61, Ivory, true);
        // The score's width is measured so the "/ goal" text starts 11 units past however many
        // digits it has.
        points.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Text(hud, "/ " + run.Goal, 940 + points.DesiredSize.Width + 11, 159, 26, Muted, true);
        var progress = new ProgressBar
        {
            Minimum = 0, Maximum = run.Goal, Value = Math.Min(run.Points, run.Goal),
            Foreground = Gold, Background = Panel, BorderBrush = Edge, BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetName(progress, "Objetivo del mosaico");
        Put(hud, progress, 940, 205, 306, 8);
        Text(hud, "TURNOS", 940, 235, 11, Muted, false, true);
        for (var i = 0; i < 4; i++) Diamond(hud, 948 + i * 21, 266, 6, i < run.Turns ? Gold : Edge);
        // The chisel button doubles as a cancel button while chisel mode is on, and is enabled
        // only when ready and a stone can be chipped.
        Button(hud, chiseling ? "Cancelar cincel" : "Cincel × " + run.Chisels, 1073, 235, 173, 42, Chisel, chiseling, Ready && HasStone);
        Rule(hud, 940, 299, 306, Edge);
        Text(hud, "Combinaciones", 940, 317, 28, Ivory, true);
        var names = new[] { "Línea llena", "Pareja", "Trío", "Escalera", "Monocolor" };
        // The bonus column reflects equipped perks. Mold adds 4 to trio and straight, Relief 2 to
        // full line, Acanthus 5 to straight and Pigment 4 to monocolor. With Mold and Acanthus the
        // straight shows +19.
        var mold = run.Perks.Contains(Perk.Mold) ? 4 : 0;
        var bonuses = new[]
        {
            Run.LinePoints + (run.Perks.Contains(Perk.Relief) ? 2 : 0),
            Run.PairPoints,
            Run.TrioPoints + mold,
            Run.RunPoints + mold + (run.Perks.Contains(Perk.Acanthus) ? 5 : 0),
            Run.ColorPoints + (run.Perks.Contains(Perk.Pigment) ? 4 : 0)
        };
        // Example faces drawn beside each combination name; null leaves a gap, so the pair row
        // shows two faces.
        var samples = new string[,]
        {
            { "1", "5", "2" },
            { "2", "2", null },
            { "3", "3", "3" },
            { "2", "3", "4" },
            { "4", "2", "6" }
        };
        var colors = new[] { 0x455A70, 0x396797, 0x4A658A, 0x8B6338, 0x3D725B };
        for (var i = 0; i < names.Length; i++)
        {
            double row = 361 + i * 30;
            for (var j = 0; j < 3; j++)
            {
                if (samples[i, j] == null) continue;
                var face = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Background = Meshes.Solid(colors[i]),
                    Child = new TextBlock
                    {
                        Text = samples[i, j], Foreground = Ivory, FontFamily = Sans, FontSize = 12,
                        FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Put(hud, face, 940 + j * 25, row, 21, 21);
            }
            Text(hud, names[i], 1026, row, 15, Muted);
            Text(hud, "+" + bonuses[i], 1202, row, 15, Gold, false, true);
            Rule(hud, 940, row + 25, 306, Edge);
        }
        var preview = run.Preview();
        Text(hud, "JUGADA ACTUAL", 940, 537, 12, Gold, false, true);
        Text(hud, "+" + preview.Total, 1148, 518, 43, Ivory, true, true, 98, TextAlignment.Right);
        // Shows the breakdown while dice are placed, else the last play's score, else a prompt to
        // place a die.
        var detail = preview.Count > 0 ? Breakdown(preview)
            : run.LastScore > 0 ? "Última jugada · +" + run.LastScore
            : "Coloca un dado para ver sus puntos";
        Text(hud, detail, 940, 573, 14, Muted, false, false, 306);
        Text(hud, run.Placed + " de " + Run.HandSize + " dados colocados", 940, 611, 13, Muted);
        // Scoring needs the game to be ready and the preview to count at least one placed die.
        Button(hud, "Puntuar jugada", 940, 646, 306, 56, Commit, true, Ready && preview.Count > 0);
        Text(hud, Hint(), 34, 718, 15, Ivory, false, false, 586);
        Button(hud, "Vista cenital  V", 623, 714, 132, 35, TopView);
        Button(hud, "Restablecer  R", 772, 714, 136, 35, ResetView);
        Text(hud, "Botón derecho  Girar cámara    ·    Rueda  Acercar    ·    F11  Pantalla completa", 34, 767, 13, Muted);
        Text(hud, run.Gold + " de oro  ·  Bolsa de " + run.Bag.Count + " dados", 940, 716, 13, Muted);
        if (run.Perks.Count > 0)
            Text(hud, string.Join(" · ", run.Perks.Select(perk => Run.Tiles[(int)perk].Name)), 940, 740, 13, Gold, false, false, 306);
        // After a commit the settled matches stay on the board until the lock ends; otherwise the
        // live preview is tagged.
        DrawMatchTags(settledMatches ?? preview.Matches);
    }

    /// <summary>
    /// Adds one tag per match, gold for rows and aqua for columns, at a placeholder position;
    /// PositionMatches then moves them onto the board. Names longer than 14 characters get the
    /// wider tag.
    /// </summary>
    void DrawMatchTags(IEnumerable<Match> matches)
    {
        foreach (var match in matches)
        {
            var brush = match.Column ? Aqua : Gold;
            var tag = new Border
            {
                Background = Ink, BorderBrush = brush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = match.Name + "  +" + match.Points, Foreground = brush, FontSize = 13,
                    FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            };
            Put(hud, tag, 0, 0, match.Name.Length > 14 ? 162 : 122, 27);
            matchTags.Add(new KeyValuePair<Match, Border>(match, tag));
        }
        PositionMatches();
    }

    /// <summary>
    /// Moves each tag next to its match's screen anchor inside the world border. A column tag is
    /// centred above its anchor; a row tag sits to the left of it. Each tag is clamped 8 units
    /// inside the view, then moved down one tag height plus 4 until it overlaps no earlier tag or
    /// reaches the bottom.
    /// </summary>
    void PositionMatches()
    {
        var placed = new List<Rect>();
        foreach (var pair in matchTags)
        {
            var match = pair.Key;
            var tag = pair.Value;
            var anchor = table.MatchAnchor(match);
            // Row example: an anchor at x 500 with a 122-wide tag gives left = 378. A column tag
            // at the same anchor gives 439.
            var left = Math.Max(8, Math.Min(world.Width - tag.Width - 8, anchor.X - tag.Width * (match.Column ? .5 : 1)));
            var top = Math.Max(8, Math.Min(world.Height - tag.Height - 8, anchor.Y - (match.Column ? 31 : 13)));
            var placement = new Rect(left, top, tag.Width, tag.Height);
            while (placed.Any(box => box.IntersectsWith(placement)) && placement.Bottom + tag.Height + 4 < world.Height)
                placement.Offset(0, tag.Height + 4);
            placed.Add(placement);
            // The world's 1-unit border is added so view coordinates line up with canvas
            // coordinates.
            Canvas.SetLeft(tag, Canvas.GetLeft(world) + 1 + placement.X);
            Canvas.SetTop(tag, Canvas.GetTop(world) + 1 + placement.Y);
        }
    }

    /// <summary>
    /// Picks one hint by priority: the lock message, chisel mode, the selected die, a full board
    /// with no placed dice, a finished placement, then general prompts.
    /// </summary>
    string Hint()
    {
        if (!Ready && run.Phase == Phase.Play) return "Tirando los dados…";
        if (chiseling) return "Elige una piedra para liberar la casilla.";
        if (selected >= 0 && run.Hand[selected] != null)
        {
            var die = run.Hand[selected];
            // The glaze name is looked up by the glaze's numeric value and lower-cased to read
            // inside the sentence.
            return "Coloca tu " + die.Value + " de " + Run.GlazeNames[(int)die.Glaze].ToLowerInvariant() + ".";
        }
        if (run.Full && run.Placed == 0) return "El tablero está lleno. Usa el cincel para abrir una casilla.";
        if (run.Full || run.Placed == Run.HandSize) return "Puntúa la jugada o retira un dado para cambiarlo.";
        if (run.Placed > 0) return "Coloca otro dado o puntúa la jugada.";
        return "Arrastra hasta cuatro dados a las casillas.";
    }

    /// <summary>
    /// Joins the non-zero parts of the score; the dice pips part is always shown, even at zero.
    /// </summary>
    static string Breakdown(Score score)
    {
        var parts = new[]
        {
            score.Pips + " de dados",
            score.Combos > 0 ? score.Combos + " de combos" : null,
            score.Tiles > 0 ? score.Tiles + " de azulejos" : null
        };
        return string.Join(" · ", parts.Where(part => part != null));
    }

    string SoundLabel() => sound ? "Sonido · Sí" : "Sonido · No";

    /// <summary>
    /// Dims everything, then draws the dialog for the current page: help, pause, restart
    /// confirmation, shop, or the won or lost summary.
    /// </summary>
    void DrawModal()
    {
        Put(overlay, new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(213, 7, 13, 23)) }, 0, 0, CanvasWidth, CanvasHeight);
        if (page == Page.Help)
        {
            Modal(288, 102, 704, 594, "Cómo jugar", "Supera el objetivo de cada mosaico en cuatro turnos.");
            Text(overlay, "1. Puedes colocar los cuatro dados de la mano.", 328, 243, 19, Ivory, false, true);
            Text(overlay, "Arrástralos o selecciona primero el dado y después la casilla.", 328, 274, 16, Muted);
            Text(overlay, "2. Completa filas y columnas para puntuar.", 328, 322, 19, Ivory, false, true);
            Text(overlay, "Las marcas indican el total de cada fila (dorado) o columna (turquesa).", 328, 353, 16, Muted, false, false, 622);
            Text(overlay, "3. Los dados quedan en el tablero como piedra.", 328, 405, 19, Ivory, false, true);
            Text(overlay, "Conservan su número para los combos. Usa el cincel para abrir espacio.", 328, 436, 16, Muted, false, false, 622);
            Rule(overlay, 328, 483, 624, Edge);
            Text(overlay, "1–4 elige dado · Flechas + Intro coloca · Espacio puntúa · C cincela", 328, 508, 15, Muted, false, false, 624);
            Text(overlay, "Botón derecho gira · Rueda acerca · V vista cenital · R restablece", 328, 536, 15, Muted, false, false, 624);
            Button(overlay, "Volver", 328, 595, 624, 56, () => ChangePage(returnPage), true);
            return;
        }
        if (page == Page.Pause)
        {
            Modal(390, 175, 500, 437, "En pausa", Run.StageNames[run.Stage]);
            Button(overlay, "Continuar", 430, 317, 420, 58, () => ChangePage(Page.Play), true);
            Button(overlay, "Cómo jugar", 430, 387, 420, 49, OpenHelp);
            Button(overlay, "Pantalla completa  F11", 430, 447, 420, 49, Fullscreen);
            Button(overlay, "Volver al inicio", 430, 507, 420, 49, () => ChangePage(Page.Title));
            return;
        }
        if (page == Page.Restart)
        {
            Modal(374, 225, 532, 345, "¿Empezar de nuevo?", "La partida volverá al primer mosaico.");
            Button(overlay, "Nueva partida", 414, 367, 452, 55, Begin, true);
            Button(overlay, "Cancelar", 414, 436, 452, 51, () => ChangePage(returnPage));
            return;
        }
        if (page == Page.Shop) { DrawShop(); return; }
        var won = page == Page.Won;
        var summary = won
            ? run.Results.Sum() + " puntos en tres mosaicos"
            : run.Points + " de " + run.Goal + " puntos en " + Run.StageNames[run.Stage];
        // A loss with turns still left, a full board and no chisel charges is labelled a blocked
        // board; any other loss means the turns ran out.
        var heading = won ? "Obra terminada"
            : run.Turns > 0 && run.Full && run.Chisels == 0 ? "Tablero bloqueado"
            : "Se acabaron los turnos";
        Modal(366, 200, 548, 396, heading, summary);
        Button(overlay, "Volver a jugar", 406, 347, 468, 59, Begin, true);
        Button(overlay, "Volver al inicio", 406, 418, 468, 51, () => ChangePage(Page.Title));
    }

    /// <summary>
    /// Shop between stages: power tiles on the left and dice offers on the right. Each card's
    /// enabled state and "bought" label come from run.
    /// </summary>
    void DrawShop()
    {
        Modal(147, 64, 986, 670, "Taller de azulejos", Run.StageNames[run.Stage] + " completado · " + run.Points + " puntos");
        var purse = new Border
        {
            Background = Panel, BorderBrush = Gold, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            Child = new TextBlock
            {
                Text = run.Gold + " de oro", Foreground = Gold, FontFamily = Serif, FontSize = 22,
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center
            }
        };
        Put(overlay, purse, 923, 108, 167, 49);
        Text(overlay, "Azulejos de poder", 187, 211, 25, Ivory, true);
        Text(overlay, "Dados para tu bolsa", 653, 211, 25, Ivory, true);
        Text(overlay, run.Perks.Count + " de " + Run.MaxTiles + " equipados", 187, 247, 14, Muted);
        Text(overlay, run.Bag.Count + " dados en la bolsa", 653, 247, 14, Muted);
        // perk is declared inside the loop body, so each card's lambda captures its own value.
        for (var i = 0; i < run.TileStock.Length; i++)
        {
            var perk = run.TileStock[i];
            var tile = Run.Tiles[(int)perk];
            ShopCard(tile.Name, tile.Power, tile.Price, 187, 281 + i * 105, run.Perks.Contains(perk), run.CanBuyTile(perk), () => BuyTile(perk), null);
        }
        for (var i = 0; i < run.DiceStock.Length; i++)
        {
            // The loop counter is shared by every iteration, so it is copied. Otherwise every
            // card's click would see the final counter and buy a slot past the stock.
            var slot = i;
            var offer = Run.Dice[run.DiceStock[i]];
            var faces = "Caras  " + string.Join(" · ", offer.Die.Faces);
            ShopCard(offer.Name, faces, offer.Price, 653, 281 + i * 105, run.PurchasedDice[i], run.CanBuyDie(i), () => BuyDie(slot), offer.Die);
        }
        Text(overlay, "Equipados", 187, 613, 12, Gold, false, true);
        var equipped = run.Perks.Count > 0
            ? string.Join(" · ", run.Perks.Select(perk => Run.Tiles[(int)perk].Name))
            : "Elige un azulejo para activar su poder.";
        Text(overlay, equipped, 187, 638, 15, Muted, false, false, 425);
        // The button names the next stage by indexing StageNames with run.Stage + 1.
        Button(overlay, "Ir a " + Run.StageNames[run.Stage + 1], 653, 619, 439, 58, Advance, true);
    }

    /// <summary>
    /// Builds a shop card as a large button with three columns: a swatch, the name with its detail,
    /// and the price or "Comprado". die is null for tiles, which show the tile art; for dice the
    /// swatch takes the colour at the glaze's index.
    /// </summary>
    void ShopCard(string name, string detail, int price, double x, double y, bool bought, bool enabled, Action purchase, Ceramic die)
    {
        var card = Button(overlay, name, x, y, 439, 91, purchase, false, enabled);
        var grid = new Grid { Width = 409 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(59) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        var glazes = new[] { 0x285E98, 0xB57934, 0x3C765D, 0xA55340 };
        var swatch = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1), BorderBrush = Gold,
            Background = die == null ? new ImageBrush(tileArt) : Meshes.Solid(glazes[(int)die.Glaze])
        };
        if (die != null)
        {
            swatch.Child = new TextBlock
            {
                Text = "⚄", Foreground = Ivory, FontSize = 27, FontFamily = new FontFamily("Segoe UI Symbol"),
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }
        grid.Children.Add(swatch);
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
        labels.Children.Add(new TextBlock { Text = name, Foreground = Ivory, FontFamily = Serif, FontSize = 20 });
        labels.Children.Add(new TextBlock { Text = detail, Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);
        var cost = new TextBlock
        {
            Text = bought ? "Comprado" : price + " oro", Foreground = Gold, FontSize = 14,
            FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cost, 2);
        grid.Children.Add(cost);
        card.Content = grid;
        // The screen-reader name repeats the card's visible text, since its content is a grid
        // rather than a string.
        AutomationProperties.SetName(card, name + " · " + detail + " · " + cost.Text);
    }

    /// <summary>
    /// Draws a gold-edged panel with a second border inset by 7 units, plus a title and a wrapping
    /// subtitle; callers add their own buttons.
    /// </summary>
    void Modal(double x, double y, double width, double height, string title, string subtitle)
    {
        var frame = new Border { Background = Ink, CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1), BorderBrush = Gold };
        Put(overlay, frame, x, y, width, height);
        var inner = new Border { CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1), BorderBrush = Meshes.Solid(0x4F463F) };
        Put(overlay, inner, x + 7, y + 7, width - 14, height - 14);
        Text(overlay, title, x + 40, y + 34, 40, Ivory, true);
        Text(overlay, subtitle, x + 40, y + 99, 17, Gold, false, false, width - 80);
    }

    /// <summary>
    /// Floats "+points" over the board, rising 84 units and fading out over .69 seconds. The text
    /// is removed when the fade completes, unless a Refresh has already cleared the HUD.
    /// </summary>
    void ScoreFlash(int value)
    {
        var tag = Text(hud, "+" + value, 299, 333, 70, Gold, true, true, 343, TextAlignment.Center);
        tag.IsHitTestVisible = false;
        var lift = new TranslateTransform();
        tag.RenderTransform = lift;
        lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -84, TimeSpan.FromSeconds(.69)));
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.69));
        fade.Completed += (_, _) => hud.Children.Remove(tag);
        tag.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Every button shares the one style. Only an enabled primary button is drawn filled gold, so a
    /// disabled primary button looks like a plain one. Buttons 48 or more units tall get the larger
    /// font.
    /// </summary>
    System.Windows.Controls.Button Button(Canvas canvas, string text, double x, double y, double width, double height, Action action, bool primary = false, bool enabled = true)
    {
        var filled = primary && enabled;
        var button = new System.Windows.Controls.Button
        {
            Style = buttonStyle, Content = text, Tag = text, IsEnabled = enabled,
            FontFamily = Sans, FontSize = height >= 48 ? 18 : 14, FontWeight = FontWeights.SemiBold,
            Background = filled ? Gold : Panel,
            Foreground = filled ? Meshes.Solid(0x322515) : Ivory,
            BorderBrush = filled ? Gold : Edge,
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand
        };
        button.Click += (_, _) => action();
        Put(canvas, button, x, y, width, height);
        return button;
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded border whose colours and thickness are
    /// bound to the button's own properties. Hover dims it to .83 and disabled to .42. When both
    /// triggers apply, the later one, disabled, wins.
    /// </summary>
    static Style ButtonStyle()
    {
        var style = new Style(typeof(System.Windows.Controls.Button));
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        var parent = new RelativeSource(RelativeSourceMode.TemplatedParent);
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = parent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = parent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = parent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        var hovered = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hovered.Setters.Add(new Setter(UIElement.OpacityProperty, .83));
        style.Triggers.Add(hovered);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, .42));
        style.Triggers.Add(disabled);
        return style;
    }

    /// <summary>
    /// Text with no width stays on one line and sizes to its content; a width makes it wrap within
    /// that width. Text never takes clicks, so it never blocks buttons beneath it.
    /// </summary>
    static TextBlock Text(Canvas canvas, string text, double x, double y, double size, Brush foreground, bool serif = false, bool bold = false, double width = double.NaN, TextAlignment align = TextAlignment.Left)
    {
        var block = new TextBlock
        {
            Text = text, FontFamily = serif ? Serif : Sans, FontSize = size, Foreground = foreground,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextAlignment = align,
            TextWrapping = double.IsNaN(width) ? TextWrapping.NoWrap : TextWrapping.Wrap,
            IsHitTestVisible = false
        };
        Put(canvas, block, x, y, width, double.NaN);
        return block;
    }

    /// <summary>
    /// Draws a diamond 2 × size across, centred on (x, y); size 7 at (1027, 58) spans 1020 to 1034.
    /// </summary>
    static void Diamond(Canvas canvas, double x, double y, double size, Brush brush)
    {
        var shape = new Polygon
        {
            Fill = brush, IsHitTestVisible = false,
            Points = new PointCollection { new Point(size, 0), new Point(size * 2, size), new Point(size, size * 2), new Point(0, size) }
        };
        Put(canvas, shape, x - size, y - size);
    }

    static void Rule(Canvas canvas, double x, double y, double width, Brush brush) =>
        Put(canvas, new Rectangle { Fill = brush, IsHitTestVisible = false }, x, y, width, 1);

    /// <summary>
    /// Width or height left as NaN means auto size, so the element takes its natural size on the
    /// canvas.
    /// </summary>
    static void Put(Canvas canvas, FrameworkElement element, double x, double y, double width = double.NaN, double height = double.NaN)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        element.Width = width;
        element.Height = height;
        canvas.Children.Add(element);
    }
}
