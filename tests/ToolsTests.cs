/*
 * Tests Tools against a copy of examples/sample. SampleFolder copies every file under the test
 * binaries' sample folder into a new random temporary folder and makes it the current directory.
 * Dispose restores the previous directory and deletes the copy. xUnit builds a new instance for
 * each test, so each test starts from an untouched copy. Parallel runs are turned off because the
 * current directory is shared by the whole process.
 */
using DinkumTool.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DinkumTool.Utils.Tests
{
    /// <summary>A copy of examples/sample in a fresh temporary folder, set as the current folder.</summary>
    public abstract class SampleFolder : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string previous = Environment.CurrentDirectory;

        protected SampleFolder()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Keeps the path below sample: …/sample/Game_Data/resources.assets becomes dir +
                // "/Game_Data/resources.assets".
                var copy = dir + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Set last, so relative paths used by Tools resolve inside the copy only after all
            // files exist.
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Directory.Delete(dir, true);
        }
    }

    public class ToolsTests : SampleFolder
    {
        [Fact]
        public void CheckAndCreateLeavesAnEmptyFolder()
        {
            var full = Path.Combine(dir, "DinkumTmp_Data");
            // DinkumTmp_Data already holds sample files, so this checks that an existing folder is
            // emptied, and the next part checks that a missing one is created.
            Tools.CheckAndCreate(full);
            Assert.Empty(Directory.GetFileSystemEntries(full));

            var missing = Path.Combine(dir, "new");
            Tools.CheckAndCreate(missing);
            Assert.True(Directory.Exists(missing));
        }

        [Fact]
        public void ReadFileReadsUtf8WhileAnotherStreamWrites()
        {
            var path = Path.Combine(dir, "I2Languages.json");
            var text = "Grüße, 日本語 ✓";
            // The writer stays open with FileShare.Read while ReadFile runs, so ReadFile must open
            // the file allowing another writer, or the open fails.
            using (var writer = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                writer.Write(bytes, 0, bytes.Length);
                // Flush puts the bytes in the file before it is read.
                writer.Flush();
                Assert.Equal(text, Tools.ReadFile(path));
            }
        }

        [Fact]
        public void SaveToJsonWritesAndTruncatesNameJsonInTheCurrentFolder()
        {
            Tools.SaveToJson(new { Name = "Lemon", Characters = new[] { "A", "B" } }, "LevelText");
            var json = JObject.Parse(File.ReadAllText(Path.Combine(dir, "LevelText.json")));
            Assert.Equal("Lemon", (string)json["Name"]);
            Assert.Equal(new[] { "A", "B" }, json["Characters"].ToObject<string[]>());

            // The second object is shorter than the first, so a file that was overwritten without
            // truncation would keep old text and not parse as one property.
            Tools.SaveToJson(new { Name = "A" }, "LevelText");
            json = JObject.Parse(File.ReadAllText(Path.Combine(dir, "LevelText.json")));
            Assert.Equal("A", (string)Assert.Single(json.Properties()).Value);
        }
    }
}
