/*
 * Kinds of room in a plan: existing, new, or an opening.
 */
namespace Based.Content;

internal enum PlanRoomKind
{
	Existing,
	New,
	Opening,
}
