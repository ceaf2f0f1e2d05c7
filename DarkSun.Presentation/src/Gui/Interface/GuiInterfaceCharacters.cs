using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Presentation.Gui.Interface;

/// <summary>
/// The character file and tables the character-file screens read and fill: the session's
/// saved-character store, the character chunk store, the creation tables, the party-class
/// spawner, and each new member's placement. A held instance is the session wiring.
/// </summary>
public sealed record GuiInterfaceCharacters(
  ISavedCharacterFile File,
  ICharacterChunks Chunks,
  CreationTables Tables,
  PartyClassAdder ClassAdder,
  MemberPlacement? Placement = null);
