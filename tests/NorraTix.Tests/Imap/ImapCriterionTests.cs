/*
 * Checks the argument rules of the ImapCriterion factories and operators: dates, sizes, text
 * terms, header names and null operands, identified by exception type and, where asserted,
 * ParamName.
 */
using System;
using NorraTix.Net.Mail;
using Xunit;

namespace NorraTix.Tests.Imap {
    public class ImapCriterionTests {
        [Fact]
        public void DateRangesRefuseReversedBoundsAndDatesBefore1970() {
            // At 08:00, so day.AddHours(10) is 18:00 of the same day.
            var day = new DateTime(2024, 5, 10, 8, 0, 0);
            // A range ending the day before it starts is blamed on since.
            Assert.Equal("since", Assert.Throws<ArgumentException>(() => ImapCriterion.ArrivedBetween(day, day.AddDays(-1))).ParamName);
            Assert.Equal("since", Assert.Throws<ArgumentException>(() => ImapCriterion.SentBetween(day, day.AddDays(-1))).ParamName);
            // Only the day counts, so a later time on the same day is not a reversed range.
            Assert.NotNull(ImapCriterion.ArrivedBetween(day.AddHours(10), day));
            Assert.NotNull(ImapCriterion.SentBetween(day.AddHours(10), day));

            // One day before 1970-01-01, so it falls below the lower limit.
            var old = new DateTime(1969, 12, 31);
            Assert.Throws<ArgumentOutOfRangeException>(() => ImapCriterion.ArrivedOn(old));
            Assert.Throws<ArgumentOutOfRangeException>(() => ImapCriterion.SentOn(old));
            // In a range, the too-early start is reported as since, the same name as for a
            // reversed range.
            Assert.Equal("since", Assert.Throws<ArgumentOutOfRangeException>(() => ImapCriterion.ArrivedBetween(old, day)).ParamName);
        }

        [Fact]
        public void SizeRangeRefusesNegativeAndReversedBounds() {
            Assert.Equal("min", Assert.Throws<ArgumentOutOfRangeException>(() => ImapCriterion.SizeBetween(-1, 10)).ParamName);
            Assert.Equal("max", Assert.Throws<ArgumentOutOfRangeException>(() => ImapCriterion.SizeBetween(0, -1)).ParamName);
            Assert.Equal("min", Assert.Throws<ArgumentException>(() => ImapCriterion.SizeBetween(11, 10)).ParamName);
            // Equal bounds form a valid one-value range.
            Assert.NotNull(ImapCriterion.SizeBetween(10, 10));
        }

        [Fact]
        public void TextCriteriaRefuseNullAndEmptyTerms() {
            // Method groups let one loop check all eleven text factories against the same rules.
            Func<string, ImapCriterion>[] factories = {
                ImapCriterion.From, ImapCriterion.To, ImapCriterion.Cc, ImapCriterion.Bcc,
                ImapCriterion.NotFrom, ImapCriterion.NotTo, ImapCriterion.NotCc, ImapCriterion.NotBcc,
                ImapCriterion.SubjectHas, ImapCriterion.BodyContains, ImapCriterion.BodyOrHeadersContains,
            };
            foreach (var factory in factories) {
                Assert.Throws<ArgumentNullException>(() => factory(null));
                Assert.Throws<ArgumentException>(() => factory(""));
            }
        }

        [Fact]
        public void HeaderNamesAreLimitedToLettersDigitsAndHyphens() {
            // A space makes the name invalid, reported under headerName.
            Assert.Equal("headerName", Assert.Throws<ArgumentException>(() => ImapCriterion.HeaderContains("X Mailer", "a")).ParamName);
            // The colon of a header line is refused too, so names are passed bare.
            Assert.Throws<ArgumentException>(() => ImapCriterion.HeaderContains("Subject:", "a"));
            Assert.Throws<ArgumentNullException>(() => ImapCriterion.HeaderContains("X-Spam-2", null));
            Assert.NotNull(ImapCriterion.HeaderContains("X-Spam-2", "yes"));
        }

        [Fact]
        public void OperatorsDropNullOperandsAndRefuseTwoNulls() {
            ImapCriterion a = ImapCriterion.From("a@example.com");
            ImapCriterion none = null;
            // A null operand makes the operator return the other operand itself, not a copy, for
            // or, and and plus alike.
            Assert.Same(a, a | none);
            Assert.Same(a, none & a);
            Assert.Same(a, a + none);
            Assert.Throws<ArgumentException>(() => none | none);
            Assert.Throws<ArgumentException>(() => none & none);
            // With two real operands a new criterion is built.
            Assert.NotSame(a, a | ImapCriterion.Deleted);
        }
    }
}
