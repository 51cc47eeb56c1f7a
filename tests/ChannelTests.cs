/*
 * Writes measurement text to a file through TestFiles, opens it with QualeliaFileReader and checks
 * the channel readers. The checks cover their descriptions and header fields, time-based and
 * incremental reads, non-equidistant samples with timestamps, raw mode, preload, refusal of
 * malformed samples, and QualeliaFileSplitter. Judging by the asserts, TestFiles.Plant holds five
 * channels: three in module 1 and two in module 4.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace qualelia.nordaVo.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Writes the text and opens it. The caller owns the returned reader and must dispose it.
        /// </summary>
        static QualeliaFileReader Open(string text)
        {
            QualeliaFileReader reader = new QualeliaFileReader();
            reader.Open(TestFiles.Write(text));
            return reader;
        }

        [Fact]
        public void ChannelsDescribeThemselves()
        {
            using (QualeliaFileReader reader = Open(TestFiles.Plant))
            {
                // Each entry is id, name, unit, type, Text and NonEquidistant. Valve has no unit,
                // so two spaces follow its name, and its id prints with dots as "1.0.2".
                Assert.Equal(new[] { "1:0:0 Force kN Real False False", "1:1:0 Speed m/s Real False False", "1.0.2 Valve  Digital False False",
                                     "4:0:0 Temperature C NE_Real False True", "4:1:0 Note  Text True True" },
                    reader.Channels.Select(c => c.GetID() + " " + c.Name + " " + c.Unit + " " + c.ChannelType + " " + c.Text + " " + c.NonEquidistant));
                // A channel's InfoFields holds its header values as text keyed by field name,
                // including the id line itself under "beginchannel".
                Assert.Equal("1:0:0", reader.Channels[0].InfoFields["beginchannel"]);
                Assert.Equal("0.5", reader.Channels[0].InfoFields["xoffset"]);
                // The Channels list refuses changes with NotSupportedException.
                Assert.Throws<NotSupportedException>(() => reader.Channels.RemoveAt(0));
            }
        }

        [Fact]
        public void TimeBasedDataAndIncrementalReadGiveTheSamples()
        {
            using (QualeliaFileReader reader = Open(TestFiles.Plant))
            {
                QualeliaChannelReader force = reader.Channels[0];
                float timeBase, offset;
                object data;
                // For the Real channel Force, the file gives a time base of 0.25 and an offset of
                // 0.5, and the data comes back as a float[] inside an object. The digital Valve
                // channel gives a bool[].
                force.QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(0.25f, timeBase);
                Assert.Equal(0.5f, offset);
                Assert.Equal(new float[] { 10, -20, 30, 40, 50 }, data);
                reader.Channels[2].QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new[] { false, true, true }, data);

                // samples is ref: the count asked for goes in and the count done comes out. Trace:
                // reading 2 gives 10 and -20, skipping 1 passes 30, and reading 2 gives 40 and 50.
                force.InitIncrementalRead(XBaseType.TIME, out timeBase, out offset);
                int samples = 2;
                force.IncrementalRead(ref samples, out data);
                Assert.Equal(new float[] { 10, -20 }, data);
                samples = 1;
                force.SkipIncrementalRead(ref samples);
                Assert.Equal(1, samples);
                samples = 2;
                force.IncrementalRead(ref samples, out data);
                Assert.Equal(new float[] { 40, 50 }, data);
                samples = 5;
                // Asking to skip 5 with nothing left reports 0, and a later read also reports 0
                // rather than throwing.
                force.SkipIncrementalRead(ref samples);
                Assert.Equal(0, samples);
                force.IncrementalRead(ref samples, out data);
                Assert.Equal(0, samples);
                // After StopIncrementalRead, a further read throws until incremental reading is
                // started again.
                force.StopIncrementalRead();
                Assert.Throws<InvalidOperationException>(() => force.IncrementalRead(ref samples, out data));
            }
        }

        [Fact]
        public void NonEquidistantDataComesWithTimestamps()
        {
            using (QualeliaFileReader reader = Open(TestFiles.Plant))
            {
                double[] times;
                object data;
                string[] texts;
                // QueryNEData has an object overload for numeric channels and a string[] overload
                // for the Text channel. Both give the timestamps as doubles.
                reader.Channels[3].QueryNEData(out times, out data);
                Assert.Equal(new[] { 0.1, 1.7 }, times);
                Assert.Equal(new[] { 180.5f, 182.25f }, data);
                reader.Channels[4].QueryNEData(out times, out texts);
                Assert.Equal(new[] { 0.4, 2.0 }, times);
                Assert.Equal(new[] { "door closed", "setpoint: 190" }, texts);

                float timeBase, offset;
                // A query of the wrong kind throws InvalidOperationException: time-based reads on
                // either non-equidistant channel, text reads on the numeric NE channel, and NE
                // reads on the equidistant Force channel.
                Assert.Throws<InvalidOperationException>(() => reader.Channels[3].QueryTimeBasedData(out timeBase, out offset, out data));
                Assert.Throws<InvalidOperationException>(() => reader.Channels[4].QueryTimeBasedData(out timeBase, out offset, out data));
                Assert.Throws<InvalidOperationException>(() => reader.Channels[3].QueryNEData(out times, out texts));
                Assert.Throws<InvalidOperationException>(() => reader.Channels[0].QueryNEData(out times, out data));
            }
        }

        [Fact]
        public void RawModeKeepsTheStoredType()
        {
            // The Replace changes the stored type of Temperature to NE_Int32. Without raw mode it
            // still reports NE_Real, as asserted next.
            using (QualeliaFileReader reader = Open(TestFiles.Plant.Replace("$PDA_typ:NE_Real", "$PDA_typ:NE_Int32")))
            {
                float timeBase, offset;
                object data;
                double[] times;
                Assert.Equal(ChannelTypeEnum.NE_Real, reader.Channels[3].ChannelType);
                // RawMode is set after Open and still changes what the already opened channels
                // report. Force then shows its stored Int16 and gives a short[].
                reader.RawMode = true;
                Assert.Equal(ChannelTypeEnum.Int16, reader.Channels[0].ChannelType);
                reader.Channels[0].QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new short[] { 10, -20, 30, 40, 50 }, data);
                Assert.Equal(ChannelTypeEnum.NE_Int32, reader.Channels[3].ChannelType);
                reader.Channels[3].QueryNEData(out times, out data);
                // In raw mode the NE_Int32 samples come back as an int[], 180 and 182, where the
                // non-raw read gave 180.5 and 182.25.
                Assert.Equal(new[] { 180, 182 }, data);
            }
            // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, so this assert
            // passes only if raw Int64 samples are parsed straight into long.
            using (QualeliaFileReader reader = Open(TestFiles.Plant.Replace("$PDA_typ:Real", "$PDA_typ:Int64").Replace("data:1.5\ndata:2.5", "data:9007199254740993\ndata:9223372036854775807")))
            {
                float timeBase, offset;
                object data;
                reader.RawMode = true;
                reader.Channels[1].QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new[] { 9007199254740993L, long.MaxValue }, data);
            }
        }

        [Fact]
        public void RawModeAndPreLoadSetBeforeOpenHoldForEachOpen()
        {
            string fileName = TestFiles.Write(TestFiles.Plant);
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                // Both options are set before the first Open and are asserted still to hold after
                // Close and a second Open.
                reader.RawMode = true;
                reader.PreLoad = true;
                reader.Open(fileName);
                reader.Close();
                reader.Open(fileName);
                Assert.Equal(ChannelTypeEnum.Int16, reader.Channels[0].ChannelType);
                // The file is rewritten after Open, but with PreLoad on the query still returns
                // 2.5, the sample read at Open.
                File.WriteAllText(fileName, TestFiles.Plant.Replace("data:2.5", "data:7.5"));
                float timeBase, offset;
                object data;
                reader.Channels[1].QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new[] { 1.5f, 2.5f }, data);
            }
        }

        [Fact]
        public void PreLoadKeepsTheSamplesOfOpen()
        {
            string fileName = TestFiles.Write(TestFiles.Plant);
            using (QualeliaFileReader reader = new QualeliaFileReader())
            {
                reader.Open(fileName);
                QualeliaChannelReader speed = reader.Channels[1];
                float timeBase, offset;
                object data;
                // Without PreLoad, the query reads the rewritten file and sees 7.5.
                File.WriteAllText(fileName, TestFiles.Plant.Replace("data:2.5", "data:7.5"));
                speed.QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new[] { 1.5f, 7.5f }, data);
                // Turning PreLoad on after Open brings back the samples as they stood at Open,
                // 2.5, even though the file now holds 7.5.
                reader.PreLoad = true;
                speed.QueryTimeBasedData(out timeBase, out offset, out data);
                Assert.Equal(new[] { 1.5f, 2.5f }, data);
            }
        }

        [Fact]
        public void MalformedSamplesAreRefused()
        {
            // "data:fast" breaks a sample of Speed, and ';' in place of '=' breaks the time=value
            // form of an NE sample. Open still succeeds here.
            using (QualeliaFileReader reader = Open(TestFiles.Plant.Replace("data:2.5", "data:fast").Replace("data:1.7=", "data:1.7;")))
            {
                float timeBase, offset;
                object data;
                double[] times;
                // Bad samples are refused only when their channel is queried.
                Assert.Throws<FormatException>(() => reader.Channels[1].QueryTimeBasedData(out timeBase, out offset, out data));
                Assert.Throws<FormatException>(() => reader.Channels[3].QueryNEData(out times, out data));
            }
            // Errors in the header structure are refused at Open: a data line before any
            // beginchannel, and a channel id that is not numeric.
            Assert.Throws<FormatException>(() => Open("QUALELIA 1\ndata:1\n"));
            Assert.Throws<FormatException>(() => Open("QUALELIA 1\nbeginchannel:1:x\n"));
        }

        [Fact]
        public void SplitterOpensTheChannelsOfAFile()
        {
            using (QualeliaFileSplitter splitter = new QualeliaFileSplitter())
            {
                // The second argument of TestFiles.Write is a password, so opening with "wrong" is
                // refused.
                Assert.Throws<UnauthorizedAccessException>(() => splitter.Open(TestFiles.Write(TestFiles.Plant, "pw"), "wrong"));
                splitter.Open(TestFiles.Write(TestFiles.Plant), null);
                // Assert.Throws matches the exact type, so a second Open without Close must throw
                // plain Exception. After Close, Open works again.
                Assert.Throws<Exception>(() => splitter.Open(TestFiles.Write(TestFiles.Plant), null));
                splitter.Close();
                splitter.Open(TestFiles.Write(TestFiles.Plant), null);
            }
        }
    }
}
