// Host example: loads the plugin as the mod loader does, raises the game's load-complete event,
// then submits each line of standard input to the game's console until the input ends.
using System;
using System.IO;
using BepInEx;
using RoR2;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
new GameObject("RoR2Application").AddComponent<RoR2Application>();
var console = new GameObject("Console").AddComponent<RoR2.Console>();
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<HurricaneDifficulty.Plugin>();
RoR2Application.FinishLoad();
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0) console.SubmitCmd(null, line);
}
return 0;
