/*
 * Checks reader.Modules, an IDictionary from module number to QualeliaModuleReader in file order.
 * Each module reader gives its name, icon index, header fields and channels. The dictionary
 * refuses changes, and a file without modules gives an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace qualelia.nordaVo.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ModulesListBothModulesWithTheirHeaderAndChannels()
        {
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                reader.Open(TestFiles.Write(TestFiles.Plant));
                IDictionary<int, QualeliaModuleReader> modules = reader.Modules;
                Assert.Equal(2, modules.Count);
                Assert.Equal(new[] { 1, 4 }, modules.Keys);
                Assert.Equal(new[] { "Press", "Oven" }, modules.Values.Select(m => m.Name));
                // IconIndex equals the module's "imageindex" header field read as a number, 3 for
                // Oven.
                Assert.Equal(new[] { "1 Press 12", "4 Oven 3" }, modules.Select(kv => kv.Key + " " + kv.Value.Name + " " + kv.Value.IconIndex));
                Assert.True(modules.ContainsKey(4));
                QualeliaModuleReader oven;
                Assert.True(modules.TryGetValue(4, out oven));
                Assert.Equal(4, oven.ModuleNumber);
                Assert.Equal("3", oven.InfoFields["imageindex"]);
                Assert.Equal(new[] { "Temperature", "Note" }, oven.Channels.Select(c => c.Name));
                Assert.Equal(new[] { "Force", "Speed", "Valve" }, modules[1].Channels.Select(c => c.Name));

                KeyValuePair<int, QualeliaModuleReader>[] pairs = new KeyValuePair<int, QualeliaModuleReader>[3];
                // Copying from index 1 into a three-slot array leaves pairs[0] as the default and
                // puts modules 1 and 4 in slots 1 and 2.
                modules.CopyTo(pairs, 1);
                Assert.Equal(4, pairs[2].Key);
                int[] keys = new int[2];
                modules.Keys.CopyTo(keys, 0);
                Assert.Equal(new[] { 1, 4 }, keys);
            }
        }

        [Fact]
        public void UnknownModuleIsNotFoundAndModulesCannotChange()
        {
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                reader.Open(TestFiles.Write(TestFiles.Plant));
                IDictionary<int, QualeliaModuleReader> modules = reader.Modules;
                QualeliaModuleReader module;
                // Module 2 does not exist. The lookups fail the usual IDictionary way, and every
                // change, even one through Keys, throws NotSupportedException.
                Assert.Throws<KeyNotFoundException>(() => modules[2]);
                Assert.False(modules.TryGetValue(2, out module));
                Assert.False(modules.ContainsKey(2));
                Assert.Throws<NotSupportedException>(() => modules.Add(2, modules[1]));
                Assert.Throws<NotSupportedException>(() => modules.Remove(1));
                Assert.Throws<NotSupportedException>(() => modules.Keys.Add(2));
            }
        }

        [Fact]
        public void FileWithoutModulesHasNone()
        {
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                // The header has only clk, so there are no modules, and with no starttime
                // StartTime is DateTime.MinValue rather than an error.
                reader.Open(TestFiles.Write("QUALELIA 1\nclk:1\n"));
                Assert.Empty(reader.Modules);
                Assert.Empty(reader.Modules.Values);
                Assert.Equal(DateTime.MinValue, reader.StartTime);
            }
        }
    }
}
