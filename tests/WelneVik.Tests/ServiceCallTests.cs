/*
 * Calls service operations directly, without any dialog. Each call is made once with good and once
 * with bad credentials, and the test checks both the boolean result and the reply text returned
 * through the ref argument.
 */
using WelneVik.Impl;
using Xunit;

namespace WelneVik.Tests
{
    [Collection("Outlook")]
    public class ServiceCallTests
    {
        /// <summary>
        /// The fixture is accepted but unused. Taking it places this class in the Outlook
        /// collection, so the fixture exists and these calls never run alongside SendTests.
        /// </summary>
        public ServiceCallTests(OutlookFixture outlook)
        {
        }

        [Fact]
        public void CallsThatNoScreenUsesAnswerGoodAndBadCredentials()
        {
            string status = null, message = null;
            Assert.True(SolterexUtility.ValidateInboxPassphrase("pete@solterex.test", "petepass", "petephrase", ref status, ref message));
            Assert.Equal("Inbox credentials test success.", message);
            Assert.False(SolterexUtility.ValidateInboxPassphrase("pete@solterex.test", "petepass", "guess", ref status, ref message));
            // On failure the message is the raw reply, starting with "ERROR" and a CRLF.
            Assert.Equal("ERROR\r\nWrong inbox passphrase.", message);

            Assert.True(InboxLogic.Instance.EnableMessaging("pete@solterex.test", "petepass", "petephrase", ref message));
            Assert.Equal("Messaging enabled.", message);
            Assert.False(InboxLogic.Instance.EnableMessaging("pete@solterex.test", "wrong", "petephrase", ref message));
            Assert.Equal("Invalid username or password.", message);

            // Enables messaging at profile version 1 with only the account credentials, and no
            // inbox passphrase is passed.
            Assert.True(SolterexUtility.EnableMessagingProfile1("pete@solterex.test", "petepass", ref message));
            Assert.Equal("Messaging enabled (Profile version 1).", message);
            Assert.False(SolterexUtility.EnableMessagingProfile1("pete@solterex.test", "wrong", ref message));

            string data = null;
            // The body contains an ampersand, and the reply still confirms that the request was
            // sent.
            Assert.True(SendRequestLogic.SendRequest("carol@elsewhere.test", "Please install Solterex & reply", true, OutlookFixture.Alice, "alicepass", ref data));
            Assert.Equal("Info request sent to carol@elsewhere.test.", data);
            // A wrong password returns false and puts the error text into data.
            Assert.False(SendRequestLogic.SendRequest("carol@elsewhere.test", "Hi", true, OutlookFixture.Alice, "wrong", ref data));
            Assert.Equal("Invalid username or password.", data);
        }
    }
}
