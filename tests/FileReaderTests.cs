/*
 * Checks QualeliaFileReader at file level: the header info fields, start and end time and version,
 * password-encrypted files, and the errors for missing or foreign files or for use without an open
 * file. It also checks that Open gives read-only dictionaries while OpenForUpdate gives writable
 * ones whose changes are written back to the file. The last test disposes a marshal_context that
 * holds a native string copy twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using msclr.interop;
using Xunit;

namespace qualelia.nordaVo.Tests
{
    public class FileReaderTests
    {
        [Fact]
        public void OpenReadsTheHeader()
        {
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                reader.Open(TestFiles.Write(TestFiles.Plant));
                IDictionary<string, string> infos = reader.InfoFields;
                Assert.Equal(4, infos.Count);
                // The keys come back in the order of the header, and the values are kept as text.
                Assert.Equal(new[] { "starttime", "clk", "frames", "line" }, infos.Keys);
                Assert.Equal("press 2", infos.Values.Last());
                Assert.Equal("press 2", infos["line"]);
                Assert.Equal("0.25", infos.First(kv => kv.Key == "clk").Value);
                string value;
                // A missing key follows the usual IDictionary contract: TryGetValue and
                // ContainsKey give false, and the indexer throws KeyNotFoundException.
                Assert.False(infos.TryGetValue("missing", out value));
                Assert.False(infos.ContainsKey("missing"));
                Assert.Throws<KeyNotFoundException>(() => infos["missing"]);
                Assert.Equal(new DateTime(2026, 5, 4, 10, 0, 0, 500, DateTimeKind.Local), reader.StartTime);
                // The two seconds agree with frames 8 (see the Remove below) times clk 0.25.
                Assert.Equal(reader.StartTime.AddSeconds(2), reader.EndTime);
                Assert.Equal(3, reader.GetFileVersion());
            }
        }

        [Fact]
        public void PasswordFileOpensOnlyWithItsPassword()
        {
            string fileName = TestFiles.Write(TestFiles.Plant, "s3cret");
            Assert.StartsWith("QUALELIA 3 encrypted", File.ReadAllText(fileName));
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                // Opening without the password, or with a wrong one, throws
                // UnauthorizedAccessException naming the password. After the failed Open no file
                // counts as open, so InfoFields throws.
                Assert.Contains("password", Assert.Throws<UnauthorizedAccessException>(() => reader.Open(fileName)).Message);
                Assert.Contains("password", Assert.Throws<UnauthorizedAccessException>(() => reader.Open(fileName, "wrong")).Message);
                Assert.Throws<InvalidOperationException>(() => reader.InfoFields);

                reader.Open(fileName, "s3cret");
                Assert.Equal("press 2", reader.InfoFields["line"]);
                Assert.Equal(5, reader.Channels.Count);
            }
        }

        [Fact]
        public void MissingOrForeignFileIsRefused()
        {
            QualeliaFileReader reader = new QualeliaFileReader();
            Assert.Throws<FileNotFoundException>(() => reader.Open(Path.Combine(Path.GetTempPath(), "no-such-file.dat")));
            // A file whose text lacks the qualelia header gives InvalidDataException, not a format
            // error.
            Assert.Contains("no qualelia measurement file", Assert.Throws<InvalidDataException>(() => reader.Open(TestFiles.Write("hello\n"))).Message);
        }

        [Fact]
        public void InfoFieldsNeedAnOpenFileAndCloseTwiceIsHarmless()
        {
            QualeliaFileReader reader = new QualeliaFileReader();
            Assert.Equal("File not opened", Assert.Throws<InvalidOperationException>(() => reader.InfoFields).Message);
            reader.Open(TestFiles.Write(TestFiles.Plant));
            // These module and channel readers belong to the first Open.
            QualeliaModuleReader module = reader.Modules[1];
            QualeliaChannelReader channel = reader.Channels[0];
            reader.Close();
            Assert.Equal("File not opened", Assert.Throws<InvalidOperationException>(() => reader.InfoFields).Message);
            Assert.Equal("File not opened", Assert.Throws<InvalidOperationException>(() => reader.StartTime).Message);
            // The renamed channel ensures a stale reader cannot pass by reading the new file.
            // Readers from the closed file keep throwing "File not opened" even after another file
            // is open.
            reader.Open(TestFiles.Write(TestFiles.Plant.Replace("name:Force", "name:Pressure")));
            Assert.Equal("File not opened", Assert.Throws<InvalidOperationException>(() => module.InfoFields).Message);
            Assert.Equal("File not opened", Assert.Throws<InvalidOperationException>(() => channel.Name).Message);
            // Disposing twice must not throw.
            reader.Dispose();
            reader.Dispose();
        }

        [Fact]
        public void ReadOnlyFileRefusesWrites()
        {
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                reader.Open(TestFiles.Write(TestFiles.Plant));
                // After Open, every write, whether Add, the indexer setter or Remove, throws
                // NotSupportedException, on channel fields as well.
                Assert.True(reader.InfoFields.IsReadOnly);
                Assert.Throws<NotSupportedException>(() => reader.InfoFields.Add("operator", "kim"));
                Assert.Throws<NotSupportedException>(() => reader.InfoFields["line"] = "x");
                Assert.Throws<NotSupportedException>(() => reader.InfoFields.Remove("line"));
                Assert.Throws<NotSupportedException>(() => reader.Channels[0].InfoFields.Add("a", "b"));
            }
        }

        [Fact]
        public void UpdateChangesInfoFieldsAndCloseWritesThem()
        {
            // Runs once with a plain file and once with an encrypted one.
            foreach (string password in new[] { null, "s3cret" })
            {
                string fileName = TestFiles.Write(TestFiles.Plant, password);
                QualeliaFileReader reader = new QualeliaFileReader();
                reader.OpenForUpdate(fileName, password);
                Assert.False(reader.InfoFields.IsReadOnly);
                reader.InfoFields.Add("operator", "kim");
                // A duplicate Add throws ArgumentException, as Dictionary does.
                Assert.Throws<ArgumentException>(() => reader.InfoFields.Add("operator", "lee"));
                reader.InfoFields["line"] = "press 3";
                Assert.True(reader.InfoFields.Remove("clk"));
                Assert.False(reader.InfoFields.Remove("clk"));
                // Remove with a pair succeeds only when both key and value match, here "frames"
                // with "8".
                Assert.True(reader.InfoFields.Remove(new KeyValuePair<string, string>("frames", "8")));
                reader.Modules[4].InfoFields["name"] = "Kiln";
                reader.Channels[1].InfoFields["unit"] = "km/h";
                // Close writes the pending changes into the file.
                reader.Close();

                reader.Open(fileName, password);
                // Removed keys are gone, the changed "line" keeps its place and the added
                // "operator" comes last. Module and channel edits and all samples survive the
                // rewrite.
                Assert.Equal("starttime line operator", string.Join(" ", reader.InfoFields.Keys));
                Assert.Equal("press 3", reader.InfoFields["line"]);
                Assert.Equal("kim", reader.InfoFields["operator"]);
                Assert.Equal("Kiln", reader.Modules[4].Name);
                Assert.Equal("km/h", reader.Channels[1].Unit);
                float timeBase, offset;
                object data;
                reader.Channels[0].QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new float[] { 10, -20, 30, 40, 50 }, data);
                double[] times;
                string[] texts;
                reader.Channels[4].QueryNEData(out times, out texts);
                Assert.Equal(new[] { "door closed", "setpoint: 190" }, texts);

                reader.OpenForUpdate(fileName, password);
                reader.InfoFields["line"] = "press 4";
                // Open on a reader with pending updates also writes them first, so "press 4" is
                // read back.
                reader.Open(fileName, password);
                Assert.Equal("press 4", reader.InfoFields["line"]);
                reader.Dispose();
                // The rewritten file stays encrypted exactly when it had a password.
                Assert.Equal(password != null, File.ReadAllText(fileName).Contains("encrypted"));
            }
        }

        [Fact]
        public unsafe void InfoFieldStringsAreFreedOnceWhenTheirContextIsDisposedTwice()
        {
            char* text;
            marshal_context context = new marshal_context();
            // The node fills text with a native copy of "kim", which the context's clean-up list
            // frees at Dispose. The second Dispose must not free it again.
            context._clean_up_list.AddLast(new WideStringContextNode(&text, "kim"));
            Assert.Equal("kim", new string(text));
            context.Dispose();
            context.Dispose();
        }
    }
}
