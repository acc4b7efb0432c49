/*
 * Tests how AddInHostEngine saves and loads a settings block in the INI file named by
 * ConfigurationFileName, using a temporary folder, and reads the saved values back through
 * IniFileSettingsManager.
 */
using System.IO;
using Calsatec.AddIn;
using Calsatec.Windows.Settings;
using Xunit;

namespace Krento.Tests
{
    public sealed class SettingsTests
    {
        public class Block
        {
            public string Text { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void WriteKeepsTheOtherSectionsAndKeys()
        {
            using (TempFolder temp = new TempFolder())
            {
                string file = temp.File("settings.ini");
                // The Sample section holds a key that Block lacks (Kept) and an old Count, and a
                // second section follows, so the test can see which lines a save rewrites.
                File.WriteAllText(file, "[Sample]\nKept=yes\nCount=1\n\n[Other]\nKey=Value\n");
                AddInHostEngine engine = new AddInHostEngine();
                engine.ConfigurationFileName = file;

                Assert.True(engine.SaveSettings("Sample", new Block { Text = "a b", Count = 7 }));

                // Count=1 becomes Count=7 in place, the new Text key is appended at the end of the
                // Sample section before the blank line, and Kept and the Other section stay as
                // they were.
                Assert.Equal(new[] { "[Sample]", "Kept=yes", "Count=7", "Text=a b", "", "[Other]", "Key=Value" }, File.ReadAllLines(file));
                Block read = new Block();
                using (IniFileSettingsManager manager = new IniFileSettingsManager(file))
                    manager.ReadConfiguration("sample", read);
                Assert.Equal("a b", read.Text);
                Assert.Equal(7, read.Count);
            }
        }

        [Fact]
        public void ANullBlockOrAMissingFileIsNoErrorOnLoad()
        {
            using (TempFolder temp = new TempFolder())
            {
                AddInHostEngine engine = new AddInHostEngine();
                engine.ConfigurationFileName = temp.File("missing.ini");
                Block block = new Block { Text = "kept" };

                // A null block and a missing file both count as a successful load, and the block
                // keeps "kept"; saving a null block returns false and creates no file.
                Assert.True(engine.LoadSettings("Sample", null));
                Assert.True(engine.LoadSettings("Sample", block));
                Assert.Equal("kept", block.Text);
                Assert.False(engine.SaveSettings("Sample", null));
                Assert.False(File.Exists(engine.ConfigurationFileName));
            }
        }
    }
}
