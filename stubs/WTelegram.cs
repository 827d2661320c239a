// Stand-in for the WTelegram namespace of the WTelegramClient library (not served here, and
// Telegram's servers can't be reached): a Client with only the calls the plug-in makes, written
// from its callers, working against the in-memory Telegram of MemoryTelegram.cs.
using TL;

namespace WTelegram
{
    public static class Helpers
    {
        /// <summary>Receives what the stand-in logs: level and text.</summary>
        public static Action<int, string> Log = (level, text) => Console.WriteLine(text);
    }

    public class Client : IDisposable
    {
        private readonly Func<string, string> _config;
        private Task _pending = Task.CompletedTask;
        internal User Me;
        internal string Gone;

        public event Func<UpdatesBase, Task> OnUpdate;
        public event Func<IObject, Task> OnOther;

        public Client(Func<string, string> config)
        {
            _config = config;
        }

        public Task<User> LoginUserIfNeeded()
        {
            if (Gone != null) throw new ObjectDisposedException(nameof(Client), Gone);
            Me ??= MemoryTelegram.Login(this, _config);
            return Task.FromResult(Me);
        }

        public Task<Messages_Dialogs> Messages_GetAllDialogs() => Task.FromResult(MemoryTelegram.Dialogs(Self()));

        public Task<Messages_Chats> Messages_GetAllChats() => Task.FromResult(MemoryTelegram.ChatsOf(Self()));

        public Task<InputFileBase> UploadFileAsync(string pathname)
        {
            Self();
            return Task.FromResult(MemoryTelegram.Upload(File.ReadAllBytes(pathname), Path.GetFileName(pathname)));
        }

        public Task<Message> SendMessageAsync(InputPeer peer, string text, int reply_to_msg_id = 0) =>
            Task.FromResult(MemoryTelegram.Send(Self(), peer, text, null, reply_to_msg_id));

        /// <summary>media: an uploaded file (sent as photo or document), or a contact, venue or geo media.</summary>
        public Task<Message> SendMediaAsync(InputPeer peer, string caption, IObject media, int reply_to_msg_id = 0) =>
            Task.FromResult(MemoryTelegram.Send(Self(), peer, caption, media, reply_to_msg_id));

        public Task<string> DownloadFileAsync(Photo photo, Stream outputStream) => Download(photo.id, outputStream);

        public Task<string> DownloadFileAsync(Document document, Stream outputStream) => Download(document.id, outputStream);

        private async Task<string> Download(long fileId, Stream outputStream)
        {
            Self();
            var (bytes, mimeType) = MemoryTelegram.FileOf(fileId);
            await outputStream.WriteAsync(bytes);
            return mimeType;
        }

        public void Dispose()
        {
            Gone ??= "disposed";
            MemoryTelegram.Detach(this);
        }

        private User Self() => Gone != null ? throw new ObjectDisposedException(nameof(Client), Gone)
            : Me ?? throw new InvalidOperationException("AUTH_KEY_UNREGISTERED: not logged in");

        /// <summary>Hands updates on one after another, in the order they were sent.</summary>
        internal void Push(IObject item)
        {
            lock (this)
                _pending = _pending.ContinueWith(async _ =>
                {
                    if (item is UpdatesBase updates && Gone == null && OnUpdate != null) await OnUpdate(updates);
                    else if (item is ReactorError && OnOther != null) await OnOther(item);
                }).Unwrap();
        }
    }
}
