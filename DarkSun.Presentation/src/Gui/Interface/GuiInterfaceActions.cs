using System;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>
/// The app-session hooks the Interface screens reach: save, load, options, title, stop,
/// class control, the Create Character and Edit Character slots, Add From Roster, the
/// roster test, member removal and forced levels.
/// </summary>
public sealed record GuiInterfaceActions(
  Action? SaveGame = null,
  Action? LoadGame = null,
  Action? Options = null,
  Action<int>? Title = null,
  Action? Stop = null,
  Action<short>? Classes = null,
  Action<int>? CreateCharacter = null,
  Action<int>? EditCharacter = null,
  Action<int>? AddFromRoster = null,
  Func<bool>? RosterComplete = null,
  Action? RemoveMember = null,
  Action? ForceLevels = null);
