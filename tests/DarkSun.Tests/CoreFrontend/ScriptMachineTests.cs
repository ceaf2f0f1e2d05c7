using System.Text;
using DarkSun.Content.Gff;
using DarkSun.Content.Scripting;
using DarkSun.Core.Scripting;
using DarkSun.Presentation;

namespace DarkSun.Tests.CoreFrontend;

public class ScriptMachineTests
{
    private sealed class Reader : ITextWindowInput
    {
        public void WaitForDismiss(TextWindow window) { }
        public int ChooseItem(TextWindow window) => 0;
    }

    [Fact]
    public void ScriptSetsAGlobalWordAndPrintsItBack()
    {
        byte[] script =
        [
            (byte)ScriptOpcode.LoadCell, 0x00, 0x07, 0x87, 0x05,   // global word 5 = 7
            (byte)ScriptOpcode.PrintValue, 0x00, 0x00, 0x87, 0x05, // print global word 5
            (byte)ScriptOpcode.ExitScript,
        ];
        var library = new ScriptLibrary(new GffBuilder().Add(ScriptLibrary.GplType, 1, script).Build());
        var text = new TextWindow(new Reader());
        var host = new ScriptHost(new ScriptNameSlots(), new UnportedScriptObjects(), text,
            new LoggedScriptWorld(_ => { }), () => 0);
        var machine = new ScriptMachine(library, host) { InstructionLimit = 10 };

        machine.Run(1, 0, ScriptMachine.Gpl);

        Assert.Equal(7, machine.Variables.GlobalWords[5]);
        Assert.Equal("7", Encoding.Latin1.GetString([.. text.Buffer]));
    }

    [Fact]
    public void RawTextEndsAtItsTerminatorAndTheScriptRunsOn()
    {
        byte[] script =
        [
            (byte)ScriptOpcode.TraceSource, 0x02, 0x12, 0x5A, 0xC0, // raw text "Hi": each byte rotated right by 2
            (byte)ScriptOpcode.LoadCell, 0x00, 0x07, 0x87, 0x05,      // global word 5 = 7
            (byte)ScriptOpcode.ExitScript,
        ];
        var library = new ScriptLibrary(new GffBuilder().Add(ScriptLibrary.GplType, 1, script).Build());
        var host = new ScriptHost(new ScriptNameSlots(), new UnportedScriptObjects(), new TextWindow(new Reader()),
            new LoggedScriptWorld(_ => { }), () => 0);
        var machine = new ScriptMachine(library, host) { InstructionLimit = 10 };

        machine.Run(1, 0, ScriptMachine.Gpl);

        Assert.Equal("Hi\0"u8.ToArray(), machine.Memory.StringBuffer[..3]);
        Assert.Equal(7, machine.Variables.GlobalWords[5]);
    }
}
