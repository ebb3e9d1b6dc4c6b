/*
 * Holds the string key for the world-state kind of upgrade effect.
 */
namespace Based.Content;

internal static class UpgradeEffectKinds
{
	public const string WorldState = "world-state";
}
