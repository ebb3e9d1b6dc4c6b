/*
 * Construction quest for the storage unit's east units, tied to the base unit's ID.
 */
using Based.Runtime;

namespace Based.Content.StorageUnit;

public sealed class StorageEastQuest : ConstructionQuest
{
    protected override string BaseId => "ray.storageunit";

    protected override string UpgradeId => "ray.storageunit-east";
}
