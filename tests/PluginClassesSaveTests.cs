/*
 * Checks that ChaosSave pairs a checkpoint only with the native save text it was made from, and
 * that a damaged file is held back.
 */
using System.IO;
using ChaosNight;
using Xunit;

namespace ChaosNight.Tests
{
    public class PluginClassesSaveTests
    {
        static ChaosCheckpoint Checkpoint(string native)
        {
            // The hash of the given text is what ties the checkpoint to that text; every other
            // field is fixed.
            return new ChaosCheckpoint { NativeSaveName = "slot1", NativeJson = native, NativeHash = ChaosSave.Hash(native), EngineJson = "{}", Revision = 7 };
        }

        [Fact]
        public void CheckpointPairsOnlyWithItsOwnSaveTextAndADamagedOneIsHeld()
        {
            string root = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            var saves = new ChaosSave(root);
            string hold;
            // Before anything is written, Load returns null and sets no hold message.
            Assert.Null(saves.Load("slot1", "{\"day\":1}", out hold));
            Assert.Null(hold);
            saves.Write(Checkpoint("{\"day\":1}"));
            saves.Write(Checkpoint("{\"day\":2}"));
            Assert.Equal(7, saves.Load("slot1", "{\"day\":2}", out hold).Revision);
            Assert.Null(hold);
            // The older save text still pairs through ".previous"; a third text pairs with neither.
            Assert.Equal("{\"day\":1}", saves.Load("slot1", "{\"day\":1}", out hold).NativeJson);
            Assert.Null(saves.Load("slot1", "{\"day\":3}", out hold));
            Assert.NotNull(hold);
            string file = Directory.GetFiles(Path.Combine(root, "ChaosNight", "saves"), "*.json")[0];
            // The revision is stored with escaped quotes, hence the backslashes. Changing 7 to 8
            // in place must make Load refuse the file and say it is damaged.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Revision\\\":7", "Revision\\\":8"));
            Assert.Null(saves.Load("slot1", "{\"day\":2}", out hold));
            Assert.Contains("damaged", hold);
            Directory.Delete(root, true);
        }
    }
}
