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
}
