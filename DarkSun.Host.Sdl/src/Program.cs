using System;
using System.IO;
using System.Linq;
using DarkSun.Content;
using DarkSun.Core;
using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Host.Sdl;
using DarkSun.Persistence;
using DarkSun.Presentation;
using DarkSun.Presentation.Gui;
using DarkSun.Presentation.Gui.Interface;

namespace DarkSun.Host.Sdl;

internal sealed class GuiWorldInterface : IWorldInterface
{
 private ModalShot modal;

 public GuiWorldInterface(GuiInterface iface) { Interface = iface; modal = new ModalShot(); }

 public GuiInterface Interface { get; }

 /// The driver's GUI interface, built over the session.
 public static GuiWorldInterface Create(
		WorldWindow window, GameSession session, GuiArt art, GuiSession gui,
		CharacterScreensHost screens)
	{
		_ = screens.Characters;
		var characters = Characters(session, screens);
		var modal = new ModalShot();
		// A null from FindObject becomes -1, meaning no object under the pointer.
		var host = new GuiInterfaceHost(
			session.Update.Stepping,
			(viewX, viewY, screenX, screenY) => session.FindObject(viewX, viewY, screenX, screenY) ?? -1,
			new SessionMessages(gui, () => modal.Shot(gui)),
			new GuiInterfaceActions(
				SaveGame: () => window.SaveMenu?.Open(session, false),
				LoadGame: () => window.SaveMenu?.Open(session, true),
				Title: flag => window.OpenTitle?.Invoke(flag),
				Stop: () =>
				{
					if (window.SaveMenu is not null) window.SaveMenu.Stopped = true;
				},
				CreateCharacter: slot => screens.BeginCreation(slot, false),
				EditCharacter: slot => screens.BeginCreation(slot, true)),
			Wait: window.HoldTicks,
			Sound: session.Sound?.Engine,
			Audio: session.Sound?.Settings,
			ObjectFlags: handle => session.World.ItemUse.Services.ObjectFlags(handle),
			Look: (actor, handle) => session.Guard("look", () => session.Events.Look(actor, handle)),
			Talk: (actor, handle) => session.Guard("talk", () => session.Events.Talk(actor, handle)),
			CenterOn: (actor, redraw) => session.World.Engine.View.CenterOn(actor, redraw),
			Characters: characters);
		var iface = new GuiInterface(gui.Stack, session.World, art, () => screens.Characters, host);
		screens.OpenRemembered = iface.OpenRememberedScreen;
		// Replaces the constructor's ModalShot with the one the message source captured, so
		// setting ModalSnapshot reaches the hidden wait; otherwise the path is stored where
		// nothing reads it.
		return new GuiWorldInterface(iface) { modal = modal };
	}

	/// <summary>The frontend's screenshot of the active modal when
	/// something opens one, for confirming the screen by eye.</summary>
	public string? ModalSnapshot { get => modal.Path; set => modal.Path = value; }

 /// <summary>The character screen set, over the loaded file and the
 /// engine's character data.</summary>
 internal static GuiInterfaceCharacters? Characters(
		GameSession session, CharacterScreensHost screens, string? saveFolder = null)
	{
		var executable = GameFiles.TryReadExecutable(session.Folder);
		// Without the executable there are no creation tables, so the interface gets no character
		// screens.
		if (executable is null) return null;
		var tables = CreationTables.FromExecutable(executable);
		var original = Path.Combine(session.Folder, "CHARSAVE.GFF");
		var file = new SavedCharacterFile(
			session.World, Path.Combine(saveFolder ?? SaveMenuWindow.DefaultFolder(), "CHARSAVE.GFF"), original);
		var party = new PartyCharacters(
			session.World, tables, file, GameFiles.TryOpen(session.Folder, "RESOURCE.GFF"), () => screens.EditSlot);
		screens.Party = party;
		party.SpellScreen =
			party.EffectScreen = screens.DeferRememberedScreen;
		return new GuiInterfaceCharacters(file, file, tables, party.ClassAdder, party.Placement);
	}

 public void Draw(GuiStack stack) => Interface.Draw(stack);

 public bool Handle(GuiMessage message) => Interface.Handle(message);

 public bool Covers(int x, int y) => Interface.Covers(x, y);

 public void Tick() => Interface.Tick();

 public void PointerMoved(int x, int y) => Interface.PointerMoved(x, y);

 public bool Press(int x, int y, bool right) => Interface.Press(x, y, right);

 public bool OpenObject(int handle) => Interface.OpenObject(handle);

 public void Message(string text) => Interface.Message(text);

 public bool Click(int x, int y) => Interface.Click(x, y);
}

internal sealed class ModalShot { public string? Path { get; set; }

 public void Shot(GuiSession gui) {
	 // Path is cleared before writing, so each request yields one screenshot and later hidden
	 // waits do nothing until a new path is set.
	 var path = Path; if (path is null) return; Path = null;
	 Console.WriteLine("modal wait: windows [" + string.Join(", ", gui.Stack.Windows.Windows.Select(w => $"{w.Body.Id}@{w.X},{w.Y}")) + "]");
	 PngWriter.WriteScreen(path, gui.Stack.RenderArgb()); } }

internal sealed class SessionMessages(GuiSession session, Action hiddenWait) : IGuiMessageSource
{
 const int IdleMilliseconds = 10;

 /// <summary>The top window the last hidden answer went to, and how many answers before it went there too.</summary>
 GuiOpenWindow? _answered;
 int _again;

 public GuiMessage Next()
 {
  // A hidden window is never pumped, so a modal is answered at once with HiddenModalAnswer, or
  // Return when that is null, to keep it from blocking; a window Return left open (the class
  // window closes on Escape only) is answered Escape; one Escape left open too (the quick spells
  // close on a control or the manager's close only) gets the close.
  if (!session.Visible)
  {
   hiddenWait();
   var top = session.Stack.Windows.Windows.FirstOrDefault();
   _again = top is not null && ReferenceEquals(top, _answered) ? _again + 1 : 0;
   _answered = top;
   return session.HiddenModalAnswer?.Invoke() ?? (_again > 1 ? GuiMessage.CloseRequest()
    : GuiMessage.KeyPressed(_again == 1 ? BiosKey.Escape : BiosKey.Enter));
  }
  GuiMessage message = default;
  while (true)
  {
   // Throwing unwinds whatever modal loop is waiting, since no further input can come once the
   // window closes.
   if (!session.Pump()) throw new OperationCanceledException("The window was closed.");
   session.Stack.Poll.Poll(null, out message);
   session.Stack.Display.Present();
   session.Present();
   if (message.Event != 0) return message;
   // Sleeps only when no event arrived, so an idle loop does not spin the CPU.
   SdlNative.SDL_Delay(IdleMilliseconds);
  }
 }
}
