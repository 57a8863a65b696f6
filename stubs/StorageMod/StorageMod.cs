// A small working replacement of the storage mod that the plugin depends on; not an official build,
// so the plugin's build check refuses it.
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace AzuAutoStore
{
    [BepInPlugin("Azumatt.AzuAutoStore", "AzuAutoStore", "0.0.0")]
    public sealed class AzuAutoStorePlugin : BaseUnityPlugin
    {
        // Group name to the prefab names in it.
        public static Dictionary<string, HashSet<string>> groups = new();
    }
}

namespace AzuAutoStore.Util
{
    public static class GroupUtils
    {
        // ToList throws ArgumentNullException for "source" on a null set.
        public static List<string> GetItemsInGroup(string group) =>
            AzuAutoStorePlugin.groups.TryGetValue(group, out var items) ? items.ToList() : new List<string>();
    }

    public static class Boxes
    {
        // Container name to the prefab or group names it takes; a container missing here takes anything.
        public static Dictionary<string, List<string>> containers = new();

        public static bool CanItemBeStored(string container, string prefab)
        {
            if (!containers.TryGetValue(container, out var entries)) return true;
            foreach (var entry in entries)
                if (entry == prefab || GroupUtils.GetItemsInGroup(entry).Contains(prefab))
                    return true;
            return false;
        }
    }
}
