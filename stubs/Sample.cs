// Sample game script for the update run: it uses the stand-in engine's old API.
using Engine;

public class Sample
{
	public Entity Run(Player player)
	{
		player.Walk(2);
		player.OldSpeed = 1.5f;
#if !ENGINE_STUB
		player.Walk(1);
#endif
		return new Entity();
	}
}
