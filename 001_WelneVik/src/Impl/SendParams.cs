/*
 * Carries what one protected send needs from the thread that prepares it to the upload thread:
 * message content, account credentials, the progress dialog and a wait handle. The constructor
 * sets everything once; Canceled is read live from the dialog.
 */
using System.Configuration;
using System.Threading;
using WelneVik.GUI;

namespace WelneVik.Impl
{
    /// <summary>
    /// What processSendEx hands to the upload thread (SolterexUtility.SendUsingSolterex).
    /// </summary>
    public class SendParams
    {
        /// <summary>
        /// Base address of the Solterex service, ending in "/": the appSettings key SolterexHost,
        /// else the live service.
        /// </summary>
        public static readonly string HOST = ConfigurationManager.AppSettings["SolterexHost"] ?? "https://securemail.example/";

        /// <summary>
        /// The one public field; unlike the private-set properties, it can be reassigned after
        /// construction.
        /// </summary>
        public string[] files;

        public SendParams(string senderName, string recipientEmailAddress, string passphrase, string message, string key,
            string subject, string[] files, string accountUsername, string accountPassword,
            SolterexProgress progressListener, ManualResetEvent signal, bool returnRecpt, bool invite)
        {
            SenderName = senderName;
            RecipientEmailAddress = recipientEmailAddress;
            Passphrase = passphrase;
            Message = message;
            Key = key;
            Subject = subject;
            this.files = files;
            AccountUsername = accountUsername;
            AccountPassword = accountPassword;
            ProgressListener = progressListener;
            Signal = signal;
            ReturnRecpt = returnRecpt;
            Invite = invite;
        }

        public string SenderName { get; private set; }
        public string RecipientEmailAddress { get; private set; }
        public string Passphrase { get; private set; }
        public string Message { get; private set; }
        public string Key { get; private set; }
        public string Subject { get; private set; }
        public string AccountUsername { get; private set; }
        public string AccountPassword { get; private set; }
        /// <summary>
        /// Reports go through SolterexProgress, whose methods marshal to the UI thread, so the
        /// upload thread can call them directly.
        /// </summary>
        public SolterexProgress ProgressListener { get; private set; }
        public ManualResetEvent Signal { get; private set; }
        public bool ReturnRecpt { get; private set; }
        public bool Invite { get; private set; }

        /// <summary>
        /// Reads the dialog's flag on every call, so a Cancel click made after construction is
        /// seen; a null ProgressListener makes it throw.
        /// </summary>
        public bool Canceled
        {
            get { return ProgressListener.Canceled; }
        }
    }
}
