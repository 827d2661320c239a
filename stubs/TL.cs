// Stand-in for the TL namespace of the WTelegramClient library (not served here): only the types
// and members the plug-in uses, written from its callers. MemoryTelegram.cs fills them.
namespace TL
{
    public interface IObject { }

    public class Contact : IObject { }

    public abstract class Peer : IObject
    {
        public abstract long ID { get; }
    }
    public class PeerUser : Peer
    {
        public long user_id;
        public override long ID => user_id;
    }
    public class PeerChat : Peer
    {
        public long chat_id;
        public override long ID => chat_id;
    }
    public class PeerChannel : Peer
    {
        public long channel_id;
        public override long ID => channel_id;
    }

    /// <summary>
    /// This is a single concrete class with user fields only. In WTelegramClient, InputPeer is
    /// abstract, with subclasses for users, chats, channels and more.
    /// </summary>
    public class InputPeer : IObject
    {
        public long user_id;
        public long access_hash;
    }

    public class User : IObject
    {
        public long id;
        public long access_hash;
        public string first_name;
        public string last_name;
        public string username;
        public string phone;
        /// <summary>
        /// This is fixed at true, whereas in WTelegramClient a deleted user is not active.
        /// </summary>
        public bool IsActive => true;
        public override string ToString() => username != null ? "@" + username : $"{first_name} {last_name}".Trim();
        public static implicit operator InputPeer(User user) => new InputPeer { user_id = user.id, access_hash = user.access_hash };
    }

    public abstract class ChatBase : IObject
    {
        public long id;
        public string title;
        public string Title => title;
        /// <summary>
        /// This is fixed at true for Chat and Channel. WTelegramClient derives it from the object's
        /// flags, so a chat the user has left counts as inactive there.
        /// </summary>
        public virtual bool IsActive => true;
        public override string ToString() => $"{GetType().Name} {id} \"{title}\"";
    }
    public class Chat : ChatBase
    {
        public int participants_count;
    }
    public class ChatForbidden : ChatBase
    {
        public override bool IsActive => false;
    }
    public class Channel : ChatBase
    {
        public int participants_count;
        public long access_hash;
    }
    public class ChannelForbidden : ChatBase
    {
        public long access_hash;
        public override bool IsActive => false;
    }

    public class InputFileBase : IObject
    {
        public long id;
        public string name;
    }
    public class InputGeoPoint : IObject
    {
        public double lat;
        public double lon;
        public int accuracy_radius;
        public int flags;
    }
    public class InputMediaGeoPoint : IObject
    {
        public InputGeoPoint geo_point;
    }

    public class GeoPoint
    {
        public double lat;
        public double lon;
    }
    public class Photo
    {
        public long id;
    }
    public class Document
    {
        public long id;
        public string mime_type;
        public string Filename;
    }
    public class MessageMediaPhoto : IObject
    {
        public Photo photo;
    }
    public class MessageMediaDocument : IObject
    {
        public Document document;
    }
    public class MessageMediaContact : IObject
    {
        public string vcard;
    }
    public class MessageMediaVenue : IObject
    {
        public GeoPoint geo;
        public string title;
        public string address;
    }
    public class MessageMediaGeo : IObject
    {
        public GeoPoint geo;
    }
    public class MessageMediaGeoLive : IObject
    {
        public GeoPoint geo;
    }

    public class Message : IObject
    {
        [Flags]
        public enum Flags { out_ = 0x2, has_media = 0x200 }
        public int id;
        public Flags flags;
        public Peer peer_id;
        public string message;
        public IObject media;
        public MessageReplyHeader reply_to;
        public int ID => id;
        public Peer Peer => peer_id;
    }

    public class MessageReplyHeader : IObject
    {
        public int reply_to_msg_id;
    }

    public abstract class Update : IObject { }
    public class UpdateNewMessage : Update
    {
        public Message message;
    }

    /// <summary>Users and chats named by a result, copied into the caller's dictionaries.</summary>
    public abstract class NamesUsersChats : IObject
    {
        public Dictionary<long, User> users = new();
        public Dictionary<long, ChatBase> chats = new();
        public void CollectUsersChats(Dictionary<long, User> toUsers, Dictionary<long, ChatBase> toChats)
        {
            lock (toUsers) foreach (var u in users) toUsers[u.Key] = u.Value;
            lock (toChats) foreach (var c in chats) toChats[c.Key] = c.Value;
        }
    }
    public class UpdatesBase : NamesUsersChats
    {
        public List<Update> UpdateList = new();
    }

    public class Dialog
    {
        public Peer peer;
    }
    public class Messages_Dialogs : NamesUsersChats
    {
        public List<Dialog> dialogs = new();
        public List<Message> Messages = new();
        public IObject UserOrChat(Dialog dialog) => dialog.peer is PeerUser ? users[dialog.peer.ID] : chats[dialog.peer.ID];
    }
    public class Messages_Chats : IObject
    {
        public Dictionary<long, ChatBase> chats = new();
    }

    public class ReactorError : IObject
    {
        public Exception Exception;
    }
}
