/*
 * Checks ImapMessageIdSet: sequence numbers and ranges outside the allowed bounds, merging into
 * ranges where Count is the number of ranges, the ban on mixing unique ids with sequence numbers,
 * and the format and single-UIDVALIDITY rule of unique ids.
 */
using System;
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests.Imap {
    public class ImapMessageIdSetTests {
        // A unique id is the base64 of 0, UIDVALIDITY and UID (big-endian), with the leading 'A's trimmed.
        private static string Uid(uint validity, uint id) {
            // Nine bytes give exactly twelve base64 characters with no padding, and the zero lead
            // byte plus any zero high bytes become leading 'A's; Uid(9, 2) encodes as AAAAAAkAAAAC
            // and trims to kAAAAC.
            byte[] b = { 0, (byte)(validity >> 24), (byte)(validity >> 16), (byte)(validity >> 8), (byte)validity,
                         (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
            return Convert.ToBase64String(b).TrimStart('A');
        }

        [Fact]
        public void SequenceNumbersOutsideOneToMaxAreRefused() {
            var set = new ImapMessageIdSet();
            Assert.Equal("sequenceNumber", Assert.Throws<ArgumentOutOfRangeException>(() => set.Add(0)).ParamName);
            Assert.Throws<ArgumentOutOfRangeException>(() => set.Add(int.MaxValue));
            Assert.Throws<ArgumentOutOfRangeException>(() => new ImapMessageIdSet(4, 0));
            Assert.Equal("from", Assert.Throws<ArgumentOutOfRangeException>(() => set.Add(0, 5)).ParamName);
            Assert.Equal("to", Assert.Throws<ArgumentOutOfRangeException>(() => set.Add(2, 0)).ParamName);
            Assert.Equal("to", Assert.Throws<ArgumentException>(() => set.Add(5, 3)).ParamName);
            // Every refused call left the set empty.
            Assert.Equal(0, set.Count);
        }

        [Fact]
        public void AdjacentAndOverlappingNumbersMergeIntoOneRange() {
            var set = new ImapMessageIdSet(7, 3, 5);
            // 3, 5 and 7 are not adjacent, so they stay three ranges.
            Assert.Equal(3, set.Count);
            // 4 joins 3 and 5 into 3 to 5, then 6 bridges to 7, leaving one range 3 to 7.
            set.Add(4);
            set.Add(6);
            Assert.Equal(1, set.Count);
            // 20 to 30 and 25 to 40 merge into 20 to 40; 9 is not adjacent to 7, so the ranges
            // become 3 to 7, 9 and 20 to 40.
            set.Add(20, 30);
            set.Add(25, 40);
            set.Add(9);
            Assert.Equal(3, set.Count);
            // 8 fills the gap between 7 and 9, leaving 3 to 9 and 20 to 40.
            set.Add(8);
            Assert.Equal(2, set.Count);
        }

        [Fact]
        public void UniqueIdsAndSequenceNumbersCannotBeCombined() {
            var bySequence = new ImapMessageIdSet(1);
            Assert.Throws<InvalidOperationException>(() => bySequence.Add(Uid(9, 1)));
            var byUid = new ImapMessageIdSet(Uid(9, 1));
            Assert.Throws<InvalidOperationException>(() => byUid.Add(2));
            Assert.Throws<InvalidOperationException>(() => byUid.Add(2, 4));
        }

        [Fact]
        public void MalformedOrForeignUniqueIdsAreRefused() {
            var set = new ImapMessageIdSet();
            Assert.Throws<ArgumentNullException>(() => set.Add((string)null));
            Assert.Throws<ArgumentException>(() => set.Add(""));
            Assert.Throws<ArgumentException>(() => set.Add("@@@"));
            Assert.Throws<ArgumentException>(() => set.Add("ABCDEFGHIJKLM"));   // longer than 12 characters
            Assert.Throws<ArgumentException>(() => set.Add(Uid(9, 0)));         // UID 0 does not exist
            set.Add(Uid(9, 2));
            set.Add(Uid(9, 3));
            // UIDs 2 and 3 under the same UIDVALIDITY merge into one range.
            Assert.Equal(1, set.Count);
            // Another UIDVALIDITY means another folder.
            Assert.Throws<ArgumentException>(() => set.Add(Uid(10, 4)));
            Assert.Throws<ArgumentException>(() => new ImapMessageIdSet(Uid(9, 1), Uid(10, 1)));
        }
    }
}
