/*
 * Carries one message's sender, recipient, subject, body, send time and attachment ids as plain
 * settable properties, and is marked serializable.
 */
using System;
using System.Collections.Generic;

namespace Solterex.Net.Shared.Data
{
    [Serializable]
    public class MessageClientWrapper
    {
        public int MessageID { get; set; }
        public string FromEmail { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime DateSent { get; set; }
        public string FromName { get; set; }
        public long RecipientID { get; set; }
        /// <summary>
        /// Stores the passed list reference rather than a copy, so null stays null and duplicate
        /// ids are kept.
        /// </summary>
        public List<uint> AttachmentIDs { get; set; }

        /// <summary>
        /// The parameter order puts fromName before to, which differs from the property order, so
        /// positional callers must follow this signature.
        /// </summary>
        public MessageClientWrapper(
            int messageID, 
            string fromEmail,
            string fromName,
            string to, 
            string subject, 
            string body,
            DateTime dateSent,
            long recipientID,
            List<uint> attachmentIDs
            
            )
        {
            FromEmail = fromEmail;
            FromName = fromName;
            To = to;
            Subject = subject;
            Body = body;
            DateSent = dateSent;
            RecipientID = recipientID;
            AttachmentIDs = attachmentIDs;
            MessageID = messageID;
            
        }
        /// <summary>
        /// Leaves strings and AttachmentIDs null, DateSent at DateTime.MinValue, and both ids at 0.
        /// </summary>
        public MessageClientWrapper()
        { }
    }
}
