namespace DarkSun.Core.World;

public static class CombatMode
{
    public const short None = 0, Starting = 1, Running = 2;
}

public delegate bool LineObstruction(int fromX, int fromY, int toX, int toY);

public interface IFlightScreen
{
    void Present();
    bool Open();
    void Frame(FlightFrame frame);
    void Close();
}

public interface IHoverHost
{
    void RestorePanels();
    int RedrawView(int viewX, int viewY);
    void DrawPanels();
}

public delegate void PointRotation(short centreX, short centreY, ref short x, ref short y, int turn);

public interface IRemovalServices
{
    void FlushBackBuffer();
    void Repaint(int viewX, int viewY, int mode, int left, int top, int right, int bottom);
    void CancelTimedEvents(int owner);
    void ClearPartyMark(int source, int parameter);
    byte EffectTypeFlags(int type);
}

public interface IEffectServices
{
    int Clock { get; }
    /// <summary>
    /// ClockDivisor is an sbyte ranging from -128 to 127, so code that divides by it has to handle
    /// zero.
    /// </summary>
    sbyte ClockDivisor { get; }
    /// <summary>
    /// ScheduleExpiry and CancelExpiry identify an expiry by owner and serial, so cancelling needs
    /// the same pair.
    /// </summary>
    void ScheduleExpiry(int due, short owner, byte serial);
    void CancelExpiry(short owner, byte serial);
    bool Accepts(short actor, short source, sbyte kind);
    void BeforeRemove(short actor, short kind);
    void Recalculate(short actor);
    void RewriteTimedOwners(short oldHandle, short newHandle);
}
