/*
 * Serializable data holders for messages, their recipients' display and bounce status, and lists
 * of message IDs or messages with a total size. Each class keeps its values in private fields
 * behind plain get/set properties and has a parameterless constructor, which XmlSerializer needs
 * to create instances. Nesting runs from MessageRecipientStatusList to MessageRecipientStatus to
 * its Recipients list of RecipientStatus, and from MessagesListEx to MessageClientWrapperEx. The
 * only behaviour beyond storing values is that MessageRecipientStatus creates its Recipients list
 * the first time it is read.
 */
using System;
using System.Collections.Generic;

namespace Solterex.Net.Shared.Data
{
    /// <summary>
    /// Holds a list of IDs by reference, so the caller and this object share one list and changes
    /// made through either are seen by both; a null list stays null.
    /// </summary>
    [Serializable]
    public class InboxIndex
    {
        private List<long> _ids;

        public List<long> IDs
        {
            get
            {
                return _ids;
            }
            set
            {
                _ids = value;
            }
        }

        /// <summary>
        /// Leaves IDs null; code that reads an instance built this way, or one deserialized without
        /// an IDs element, must check for null before iterating.
        /// </summary>
        public InboxIndex()
        { }

        public InboxIndex(List<long> IDs)
        {
            this.IDs = IDs;
        }
    }

    /// <summary>
    /// Adds an attachment list to the inherited message data; everything else is stored by the base
    /// class.
    /// </summary>
    [Serializable]
    public class MessageClientWrapperEx : MessageClientWrapper
    {
        private List<AttachmentItem> _attachments;

        public List<AttachmentItem> Attachments
        {
            get
            {
                return _attachments;
            }
            set
            {
                _attachments = value;
            }
        }

        #region constructor

        /// <summary>
        /// The first nine arguments go to the base constructor unchanged and in the same order, and
        /// only attachments is kept here, so attachmentIDs and attachments are held separately and
        /// nothing here matches one to the other.
        /// </summary>
        public MessageClientWrapperEx(int messageID, string fromEmail, string fromName,
            string to, string subject, string body, DateTime dateSent, long recipientID,
            List<uint> attachmentIDs, List<AttachmentItem> attachments)
            : base(messageID, fromEmail, fromName, to, subject,
                body, dateSent, recipientID, attachmentIDs)
        {
            _attachments = attachments;
        }

        /// <summary>
        /// Leaves Attachments null and relies on the base class having an accessible parameterless
        /// constructor, which C# calls implicitly here.
        /// </summary>
        public MessageClientWrapperEx() { }
        
        #endregion
    }

    /// <summary>
    /// Container for status rows; Statuses is null until assigned, since the constructor creates
    /// nothing.
    /// </summary>
    [Serializable]
    public class MessageRecipientStatusList
    {
        private List<MessageRecipientStatus> _statuses;

        public List<MessageRecipientStatus> Statuses
        {
            get
            {
                return _statuses;
            }
            set
            {
                _statuses = value;
            }
        }

        public MessageRecipientStatusList()
        { }
    }
    
    /// <summary>
    /// One message with its sender, subject and date data plus the per-recipient status rows in
    /// Recipients. If it is written with XmlSerializer, the lower-case property names become the
    /// element names, so renaming a property changes the XML.
    /// </summary>
    [Serializable]
    public class MessageRecipientStatus
    {
        private List<RecipientStatus> _recipients;
     
        private Int32 _msgId;
        private Boolean _msgDeleted;
        private String _senderEmail;
        private String _senderName;
        private String _recpEmail;
        /// <summary>
        /// Nullable so a row can carry no date at all; m_dateStr and UTCTimeStr are separate text
        /// fields, and none of the three is derived from another in this class.
        /// </summary>
        private DateTime? _mDate;
        private String _subject;
        private String _recps;
        private Int32 _RecipientsStatus;
        private String _UTCTimeStr;

        // Formated datetime
        private String _mDateStr;

        public Int32 msg_id
        {
            get { return _msgId; }
            set { _msgId = value; }
        }
        public Boolean msg_deleted
        {
            get { return _msgDeleted; }
            set { _msgDeleted = value; }
        }
        public String sender_email
        {
            get { return _senderEmail; }
            set { _senderEmail = value; }
        }
        public String sender_name
        {
            get { return _senderName; }
            set { _senderName = value; }
        }
        public String recp_email
        {
            get { return _recpEmail; }
            set { _recpEmail = value; }
        }
        public DateTime? m_date
        {
            get { return _mDate; }
            set { _mDate = value; }
        }
        public String subject
        {
            get { return _subject; }
            set { _subject = value; }
        }
        public String recps
        {
            get { return _recps; }
            set { _recps = value; }
        }
        public Int32 RecipientsStatus
        {
            get { return _RecipientsStatus; }
            set { _RecipientsStatus = value; }
        }
        public String UTCTimeStr
        {
            get { return _UTCTimeStr; }
            set { _UTCTimeStr = value; }
        }
        public String m_dateStr
        {
            get { return _mDateStr; }
            set { _mDateStr = value; }
        }

        /// <summary>
        /// Getter-only and lazily created, so it never returns null and callers add rows through
        /// Recipients.Add. XmlSerializer can still fill a read-only collection property by adding
        /// items to the list the getter returns.
        /// </summary>
        public List<RecipientStatus> Recipients
        {
            get
            {
                if (_recipients == null)
                {
                    _recipients = new List<RecipientStatus>();
                }

                return _recipients;
            }
        }

        public MessageRecipientStatus()
        { }

        /// <summary>
        /// Sets every value except Recipients, which starts empty on first read. The parameter
        /// order differs from the field order: utcTimeStr and mDateStr come before
        /// RecipientsStatus, so positional calls must follow this signature.
        /// </summary>
        public MessageRecipientStatus(Int32 msgId, Boolean msgDeleted, String senderEmail, String senderName, String recpEmail
            , DateTime? mDate, String subject, String recps, String utcTimeStr, String mDateStr, Int32 RecipientsStatus)
        {
            msg_id = msgId;
            msg_deleted = msgDeleted;
            sender_email = senderEmail;
            sender_name = senderName;
            recp_email = recpEmail;
            m_date = mDate;
            this.subject = subject;
            this.recps = recps;
            UTCTimeStr = utcTimeStr;
            m_dateStr = mDateStr;
            this.RecipientsStatus = RecipientsStatus;
        }
    }
    
    /// <summary>
    /// Status of one recipient of a message: whether and when it was displayed and to which
    /// address, deletion by the recipient, notification time and bounce details. Nothing links
    /// msg_id to a parent MessageRecipientStatus.msg_id, so keeping the two consistent is up to
    /// whoever fills them.
    /// </summary>
    [Serializable]
    public class RecipientStatus
    {
        private Int64 _id;
        private String _email;
        private Boolean _msgDisplayed;
        private String _msgDisplayedToIp;
        private String _guid;
        private DateTime? _msgDisplayedTime;
        private Boolean _deletedbyrecipient;
        private Int32 _msgId;
        private DateTime? _notificationSentDateTime;
        private Boolean _bounceBack;
        /// <summary>
        /// Kept as text while the display and notification times are DateTime?, and no parsing or
        /// formatting happens here.
        /// </summary>
        private String _bounceBackDateTime;
        private String _bounceBackReason;
        
        public Int64 id
        {
            get { return _id; }
            set { _id = value; }
        }
        public String email
        {
            get { return _email; }
            set { _email = value; }
        }
        public Boolean msg_displayed
        {
            get { return _msgDisplayed; }
            set { _msgDisplayed = value; }
        }
        public String msg_displayed_to_ip
        {
            get { return _msgDisplayedToIp; }
            set { _msgDisplayedToIp = value; }
        }
        public String guid
        {
            get { return _guid; }
            set { _guid = value; }
        }
        public DateTime? msg_displayed_time
        {
            get { return _msgDisplayedTime; }
            set { _msgDisplayedTime = value; }
        }
        public Boolean deletedbyrecipient
        {
            get { return _deletedbyrecipient; }
            set { _deletedbyrecipient = value; }
        }
        public Int32 msg_id
        {
            get { return _msgId; }
            set { _msgId = value; }
        }
        public DateTime? notification_sent_date_time
        {
            get { return _notificationSentDateTime; }
            set { _notificationSentDateTime = value; }
        }
        public Boolean bounce_back
        {
            get { return _bounceBack; }
            set { _bounceBack = value; }
        }
        public String bounce_back_date_time
        {
            get { return _bounceBackDateTime; }
            set { _bounceBackDateTime = value; }
        }
        public String bounce_back_reason
        {
            get { return _bounceBackReason; }
            set { _bounceBackReason = value; }
        }
     
        public RecipientStatus()
        { }

        /// <summary>
        /// Assigns all twelve values in parameter order with no checks, so null strings and null
        /// dates are stored as given.
        /// </summary>
        public RecipientStatus(Int64 id, String email, Boolean msgDisplayed, String msgDisplayedToIp,
            String guid, DateTime? msgDisplayedTime, Boolean deletedbyrecipient, Int32 msgId, DateTime? notificationSentDateTime,
            Boolean bounceBack, String bounceBackDateTime, String bounceBackReason)
        {
            this.id = id;
            this.email = email;
            msg_displayed = msgDisplayed;
            msg_displayed_to_ip = msgDisplayedToIp;
            this.guid = guid;
            msg_displayed_time = msgDisplayedTime;
            this.deletedbyrecipient = deletedbyrecipient;
            msg_id = msgId;
            notification_sent_date_time = notificationSentDateTime;
            bounce_back = bounceBack;
            bounce_back_date_time = bounceBackDateTime;
            bounce_back_reason = bounceBackReason;
        }
    }
    
    /// <summary>
    /// TotalSize is set on its own and is not computed from RecipientIds.Count, so the two can
    /// differ.
    /// </summary>
    [Serializable]
    public class MessagesList
    {
        private List<long> _recipientIds;
        private long _totalSize;

        public List<long> RecipientIds
        {
            get
            {
                return _recipientIds;
            }
            set
            {
                _recipientIds = value;
            }
        }

        public long TotalSize
        {
            get
            {
                return _totalSize;
            }
            set
            {
                _totalSize = value;
            }
        }

        public MessagesList(List<long> recipientIds, long totalSize)
        {
            RecipientIds = recipientIds;
            TotalSize = totalSize;
        }

        public MessagesList()
        { }
    }

    /// <summary>
    /// Like MessagesList but carries full message objects instead of IDs; TotalSize again is
    /// independent of the list's count.
    /// </summary>
    [Serializable]
    public class MessagesListEx
    {
        private long _totalSize;
        private List<MessageClientWrapperEx> _messages;

        public long TotalSize
        {
            get
            {
                return _totalSize;
            }
            set
            {
                _totalSize = value;
            }
        }

        public List<MessageClientWrapperEx> Messages
        {
            get { return _messages; }
            set { _messages = value; }

        }

        /// <summary>
        /// Messages stays null with this constructor, so readers must test it before iterating.
        /// </summary>
        public MessagesListEx(long totalSize) //Only TotalSize property
        {
            TotalSize = totalSize;
        }

        public MessagesListEx(long totalSize, List<MessageClientWrapperEx> messages) //All properties
        {
            TotalSize = totalSize;
            Messages = messages;
        }

        public MessagesListEx()
        { }
    }
}
