// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the members that the
// add-in and the host example call, as thin views over the shared message model in MapiModel.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AddinExpress.MSO;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }
    public enum OlAttachmentType { olByValue = 1 }
    public enum OlInspectorClose { olSave = 0, olDiscard = 1 }
    public enum OlStoreType { olStoreDefault = 1 }
    public enum OlUserPropertyType { olText = 1 }

    public class _Application : ComObject
    {
        internal readonly MapiSession Mapi;

        /// <summary>Starts Outlook for a profile whose user is userName at userAddress.</summary>
        public _Application(string userName, string userAddress)
        {
            OutlookWindows.Install();
            Mapi = new MapiSession(userName, userAddress);
        }

        /// <summary>
        /// Always reports this fixed version.
        /// </summary>
        public string Version { get { return "15.0.0.0"; } }

        public NameSpace Session { get { return new NameSpace(Mapi); } }

        public NameSpace GetNamespace(string type)
        {
            // type is ignored, so any name gives the session, whereas Outlook supports only
            // "MAPI".
            return Session;
        }

        public object CreateItem(OlItemType itemType)
        {
            // itemType is ignored and every new item is a mail item.
            return new MailItem(Mapi, Mapi.NewMessage());
        }
    }

    public class _NameSpace : ComObject
    {
        internal readonly MapiSession Mapi;

        internal _NameSpace(MapiSession mapi)
        {
            Mapi = mapi;
        }

        public Recipient CurrentUser
        {
            get { return new Recipient(new MapiRecipient { Name = Mapi.UserName, Address = Mapi.UserAddress }); }
        }

        /// <summary>
        /// Gives the in-memory MapiSession model, not the IUnknown of a MAPI session that Outlook
        /// returns.
        /// </summary>
        public object MAPIOBJECT { get { return Mapi; } }

        public Stores Stores { get { return new Stores(Mapi); } }

        public void AddStoreEx(object store, OlStoreType type)
        {
            // The store type is ignored.
            Mapi.AddStore((string)store);
        }

        public object GetItemFromID(string entryIDItem, object entryIDStore = null)
        {
            // entryIDStore is ignored and the search spans all stores and unsaved items; a miss
            // throws ArgumentException, where Outlook throws a COMException.
            MapiMessage message = Mapi.FindMessage(entryIDItem);
            if (message == null)
                throw new ArgumentException("No item with this entry ID.");
            return new MailItem(Mapi, message);
        }
    }

    public class NameSpace : _NameSpace
    {
        internal NameSpace(MapiSession mapi) : base(mapi)
        {
        }
    }

    public class Stores : ComObject
    {
        private readonly MapiSession mapi;

        internal Stores(MapiSession mapi)
        {
            this.mapi = mapi;
        }

        public int Count { get { return mapi.Stores.Count; } }

        /// <summary>
        /// Only an int position counted from 1 works; a name, which Outlook also accepts, fails the
        /// cast, and the same holds for the other indexers here.
        /// </summary>
        public Store this[object index] { get { return new Store(mapi.Stores[(int)index - 1]); } }
    }

    public class Store : ComObject
    {
        private readonly MapiStore store;

        internal Store(MapiStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Null for the default store, which has no file, while Outlook gives its data file path.
        /// </summary>
        public string FilePath { get { return store.FilePath; } }
        public string StoreID { get { return store.StoreID; } }
    }

    public class MailItem : ComObject
    {
        internal readonly MapiSession Mapi;
        internal readonly MapiMessage Message;

        internal MailItem(MapiSession mapi, MapiMessage message)
        {
            Mapi = mapi;
            Message = message;
        }

        public string EntryID { get { return Message.EntryID; } }
        public string Subject { get { return Message.Subject; } set { Message.Subject = value; } }
        public string To { get { return Message.To; } set { Message.To = value; } }
        public string Body { get { return Message.Body; } set { Message.SetBody(value); } }
        public string HTMLBody { get { return Message.HTMLBody; } set { Message.SetHtmlBody(value); } }
        public bool ReadReceiptRequested { get { return Message.ReadReceiptRequested; } set { Message.ReadReceiptRequested = value; } }
        public bool Sent { get { return Message.Sent; } }
        public Recipients Recipients { get { return new Recipients(Message); } }
        public Attachments Attachments { get { return new Attachments(Message); } }
        public UserProperties UserProperties { get { return new UserProperties(Message); } }

        public Inspector GetInspector
        {
            get { return Message.Inspector ?? (Message.Inspector = new Inspector(this)); }
        }

        /// <summary>Files a new item in Drafts; a filed item is written where it is.</summary>
        public void Save()
        {
            Message.SaveIn(Message.Folder ?? Mapi.DefaultFolder("Drafts"));
        }

        public void Display(object modal = null)
        {
            // modal is ignored and the window is always modeless, while Display(true) in Outlook
            // blocks until the window closes.
            GetInspector.Display();
        }

        public void Close(OlInspectorClose saveMode)
        {
            GetInspector.Close(saveMode);
        }

        public void Delete()
        {
            // The item leaves its folder entirely instead of going to Deleted Items, which the
            // default store lacks.
            Message.Delete();
        }

        /// <summary>Raises ProcessSend; unless cancelled, the item goes to Sent Items as sent.</summary>
        public void Send()
        {
            var e = new ADXCancelEventArgs();
            foreach (var listener in Message.Listeners.ToList())
                listener.ProcessSend(e);
            if (e.Cancel)
                return;
            // There is no recipient check and no Outbox: the item is marked sent and filed
            // straight into Sent Items.
            Message.Sent = true;
            Message.SentOn = DateTime.Now;
            Message.SenderName = Mapi.UserName;
            Message.SenderEmail = Mapi.UserAddress;
            Message.SaveIn(Mapi.DefaultFolder("Sent Items"));
        }

        public MailItem Reply()
        {
            return Respond(false);
        }

        public MailItem ReplyAll()
        {
            return Respond(true);
        }

        private MailItem Respond(bool all)
        {
            var response = new MailItem(Mapi, Mapi.NewMessage());
            response.Message.Subject = "RE: " + Message.Subject;
            response.Message.SetBody("\r\n\r\n-----Original Message-----\r\n" + Message.Body);
            response.Message.Recipients.Add(new MapiRecipient { Name = Message.SenderName ?? Message.SenderEmail, Address = Message.SenderEmail });
            if (all)
                response.Message.Recipients.AddRange(Message.Recipients.Where(r => r.Address != Mapi.UserAddress && r.Address != Message.SenderEmail)
                    .Select(r => new MapiRecipient { Name = r.Name, Address = r.Address }));
            var e = new ADXCancelEventArgs();
            foreach (var listener in Message.Listeners.ToList())
            {
                if (all)
                    listener.ProcessReplyAll(response, e);
                else
                    listener.ProcessReply(response, e);
            }
            return e.Cancel ? null : response;
        }

        internal void RaiseClose()
        {
            // Cancel set by a listener is never read, so the window closes anyway, unlike Outlook,
            // where cancelling Close keeps the item open.
            var e = new ADXCancelEventArgs();
            foreach (var listener in Message.Listeners.ToList())
                listener.ProcessClose(e);
        }
    }

    public class Recipients : ComObject
    {
        private readonly MapiMessage message;

        internal Recipients(MapiMessage message)
        {
            this.message = message;
        }

        public int Count { get { return message.Recipients.Count; } }

        public Recipient this[object index] { get { return new Recipient(message.Recipients[(int)index - 1]); } }
    }

    public class Recipient : ComObject
    {
        private readonly MapiRecipient recipient;

        internal Recipient(MapiRecipient recipient)
        {
            this.recipient = recipient;
        }

        public string Name { get { return recipient.Name; } }
        public string Address { get { return recipient.Address; } }
        public bool Resolved { get { return recipient.Address != null; } }

        public AddressEntry AddressEntry
        {
            get { return Resolved ? new AddressEntry(MapiSession.OneOffEntryID(recipient.Name, recipient.Address)) : null; }
        }
    }

    public class AddressEntry : ComObject
    {
        internal AddressEntry(string id)
        {
            ID = id;
        }

        public string ID { get; private set; }
    }

    public class Attachments : ComObject
    {
        private readonly MapiMessage message;

        internal Attachments(MapiMessage message)
        {
            this.message = message;
        }

        public int Count { get { return message.Attachments.Count; } }

        public Attachment this[object index] { get { return new Attachment(message.Attachments[(int)index - 1]); } }

        public Attachment Add(object source, object type = null, object position = null, object displayName = null)
        {
            // type is ignored, so every attachment is a copy by value.
            return new Attachment(message.AddAttachment(source, displayName));
        }
    }

    public class Attachment : ComObject
    {
        private readonly MapiAttachment attachment;

        internal Attachment(MapiAttachment attachment)
        {
            this.attachment = attachment;
        }

        public string FileName { get { return attachment.FileName; } }

        public void SaveAsFile(string path)
        {
            File.WriteAllBytes(path, attachment.Data);
        }
    }

    public class UserProperties : ComObject
    {
        private readonly MapiMessage message;

        internal UserProperties(MapiMessage message)
        {
            this.message = message;
        }

        public int Count { get { return message.UserProperties.Count; } }

        public UserProperty this[object index]
        {
            get { return new UserProperty(message, message.UserProperties[(int)index - 1]); }
        }

        public UserProperty Find(string name, object custom = null)
        {
            MapiProperty property = message.UserProperties.FirstOrDefault(p => p.Name == name);
            return property == null ? null : new UserProperty(message, property);
        }

        public void Remove(int index)
        {
            message.UserProperties.RemoveAt(index - 1);
        }

        public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields = null, object displayFormat = null)
        {
            var property = new MapiProperty { Name = name };
            message.UserProperties.Add(property);
            return new UserProperty(message, property);
        }
    }

    public class UserProperty : ComObject
    {
        private readonly MapiMessage message;
        private readonly MapiProperty property;

        internal UserProperty(MapiMessage message, MapiProperty property)
        {
            this.message = message;
            this.property = property;
        }

        public string Name { get { return property.Name; } }
        /// <summary>
        /// Values are kept as text, so setting 5 reads back as "5", unlike Outlook, which keeps the
        /// property's type; the type given to Add is ignored.
        /// </summary>
        public object Value { get { return property.Value; } set { property.Value = value == null ? null : value.ToString(); } }

        public void Delete()
        {
            message.UserProperties.Remove(property);
        }
    }
}
