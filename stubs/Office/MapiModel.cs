// Stand-in for the MAPI message store behind Outlook and Redemption: one in-memory model of stores,
// folders, messages and one-off address entries, shared by the Outlook and the Redemption stand-ins
// so that an item seen through either is the same message. A store added with a file path is kept
// in that file (XML), and the profile reads it back from there on the next run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace OfficeStandIn
{
    /// <summary>Base of every stand-in object that the add-in releases with Marshal.ReleaseComObject.</summary>
    public class ComObject
    {
        internal int RefCount = 1;
    }

    public class MapiRecipient
    {
        public string Name;
        public string Address;
    }

    public class MapiAttachment
    {
        public string FileName;
        public string DisplayName;
        public byte[] Data;
    }

    public class MapiProperty
    {
        public string Name;
        public string Value;
    }

    public class MapiMessage
    {
        public string EntryID = Guid.NewGuid().ToString("N");
        public string Subject;
        public string Body;
        public string HTMLBody;
        public string SenderName;
        public string SenderEmail;
        public bool Sent;
        public bool UnRead;
        public bool ReadReceiptRequested;
        public DateTime SentOn;
        public DateTime ReceivedTime;
        public List<MapiRecipient> Recipients = new List<MapiRecipient>();
        public List<MapiAttachment> Attachments = new List<MapiAttachment>();
        public List<MapiProperty> UserProperties = new List<MapiProperty>();
        public List<MapiProperty> NamedProperties = new List<MapiProperty>();

        [XmlIgnore] public MapiFolder Folder;
        [XmlIgnore] public readonly List<AddinExpress.MSO.ADXOutlookItemEvents> Listeners = new List<AddinExpress.MSO.ADXOutlookItemEvents>();
        [XmlIgnore] public Microsoft.Office.Interop.Outlook.Inspector Inspector;

        [XmlIgnore]
        public string To
        {
            get { return string.Join("; ", Recipients.Select(r => r.Name)); }
            set
            {
                Recipients.Clear();
                foreach (string part in (value ?? "").Split(';', ','))
                    if (part.Trim().Length > 0)
                        Recipients.Add(MapiSession.Resolve(part.Trim()));
            }
        }

        public void SetBody(string body)
        {
            Body = body;
            HTMLBody = "<html><body>" + WebUtility.HtmlEncode(body ?? "").Replace("\n", "<br>") + "</body></html>";
        }

        public void SetHtmlBody(string html)
        {
            HTMLBody = html;
            Body = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? "", "<br\\s*/?>", "\n"), "<[^>]*>", ""));
        }

        /// <summary>Takes a copy of the file at source; a position in the body is not kept.</summary>
        public MapiAttachment AddAttachment(object source, object displayName)
        {
            string path = (string)source;
            var attachment = new MapiAttachment { FileName = Path.GetFileName(path), DisplayName = (displayName as string) ?? Path.GetFileName(path) };
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var data = new MemoryStream())
            {
                file.CopyTo(data);
                attachment.Data = data.ToArray();
            }
            Attachments.Add(attachment);
            return attachment;
        }

        public void CopyTo(MapiMessage target)
        {
            string id = target.EntryID;
            MapiFolder folder = target.Folder;
            foreach (var field in typeof(MapiMessage).GetFields())
                if (!field.IsInitOnly)
                    field.SetValue(target, field.GetValue(this));
            target.EntryID = id;
            target.Folder = folder;
            target.Inspector = null;
            target.Recipients = Recipients.Select(r => new MapiRecipient { Name = r.Name, Address = r.Address }).ToList();
            target.Attachments = Attachments.Select(a => new MapiAttachment { FileName = a.FileName, DisplayName = a.DisplayName, Data = a.Data }).ToList();
            target.UserProperties = UserProperties.Select(p => new MapiProperty { Name = p.Name, Value = p.Value }).ToList();
            target.NamedProperties = NamedProperties.Select(p => new MapiProperty { Name = p.Name, Value = p.Value }).ToList();
        }

        /// <summary>Files the message in folder (moving it from any other) and writes the store.</summary>
        public void SaveIn(MapiFolder folder)
        {
            lock (MapiSession.Lock)
            {
                if (Folder != null && Folder != folder)
                    Folder.Items.Remove(this);
                if (!folder.Items.Contains(this))
                    folder.Items.Add(this);
                Folder = folder;
                folder.Store.Save();
            }
        }

        public void Delete()
        {
            lock (MapiSession.Lock)
            {
                if (Folder != null)
                {
                    Folder.Items.Remove(this);
                    Folder.Store.Save();
                }
                Folder = null;
            }
        }
    }

    public class MapiFolder
    {
        public string EntryID = Guid.NewGuid().ToString("N");
        public string Name;
        public List<MapiFolder> Folders = new List<MapiFolder>();
        public List<MapiMessage> Items = new List<MapiMessage>();
        [XmlIgnore] public MapiStore Store;

        public MapiFolder AddFolder(string name)
        {
            lock (MapiSession.Lock)
            {
                var folder = new MapiFolder { Name = name, Store = Store };
                Folders.Add(folder);
                Store.Save();
                return folder;
            }
        }

        public IEnumerable<MapiFolder> AllFolders()
        {
            return new[] { this }.Concat(Folders.SelectMany(f => f.AllFolders()));
        }

        internal void Attach(MapiStore store)
        {
            Store = store;
            foreach (var message in Items)
                message.Folder = this;
            foreach (var folder in Folders)
                folder.Attach(store);
        }
    }

    public class MapiStore
    {
        public string StoreID = Guid.NewGuid().ToString("N");
        public string Name;
        public string FilePath;
        public MapiFolder Root = new MapiFolder();

        /// <summary>Writes a file-backed store to its file; the default store lives in memory.</summary>
        public void Save()
        {
            if (FilePath == null)
                return;
            lock (MapiSession.Lock)
            {
                string path = FilePath.Replace('\\', '/');
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = File.Create(path))
                    new XmlSerializer(typeof(MapiStore)).Serialize(stream, this);
            }
        }

        public static MapiStore Open(string filePath)
        {
            string path = filePath.Replace('\\', '/');
            MapiStore store;
            // A file that does not exist yet gives an empty store with no folders, and nothing is
            // written until Save runs, whereas Outlook creates the data file at once.
            if (File.Exists(path))
                using (var stream = File.OpenRead(path))
                    store = (MapiStore)new XmlSerializer(typeof(MapiStore)).Deserialize(stream);
            else
                store = new MapiStore { Name = Path.GetFileNameWithoutExtension(path) };
            store.FilePath = filePath;
            store.Root.Attach(store);
            return store;
        }
    }

    /// <summary>A profile: its user, its stores and the messages created in it but not yet filed.</summary>
    public class MapiSession
    {
        internal static readonly object Lock = new object();
        public static MapiSession Current;

        public readonly string UserName;
        public readonly string UserAddress;
        public readonly List<MapiStore> Stores = new List<MapiStore>();
        private readonly Dictionary<string, MapiMessage> unfiled = new Dictionary<string, MapiMessage>();
        private static readonly Dictionary<string, MapiRecipient> addressBook = new Dictionary<string, MapiRecipient>();
        private readonly List<string> namedProperties = new List<string>();

        public MapiSession(string userName, string userAddress)
        {
            UserName = userName;
            UserAddress = userAddress;
            // Unlike Outlook's default store, which keeps its items between runs, this one is
            // built anew and empty on every session with just Inbox, Drafts and Sent Items; only
            // the file-backed stores listed in the profile file come back.
            var store = new MapiStore { Name = "Outlook" };
            store.Root.Store = store;
            foreach (string name in new[] { "Inbox", "Drafts", "Sent Items" })
                store.Root.Folders.Add(new MapiFolder { Name = name, Store = store });
            Stores.Add(store);
            if (File.Exists(ProfileFile))
                foreach (string path in File.ReadAllLines(ProfileFile))
                    Stores.Add(MapiStore.Open(path));
            Current = this;
        }

        /// <summary>The data files that the profile has added, as Outlook's profile remembers them.</summary>
        private string ProfileFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookStandIn", UserAddress + ".stores"); }
        }

        public MapiFolder DefaultFolder(string name)
        {
            return Stores[0].Root.Folders.First(f => f.Name == name);
        }

        public MapiMessage NewMessage()
        {
            var message = new MapiMessage();
            message.SetBody(string.Empty);
            // Keeping the new message here lets FindMessage find it by an EntryID it has had since
            // creation; in Outlook an item gets its EntryID only when it is first saved.
            lock (Lock)
                unfiled[message.EntryID] = message;
            return message;
        }

        public MapiMessage FindMessage(string entryId)
        {
            lock (Lock)
            {
                MapiMessage message = Stores.SelectMany(s => s.Root.AllFolders()).SelectMany(f => f.Items).FirstOrDefault(m => m.EntryID == entryId);
                if (message == null)
                    unfiled.TryGetValue(entryId, out message);
                return message;
            }
        }

        public MapiFolder FindFolder(string entryId)
        {
            lock (Lock)
                return Stores.SelectMany(s => s.Root.AllFolders()).FirstOrDefault(f => f.EntryID == entryId);
        }

        public MapiStore AddStore(string filePath)
        {
            lock (Lock)
            {
                MapiStore store = Stores.FirstOrDefault(s => s.FilePath == filePath);
                if (store == null)
                {
                    store = MapiStore.Open(filePath);
                    Stores.Add(store);
                    Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile));
                    File.WriteAllLines(ProfileFile, Stores.Where(s => s.FilePath != null).Select(s => s.FilePath));
                }
                return store;
            }
        }

        public int NamedPropertyTag(string guid, int id)
        {
            lock (Lock)
            {
                string name = guid + "/" + id;
                if (!namedProperties.Contains(name))
                    namedProperties.Add(name);
                // Ids are handed out from 0x8000 in the order names are first asked for in this
                // session and are not stored with any store, so one name can get another tag on
                // another run; the low word is 0x000B for every name, e.g. the first name gives
                // 0x8000000B and the second 0x8001000B.
                return ((0x8000 + namedProperties.IndexOf(name)) << 16) | 0x000B;
            }
        }

        /// <summary>A typed name resolves to a one-off SMTP entry when it is an address; else it stays unresolved.</summary>
        public static MapiRecipient Resolve(string name)
        {
            return new MapiRecipient { Name = name, Address = name.Contains("@") ? name : null };
        }

        public static string OneOffEntryID(string name, string address)
        {
            string id = "OneOff:" + name + ":" + address;
            lock (Lock)
                addressBook[id] = new MapiRecipient { Name = name, Address = address };
            return id;
        }

        public static MapiRecipient AddressEntry(string entryId)
        {
            lock (Lock)
                return addressBook[entryId];
        }
    }
}
