// Stand-in for the Solterex web service that the add-in talks to: an HttpListener on a 127.0.0.1
// prefix (first argument, default http://127.0.0.1:8765/) serving the endpoints that the add-in
// calls, with the accounts and the newest add-in version read from a data file (second argument,
// default accounts.txt beside this program). Messages live in memory. One console line per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Solterex.Net.Shared.Data;
using Solterex.Net.Shared.Logic;

namespace SolterexService
{
    internal class Account
    {
        public string Username, Password, Role, InboxPassphrase;
        public bool Messaging;
        public int ProfileVersion;
    }

    internal class StoredAttachment
    {
        public uint Id;
        public string FileName;
        public byte[] Data;
    }

    internal class StoredRecipient
    {
        public long Id;
        public string Email;
        public bool Displayed;
    }

    internal class StoredMessage
    {
        public int Id;
        public string FromEmail, FromName, To, Subject, Body, Passphrase, Key;
        public DateTime DateSent;
        public List<StoredAttachment> Attachments = new List<StoredAttachment>();
        public List<StoredRecipient> Recipients = new List<StoredRecipient>();
    }

    internal class Reply
    {
        public int Status = 200;
        public string Text;
        public object Xml;
        public byte[] File;
        public string FileName;
        public string Outcome;
    }

    public class Program
    {
        private static readonly object sync = new object();
        private static readonly List<Account> accounts = new List<Account>();
        private static readonly List<StoredMessage> messages = new List<StoredMessage>();
        private static int newestVersion;
        private static string downloadUrl;
        private static long nextRecipientId = DateTime.UtcNow.Ticks / 10000;

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            LoadData(dataFile);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Solterex service stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void LoadData(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 3 && f[0] == "version")
                {
                    newestVersion = int.Parse(f[1]);
                    downloadUrl = f[2];
                }
                else if (f.Length == 7 && f[0] == "account")
                {
                    accounts.Add(new Account
                    {
                        Username = f[1], Password = f[2], Role = f[3], Messaging = bool.Parse(f[4]),
                        ProfileVersion = int.Parse(f[5]), InboxPassphrase = f[6] == "-" ? null : f[6]
                    });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string endpoint = context.Request.Url.AbsolutePath.Trim('/');
            var form = new List<KeyValuePair<string, string>>();
            Reply reply;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                List<StoredAttachment> files = new List<StoredAttachment>();
                if ((context.Request.ContentType ?? "").StartsWith("multipart/form-data"))
                    ParseMultipart(body, context.Request.ContentType.Split('=').Last(), form, files);
                else
                    ParseForm(Encoding.UTF8.GetString(body), form);
                lock (sync)
                    reply = Dispatch(endpoint, form, files);
            }
            catch (Exception ex)
            {
                reply = new Reply { Status = 500, Text = "ERROR\r\n" + ex.Message, Outcome = "failed: " + ex.Message };
            }
            string who = Value(form, "Username") ?? Value(form, "acctUsername") ?? Value(form, "username") ?? "-";
            Console.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", DateTime.Now, endpoint, who, reply.Outcome);
            try
            {
                Respond(context.Response, reply);
            }
            catch (Exception ex)
            {
                Console.WriteLine("  reply not sent: " + ex.Message);
            }
        }

        private static void Respond(HttpListenerResponse response, Reply reply)
        {
            response.StatusCode = reply.Status;
            response.KeepAlive = false;
            byte[] bytes;
            if (reply.File != null)
            {
                response.AddHeader("Content-Disposition", "attachment; filename=" + reply.FileName);
                bytes = reply.File;
            }
            else if (reply.Xml != null)
            {
                using (Stream xml = (Stream)typeof(SerializationHelper).GetMethod("ObjectToXmlToStream").MakeGenericMethod(reply.Xml.GetType()).Invoke(null, new[] { reply.Xml }))
                using (var ms = new MemoryStream())
                {
                    xml.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                response.ContentType = "text/xml";
            }
            else
            {
                bytes = Encoding.UTF8.GetBytes(reply.Text);
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static Reply Dispatch(string endpoint, List<KeyValuePair<string, string>> form, List<StoredAttachment> files)
        {
            bool acctFields = endpoint.StartsWith("ServiceEx/") || endpoint == "Service/CheckMessagingEnabled" || endpoint == "Service/GetUnreadRecipientIds"
                              || endpoint == "Service/GetClientMessage" || endpoint == "Service/EnableMessaging";
            Account account = endpoint == "Service/SendInfoRequest"
                ? Find(Value(form, "username"), Value(form, "password"))
                : acctFields ? Find(Value(form, "acctUsername"), Value(form, "acctPassword")) : Find(Value(form, "Username"), Value(form, "Password"));
            const string badLogin = "Invalid username or password.";

            switch (endpoint)
            {
                case "Service/SolterexOLAddInUpgrade":
                    int version = int.Parse(Value(form, "Version"));
                    return newestVersion > version
                        ? Text("TRUE\r\n" + newestVersion + "\r\n" + downloadUrl, "version " + newestVersion + " offered")
                        : Text("FALSE", "up to date");
                case "Service/ValidateUserEx":
                    return account == null ? Error(badLogin)
                        : Text(string.Format("OK\r\n{0}\r\n{1}\r\n{2}", account.Role, account.Messaging, account.ProfileVersion), "OK " + account.Role);
                case "Service/ValidateInboxPassphrase":
                    if (account == null)
                        return Error(badLogin);
                    return account.InboxPassphrase != null && account.InboxPassphrase == Value(form, "InboxPassphrase")
                        ? Text("OK\r\nInbox passphrase is valid.", "OK") : Error("Wrong inbox passphrase.");
                case "Service/RemoveInboxPassphrase":
                    if (account == null)
                        return Error(badLogin);
                    if (account.InboxPassphrase == null || account.InboxPassphrase != Value(form, "InboxPassphrase"))
                        return Error("Wrong inbox passphrase.");
                    account.InboxPassphrase = null;
                    account.ProfileVersion = 1;
                    return Text("OK", "OK, profile version 1");
                case "Service/EnableMessagingProfile1":
                    if (account == null)
                        return Error(badLogin);
                    account.Messaging = true;
                    account.ProfileVersion = 1;
                    return Text("OK", "OK, messaging on, profile version 1");
                case "Service/EnableMessaging":
                    if (account == null)
                        return Error(badLogin);
                    if (account.InboxPassphrase != null && account.InboxPassphrase != Value(form, "inboxPassphrase"))
                        return Error("Wrong inbox passphrase.");
                    account.Messaging = true;
                    return Text("OK\r\nMessaging enabled.", "OK, messaging on");
                case "Service/CheckMessagingEnabled":
                    bool all = account != null && form.Where(f => f.Key == "recipientEmail").All(f => IsMessagingUser(f.Value));
                    return Text(all.ToString(), account == null ? "False (" + badLogin + ")" : all.ToString());
                case "Service/SendInfoRequest":
                    if (account == null)
                        return Error(badLogin);
                    return Text("OK\r\nInfo request sent to " + Value(form, "RecipientEmail") + ".", "OK");
                case "Service":
                    return Upload(account, form, files);
                case "ServiceEx/GetInboxIndex":
                    if (account == null)
                        return Xml(new ClientRequestResult<InboxIndex>(null, false, badLogin), badLogin);
                    List<long> ids = RecipientsOf(account).Select(r => r.Value.Id).ToList();
                    return Xml(new ClientRequestResult<InboxIndex>(new InboxIndex(ids), true, string.Empty), ids.Count + " ids");
                case "Service/GetUnreadRecipientIds":
                    if (account == null)
                        return Xml(new ClientRequestResult<object>(null, false, badLogin), badLogin);
                    var asked = (Value(form, "idsCSV") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
                    var unread = RecipientsOf(account).Where(r => asked.Contains(r.Value.Id) && !r.Value.Displayed).ToList();
                    long size = unread.Sum(r => r.Key.Attachments.Sum(a => (long)a.Data.Length));
                    return Xml(new ClientRequestResult<MessagesList>(new MessagesList(unread.Select(r => r.Value.Id).ToList(), size), true, string.Empty), unread.Count + " unread");
                case "Service/GetClientMessage":
                    if (account == null)
                        return Xml(new ClientRequestResult<MessageClientWrapper>(null, false, badLogin), badLogin);
                    long recipientId = long.Parse(Value(form, "recipientID"));
                    var found = RecipientsOf(account).FirstOrDefault(r => r.Value.Id == recipientId);
                    if (found.Key == null)
                        return Xml(new ClientRequestResult<MessageClientWrapper>(null, false, "Message not found."), "not found");
                    StoredMessage m = found.Key;
                    found.Value.Displayed = true;
                    var wrapper = new MessageClientWrapper(m.Id, m.FromEmail, m.FromName, m.To, m.Subject, m.Body, m.DateSent, recipientId, m.Attachments.Select(a => a.Id).ToList());
                    return Xml(new ClientRequestResult<MessageClientWrapper>(wrapper, true, string.Empty), "message " + m.Id + " displayed");
                case "ServiceEx/GetAttachmentEx":
                    if (account == null)
                        return new Reply { Status = 403, Text = badLogin, Outcome = badLogin };
                    int messageId = int.Parse(Value(form, "messageID"));
                    uint attachmentId = uint.Parse(Value(form, "attachmentID"));
                    StoredAttachment attachment = RecipientsOf(account).Where(r => r.Key.Id == messageId)
                        .SelectMany(r => r.Key.Attachments).FirstOrDefault(a => a.Id == attachmentId);
                    if (attachment == null)
                        return new Reply { Status = 404, Text = "Attachment not found.", Outcome = "not found" };
                    return new Reply { File = attachment.Data, FileName = attachment.FileName, Outcome = attachment.FileName + ", " + attachment.Data.Length + " bytes" };
                default:
                    return new Reply { Status = 404, Text = "Not found", Outcome = "unknown endpoint" };
            }
        }

        private static Reply Upload(Account account, List<KeyValuePair<string, string>> form, List<StoredAttachment> files)
        {
            if (account == null)
                return Error("Invalid username or password.");
            var to = (Value(form, "RecipientEmailAddress") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            if (to.Count == 0)
                return Error("The message has no recipients.");
            bool invite = string.Equals(Value(form, "Invite"), "True", StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(Value(form, "Passphrase")) && !invite && !to.All(IsMessagingUser))
                return Error("A password is needed for recipients who are not Solterex messaging users.");
            var message = new StoredMessage
            {
                Id = messages.Count + 1,
                FromEmail = account.Username,
                FromName = Value(form, "SenderName"),
                To = string.Join(",", to),
                Subject = Value(form, "Subject"),
                Body = Value(form, "Message"),
                Passphrase = Value(form, "Passphrase"),
                Key = Value(form, "Key"),
                DateSent = DateTime.Now
            };
            for (int i = 0; i < files.Count; i++)
            {
                files[i].Id = (uint)(i + 1);
                message.Attachments.Add(files[i]);
            }
            foreach (string email in to)
                message.Recipients.Add(new StoredRecipient { Id = nextRecipientId++, Email = email });
            messages.Add(message);
            return Text("OK", string.Format("OK, message {0} to {1}, {2} attachments ({3} bytes), {4}", message.Id, message.To, files.Count,
                files.Sum(f => f.Data.Length), string.IsNullOrEmpty(message.Passphrase) ? "no passphrase" : "with passphrase"));
        }

        private static IEnumerable<KeyValuePair<StoredMessage, StoredRecipient>> RecipientsOf(Account account)
        {
            return messages.SelectMany(m => m.Recipients.Where(r => string.Equals(r.Email, account.Username, StringComparison.OrdinalIgnoreCase))
                .Select(r => new KeyValuePair<StoredMessage, StoredRecipient>(m, r)));
        }

        private static bool IsMessagingUser(string email)
        {
            return accounts.Any(a => a.Messaging && string.Equals(a.Username, email, StringComparison.OrdinalIgnoreCase));
        }

        private static Account Find(string username, string password)
        {
            return accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase) && a.Password == password);
        }

        private static Reply Text(string text, string outcome)
        {
            return new Reply { Text = text, Outcome = outcome };
        }

        private static Reply Error(string reason)
        {
            return new Reply { Text = "ERROR\r\n" + reason, Outcome = "ERROR " + reason };
        }

        private static Reply Xml(object result, string outcome)
        {
            return new Reply { Xml = result, Outcome = outcome };
        }

        private static string Value(List<KeyValuePair<string, string>> form, string key)
        {
            return form.Where(f => f.Key == key).Select(f => f.Value).FirstOrDefault();
        }

        private static void ParseForm(string body, List<KeyValuePair<string, string>> form)
        {
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(pair.Substring(0, eq)), WebUtility.UrlDecode(pair.Substring(eq + 1))));
            }
        }

        /// <summary>
        /// Reads the upload as the add-in writes it: parts separated by CRLF--boundary CRLF, each a
        /// Content-Disposition header (with a filename for a file), a blank line, then the value.
        /// </summary>
        private static void ParseMultipart(byte[] body, string boundary, List<KeyValuePair<string, string>> form, List<StoredAttachment> files)
        {
            byte[] separator = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = 0;
            while (start < body.Length)
            {
                int end = IndexOf(body, separator, start);
                if (end < 0)
                    end = body.Length;
                if (end > start)
                {
                    int headerEnd = IndexOf(body, blank, start);
                    string header = Encoding.UTF8.GetString(body, start, headerEnd - start);
                    int valueStart = headerEnd + blank.Length;
                    string name = Attribute(header, "name");
                    string fileName = Attribute(header, "filename");
                    if (fileName == null)
                        form.Add(new KeyValuePair<string, string>(name, Encoding.UTF8.GetString(body, valueStart, end - valueStart)));
                    else
                        files.Add(new StoredAttachment { FileName = fileName.Split('/', '\\').Last(), Data = body.Skip(valueStart).Take(end - valueStart).ToArray() });
                }
                start = end + separator.Length;
            }
        }

        private static string Attribute(string header, string name)
        {
            string marker = " " + name + "=\"";
            int at = header.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0)
                return null;
            at += marker.Length;
            return header.Substring(at, header.IndexOf('"', at) - at);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
