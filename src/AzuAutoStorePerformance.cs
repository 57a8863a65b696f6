/*
 * Speeds up AzuAutoStore's CanItemBeStored with a Harmony transpiler that rewrites its group
 * membership test to look the item up in the plugin's static group dictionary, instead of calling
 * GetItemsInGroup and scanning the List<string> it returns. Awake checks the dependency assembly's
 * SHA-256 against two accepted hashes, resolves the method and field by reflection, builds a
 * delegate that reads the field, and only then patches. The shared active flag records whether the
 * patch is applied, and any setup failure leaves the original method unpatched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace AzuAutoStorePerformance;

[BepInPlugin(Id, "AzuAutoStore Performance", "1.0.0")]
[BepInDependency("Azumatt.AzuAutoStore", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "com.valratro.azuautostoreperformance";
    private static readonly Harmony Patches = new(Id);
    private static MethodInfo? target;
    private static MethodInfo? getItems;
    private static bool active;

    private void Awake()
    {
        try
        {
            var assembly = Chainloader.PluginInfos["Azumatt.AzuAutoStore"].Instance.GetType().Assembly;
            string hash;
            // Produces uppercase hex without separators so it can be compared directly with the
            // literals below.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(assembly.Location))).Replace("-", "");
            if (hash != "0FB9116FF316D47575E1DE809AE4B1A41A3D6DE12B7165A5E71B10B64AA126DF" && hash != "106876C65EEF3C9B50CA2F9123EE166BE3D64E5E6798DCA1592A4FFC60378021")
                throw new NotSupportedException("Unrecognized AzuAutoStore DLL. Supported builds: official 3.1.4 and 3.1.6.");
            target = AccessTools.Method(assembly.GetType("AzuAutoStore.Util.Boxes", true), "CanItemBeStored", new[] { typeof(string), typeof(string) });
            getItems = AccessTools.Method(assembly.GetType("AzuAutoStore.Util.GroupUtils", true), "GetItemsInGroup", new[] { typeof(string) });
            var groupsField = AccessTools.Field(assembly.GetType("AzuAutoStore.AzuAutoStorePlugin", true), "groups");
            // The field must be static and exactly Dictionary<string, HashSet<string>>, because
            // the emitted ldsfld and the delegate type both rely on it.
            if (target == null || getItems == null || groupsField == null || !groupsField.IsStatic ||
                groupsField.FieldType != typeof(Dictionary<string, HashSet<string>>))
                throw new InvalidOperationException("AzuAutoStore group lookup contract changed.");
            // skipVisibility is true so the ldsfld can read the field whatever its access level.
            // The field is read on every call, so reassigning it is still picked up.
            var readMethod = new DynamicMethod("ReadAutoStoreGroups", groupsField.FieldType, Type.EmptyTypes, typeof(Plugin), true);
            var il = readMethod.GetILGenerator();
            il.Emit(OpCodes.Ldsfld, groupsField);
            il.Emit(OpCodes.Ret);
            GroupLookup.ReadGroups = (Func<Dictionary<string, HashSet<string>>>)readMethod.CreateDelegate(typeof(Func<Dictionary<string, HashSet<string>>>));
            SetOptimizationEnabled(true);
            Logger.LogInfo("Optimized group membership checks for AzuAutoStore " + assembly.GetName().Version + ". Storage rules and transfer handling are unchanged.");
        }
        catch (Exception ex)
        {
            // Removes a patch that may already have been applied before the exception.
            if (target != null) Patches.Unpatch(target, HarmonyPatchType.Transpiler, Id);
            active = false;
            Logger.LogWarning("Performance addon inactive; original AzuAutoStore remains in control. " + ex.Message);
        }
    }

    internal static void SetOptimizationEnabled(bool enabled)
    {
        // Makes repeated calls with the same value do nothing, so OnDestroy and Awake never patch
        // twice.
        if (active == enabled) return;
        if (target == null) throw new InvalidOperationException("Addon did not initialize.");
        if (enabled) Patches.Patch(target, transpiler: new HarmonyMethod(typeof(Plugin), nameof(Transpiler)));
        else Patches.Unpatch(target, HarmonyPatchType.Transpiler, Id);
        active = enabled;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
    {
        var code = new List<CodeInstruction>(input);
        var contains = AccessTools.Method(typeof(List<string>), "Contains", new[] { typeof(string) });
        int found = -1;
        // The bound keeps i + 2 inside the list. Exactly one getItems, ldarg.1, Contains sequence
        // must exist.
        for (int i = 0; i + 2 < code.Count; i++)
            if (code[i].Calls(getItems!) && code[i + 1].opcode == OpCodes.Ldarg_1 && code[i + 2].Calls(contains))
            {
                if (found >= 0) throw new InvalidOperationException("Ambiguous group membership call.");
                found = i;
            }
        if (found < 0) throw new InvalidOperationException("Reviewed group membership call was not found.");
        // The group string pushed for GetItemsInGroup stays on the stack, ldarg.1 pushes the
        // prefab, and the rewritten call consumes both as Contains(group, prefab).
        code[found].opcode = OpCodes.Nop;
        code[found].operand = null;
        code[found + 2].opcode = OpCodes.Call;
        code[found + 2].operand = AccessTools.Method(typeof(GroupLookup), nameof(GroupLookup.Contains));
        return code;
    }

    private void OnDestroy()
    {
        if (active) SetOptimizationEnabled(false);
    }
}

internal static class GroupLookup
{
    internal static Func<Dictionary<string, HashSet<string>>>? ReadGroups;

    internal static bool Contains(string group, string prefab)
    {
        // An unknown group counts as not containing the item.
        if (!ReadGroups!().TryGetValue(group, out var items)) return false;
        if (items == null) throw new ArgumentNullException("source");
        // List.Contains compares with the default string equality. The hash lookup is only used
        // when the set's comparer gives the same answers, and otherwise a linear scan keeps the
        // original results.
        if (ReferenceEquals(items.Comparer, EqualityComparer<string>.Default) || ReferenceEquals(items.Comparer, StringComparer.Ordinal))
            return items.Contains(prefab);
        foreach (string item in items)
            if (EqualityComparer<string>.Default.Equals(item, prefab))
                return true;
        return false;
    }
}
