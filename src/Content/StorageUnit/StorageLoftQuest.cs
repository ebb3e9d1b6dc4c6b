/*
 * Construction quest for the storage unit's loft, tied to the base unit's ID.
 */
using Based.Runtime;

namespace Based.Content.StorageUnit;

public sealed class StorageLoftQuest : ConstructionQuest
{
    protected override string BaseId => "ray.storageunit";

    protected override string UpgradeId => "ray.storageunit-loft";
}
