/*
 * Construction quest for the storage unit's south units, tied to the base unit's ID.
 */
using Based.Runtime;

namespace Based.Content.StorageUnit;

public sealed class StorageSouthQuest : ConstructionQuest
{
    protected override string BaseId => "ray.storageunit";

    protected override string UpgradeId => "ray.storageunit-south";
}
