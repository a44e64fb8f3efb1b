/*
 * Checks the exact console text that the example host writes in four scenes. Run loads a fresh
 * copy of this assembly and its dependencies into a new load context, invokes one Scenes method by
 * name, and captures Console.Out while it runs. The scenes call Program's steps in different
 * orders: loading only, raising the vanilla-prefab event twice, destroying the plug-in first, or
 * the whole of Main. The expected text joins the plug-in's log lines with PrintHammer's table.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using AlvaNex.Example;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlvaNex.Tests
{
    // One class, so xunit runs these one at a time: they share the console.
    public class JobTests
    {
        private const string LoadLine = "[Info   :   AlvaNex] AlvaNex 1.0.0 loaded; waiting for vanilla prefabs\n";

        [Fact]
        public void LoadLogsAndRegistersNothingBeforeTheEvent()
        {
            // The event is never raised, so the expected output is only the load line, and
            // PrintHammer prints nothing.
            Assert.Equal(LoadLine, Run(nameof(Scenes.LoadOnly), "piece_wood_floor"));
        }

        [Fact]
        public void RegisterAddsBothWagonsToTheHammerOnce()
        {
            // Open comes before Closed because GetPieces keeps the order in which pieces were
            // added. With both floors present, the hidden model is the wood floor's, whose name
            // leads the list in FloorChoice's error line.
            string wagons = string.Concat(new[] { "Open", "Closed" }.Select(canopy =>
                $"piece_alvanex_{canopy.ToLower()}: Hammer / AlvaNex / AlvaNex ({canopy}): A rustic market wagon with its canopy {canopy.ToLower()}.\n"
                + "  cost: 40 Wood, 20 FineWood, 8 DeerHide\n  icon: AlvaNexIcon 64x64, 100 pixels per unit\n  removable: True\n"
                + $"  shows: HouseholdMarketWagon_{canopy}_Visual\n  hidden: piece_wood_floor_model\n"));
            // The event is raised twice, yet each wagon is expected to be registered and listed
            // once. "icons: 1" means both pieces share one Sprite, and a pivot of 32,32 on a 64x64
            // rect means a fraction of 0.5, which Sprite.Create multiplied out.
            Assert.Equal(
                LoadLine
                + "[Info   :   AlvaNex] Registered piece_alvanex_open using visual HouseholdMarketWagon_Open_Visual\n"
                + "[Info   :   AlvaNex] Registered piece_alvanex_closed using visual HouseholdMarketWagon_Closed_Visual\n"
                + "[Info   :   AlvaNex] AlvaNex pieces registered\n"
                + wagons + "icons: 1, pivot 32,32\n",
                Run(nameof(Scenes.RegisterTwice), "piece_wood_floor", "piece_stone_floor"));
        }

        [Fact]
        public void UnloadBeforeTheEventRegistersNothing()
        {
            // Destroy sends OnDestroy to the plug-in before the event, and nothing may be
            // registered afterwards.
            Assert.Equal(LoadLine, Run(nameof(Scenes.UnloadFirst), "piece_wood_floor"));
        }

        [Fact]
        public void FloorChoice()
        {
            Assert.Equal(
                LoadLine + "[Error  :   AlvaNex] AlvaNex: no neutral vanilla build-piece found: piece_wood_floor, wood_floor, piece_stone_floor, stone_floor\n",
                Run(nameof(Scenes.Start)));
            Assert.Contains("hidden: piece_stone_floor_model", Run(nameof(Scenes.Start), "piece_stone_floor"));
        }

        // Runs a scene in a fresh load context of its own, so that the plug-in's static fields and
        // the stand-ins' tables start empty, and returns what it wrote to the console.
        private static string Run(string scene, params string[] floorNames)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Loading by path in a new context makes the scene's references resolve through
                // FreshContext.Load, so PieceManager.Instance, Object.Live and the event's
                // handlers are new for each run. An exception thrown in the scene arrives wrapped
                // in TargetInvocationException.
                new FreshContext().LoadFromAssemblyPath(typeof(Scenes).Assembly.Location)
                    .GetType(typeof(Scenes).FullName).GetMethod(scene).Invoke(null, new object[] { floorNames });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private sealed class FreshContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName assemblyName)
            {
                // Other names return null and fall back to the default context, so framework types
                // such as string[] are shared and the floorNames array can be passed across.
                string[] fresh = { "AlvaNex", "Stubs", "Example", "Tests" };
                return fresh.Contains(assemblyName.Name)
                    ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll"))
                    : null;
            }
        }
    }

    public static class Scenes
    {
        public static void LoadOnly(string[] floorNames)
        {
            Program.LoadPlugin();
            Program.CreateFloors(floorNames);
            Program.PrintHammer();
        }

        public static void RegisterTwice(string[] floorNames)
        {
            Program.LoadPlugin();
            Program.CreateFloors(floorNames);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Program.PrintHammer();
            Sprite[] icons = PieceManager.Instance.GetPieces("Hammer").Select(piece => piece.PieceConfig.Icon).Distinct().ToArray();
            Console.WriteLine($"icons: {icons.Length}, pivot {icons[0].pivot.x},{icons[0].pivot.y}");
        }

        public static void UnloadFirst(string[] floorNames)
        {
            Object.Destroy(Program.LoadPlugin());
            Program.CreateFloors(floorNames);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Program.PrintHammer();
        }

        public static void Start(string[] floorNames)
        {
            Program.Main(floorNames);
        }
    }
}
