/*
 * Base fixture that makes each test the game's host. Its constructor resets the process-wide game
 * state and builds a planet and factory. It fills model and item tables whose indices line up and
 * gives the player 10 of every item. Tests call Load to add the plug-in, then drive it with Frame,
 * Undo and Redo, which only send Update while keys are held in Input.held. Place and Construct set
 * up objects; Dispose restores the console and clears the held keys.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using NebulaAPI;
using UnityEngine;
using Xunit;

// The game's state and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FactoryUndo.Tests
{
    /// <summary>
    /// Plays the host for one test: a fresh game with a planet, a player, the items below, and the
    /// plug-in loaded as the mod loader loads it; the console is read for the tips.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// ModelIndex indexes the modelArray built in the constructor. Belt and FastBelt share one
        /// upgrade family at grades 1 and 2, and Assembler's model sets no flag.
        /// </summary>
        protected static readonly ItemProto Belt = new ItemProto { ID = 2001, Grade = 1, ModelIndex = 1, Upgrades = new[] { 2001, 2002 } };
        protected static readonly ItemProto FastBelt = new ItemProto { ID = 2002, Grade = 2, ModelIndex = 2, Upgrades = new[] { 2001, 2002 } };
        protected static readonly ItemProto Inserter = new ItemProto { ID = 2011, ModelIndex = 3 };
        protected static readonly ItemProto Box = new ItemProto { ID = 2101, ModelIndex = 4 };
        protected static readonly ItemProto Miner = new ItemProto { ID = 2301, ModelIndex = 5 };
        protected static readonly ItemProto Assembler = new ItemProto { ID = 2303, ModelIndex = 6 };

        protected readonly PlanetFactory Factory;
        protected readonly Player Player = new Player();
        protected readonly StringWriter Output = new StringWriter();
        protected Plugin Plugin;
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the real console from
        /// before SetOut, and Dispose can put it back.
        /// </summary>
        private readonly TextWriter _console = System.Console.Out;

        protected GameTest()
        {
            System.Console.SetOut(Output);
            var planet = new PlanetData { factoryLoaded = true };
            Factory = planet.factory = new PlanetFactory { planet = planet };
            // Index 0 stays null; AddEntityDataWithComponents falls back to an empty PrefabDesc
            // for a null model. The miner at 5 is not a vein collector, so its veins start at
            // parameter 0.
            LDB.models.modelArray = new[]
            {
                null,
                new ModelProto { prefabDesc = new PrefabDesc { isBelt = true } },
                new ModelProto { prefabDesc = new PrefabDesc { isBelt = true } },
                new ModelProto { prefabDesc = new PrefabDesc { isInserter = true } },
                new ModelProto { prefabDesc = new PrefabDesc { isStorage = true } },
                new ModelProto { prefabDesc = new PrefabDesc { minerType = EMinerType.Vein, minerPeriod = 600 } },
                new ModelProto { prefabDesc = new PrefabDesc() },
            };
            LDB.items.dataArray = new[] { Belt, FastBelt, Inserter, Box, Miner, Assembler };
            foreach (var item in LDB.items.dataArray)
            {
                Player.package.AddItem(item.ID, 10);
            }

            // New key settings, so the option window lists only bindings registered during this
            // test, and a game instance that is not the menu demo.
            DSPGame.key = new KeySettings();
            GameMain.instance = new GameMain();
            GameMain.isRunning = true;
            GameMain.isPaused = false;
            GameMain.localPlanet = planet;
            GameMain.mainPlayer = Player;
            VFInput._buildConfirm.pressing = false;
            NebulaModAPI.IsMultiplayerActive = false;
            // This is emptied before any plug-in is made, because the BaseUnityPlugin constructor
            // adds each plug-in here. Derived fixtures create theirs after this line has run.
            Chainloader.PluginInfos.Clear();
            Build.factory = Factory;
            Build.pathTool.factory = Factory;
        }

        protected PlayerAction_Build Build => Player.controller.actionBuild;

        private protected FactoryHistory History => Recorder.Find(Factory);

        protected void Load()
        {
            // Creating the component runs the BaseUnityPlugin constructor, which names its logger
            // and registers it in Chainloader.PluginInfos.
            Plugin = new GameObject("FactoryUndo").AddComponent<Plugin>();
        }

        public void Dispose()
        {
            // Plugin is null when the test never called Load.
            if (Plugin != null)
            {
                UnityEngine.Object.Destroy(Plugin);
            }

            // Input.held is static, so held keys must not carry into the next test.
            Input.held.Clear();
            System.Console.SetOut(_console);
        }

        protected void Frame()
        {
            // Before Load nothing receives Update, so frames in a test without the plug-in simply
            // pass.
            Plugin?.SendMessage("Update");
        }

        protected void Undo() => Press(KeyCode.LeftControl, KeyCode.Z);

        protected void Redo() => Press(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.Z);

        // A frame with the keys held, then one with them released.
        private void Press(params KeyCode[] keys)
        {
            // The first Frame sees the keys down and the second sees them released. Undo holds
            // Ctrl+Z, and Redo adds Shift.
            Input.held.UnionWith(keys);
            Frame();
            Input.held.Clear();
            Frame();
        }

        /// <summary>Places one object per position with the path tool, in one frame; gives the prebuild ids.</summary>
        protected int[] Place(ItemProto item, params float[] xs)
        {
            var tool = Build.pathTool;
            tool.buildPreviews = xs.Select(x => new BuildPreview { item = item, pos = new Vector3(x, 0, 0) }).ToList();
            tool.CreatePrebuilds();
            Frame();
            // Live prebuild slots hold their own id and removed ones hold 0, and ids only rise, so
            // the last xs.Length live ids are the new ones. For example, with 1 and 2 live and two
            // placed as 3 and 4, this gives [3, 4].
            return Enumerable.Range(1, Factory.prebuildPool.Length - 1).Where(id => Factory.prebuildPool[id].id == id).TakeLast(xs.Length).ToArray();
        }

        /// <summary>Places and constructs one object; gives its entity id.</summary>
        protected int Construct(ItemProto item, float x)
        {
            var prebuildId = Place(item, x)[0];
            // BuildFinally makes the entity, moves the prebuild's wiring and extra info onto it,
            // and removes the prebuild.
            return Factory.BuildFinally(prebuildId);
        }

        protected int Count(int protoId)
        {
            // Counts both prebuilds and entities of the item; empty and removed slots have id 0
            // and are skipped.
            return Factory.prebuildPool.Count(p => p.id != 0 && p.protoId == protoId) + Factory.entityPool.Count(e => e.id != 0 && e.protoId == protoId);
        }
    }
}
