using Mirror;
using UnityEngine;


/// <summary>
/// Sprite sets for the boss's forms, switched by the behaviour tags set on the enemy.
/// </summary>
public static partial class BonemasterVisual
{
	public const int BONEMASTER_ID = 305;
	/// <summary>
	/// Same id as BONEMASTER_ID.
	/// </summary>
	public const int BONEMASTER = 305;

	/// <summary>Behaviour tags for the boss's forms.</summary>
	public const int VISUAL_ENRAGED = 40, VISUAL_BROKEN = 80, VISUAL_BROKEN_ENRAGED = 81;
	public const int VISUAL_ANCHOR = 82;

	static bool _added;

	/// <summary>
	/// Registers before the first scene; AttachRanged follows after scene load.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void Attach()
	{
		if (_added) return;
		_added = true;
		foreach (int value in new[]{VISUAL_ENRAGED, VISUAL_BROKEN, VISUAL_BROKEN_ENRAGED})
		{
			int captured = value;
			// The loop value is copied for the closure. Turning a tag off passes "", the default
			// set.
			NewMapBehaviourVisuals.Register(captured, (enemy, on) => Swap(enemy, on ? SpriteSet(captured) : ""));
		}
		// Tag 81 gets a second handler alongside the sprite-set swap.
		NewMapBehaviourVisuals.Register(VISUAL_BROKEN_ENRAGED, CemeteryBossVisual.Enrage);
	}

	/// <summary>Sprite-set suffix per behaviour tag.</summary>
	public static string SpriteSet(int value) => value switch
	{
		VISUAL_ENRAGED => "_enraged",
		VISUAL_BROKEN => "_broken",
		VISUAL_BROKEN_ENRAGED => "_broken_enraged",
		_ => "",
	};

	static void Swap(GameObject enemy, string set)
	{
		if (enemy == null) return;
		var stats = enemy.GetComponent<EnemyStats>();
		// Other monsters with these tags are left alone.
		if (stats == null || stats.MobID != BONEMASTER_ID) return;
		enemy.GetComponent<EnemyAnimator>()?.SetSpriteSet(set);
	}
}
