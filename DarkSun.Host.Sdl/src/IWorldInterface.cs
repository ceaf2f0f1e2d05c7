using DarkSun.Core.Frontend;
using DarkSun.Presentation.Gui;

namespace DarkSun.Host.Sdl;

// The shared contract of the city dialogue and the game screens.
internal interface IWorldInterface
{
    // Draw everything this interface owns onto `stack`.
    void Draw(GuiStack stack);

    bool Handle(GuiMessage message);

    // Whether a point falls on a part of this interface.
    bool Covers(int x, int y);

    // One frame's world checks.
    void Tick();

    /// <summary>
    /// Default bodies do nothing or return false, so an implementation supplies only the members it
    /// uses.
    /// </summary>
    void PointerMoved(int x, int y) { }

    bool Press(int x, int y, bool right) => false;

    bool OpenObject(int handle) => false;

    void Message(string text) { }
}
