// Does the host's part: loads the storage mod, then the plugin, answers storage questions from
// standard input, and unloads the plugin at the end of the input.
using System;
using System.Collections.Generic;
using AzuAutoStore;
using AzuAutoStore.Util;
using AzuAutoStorePerformance;
using BepInEx.Bootstrap;

Chainloader.Load(typeof(AzuAutoStorePlugin));
Chainloader.Load(typeof(Plugin));
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length >= 2 && words[0] == "group") AzuAutoStorePlugin.groups[words[1]] = new HashSet<string>(words[2..]);
    else if (words.Length >= 2 && words[0] == "box") Boxes.containers[words[1]] = new List<string>(words[2..]);
    else if (words.Length == 3 && words[0] == "store") Console.WriteLine($"{words[1]} {words[2]} {Boxes.CanItemBeStored(words[1], words[2])}");
}
Chainloader.Unload(Plugin.Id);
