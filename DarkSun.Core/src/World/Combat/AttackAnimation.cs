/*
 * Plays an attack. Swing reveals a hidden attacker and poses it in a swing or shot stance, then
 * waits some passes. A ranged attack then fires a missile graphic at the target, while a melee
 * attack plays the character's sound. Finally the attacker returns to stance 0. Stance folds the
 * facing and sets the animation command from the cached selector.
 */
using DarkSun.Core.Objects;

namespace DarkSun.Core.World.Combat;

/// <summary>
/// The attacker poses and the missile animation.
/// </summary>
public sealed class AttackAnimation : IAttackPresentation
{
	private GameWorld world;

	private const int SwingStance = 4;
	private const int ShotStance = 5;
	private const int MissileFlags = 7;
	private const int MissileSound = 63;

	public AttackAnimation(GameWorld world)
	{
		this.world = world;
	}

	public void Swing(int attacker, int target, int direction, int distance, int itemId)
	{
		ActorTable actors = world.Actors;
		ICombatHost host = world.CombatHost;
		// Hidden is cleared only outside update mode 1, with one animation step so the attacker
		// shows before it poses.
		if (world.Engine.Input.UpdateMode != 1 && (actors.Flags(attacker) & ActorFlags.Hidden) != 0)
		{
			actors.SetFlags(attacker, (byte)(actors.Flags(attacker) & ~ActorFlags.Hidden));
			host.Animate(attacker, 1);
		}

		bool missile = distance > 1;
		int stance = distance > 1 ? ShotStance : SwingStance;
		Stance(attacker, ref direction, stance);

		// A shot waits one pass, a swing two.
		host.Passes(stance == ShotStance ? 1 : 2);
		if (missile)
		{
			Missile(attacker, target, itemId);
		}
		else
		{
			int? actor = ActorFootprint.Character(world.Objects, attacker);
			if (actor is int handle)
			{
				// The melee sound is the low byte of word 68 in the character's combat record;
				// zero means no sound.
				byte sound = (byte)CombatRecords.Word(world.CombatRecords.Character(handle), 68);
				if (sound != 0)
				{
					host.Sound(sound);
				}
			}
		}

		host.Animate(attacker, 1);
		// The first Stance call already normalized direction, so the reset uses that facing.
		Stance(attacker, ref direction, 0);
		host.Animate(attacker, 1);
	}

	// The missile graphic per weapon, created at the attacker's centre,
	// animated, sounded, removed and redrawn.
	private void Missile(int attacker, int target, int itemId)
	{
		ActorTable actors = world.Actors;
		int graphic = itemId switch
		{
			1010 or 2646 => 8117,
			1015 or 1016 or 2533 or 2644 => 8500,
			_ => 8101,
		};
		var bytes = actors.RecordBytes(attacker);
		var (x, y) = actors.CachedPosition(attacker);
		int halfWidth = (sbyte)bytes[18] / 2, halfHeight = (sbyte)bytes[19] / 2;
		// Placed at the cached position, offset by half of record bytes 18 and 19. With no
		// creation service or a -1 handle, the missile and its sound are skipped.
		int handle = world.Creation?.Create(graphic, -1, (short)(x - halfHeight), (short)(y - halfWidth),
			0, 0, MissileFlags) ?? -1;
		if (handle == -1)
		{
			return;
		}

		ICombatHost host = world.CombatHost;
		host.Sound(MissileSound);
		host.Missile(handle, target);
		world.Removal.Remove(actors.VisibleIndex(handle), 1, 65537u);
		host.Redraw();
		host.Passes(1);
	}

	public void Stance(int actor, ref int facing, int stance)
	{
		if (world.Objects.Entry(actor).Kind != ObjectKind.Combatant)
		{
			return;
		}

		// Out-of-range facings become 0, and the caller sees the change through ref.
		if (facing > 7 || facing < 0)
		{
			facing = 0;
		}

		if (stance != 1)
		{
			// Example: facing 5 with stance 4 becomes 6, so only 0, 2, 4 and 6 remain.
			facing = facing switch { 5 or 7 => 6, 1 or 3 => 2, _ => facing };
		}

		ActorAnimations animations = world.Engine.Animations;
		animations.Materialize(actor);
		int directionTotal = NoncombatWalk.WalkEntry[facing] + stance - 1;
		short animation = world.Actors.Animation(actor);
		// Command 0 is used when no cache is loaded or the actor's animation is negative.
		int command = animations.Cache is { } cache && animation >= 0
			? cache.Selector(animation, directionTotal)
			: 0;
		animations.SetCommand(actor, (byte)command);
	}
}
