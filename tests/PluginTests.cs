/*
 * Tests the performance plugin against the storage stub by comparing its patched container check
 * with the unpatched one. The constructor seeds static groups and containers and loads both
 * plugins with output captured, and Dispose unloads the plugin after each test. The stub fails the
 * build check, so tests needing a patch first set by reflection what Awake would set, then enable
 * the optimization. Patch state is read back as Harmony's transpiler count.
 */
using System;
using System.IO;
using System.Reflection;
using AzuAutoStore;
using AzuAutoStore.Util;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace AzuAutoStorePerformance.Tests;

// One class: the plugin's state is static, and the tests of a class run one at a time.
public sealed class PluginTests : IDisposable
{
    private static readonly MethodInfo CanItemBeStored = AccessTools.Method(typeof(Boxes), nameof(Boxes.CanItemBeStored));
    private readonly StringWriter log = new();

    public PluginTests()
    {
        // Assigned anew, not added to, so groups changed by an earlier test don't carry over.
        AzuAutoStorePlugin.groups = new() { ["Ores"] = new() { "CopperOre", "TinOre" } };
        Boxes.containers["Chest"] = new() { "Ores", "Wood", "Missing" };
        var console = Console.Out;
        // Awake's messages go to log, which the refusal test reads; the console is restored before
        // any test runs.
        Console.SetOut(log);
        Chainloader.Load(typeof(AzuAutoStorePlugin));
        Chainloader.Load(typeof(Plugin));
        Console.SetOut(console);
    }

    public void Dispose() => Chainloader.Unload(Plugin.Id);

    private static int Transpilers(MethodBase method) => Harmony.GetPatchInfo(method)?.Transpilers.Count ?? 0;

    // Sets what Awake sets once the build check has passed, as Awake finds it.
    private static void BeginBehindBuildCheck(MethodInfo target)
    {
        typeof(Plugin).GetField("target", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, target);
        typeof(Plugin).GetField("getItems", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, AccessTools.Method(typeof(GroupUtils), "GetItemsInGroup", new[] { typeof(string) }));
        GroupLookup.ReadGroups = () => AzuAutoStorePlugin.groups;
    }

    [Fact]
    public void UnrecognizedBuildIsRefusedAndTheOriginalStaysInControl()
    {
        Assert.Contains("[Warning:AzuAutoStore Performance] Performance addon inactive; original AzuAutoStore remains in control. Unrecognized", log.ToString());
        Assert.Equal(0, Transpilers(CanItemBeStored));
        Assert.True(Boxes.CanItemBeStored("Chest", "TinOre"));
        Assert.False(Boxes.CanItemBeStored("Chest", "Stone"));
    }

    [Fact]
    public void PatchedCheckAnswersAsTheOriginalAndIsRemovedOnUnload()
    {
        BeginBehindBuildCheck(CanItemBeStored);
        Plugin.SetOptimizationEnabled(true);
        // A repeated enable must not stack patches: exactly one transpiler is expected.
        Plugin.SetOptimizationEnabled(true);
        Assert.Equal(1, Transpilers(CanItemBeStored));

        Assert.True(Boxes.CanItemBeStored("Chest", "CopperOre"));
        // Not in "Ores", nor in "Missing", a group the dictionary lacks.
        Assert.False(Boxes.CanItemBeStored("Chest", "Stone"));
        AzuAutoStorePlugin.groups["Ores"] = new(StringComparer.OrdinalIgnoreCase) { "TinOre" };
        // The unpatched check copies the set to a list and compares by default equality, so the
        // set's ignore-case comparer is lost; the patch must agree.
        Assert.False(Boxes.CanItemBeStored("Chest", "tinore"));
        Assert.True(Boxes.CanItemBeStored("Chest", "TinOre"));
        // A new dictionary, read through ReadGroups at call time: "Missing" now resolves, so Resin
        // is taken.
        AzuAutoStorePlugin.groups = new() { ["Missing"] = new() { "Resin" } };
        Assert.True(Boxes.CanItemBeStored("Chest", "Resin"));
        AzuAutoStorePlugin.groups["Ores"] = null!;
        // With a null set, the answer must be the same ArgumentNullException the stub's ToList
        // throws.
        Assert.Equal("source", Assert.Throws<ArgumentNullException>(() => Boxes.CanItemBeStored("Chest", "Stone")).ParamName);

        Chainloader.Unload(Plugin.Id);
        Assert.Equal(0, Transpilers(CanItemBeStored));
    }

    private static bool NoGroupCall(string group, string prefab) => group == prefab;

    private static bool TwoGroupCalls(string group, string prefab) =>
        GroupUtils.GetItemsInGroup(group).Contains(prefab) || GroupUtils.GetItemsInGroup(prefab).Contains(prefab);

    [Theory]
    [InlineData(nameof(NoGroupCall))]
    [InlineData(nameof(TwoGroupCalls))]
    public void TranspilerPatchesNothingWithoutExactlyOneGroupCall(string name)
    {
        var method = AccessTools.Method(typeof(PluginTests), name);
        BeginBehindBuildCheck(method);
        // Exactly one GetItemsInGroup call is required; with none or two, enabling throws and no
        // transpiler may be left behind.
        Assert.ThrowsAny<Exception>(() => Plugin.SetOptimizationEnabled(true));
        Assert.Equal(0, Transpilers(method));
    }
}
