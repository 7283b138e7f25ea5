/*
 * Checks how the plug-in under test behaves when BlueprintTweaks is loaded beside it. With
 * BlueprintTweaks' factoryUndo setting on, placements made after Load no longer enter
 * UndoManager.undo, and UndoManager.TryUndo leaves the recorded prebuild in place. The option
 * window then lists only the GeosFactoryUndo and GeosFactoryRedo rows. With the setting off,
 * BlueprintTweaks' own undo, redo and key rows keep working next to them.
 */
using System;
using BlueprintTweaks;
using BlueprintTweaks.FactoryUndo;
using UnityEngine;
using Xunit;

namespace FactoryUndo.Tests
{
    public class BlueprintTweaksTests : GameTest, IDisposable
    {
        private readonly BlueprintTweaksPlugin _blueprintTweaks;

        public BlueprintTweaksTests()
        {
            // UndoManager's lists are static and outlive each test, so they are emptied before
            // anything is placed.
            UndoManager.undo.Clear();
            UndoManager.redo.Clear();
            // The base constructor has already cleared Chainloader.PluginInfos, so BlueprintTweaks
            // is registered there before the plug-in under test is loaded.
            _blueprintTweaks = new GameObject("BlueprintTweaks").AddComponent<BlueprintTweaksPlugin>();
        }

        void IDisposable.Dispose()
        {
            // The base Dispose destroys only the plug-in under test, so BlueprintTweaks is
            // destroyed here.
            UnityEngine.Object.Destroy(_blueprintTweaks);
            Dispose();
        }

        [Fact]
        public void ItsUndoIsTakenOver()
        {
            // This placement happens before Load, so only BlueprintTweaks records it; it is the
            // single entry the assertion below expects.
            var placedBefore = Place(Belt, 0)[0];
            Load();
            Place(Belt, 1);
            Assert.Single(UndoManager.undo);

            UndoManager.TryUndo();
            Assert.Equal(placedBefore, Factory.prebuildPool[placedBefore].id);
            var window = new UIOptionWindow();
            window._OnCreate();
            Assert.Equal(new[] { "GeosFactoryUndo", "GeosFactoryRedo" }, window.keyRows);
        }

        [Fact]
        public void WithItsSettingOffItsUndoStaysOn()
        {
            // Bind gives back the one entry stored under Features/factoryUndo, so setting its
            // Value turns the option off for every later lookup of that key.
            _blueprintTweaks.Config.Bind("Features", "factoryUndo", true).Value = false;
            Load();
            var placed = Place(Belt, 0)[0];

            UndoManager.TryUndo();
            Assert.Equal(0, Factory.prebuildPool[placed].id);
            UndoManager.TryRedo();
            Assert.Equal(1, Count(Belt.ID));
            var window = new UIOptionWindow();
            window._OnCreate();
            Assert.Equal(new[] { "FactoryUndo", "FactoryRedo", "GeosFactoryUndo", "GeosFactoryRedo" }, window.keyRows);
        }
    }
}
