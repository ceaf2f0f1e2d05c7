using System;
using DarkSun.Core.Audio;
using DarkSun.Core.World;
using DarkSun.Core.Frontend;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>
/// The session a GUI interface run touches: the live <see cref="AnimationStepping"/>, the
/// object probe, the modal message source, the menu actions, the view redraw, the wait the
/// modal items' blocking loops spin on, the sound engine and settings, the object flags
/// query, the look/talk/center hooks and the character-file wiring.
/// </summary>
public sealed record GuiInterfaceHost(
  AnimationStepping Stepping,
  Func<int, int, int, int, int> ObjectAt,
  IGuiMessageSource? Modal = null,
  GuiInterfaceActions? Actions = null,
  Func<int, int, int>? RedrawView = null,
  Action<int>? Wait = null,
  SoundEngine? Sound = null,
  AudioSettings? Audio = null,
  Func<int, int>? ObjectFlags = null,
  Action<int, int>? Look = null,
  Action<int, int>? Talk = null,
  Action<int, int>? CenterOn = null,
  GuiInterfaceCharacters? Characters = null);
