// Part of the PowerPoint stand-in (POWERPNT.exe, see Program.cs), not PowerPoint: its object model, from Application to the show.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PowerPointStandIn;

// The object model reached through IDispatch (Dispatch.cs), member names as PowerPoint's. Only what the bridge calls is here.
// Booleans are Office tri-states: -1 true, 0 false.

/// <summary>PowerPoint.Application.</summary>
public sealed class Application
{
    internal static readonly Application Instance = new();
    internal static readonly ManualResetEvent Quitting = new(false);
    /// <summary>Guards presentations and shows: COM calls come on several threads, keys on the window thread.</summary>
    internal static readonly object Sync = new();
    private IntPtr _frame;
    private int _visible;

    public string Version => "16.0";
    public Presentations Presentations { get; } = new();

    /// <summary>Document windows: presentations opened with a window.</summary>
    public Windows Windows { get { lock (Sync) return new(Presentations.All.Count(p => p.WithWindow)); } }

    /// <summary>Shows (or hides) the application frame, a window of class PPTFrameClass.</summary>
    public int Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            if (value != 0 && _frame == 0) _frame = Ui.Create("PPTFrameClass", "PowerPoint (stand-in)", false);
            if (_frame != 0) Ui.Show(_frame, value != 0);
        }
    }

    /// <summary>Closes everything; the process ends once this call has returned to the client.</summary>
    public void Quit()
    {
        List<Presentation> all;
        lock (Sync) all = [.. Presentations.All];
        foreach (var p in all) p.Close();
        Task.Delay(200).ContinueWith(_ => Quitting.Set());
    }
}

public sealed class Presentations
{
    internal readonly List<Presentation> All = [];

    public int Count { get { lock (Application.Sync) return All.Count; } }
    public Presentation Item(int index) { lock (Application.Sync) return All[index - 1]; }

    /// <summary>Reads the file; a missing, locked, damaged or password-protected one fails with a COMException saying which.</summary>
    public Presentation Open(string FileName, int ReadOnly, int Untitled, int WithWindow)
    {
        var p = Pptx.Read(Path.GetFullPath(FileName), WithWindow != 0);
        lock (Application.Sync) All.Add(p);
        return p;
    }
}

public sealed class Windows
{
    internal Windows(int count) => Count = count;
    public int Count { get; }
}

public sealed class Presentation
{
    internal readonly bool WithWindow;
    internal SlideShowView? Show;
    private readonly SlideShowSettings _settings;
    private bool _closed;

    internal Presentation(string fullName, float width, float height, List<Slide> slides, bool withWindow)
    {
        FullName = fullName;
        PageSetup = new PageSetup { SlideWidth = width, SlideHeight = height };
        Slides = new Slides(slides);
        WithWindow = withWindow;
        _settings = new SlideShowSettings(this);
    }

    public string FullName { get; }
    public int Saved { get; set; } = -1;
    public Slides Slides { get; }
    public PageSetup PageSetup { get; }
    public SlideShowSettings SlideShowSettings => Alive(_settings);

    /// <summary>The running show's window; null without a show.</summary>
    public SlideShowWindow? SlideShowWindow { get { lock (Application.Sync) return Alive(Show)?.Window; } }

    public void Close()
    {
        Show?.Exit();
        lock (Application.Sync) { _closed = true; Application.Instance.Presentations.All.Remove(this); }
    }

    private T Alive<T>(T value) => _closed
        ? throw new COMException("Presentation (unknown member) : Object does not exist.", unchecked((int)0x80048010))
        : value;
}

public sealed class PageSetup
{
    /// <summary>In points (EMU / 12700).</summary>
    public float SlideWidth { get; init; }
    public float SlideHeight { get; init; }
}

public sealed class Slides
{
    internal readonly List<Slide> All;
    internal Slides(List<Slide> all) => All = all;
    public int Count => All.Count;
    public Slide Item(int index) => All[index - 1];
}

public sealed class Slide
{
    internal Slide(int id, List<Shape> shapes) { SlideID = id; Shapes = new Shapes(shapes); }
    public int SlideID { get; }
    public Shapes Shapes { get; }

    /// <summary>Writes a blank placeholder picture of that size (slides are not rendered): JPEG for "JPG", else PNG.</summary>
    public void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight) =>
        File.WriteAllBytes(FileName, FilterName.ToUpperInvariant() is "JPG" or "JPEG"
            ? Picture.Jpeg(ScaleWidth, ScaleHeight) : Picture.Png(ScaleWidth, ScaleHeight));
}

public sealed class Shapes
{
    internal readonly List<Shape> All;
    internal Shapes(List<Shape> all) => All = all;
    public int Count => All.Count;
    public Shape Item(int index) => All[index - 1];
}

public sealed class Shape
{
    /// <summary>ppMediaType: 2 sound, 3 movie; 0 for a shape that is not media (MediaType then answers 1).</summary>
    internal readonly int Media;
    internal readonly int LengthMs;
    internal Shape(string name, int media, int lengthMs) { Name = name; Media = media; LengthMs = lengthMs; }

    public string Name { get; }
    /// <summary>1 (ppMediaTypeOther) for a shape that is not media: a .NET client under Wine hangs on its second
    /// failed IDispatch call, and the bridge reads MediaType of every shape on the slide.</summary>
    public int MediaType => Media != 0 ? Media : 1;
    public MediaFormat MediaFormat => Media != 0 ? new MediaFormat(LengthMs)
        : throw new COMException("Shape.MediaFormat : This member can only be accessed for a media object.", unchecked((int)0x80004005));
}

public sealed class MediaFormat
{
    internal MediaFormat(int length) => Length = length;
    /// <summary>Milliseconds, from the media's MP4 header; 0 when the media gives none.</summary>
    public int Length { get; }
}

public sealed class SlideShowSettings
{
    private readonly Presentation _p;
    internal SlideShowSettings(Presentation p) => _p = p;

    public int ShowType { get; set; } = 1;
    public int AdvanceMode { get; set; } = 1;
    public int LoopUntilStopped { get; set; }
    public int ShowPresenterView { get; set; }
    public int RangeType { get; set; } = 1;

    /// <summary>Opens the show window (class screenClass) on the primary monitor, at slide 1.</summary>
    public SlideShowWindow Run()
    {
        SlideShowView show;
        lock (Application.Sync)
        {
            if (_p.Show is { } running) return running.Window;
            show = _p.Show = new SlideShowView(_p, LoopUntilStopped != 0);
        }
        show.Open();
        return show.Window;
    }
}

public sealed class SlideShowWindow
{
    internal SlideShowWindow(SlideShowView view) => View = view;
    public SlideShowView View { get; }
}

/// <summary>A running show: position, screen state, players of the current slide's media, and its window.</summary>
public sealed class SlideShowView
{
    private static readonly Dictionary<IntPtr, SlideShowView> ByWindow = [];
    private readonly Presentation _p;
    private readonly bool _loop;
    private readonly Dictionary<string, Player> _players = [];
    private IntPtr _hwnd;
    private int _position = 1, _state = 1;
    private bool _ended;

    internal SlideShowView(Presentation p, bool loop) { _p = p; _loop = loop; Window = new SlideShowWindow(this); }
    internal SlideShowWindow Window { get; }
    internal static SlideShowView? ForWindow(IntPtr hwnd) { lock (Application.Sync) return ByWindow.GetValueOrDefault(hwnd); }
    private int Count => _p.Slides.All.Count;

    public int CurrentShowPosition { get { lock (Application.Sync) return _position; } }

    /// <summary>ppSlideShowState: 1 running, 2 paused, 3 black screen, 4 white screen.</summary>
    public int State
    {
        get { lock (Application.Sync) return _state; }
        set { lock (Application.Sync) _state = value; Ui.Repaint(_hwnd); }
    }

    public Slide Slide { get { lock (Application.Sync) return _p.Slides.All[_position - 1]; } }

    /// <summary>Slides here have no builds, so the click index and count are 0.</summary>
    public int GetClickIndex() => 0;
    public int GetClickCount() => 0;

    public void GotoSlide(int Index, int ResetSlide) => Move(Index >= 1 && Index <= Count ? Index
        : throw new COMException("SlideShowView.GotoSlide : Index out of range.", unchecked((int)0x80004005)));

    /// <summary>Stays on the last slide, or goes back to the first when the show loops.</summary>
    public void Next() => Move(CurrentShowPosition == Count && _loop ? 1 : Math.Min(CurrentShowPosition + 1, Count));
    public void Previous() => Move(Math.Max(CurrentShowPosition - 1, 1));

    /// <summary>Player of a media shape on the current slide, by shape name.</summary>
    public Player Player(string ShapeId)
    {
        lock (Application.Sync)
        {
            if (_players.TryGetValue(ShapeId, out var player)) return player;
            var shape = Slide.Shapes.All.FirstOrDefault(s => s.Name == ShapeId && s.Media != 0)
                ?? throw new COMException($"SlideShowView.Player : No media shape '{ShapeId}' on this slide.", unchecked((int)0x80004005));
            return _players[ShapeId] = new Player(shape.LengthMs);
        }
    }

    public void Exit()
    {
        var hwnd = End();
        if (hwnd != 0) Ui.Destroy(hwnd);
    }

    internal void Open()
    {
        var hwnd = Ui.Create("screenClass", "PowerPoint Slide Show - " + Path.GetFileName(_p.FullName), true);
        lock (Application.Sync) { _hwnd = hwnd; ByWindow[hwnd] = this; }
        Ui.Show(hwnd, true, activate: true);
    }

    /// <summary>Marks the show ended and returns its window to destroy (0 when it had ended already).</summary>
    internal IntPtr End()
    {
        lock (Application.Sync)
        {
            if (_ended) return 0;
            _ended = true;
            ByWindow.Remove(_hwnd);
            if (_p.Show == this) _p.Show = null;
            return _hwnd;
        }
    }

    /// <summary>Keys in the show window, as a presenter expects.</summary>
    internal void Key(int vk)
    {
        switch (vk)
        {
            case 0x27 or 0x22 or 0x20 or 0x0D or 0x28: Next(); break;      // Right, PageDown, Space, Enter, Down
            case 0x25 or 0x21 or 0x08 or 0x26: Previous(); break;          // Left, PageUp, Backspace, Up
            case 0x1B: Exit(); break;                                      // Escape
            case 0x42 or 0xBE: State = State == 3 ? 1 : 3; break;          // B, '.': black screen
            case 0x57 or 0xBC: State = State == 4 ? 1 : 4; break;          // W, ',': white screen
        }
    }

    /// <summary>What the window shows: a caption and a background colour (0x00BBGGRR).</summary>
    internal (string Text, int Color) Picture()
    {
        lock (Application.Sync)
            return _state switch
            {
                3 => ("", 0),
                4 => ("", 0xFFFFFF),
                _ => ($"{Path.GetFileName(_p.FullName)}   slide {_position} / {Count}   (PowerPoint stand-in)", 0x403020),
            };
    }

    private void Move(int position)
    {
        lock (Application.Sync)
        {
            if (position != _position) _players.Clear();   // leaving a slide stops its media
            _position = position;
        }
        Ui.Repaint(_hwnd);
    }
}

/// <summary>Media player: a clock started by Play, held by Pause, reset by Stop.</summary>
public sealed class Player
{
    private readonly int _length;
    private readonly Stopwatch _clock = new();
    internal Player(int length) => _length = length;

    /// <summary>0 playing, 1 paused, 2 stopped.</summary>
    public int State { get; private set; } = 2;

    /// <summary>Milliseconds played, held at the media's length when that is known.</summary>
    public int CurrentPosition => _length > 0 ? (int)Math.Min(_clock.ElapsedMilliseconds, _length) : (int)_clock.ElapsedMilliseconds;

    public void Play() { _clock.Start(); State = 0; }
    public void Pause() { _clock.Stop(); State = 1; }
    public void Stop() { _clock.Reset(); State = 2; }
}
