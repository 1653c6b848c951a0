/*
 * Sends shared data classes through SerializationHelper's object-to-XML and XML-to-object stream
 * methods and compares the fields that come back. It also checks that a document containing a DTD
 * is refused. These tests use no fixture and belong to no collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Solterex.Net.Shared.Data;
using Solterex.Net.Shared.Logic;
using Xunit;

namespace WelneVik.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void SharedDataClassesSurviveAnXmlRoundTrip()
        {
            var sent = new DateTime(2026, 12, 1, 9, 30, 0);
            // A fixed DateTime keeps the DateSent comparison exact after the round trip.
            var message = new MessageClientWrapper(7, "alice@solterex.test", "Alice", "bob@solterex.test", "Hi", "<p>Body</p>", sent, 1001, new List<uint> { 1, 2 });

            // The generic ClientRequestResult wrapper is round-tripped with the message nested
            // inside it, so both the outer flags and the inner fields are checked.
            var back = SerializationHelper.XmlStreamToObject<ClientRequestResult<MessageClientWrapper>>(
                SerializationHelper.ObjectToXmlToStream(new ClientRequestResult<MessageClientWrapper>(message, true, "ok")));
            var list = SerializationHelper.XmlStreamToObject<MessagesList>(SerializationHelper.ObjectToXmlToStream(new MessagesList(new List<long> { 5, 6 }, 300)));

            Assert.True(back.Success);
            Assert.Equal("ok", back.Message);
            Assert.Equal(7, back.Data.MessageID);
            Assert.Equal("<p>Body</p>", back.Data.Body);
            Assert.Equal(sent, back.Data.DateSent);
            Assert.Equal(1001, back.Data.RecipientID);
            Assert.Equal(new List<uint> { 1, 2 }, back.Data.AttachmentIDs);
            Assert.Equal(new List<long> { 5, 6 }, list.RecipientIds);
            Assert.Equal(300, list.TotalSize);
        }

        [Fact]
        public void ADocumentTypeDefinitionIsRefused()
        {
            // The DOCTYPE declares an internal entity that the IDs element uses.
            string xml = "<?xml version=\"1.0\"?><!DOCTYPE InboxIndex [<!ENTITY id \"5\">]><InboxIndex><IDs><long>&id;</long></IDs></InboxIndex>";
            // ThrowsAny also accepts any exception type derived from InvalidOperationException.
            Assert.ThrowsAny<InvalidOperationException>(() =>
                SerializationHelper.XmlStreamToObject<InboxIndex>(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
        }
    }
}
