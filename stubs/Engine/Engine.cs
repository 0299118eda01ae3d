// Stand-in for the engine's API assemblies, which are not here: a few public members renamed
// through [Obsolete("... -> NewName")], each beside its new counterpart.
using System;

namespace Engine
{
	public class Player
	{
		public int Position { get; private set; }

		public float Speed { get; set; }

		[Obsolete("Speed replaces OldSpeed -> Speed")]
		public float OldSpeed { get => Speed; set => Speed = value; }

		public void Move(int steps) => Position += steps;

		[Obsolete("Walk is now Move -> Move")]
		public void Walk(int steps) => Move(steps);
	}

	public class Actor
	{
	}

	[Obsolete("Entity is now Actor -> Actor")]
	public class Entity : Actor
	{
	}
}
