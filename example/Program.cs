// The start: this program plays the host's part, as the game and its mod loader would. It makes a
// planet with a factory and a player holding belts, loads the plug-in, places two belts with the
// path tool, and then presses undo and redo, printing what the factory holds after each frame.
using System;
using System.Linq;
using FactoryUndo;
using UnityEngine;

var planet = new PlanetData { factoryLoaded = true };
planet.factory = new PlanetFactory { planet = planet };
LDB.models.modelArray = new[] { null, new ModelProto { prefabDesc = new PrefabDesc { isBelt = true } } };
var belt = new ItemProto { ID = 2001, Grade = 1, ModelIndex = 1 };
LDB.items.dataArray = new[] { belt };
var player = new Player();
player.package.AddItem(belt.ID, 10);
GameMain.instance = new GameMain();
GameMain.isRunning = true;
GameMain.localPlanet = planet;
GameMain.mainPlayer = player;

var plugin = new GameObject("FactoryUndo").AddComponent<Plugin>();

var pathTool = player.controller.actionBuild.pathTool;
pathTool.factory = planet.factory;
pathTool.buildPreviews.Add(new BuildPreview { item = belt, pos = new Vector3(0, 0, 0) });
pathTool.buildPreviews.Add(new BuildPreview { item = belt, pos = new Vector3(1, 0, 0) });
pathTool.CreatePrebuilds();
Frame("Placed two belts with the path tool");

Press("Ctrl+Z", KeyCode.LeftControl, KeyCode.Z);
Press("Ctrl+Shift+Z", KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.Z);
Press("Ctrl+Z", KeyCode.LeftControl, KeyCode.Z);
Press("Ctrl+Z", KeyCode.LeftControl, KeyCode.Z);

UnityEngine.Object.Destroy(plugin);

// One frame with the keys held, then one with them released, as a key press spans frames.
void Press(string name, params KeyCode[] keys)
{
    Input.held.UnionWith(keys);
    Frame(name);
    Input.held.Clear();
    plugin.SendMessage("Update");
}

void Frame(string name)
{
    plugin.SendMessage("Update");
    var belts = planet.factory.prebuildPool.Count(prebuild => prebuild.id != 0);
    Console.WriteLine($"{name}: {belts} belt(s) on the planet, {player.package.GetItemCount(belt.ID)} in the package");
}
