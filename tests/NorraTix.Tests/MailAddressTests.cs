/*
 * Tests how MailAddress and MailAddressCollection turn header text into display name, address,
 * user and host, and how they write it back. The two Encode helpers route each object's Encode
 * through a StringWriter so its header form can be compared with ToString, which differs from it:
 * ToString leaves names unquoted and bare addresses unbracketed. Cases cover quoted and encoded
 * names, comments, groups, lists with mixed separators, and malformed input that either throws
 * MimeException or is cut short.
 */
using System.IO;
using NorraTix.Net.Mail;
using NorraTix.Net.Mime;
using Xunit;

namespace NorraTix.Tests {
    public class MailAddressTests {
        /// <summary>
        /// Encode writes to a TextWriter rather than returning text, so the helper collects the
        /// output in a StringWriter; the collection overload below does the same for a whole list.
        /// </summary>
        private static string Encode(MailAddress address) {
            var writer = new StringWriter();
            address.Encode(writer);
            return writer.ToString();
        }

        private static string Encode(MailAddressCollection list) {
            var writer = new StringWriter();
            list.Encode(writer);
            return writer.ToString();
        }

        [Fact]
        public void ParsesDisplayNameAndAddress() {
            var address = new MailAddress("John Smith <john@example.com>");
            Assert.Equal("john@example.com", address.Address);
            Assert.Equal("John Smith", address.DisplayName);
            Assert.Equal("john", address.User);
            Assert.Equal("example.com", address.Host);
            Assert.Equal("John Smith <john@example.com>", address.ToString());
            Assert.Equal("John Smith <john@example.com>", Encode(address));
        }

        [Fact]
        public void QuotedNameKeepsItsCommaAndIsQuotedAgain() {
            var address = new MailAddress("\"Smith, John\" <john@example.com>");
            Assert.Equal("Smith, John", address.DisplayName);
            Assert.Equal("john@example.com", address.Address);
            // Encode quotes the name again because its comma would otherwise read as a separator
            // between two addresses; the two-argument constructor in the next line takes the
            // address first and the display name second.
            Assert.Equal("\"Smith, John\" <john@example.com>", Encode(address));
            Assert.Equal("\"Doe, John\" <x@example.com>", Encode(new MailAddress("x@example.com", "Doe, John")));
        }

        [Fact]
        public void EncodedNamesAreDecodedAndWrittenAsEncodedWords() {
            // Two adjacent Q encoded-words join without the space between them.
            var q = new MailAddress("=?iso-8859-1?Q?J=F6rg?= =?iso-8859-1?Q?_M=FCller?= <j@x.org>");
            Assert.Equal("Jörg Müller", q.DisplayName);
            var b = new MailAddress("=?utf-8?B?SsO2cmcgTcO8bGxlcg==?= <j@x.org>");
            Assert.Equal("Jörg Müller", b.DisplayName);
            // A name built from a plain string with non-ASCII letters is written as one B
            // encoded-word in UTF-8, whatever charset the same name was read with above.
            Assert.Equal("=?utf-8?B?SsO2cmcgTcO8bGxlcg==?= <j@x.org>", Encode(new MailAddress("j@x.org", "Jörg Müller")));
            // An encoded-word next to a plain word keeps the space; an unknown charset stays raw.
            Assert.Equal("a plain", new MailAddress("=?utf-8?Q?a?= plain <a@b.c>").DisplayName);
            Assert.Equal("=?x-unknown?Q?abc?=", new MailAddress("=?x-unknown?Q?abc?= <a@b.c>").DisplayName);
            // Escaped quotes are unescaped when read and escaped again when written.
            var escaped = new MailAddress("\"A \\\"B\\\" C\" <a@b.c>");
            Assert.Equal("A \"B\" C", escaped.DisplayName);
            Assert.Equal("\"A \\\"B\\\" C\" <a@b.c>", Encode(escaped));
        }

        [Fact]
        public void CommentAndBareAddressForms() {
            var comment = new MailAddress("john@example.com (John Smith)");
            Assert.Equal("John Smith", comment.DisplayName);
            Assert.Equal("john@example.com", comment.Address);
            // Without a display name the address is bracketed by Encode but not by ToString.
            var bare = new MailAddress("john@example.com");
            Assert.Equal("john@example.com", bare.ToString());
            Assert.Equal("<john@example.com>", Encode(bare));
            // A first address before an angle address becomes the display name.
            var twice = new MailAddress("a@b <c@d>");
            Assert.Equal("c@d", twice.Address);
            Assert.Equal("a@b", twice.DisplayName);
            // The square brackets of an address literal are dropped from Address.
            Assert.Equal("user@127.0.0.1", new MailAddress("user@[127.0.0.1]").Address);
            // Nested comments and a source route.
            Assert.Equal("John (the) Boss", new MailAddress("a@b.c (John (the) Boss)").DisplayName);
            Assert.Equal("user@example.com", new MailAddress("<@route.example:user@example.com>").Address);
        }

        [Fact]
        public void ListOfSeveralAddresses() {
            // Commas and semicolons both separate entries, and the empty entries left by the
            // trailing ',,' are skipped, so three addresses remain.
            var list = new MailAddressCollection("a@b.c, \"X, Y\" <x@y.z>; Z <z@z.z>,,");
            Assert.Equal(3, list.Count);
            Assert.Equal("a@b.c", list[0].Address);
            Assert.Equal("X, Y", list[1].DisplayName);
            Assert.Equal("z@z.z", list[2].Address);
            // ToString joins entries with ', ' and prints names unquoted; Encode, below, quotes
            // the name holding a comma and brackets the bare first address.
            Assert.Equal("a@b.c, X, Y <x@y.z>, Z <z@z.z>", list.ToString());
            Assert.Equal("<a@b.c>, \"X, Y\" <x@y.z>, Z <z@z.z>", Encode(list));
        }

        [Fact]
        public void GroupsGiveTheirMembersOrTheEmptyGroup() {
            // The members of a group come out as ordinary entries, in their order.
            var members = new MailAddressCollection("Team: a@b.c, d@e.f;");
            Assert.Equal(new[] { "a@b.c", "d@e.f" }, new[] { members[0].Address, members[1].Address });
            // A group with no members is kept as one entry whose Address is the whole group text,
            // and Encode writes that text back unchanged.
            var empty = new MailAddressCollection("Undisclosed recipients:;");
            Assert.Single(empty);
            Assert.Equal("Undisclosed recipients:;", empty[0].Address);
            Assert.Equal("Undisclosed recipients:;", Encode(empty));
            // Given a group name ending in ':' and an empty display name, ToString closes the
            // group with ';'.
            var group = new MailAddress("Team:", "");
            Assert.Equal("Team:;", group.ToString());
        }

        [Fact]
        public void MalformedAddressesAreRefusedOrCutShort() {
            // A missing closing bracket is a header parser error.
            Assert.Throws<MimeException>(() => new MailAddressCollection("Ann <ann@example.com"));
            // An unclosed bracket around a domain literal is refused the same way.
            Assert.Throws<MimeException>(() => new MailAddress("user@[1.2.3.4"));
            // An address without a domain keeps only the local part.
            var cut = new MailAddress("john@");
            Assert.Equal("john", cut.Address);
            Assert.Equal("", cut.Host);
            // Unlike a non-empty bare address, an empty one is bracketed by ToString, giving '<>'.
            Assert.Equal("<>", new MailAddress("").ToString());
        }
    }
}
