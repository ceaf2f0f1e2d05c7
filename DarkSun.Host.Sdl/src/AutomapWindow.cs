using System.Text;
using DarkSun.Core.World.Regions;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

/// <summary>The full-screen map in the world window: the world's <see cref="Automap"/> shown on the
/// stack's screen, with the party's and the other combatants' marks.</summary>
/// <remarks>The map's own picture is not in the code, so the map area is drawn as a plain field
/// with the marks on it.</remarks>
internal sealed class AutomapWindow : IAutomapHost
{
    // The map area of Automap: 186 by 139 from (67,30).
    private const int MapLeft = 67, MapTop = 30, MapWidth = 187, MapHeight = 140;
    private const byte Field = 0, PartyMark = 15, OtherMark = 4;
    private readonly GuiArt _art;
    private IReadOnlyList<AutomapMarker> _markers = [];
    private int _region;
    private (int X, int Y) _mouse;

    public AutomapWindow(GuiArt art, GameSession session)
    {
        _art = art;
        Automap = session.World.Automap;
        Automap.Host = this;
    }

    /// <summary>The world's map.</summary>
    public Automap Automap { get; }

    /// <summary>Whether the map is shown.</summary>
    public bool Active => Automap.IsOpen;

    /// <summary>What the map last did, for the status line.</summary>
    public string Status { get; private set; } = "";

    /// <summary>Opens the map over the world.</summary>
    public void Open() => Automap.Open();

    /// <summary>Esc, Enter and Space close the map, as its callback does.</summary>
    public void Key(int symbol)
    {
        if (symbol is 27 or 13 or 32) Automap.Close();
        Status = Active ? $"map: key {symbol} ignored" : "map closed";
    }

    /// <summary>A click closes the map and, inside it, moves the camera there.</summary>
    public void Click(int x, int y)
    {
        Automap.Click(x, y);
        Status = $"map closed at ({x}, {y})";
    }

    public void Move(int x, int y) => _mouse = (x, y);

    /// <summary>Draws the map and its marks while it is shown.</summary>
    public void Paint(GuiStack stack)
    {
        if (!Active) return;
        var screen = stack.Screen;
        screen.Fill(MapLeft, MapTop, MapWidth, MapHeight, Field);
        foreach (var marker in _markers)
            screen.Fill(marker.X - 1, marker.Y - 1, 3, 3, marker.Party ? PartyMark : OtherMark);
        screen.DrawText(_art.Font, Encoding.Latin1.GetBytes($"Region {_region}"), MapLeft + 2, MapTop + 2);
    }

    void IAutomapHost.Show(int region, IReadOnlyList<AutomapMarker> markers)
    {
        _region = region;
        _markers = markers;
        Status = $"map of region {region}, {markers.Count} marks";
    }

    void IAutomapHost.Hide() => _markers = [];

    (int, int) IAutomapHost.MousePosition() => _mouse;
}
