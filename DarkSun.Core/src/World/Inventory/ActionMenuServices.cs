using System;
using DarkSun.Core.Frontend;
using DarkSun.Core.World.PartyScreens;

namespace DarkSun.Core.World.Inventory;

/// <summary>
/// Side-effect plumbing for <see cref="ActionMenuWindow"/>. The window decides which rows to draw and which
/// click to take; the caller wires the <see cref="Action"/>s when it shows the menu.
/// </summary>
/// <param name="Screen">Opens a message screen and queries its draw state.</param>
/// <param name="ObjectFlags">Returns the flags of an object.</param>
/// <param name="Look">Runs the look action on an object.</param>
/// <param name="Talk">Runs the talk action on an object.</param>
/// <param name="CenterOn">Centers the map on an object.</param>
/// <param name="DrawItemPicture">Resolves an item picture from a gui-window entry.</param>
/// <param name="DrawCreaturePicture">Resolves a creature portrait from a gui-window entry.</param>
/// <param name="DrawCreatureLook">Draws the look panel of a creature.</param>
/// <param name="DrawItemPanel">Draws the panel of an item.</param>
/// <param name="PickUp">Picks up an object. Optional.</param>
/// <param name="Dispatch">Dispatches a message. Optional.</param>
/// <param name="UseActor">Uses an object on an actor. Optional.</param>
/// <param name="OpenContainer">Opens a container. Optional.</param>
public sealed record ActionMenuServices(PartyScreens.ScreenOpenServices Screen, Func<int, int> ObjectFlags, Action<int, int> Look, Action<int, int> Talk, Action<int, int> CenterOn, Func<GuiOpenWindow, int> DrawItemPicture, Func<GuiOpenWindow, int> DrawCreaturePicture, Action<IWindowCanvas, int> DrawCreatureLook, Action<IWindowCanvas, int> DrawItemPanel, Action<int>? PickUp = null, Action<int, int, int>? Dispatch = null, Action<int, int>? UseActor = null, Action<int>? OpenContainer = null);
