/*
 * Checks how ChannelID parses and prints its text and how it compares, hashes and sorts. In the
 * text form "module:number:sub", a '.' in place of the first ':' sets DigitalSort and a '.' in
 * place of the second sets Digital. Ids are compared through Equals, ==, !=, CompareTo, List.Sort
 * and a HashSet.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace qualelia.nordaVo.Tests
{
    public class ChannelIDTests
    {
        [Fact]
        public void ParseGivesTheFieldsAndToStringGivesTheTextBack()
        {
            ChannelID id = ChannelID.Parse("3:12:1");
            // Putting the six fields in one object array checks them all with a single assert:
            // module 3, number 12, sub-channel 1, no dot in either place, and marked as a
            // sub-channel.
            Assert.Equal(new object[] { 3, 12, 1, false, false, true }, new object[] { id.ModuleNumber, id.NumberInModule, id.SubChannelNumber, id.DigitalSort, id.Digital, id.IsSubChannel });
            Assert.Equal("3:12:1", id.ToString());

            ChannelID sorted = ChannelID.Parse("3.12:1");
            Assert.True(sorted.DigitalSort);
            Assert.False(sorted.Digital);
            Assert.Equal("3.12:1", sorted.ToString());

            ChannelID digital = ChannelID.Parse("3:12.1");
            Assert.True(digital.Digital);
            Assert.Equal("3:12.1", digital.ToString());

            // Two-part text is accepted. It parses as sub-channel 0 with IsSubChannel true, so
            // ToString gives "3:12:0" and not the input text.
            ChannelID twoParts = ChannelID.Parse("3:12");
            Assert.Equal(new object[] { 3, 12, 0, true }, new object[] { twoParts.ModuleNumber, twoParts.NumberInModule, twoParts.SubChannelNumber, twoParts.IsSubChannel });
            Assert.Equal("3:12:0", twoParts.ToString());
        }

        [Fact]
        public void ParsedIdsCompareEqualAndSortByModuleSortNumberAndDigital()
        {
            Assert.True(ChannelID.Parse("2:5:1") == ChannelID.Parse("2:5:1"));
            Assert.Equal(0, ChannelID.Parse("2:5:1").CompareTo(ChannelID.Parse("2:5:1")));

            List<ChannelID> ids = new List<ChannelID>();
            foreach (string s in new[] { "3.0:0", "2:5.1", "2:5:1", "3:9:0", "2:5:1", "1:7:0" })
                ids.Add(ChannelID.Parse(s));
            // The expected order puts "3:9:0" before "3.0:0", so DigitalSort outranks the channel
            // number within a module. "2:5:1" before "2:5.1" puts Digital after the number. The
            // two duplicate "2:5:1" ids stay next to each other.
            ids.Sort();
            Assert.Equal("1:7:0 2:5:1 2:5:1 2:5.1 3:9:0 3.0:0", string.Join(" ", ids));
        }

        [Fact]
        public void IdsThatAreEqualHashAndCompareEqual()
        {
            ChannelID avg = ChannelID.Parse("1:1:0");
            // This id is built with a trailing "max" text and still equals the parsed avg, both
            // here and in the HashSet lookup below, so that text counts for neither equality nor
            // hashing.
            ChannelID max = new ChannelID(1, 1, false, 0, false, "max");
            ChannelID plain = new ChannelID(4, 7, true);
            // plainSorted differs from plain only in DigitalSort and IsSubChannel, and the two
            // still compare equal.
            ChannelID plainSorted = new ChannelID(4, 7, true) { DigitalSort = true, IsSubChannel = false };
            ChannelID expression = new ChannelID(3);
            Assert.True(avg.Equals(max) && avg == max && !(avg != max));
            Assert.True(plain.Equals(plainSorted) && plain == plainSorted);
            HashSet<ChannelID> ids = new HashSet<ChannelID> { avg, plain, expression };
            Assert.Contains(max, ids);
            Assert.Contains(plainSorted, ids);
            // The id found here has ExpressionNumber 3 and ModuleNumber 9, yet it matches new
            // ChannelID(3), so ModuleNumber does not count in its equality or hash.
            Assert.Contains(new ChannelID(4) { ExpressionNumber = 3, ModuleNumber = 9 }, ids);
            // A different sub-channel makes the ids unequal, and == with null on the right gives
            // false rather than throwing.
            Assert.False(avg == ChannelID.Parse("1:1:1") || avg == null);
        }

        [Fact]
        public void PlainChannelIdHasNoSubChannel()
        {
            ChannelID id = new ChannelID(4, 7, true);
            // The three-argument constructor sets SubChannelNumber to -1, and ToString then prints
            // only two numbers, joined by '.' when the last argument is true.
            Assert.Equal(-1, id.SubChannelNumber);
            Assert.False(id.IsSubChannel);
            Assert.Equal("4.7", id.ToString());
            Assert.Equal(-1, new ChannelID(4, 7, false, "max").SubChannelNumber);
        }

        [Fact]
        public void ParseRefusesMalformedText()
        {
            // "3:12" parses, but a lone number, a trailing ':', an empty string and non-digits all
            // throw FormatException.
            foreach (string s in new[] { "", "x", "3:", "3:12:", "3", "3:1x" })
                Assert.Throws<FormatException>(() => ChannelID.Parse(s));
            // For null, Parse throws ArgumentNullException, while TryParse returns false.
            Assert.Throws<ArgumentNullException>(() => ChannelID.Parse(null));
            ChannelID result = null;
            Assert.False(ChannelID.TryParse(null, ref result));
        }
    }
}
