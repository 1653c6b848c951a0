// Stand-in for Redemption (namespaces Redemption and Interop.Redemption): RDO sessions, stores,
// folders, messages and address entries, and SafeMailItem, as views over the message model of
// MapiModel.cs that the Outlook stand-in shares.
using System;
using System.Linq;
using Interop.Redemption;
using OfficeStandIn;

namespace Redemption
{
    public static class RedemptionLoader
    {
        public static RDOSession new_RDOSession()
        {
            return new RDOSession();
        }

        public static SafeMailItem new_SafeMailItem()
        {
            return new SafeMailItem();
        }
    }
}

namespace Interop.Redemption
{
    public enum rdoDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6 }

    public class RDOSession : ComObject
    {
        internal MapiSession Mapi { get { return (MapiSession)MAPIOBJECT; } }

        /// <summary>Outlook's own session, handed over from NameSpace.MAPIOBJECT.</summary>
        public object MAPIOBJECT { get; set; }

        /// <summary>Logs on to the profile that the running Outlook uses.</summary>
        public void Logon(object profileName = null, object password = null, object showDialog = null,
            object newSession = null, object parentWindowHandle = null, object noMail = null)
        {
            // Every argument is ignored and the session is always MapiSession.Current, whereas
            // Redemption's Logon opens the profile named by profileName.
            MAPIOBJECT = MapiSession.Current;
        }

        public RDOAddressBook AddressBook { get { return new RDOAddressBook(); } }

        public RDOFolder GetFolderFromID(string entryIDFolder, object entryIDStore = null, object flags = null)
        {
            return new RDOFolder2(Mapi, Mapi.FindFolder(entryIDFolder));
        }

        public RDOMail GetMessageFromID(string entryIDMessage, object entryIDStore = null, object flags = null)
        {
            return new RDOMail(Mapi.FindMessage(entryIDMessage));
        }

        public RDOStore GetStoreFromID(string storeID, object flags = null)
        {
            return new RDOStore(Mapi, Mapi.Stores.First(s => s.StoreID == storeID));
        }

        public RDOAddressEntry GetAddressEntryFromID(string entryID, object flags = null)
        {
            return AddressBook.GetAddressEntryFromID(entryID);
        }
    }

    public class RDOAddressBook : ComObject
    {
        public string CreateOneOffEntryID(string name, string addressType, string address, bool sendRichInfo, bool unicode)
        {
            // addressType, sendRichInfo and unicode are ignored here and only name and address
            // reach the ID, whereas a MAPI one-off entry ID from Redemption also carries the
            // address type and the rich-text and Unicode flags.
            return MapiSession.OneOffEntryID(name, address);
        }

        public RDOAddressEntry GetAddressEntryFromID(string entryID, object flags = null)
        {
            return new RDOAddressEntry(MapiSession.AddressEntry(entryID));
        }
    }

    public class RDOAddressEntry : ComObject
    {
        internal readonly MapiRecipient Entry;

        internal RDOAddressEntry(MapiRecipient entry)
        {
            Entry = entry;
        }

        public string Name { get { return Entry.Name; } }
        public string SMTPAddress { get { return Entry.Address; } }
    }

    public class RDOStore : ComObject
    {
        private readonly MapiSession mapi;
        private readonly MapiStore store;

        internal RDOStore(MapiSession mapi, MapiStore store)
        {
            this.mapi = mapi;
            this.store = store;
        }

        public string Name { get { return store.Name; } set { store.Name = value; } }

        public RDOFolder IPMRootFolder { get { return new RDOFolder2(mapi, store.Root); } }

        public void Save()
        {
            store.Save();
        }
    }

    public class RDOFolder : ComObject
    {
        internal readonly MapiSession Mapi;
        internal readonly MapiFolder Folder;

        internal RDOFolder(MapiSession mapi, MapiFolder folder)
        {
            Mapi = mapi;
            Folder = folder;
        }

        public string Name { get { return Folder.Name; } }
        public string EntryID { get { return Folder.EntryID; } }
        public RDOFolders Folders { get { return new RDOFolders(this); } }
        public RDOItems Items { get { return new RDOItems(this); } }
    }

    public class RDOFolder2 : RDOFolder
    {
        internal RDOFolder2(MapiSession mapi, MapiFolder folder) : base(mapi, folder)
        {
        }
    }

    public class RDOFolders : ComObject
    {
        private readonly RDOFolder parent;

        internal RDOFolders(RDOFolder parent)
        {
            this.parent = parent;
        }

        public int Count { get { return parent.Folder.Folders.Count; } }

        /// <summary>
        /// The index is cast to int, so a folder name throws here, whereas Redemption's RDOFolders
        /// also accepts a folder name as well as a 1-based number.
        /// </summary>
        public RDOFolder this[object index] { get { return new RDOFolder2(parent.Mapi, parent.Folder.Folders[(int)index - 1]); } }

        public RDOFolder Add(string name, object type = null)
        {
            return new RDOFolder2(parent.Mapi, parent.Folder.AddFolder(name));
        }
    }

    public class RDOItems : ComObject
    {
        private readonly RDOFolder folder;

        internal RDOItems(RDOFolder folder)
        {
            this.folder = folder;
        }

        /// <summary>A new message of this folder; it is filed there on Save.</summary>
        public object Add(object type = null)
        {
            return new RDOMail(folder.Mapi.NewMessage(), folder.Folder);
        }
    }

    public class RDOMail : ComObject
    {
        internal readonly MapiMessage Message;
        private readonly MapiFolder target;

        internal RDOMail(MapiMessage message, MapiFolder target = null)
        {
            Message = message;
            this.target = target ?? message.Folder;
        }

        public string EntryID { get { return Message.EntryID; } }
        public string Subject { get { return Message.Subject; } set { Message.Subject = value; } }
        public string Body { get { return Message.Body; } set { Message.SetBody(value); } }
        public string HTMLBody { get { return Message.HTMLBody; } set { Message.SetHtmlBody(value); } }
        public string To { get { return Message.To; } set { Message.To = value; } }
        public bool Sent { get { return Message.Sent; } set { Message.Sent = value; } }
        public bool UnRead { get { return Message.UnRead; } set { Message.UnRead = value; } }
        public DateTime SentOn { get { return Message.SentOn; } set { Message.SentOn = value; } }
        public DateTime ReceivedTime { get { return Message.ReceivedTime; } set { Message.ReceivedTime = value; } }
        /// <summary>
        /// Save here does not use this value, whereas in Redemption it names the folder that gets
        /// the sent copy.
        /// </summary>
        public RDOFolder SaveSentMessageFolder { get; set; }
        public RDOAttachments Attachments { get { return new RDOAttachments(Message); } }

        public RDOAddressEntry Sender
        {
            get { return new RDOAddressEntry(new MapiRecipient { Name = Message.SenderName, Address = Message.SenderEmail }); }
            set { Message.SenderName = value.Name; Message.SenderEmail = value.SMTPAddress; }
        }

        public RDOAddressEntry SentOnBehalfOf
        {
            // Both accessors go through Sender, so this reads and writes the same fields; in
            // Redemption the sender and the represented sender are separate properties.
            get { return Sender; }
            set { Sender = value; }
        }

        public void CopyTo(object target)
        {
            Message.CopyTo(((RDOMail)target).Message);
        }

        public void MarkRead(bool suppressReceipt)
        {
            // suppressReceipt is ignored, whereas Redemption may send a read receipt when it is
            // false.
            Message.UnRead = false;
        }

        public void Save()
        {
            Message.SaveIn(target);
        }
    }

    public class RDOAttachments : ComObject
    {
        private readonly MapiMessage message;

        internal RDOAttachments(MapiMessage message)
        {
            this.message = message;
        }

        public int Count { get { return message.Attachments.Count; } }

        public object Add(object source, object type = null, object position = null, object displayName = null)
        {
            return message.AddAttachment(source, displayName);
        }
    }

    public class SafeMailItem : ComObject
    {
        public object Item { get; set; }

        private MapiMessage Message { get { return ((Microsoft.Office.Interop.Outlook.MailItem)Item).Message; } }

        public int GetIDsFromNames(string guid, int id)
        {
            return MapiSession.Current.NamedPropertyTag(guid, id);
        }

        [System.Runtime.CompilerServices.IndexerName("Fields")]
        public object this[int propTag]
        {
            set
            {
                Message.NamedProperties.RemoveAll(n => n.Name == propTag.ToString("X8"));
                Message.NamedProperties.Add(new MapiProperty { Name = propTag.ToString("X8"), Value = Convert.ToString(value) });
            }
        }
    }
}
