using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Regions;

/// <summary>One coloured mark on the map (439:25B6).</summary>
public readonly record struct AutomapMarker(int X, int Y, bool Party);

/// <summary>No display: the map is never shown and the mouse stays at the origin.</summary>
public sealed class NullAutomapHost : IAutomapHost
{
    public static NullAutomapHost Instance { get; } = new();
    public void Show(int region, IReadOnlyList<AutomapMarker> markers) { }
    public void Hide() { }
    public (int, int) MousePosition() => (0, 0);
}

/// <summary>The full-screen map (439:0973 and the callback at 439:352F).</summary>
public sealed class Automap
{
    readonly GameWorld world;

    public Automap(GameWorld world)
    {
        this.world = world;
    }

    public GameWorld World => world;
    public IAutomapHost Host { get; set; } = NullAutomapHost.Instance;
    public bool IsOpen { get; private set; }

    const int MapLeft = 67;
    const int MapTop = 30;
    /// <summary>
    /// The map area is 186 by 139 pixels from (67,30). Click treats both edges as inside.
    /// </summary>
    const int MapRight = 67 + 186;
    const int MapBottom = 30 + 139;
    const int Scale = 11;
    const int MapControl = 0x833;

    public void Open()
    {
        // The scene is suspended before the map is shown, and Close resumes it.
        world.SuspendScene();
        IsOpen = true;
        Host.Show(world.Region, Markers());
        world.Engine.Host.SetCursor(6001, true);
    }

    /// <summary>439:0A28. Every combatant beyond the party slots, plus the selected actor,
    /// at a scale of 11:1.</summary>
    public IReadOnlyList<AutomapMarker> Markers()
    {
        var markers = new List<AutomapMarker>();
        // All 320 object slots are scanned, and only combatants get a mark.
        for (int slot = 0; slot < 320; slot++)
        {
            if (world.Objects.Entry(slot).Item1 != ObjectKind.Combatant) continue;
            // Slots 0 to 4 are marked only when selected, and only slots below 4 get the party
            // colour.
            if (slot <= 4 && world.Registers.SelectedActor != slot) continue;
            var (px, py) = world.Actors.CachedPosition(slot);
            // Positions are divided by 11 and offset into the map area: (550,330) becomes
            // (117,60).
            markers.Add(new AutomapMarker(px / Scale + MapLeft, py / Scale + MapTop,
                slot < 4));
        }
        return markers;
    }

    /// <summary>The callback (439:352F). A click on the map control closes the map and,
    /// inside the map, moves the camera; three keys close it. Returns -1 when the window
    /// was deleted.</summary>
    public int Callback(ReadOnlySpan<short> packet)
    {
        // Word 6 is read for keys, so at least seven words are required.
        if (packet.Length <= 6)
            throw new ArgumentException("The callback receives twelve words.", nameof(packet));
        switch (packet[0])
        {
            case 1: // window deleted
                Close();
                return -1;
            case 2: // mouse button
                if (packet[1] == MapControl)
                {
                    var (x, y) = Host.MousePosition();
                    Click(x, y);
                }
                break;
            case 6: // keyboard
                var key = (ushort)packet[6];
                // Only these three key words close the map; every other key is ignored.
                if (key == 0x011B || key == 0x1C0D || key == 0x3920)
                    Close();
                break;
        }
        return 0;
    }

    /// <summary>A click exits and, unless it missed the map, moves (439:353A).</summary>
    public void Click(int screenX, int screenY)
    {
        // The map closes first, so even a click outside the map area exits.
        Close();
        if (screenX < MapLeft || screenX > MapRight || screenY < MapTop || screenY > MapBottom)
            return;
        // This is the inverse of the marker scaling: screen x 117 gives (117-67)*11 = 550. The
        // division in Markers drops up to 10 pixels, so the camera lands on a multiple of 11.
        world.Engine.View.SetCamera((screenX - MapLeft) * Scale, (screenY - MapTop) * Scale,
            1);
    }

    public void Close()
    {
        // Hide runs once per Open, but ResumeScene runs on every call, even when the map was not
        // open.
        if (IsOpen)
        {
            IsOpen = false;
            Host.Hide();
        }
        world.ResumeScene();
    }
}
