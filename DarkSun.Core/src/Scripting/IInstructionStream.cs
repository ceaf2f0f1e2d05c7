namespace DarkSun.Core.Scripting;

/// <summary>A cursor over script bytes.</summary>
public interface IInstructionStream
{
    int Ip { get; set; }

    byte ReadByte();

    /// <summary>
    /// In ScriptCode this reads at Ip + ahead and leaves Ip where it was.
    /// </summary>
    byte Peek(int ahead);

    /// <summary>Two bytes, high byte first.</summary>
    ushort ReadWordBe() => (ushort)((ReadByte() << 8) + ReadByte());
}
