namespace DarkSun.Core.World;

/// <summary>
/// The false-script protocol - the exe's <c>LAB_0002_30DF</c> and its three callers, port-owned where the port models the non-original surface: the original return is natural control flow, and the port's stop is explicit.
/// </summary>
public static class ScriptBlockError {
	/// <summary>
	/// The caller's stop runs before GuestJoined is cleared, so anything the stop does still sees
	/// the guest flag as it was.
	/// </summary>
	private const int MessageOffset = 0x163E;

	/// <summary>Reports a failed script action to the party, end dialogs included - <c>LAB_0002_09AC</c>'s end-conversations call precedes both branches.</summary>
	/// <param name="world">The world.</param>
	/// <param name="stop">The caller's stop - the exe's immediate return.</param>
	public static void Report(GameWorld world, Action stop) {
		ArgumentNullException.ThrowIfNull(world);
		ArgumentNullException.ThrowIfNull(stop);
		world.EndDialogs();
		world.Notice(world.InterfaceData?.Text(MessageOffset) ?? throw new InvalidOperationException("The interface data is not loaded (LoadExecutableTables)."));
		stop();
		world.Objects.Party.GuestJoined = false;
	}
}
