using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using EllaVan.ItemFinder;
using HarmonyLib;
using ItemFinder.Example;
using Xunit;

// The engine stand-in, the game's singletons and the plugin's statics are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemFinder.Tests
{
    /// <summary>The host example's world for one test, in a folder of its own, with the plugin's
    /// patches and static state reset.</summary>
    internal sealed class Host
    {
        public const string Chests = @"
language Chinese
name $item_ironore 铁矿石
name $item_iron 铁锭
name $item_wood 木材
player 0 0 0
chest 30 0 40 IronOre:$item_ironore:20 Wood:$item_wood:50 IronOre:$item_ironore:10
chest 6 0 8 Iron:$item_iron:5
chest -20 0 10 ship Iron:$item_iron:3
";

        /// <summary>Loads the plugin in Chinese and opens the search window from the inventory.</summary>
        public const string Open = "language Chinese\nload\ninventory\nclick 查找\n";

        private readonly StringWriter _output = new StringWriter();
        private readonly World _world;

        public Host()
        {
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            foreach (var field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsLiteral) continue;
                if (field.GetValue(null) is IDictionary map) map.Clear();
                else if (!field.IsInitOnly) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            var folder = Path.Combine(Path.GetTempPath(), "itemfinder-tests");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.SetCurrentDirectory(Directory.CreateDirectory(folder).FullName);
            _world = new World(_output);
        }

        /// <summary>Runs script lines and gives what they printed.</summary>
        public string Run(string script)
        {
            _output.GetStringBuilder().Clear();
            _world.Run(script);
            return _output.ToString();
        }

        /// <summary>The results listed in the search window, best first.</summary>
        public static string[] Results(string output) => output.Split('\n')
            .Where(l => l.StartsWith("  button \"") && l.Contains(" m)  x"))
            .Select(l => l.Substring(10, l.IndexOf(" at (") - 11)).ToArray();

        public static int Count(string output, string text) => output.Split('\n').Count(l => l.Contains(text));
    }
}
