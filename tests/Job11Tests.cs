/*
 * Checks that a Chaos checkpoint is written next to the game save, restored with it, and held when
 * the save file was changed in between. Each Play starts the host in the same temporary root, runs
 * 40 frames, runs its action and stops. The three runs follow each other: write, restore, then
 * change the save and start again.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class Job11Tests
{
    [Fact]
    public void CheckpointIsWrittenBesideTheSaveRestoredWithItAndHeldWhenTheSaveWasEdited()
    {
        // A new folder for each run keeps files from earlier runs out.
        string root = Path.Combine(Path.GetTempPath(), "chaosnight-tests", Guid.NewGuid().ToString("N"));
        string save = Path.Combine(root, "saves", "Run1.json");
        string log = Path.Combine(root, "LogOutput.log");
        try
        {
            Play(root, () =>
            {
                GameManager.Instance.ServerSetScene(GameState.Casino);
                // Steps up to 600 frames until the log shows the Chaos day started.
                for (int f = 0; f < 600 && !File.ReadAllText(log).Contains("Chaos day started"); f++) EngineLoop.Step();
                SaveManager.Instance.SaveGameDataToFile(SaveManager.Instance.currentSaveData);
            });
            // Exactly one checkpoint file exists under config/ChaosNight/saves.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "config", "ChaosNight", "saves"), "*.json"));
            Play(root, () => Assert.Equal("Chaos Night · Day 1", ExampleHost.OverlayText("Overlay_Title")));
            Assert.Contains("Restored paired Chaos checkpoint for Run1", File.ReadAllText(log));
            // Puts a 9 in front of the tickets value, so a value of 5 becomes 95 and the save no
            // longer matches the checkpoint.
            File.WriteAllText(save, File.ReadAllText(save).Replace("\"tickets\": ", "\"tickets\": 9"));
            Play(root, () => Assert.Equal("The Chaos checkpoint does not match this save's current file, so Chaos stays paused.", ExampleHost.OverlayText("Overlay_Status")));
        }
        finally { ExampleHost.Stop(); }
    }

    /// <summary>Starts the game as host in that folder (it opens save "Run1"), plays, and quits.</summary>
    static void Play(string root, Action play)
    {
        ExampleHost.Start(root, 76561190000000001, null, 0);
        try
        {
            // Forty frames let the game start and load the save before the action runs.
            for (int f = 0; f < 40; f++) EngineLoop.Step();
            play();
        }
        finally { ExampleHost.Stop(); }
    }
}
