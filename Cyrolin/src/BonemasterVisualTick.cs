/*
 * Ticker that runs the bombardment visuals every tick and clears every effect on the tick after
 * the client stops being active.
 */
using Mirror;
using UnityEngine;


public static partial class BonemasterVisual
{
	sealed class RangedTicker : ITickable
	{
		bool wasActive;

		public void OnTick(float deltaTime)
		{
			Tick(deltaTime);
			// A disconnect clears the whole stage.
			bool active = NetworkClient.active;
			if (!active && wasActive) ClearAll();
			wasActive = active;
		}
	}
}
