// Stand-in for Telegram's servers (they can't be reached here): a small in-memory Telegram behind
// the WTelegram Client stand-in. It keeps registered users, sessions, private and group messages,
// uploaded files, groups and channels; the example host and the tests drive the other side of a
// conversation through it.
using MimeTypes;
using TL;

namespace WTelegram
{
    public static class MemoryTelegram
    {
        private record Stored(int Id, long From, Peer To, string Text, IObject Media, int ReplyTo = 0);

        private static readonly object Gate = new();
        private static readonly Dictionary<long, User> Users = new();
        private static readonly Dictionary<long, ChatBase> Chats = new();
        private static readonly Dictionary<long, HashSet<long>> Members = new();
        private static readonly Dictionary<string, long> Sessions = new();
        private static readonly Dictionary<long, (byte[] Bytes, string MimeType)> Files = new();
        private static readonly List<Stored> History = new();
        private static readonly List<Client> Clients = new();
        private static long _lastId = 1000;
        private static int _lastMessageId;

        /// <summary>Registers a user, or gives back the one already registered with that phone.</summary>
        public static User RegisterUser(string phone, string firstName, string lastName = null, string username = null)
        {
            lock (Gate)
            {
                var user = Users.Values.FirstOrDefault(u => u.phone == phone);
                if (user != null) return user;
                user = new User { id = ++_lastId, access_hash = Random.Shared.NextInt64(1, long.MaxValue), phone = phone, first_name = firstName, last_name = lastName, username = username };
                Users[user.id] = user;
                return user;
            }
        }

        /// <summary>The content of a session file that logs the user in with no code.</summary>
        public static byte[] NewSession(User user)
        {
            var token = $"session:{user.id}:{Guid.NewGuid():N}";
            lock (Gate) Sessions[token] = user.id;
            return System.Text.Encoding.UTF8.GetBytes(token);
        }

        /// <summary>Logs a client in as the user, from a session file of its own.</summary>
        public static async Task<Client> ConnectAs(User user)
        {
            var path = Path.Combine(Path.GetTempPath(), $"memorytelegram-{user.id}-{Guid.NewGuid():N}.session");
            File.WriteAllBytes(path, NewSession(user));
            var client = new Client(what => what == "session_pathname" ? path : null);
            await client.LoginUserIfNeeded();
            return client;
        }

        public static Chat CreateGroup(string title, User creator, params User[] members) =>
            Open(new Chat { title = title, participants_count = members.Length + 1 }, creator, members);

        public static Channel CreateChannel(string title, User creator, params User[] members) =>
            Open(new Channel { title = title, participants_count = members.Length + 1, access_hash = Random.Shared.NextInt64(1, long.MaxValue) }, creator, members);

        /// <summary>Cuts every connection: each logged-in client gets a ReactorError and nothing more.</summary>
        public static void DropConnections()
        {
            Client[] dropped;
            lock (Gate) { dropped = Clients.ToArray(); Clients.Clear(); }
            foreach (var client in dropped)
            {
                client.Gone = "connection lost";
                client.Push(new ReactorError { Exception = new IOException("Connection to Telegram lost") });
            }
        }

        /// <summary>Stores the group or channel with its members and a first message, its title, from the creator.</summary>
        private static T Open<T>(T chat, User creator, User[] members) where T : ChatBase
        {
            lock (Gate)
            {
                chat.id = ++_lastId;
                Peer peer = chat is Channel ? new PeerChannel { channel_id = chat.id } : new PeerChat { chat_id = chat.id };
                Chats[chat.id] = chat;
                Members[chat.id] = members.Select(m => m.id).Append(creator.id).ToHashSet();
                History.Add(new Stored(++_lastMessageId, creator.id, peer, chat.title, null));
            }
            return chat;
        }

        internal static User Login(Client client, Func<string, string> config)
        {
            var path = config("session_pathname");
            User user = null;
            lock (Gate)
                if (File.Exists(path) && Sessions.TryGetValue(File.ReadAllText(path), out var id)) user = Users[id];
            if (user == null)
            {
                var phone = config("phone_number");
                lock (Gate) user = Users.Values.FirstOrDefault(u => u.phone == phone) ?? throw new Exception("PHONE_NUMBER_INVALID");
                var code = Random.Shared.Next(10000, 100000).ToString();
                // The login code is printed to the console here, whereas real Telegram delivers it
                // in the Telegram app or by SMS. A new code is drawn on each call, and config is
                // asked for verification_code only after the code is printed.
                Console.WriteLine($"Telegram stand-in: the login code for {phone} is {code}");
                if (config("verification_code")?.Trim() != code) throw new Exception("PHONE_CODE_INVALID");
                File.WriteAllBytes(path, NewSession(user));
            }
            lock (Gate) Clients.Add(client);
            Helpers.Log(2, $"Logged in as {user} (id {user.id})");
            return user;
        }

        internal static void Detach(Client client)
        {
            lock (Gate) Clients.Remove(client);
        }

        internal static Message Send(User from, InputPeer to, string text, IObject media, int replyTo)
        {
            lock (Gate)
            {
                // Only users can be sent to here, since this InputPeer carries just a user id and
                // access hash; real Telegram also takes groups and channels as peers. A wrong
                // access hash gives PEER_ID_INVALID.
                if (!Users.TryGetValue(to.user_id, out var recipient) || recipient.access_hash != to.access_hash)
                    throw new Exception("PEER_ID_INVALID");
                if (media is InputFileBase file)
                {
                    var mimeType = Files[file.id].MimeType;
                    media = mimeType is "image/jpeg" or "image/png" or "image/bmp"
                        ? new MessageMediaPhoto { photo = new Photo { id = file.id } }
                        : new MessageMediaDocument { document = new Document { id = file.id, mime_type = mimeType, Filename = file.name } };
                }
                var stored = new Stored(++_lastMessageId, from.id, new PeerUser { user_id = recipient.id }, text ?? "", media, replyTo);
                History.Add(stored);
                foreach (var client in Clients.Where(c => c.Me.id == from.id || c.Me.id == recipient.id))
                {
                    var updates = new UpdatesBase { UpdateList = { new UpdateNewMessage { message = View(stored, client.Me.id) } } };
                    updates.users[from.id] = from;
                    updates.users[recipient.id] = recipient;
                    client.Push(updates);
                }
                Helpers.Log(2, $"Message {stored.Id} from {from.id} to {recipient.id}");
                return View(stored, from.id);
            }
        }

        internal static InputFileBase Upload(byte[] bytes, string name)
        {
            lock (Gate)
            {
                Files[++_lastId] = (bytes, MimeTypeMap.GetMimeType(Path.GetExtension(name)));
                return new InputFileBase { id = _lastId, name = name };
            }
        }

        internal static (byte[] Bytes, string MimeType) FileOf(long id)
        {
            lock (Gate) return Files.TryGetValue(id, out var file) ? file : throw new Exception("FILE_ID_INVALID");
        }

        /// <summary>One dialog per peer the user shares messages with, latest message first.</summary>
        internal static Messages_Dialogs Dialogs(User me)
        {
            var result = new Messages_Dialogs();
            result.users[me.id] = me;
            lock (Gate)
                foreach (var stored in Enumerable.Reverse(History).Where(s => s.From == me.id || (s.To is PeerUser ? s.To.ID == me.id : Members[s.To.ID].Contains(me.id))))
                {
                    var message = View(stored, me.id);
                    if (result.dialogs.Any(d => d.peer.GetType() == message.peer_id.GetType() && d.peer.ID == message.peer_id.ID)) continue;
                    result.dialogs.Add(new Dialog { peer = message.peer_id });
                    result.Messages.Add(message);
                    if (message.peer_id is PeerUser) result.users[message.peer_id.ID] = Users[message.peer_id.ID];
                    else result.chats[message.peer_id.ID] = Chats[message.peer_id.ID];
                }
            return result;
        }

        internal static Messages_Chats ChatsOf(User me)
        {
            var result = new Messages_Chats();
            lock (Gate)
                foreach (var chat in Chats.Values.Where(c => Members[c.id].Contains(me.id))) result.chats[chat.id] = chat;
            return result;
        }

        /// <summary>A stored message as the viewer sees it: the peer is the other side, out_ on what the viewer sent.</summary>
        private static Message View(Stored stored, long viewer) => new Message
        {
            id = stored.Id,
            peer_id = stored.To is PeerUser && stored.To.ID == viewer ? new PeerUser { user_id = stored.From } : stored.To,
            flags = (stored.From == viewer ? Message.Flags.out_ : 0) | (stored.Media != null ? Message.Flags.has_media : 0),
            message = stored.Text,
            media = stored.Media,
            reply_to = stored.ReplyTo != 0 ? new MessageReplyHeader { reply_to_msg_id = stored.ReplyTo } : null,
        };
    }
}
