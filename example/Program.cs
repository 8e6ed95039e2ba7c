// Plays the host's part, and no more: BepInEx loads CyvaVia.dll from BepInEx/plugins/CyvaVia, the
// game loads its prefabs (Jotunn then raises OnVanillaPrefabsAvailable), a local player enters the
// world, frames run for a few seconds of game time, and quitting destroys the plugin.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Start(AppContext.BaseDirectory);
Game.Start();
Player player = Game.SpawnLocalPlayer("Velsatix", Vector3.zero);
EngineLoop.Run(5f);
UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
Console.WriteLine($"Quit after {Time.time:0.0} s of game time; {player.GetPlayerName()} left the world.");
