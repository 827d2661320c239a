/*
 * A static constructor sets everything up the first time any test touches TestHost: a copy of
 * console output, stubs/bin on PATH, a session folder, a random CRM cookie, CrmServer on a free
 * port, two broker channels, the users Me and Ann, the account Shop with its bot, and Ann's
 * client. It ends with one message from Ann and waits for its record, so the whole path works
 * before any test starts. Meanwhile the broker consumer and Ann's update handler fill the Seen
 * queues on other threads, and Record, Received and Logged poll those queues through Until. Since
 * every test shares these statics, the assembly turns parallel tests off.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using TL;
using WTelegram;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatTelegram.Tests
{
    /// <summary>
    /// Does the host's part once for the whole run, as examples/Host does: ChatM, the CRM stand-in,
    /// the broker (RabbitMQ on RABBITMQ_HOST, default localhost), the account (bot active) started
    /// through ChatPlugin, and the contact Ann logged in as a second client.
    /// </summary>
    public static class TestHost
    {
        public const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
        /// <summary>
        /// Made once per run; tests write their upload files here.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("chattelegram-tests").FullName;
        public static readonly CrmServer Crm;
        public static readonly User Me;
        public static readonly User Ann;
        public static readonly Account Shop;
        public static Client AnnClient;
        /// <summary>
        /// Raised atomically by Item, so the first campaign gets Id 1 and result Id 101, the next 2
        /// and 102.
        /// </summary>
        private static long _lastItemId;

        static TestHost()
        {
            // Installed first, so lines written during setup, such as the login message, can
            // already be counted.
            Console.SetOut(new Tee(Console.Out));
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs", "bin"))) repo = Path.GetDirectoryName(repo);
            // Prepended, so programs in stubs/bin are found before any others on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            ChatM.PathSessions = Path.Combine(Folder, "sessions") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(ChatM.PathSessions);
            // CrmServer gets the same cookie and compares requests against it; the upload test
            // relies on that.
            ChatM.ApiSession.Cookie = "crm=" + Guid.NewGuid().ToString("N");
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // CrmServer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Crm = new CrmServer(port, Path.Combine(Folder, "crm"), ChatM.ApiSession.Cookie);
            ChatM.Cfg.BaseUrl = Crm.BaseUrl;

            var connection = new ConnectionFactory { HostName = Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost" }.CreateConnection();
            // ChatM._channel is the one the plug-in publishes on; a separate channel does the
            // test's consuming.
            ChatM._channel = connection.CreateModel();
            var listening = connection.CreateModel();
            // Declared non-durable, non-exclusive and not auto-deleted, then purged so messages
            // from an earlier run can't match.
            listening.QueueDeclare(Telegram.RabbitQueue, false, false, false);
            listening.QueuePurge(Telegram.RabbitQueue);
            var consumer = new EventingBasicConsumer(listening);
            // Every delivery is parsed as JSON and queued; autoAck is on, so nothing is
            // acknowledged by hand.
            consumer.Received += (_, e) => Seen.Records.Enqueue(JObject.Parse(Encoding.UTF8.GetString(e.Body.Span)));
            listening.BasicConsume(Telegram.RabbitQueue, true, consumer);

            Me = MemoryTelegram.RegisterUser("+1000", "Shop", "Desk", "shopdesk");
            Ann = MemoryTelegram.RegisterUser("+2000", "Ann", "Lee", "annlee");
            Shop = StartAccount(1, Me, 1);
            ConnectContact();
            // Waiting for the record of this first message shows the account receives and reports
            // before any test runs.
            AnnClient.SendMessageAsync(Me, "hello shop").Wait();
            Record(r => (string)r["Body"] == "hello shop");
        }

        public static Account StartAccount(long id, User user, int botActive = 0)
        {
            // ApiClient holds the user's phone, and the bot endpoint lives on CrmServer.
            var account = new Account { Id = id, Name = "account" + id, Code = "TG", ApiClient = user.phone, BotActive = botActive, BotName = "Helper", BotEngine = "BotpressCloud", BotEndpoint = Crm.BaseUrl + "bot" };
            ChatM.Accounts.Add(account);
            ChatM.LstPlugin.Add(new ChatM.ListPlugins { idAkun = id.ToString() });
            // Counting first, then waiting for one more login line, tells this start apart from
            // earlier ones; if none comes within 20 seconds, the result is ignored and setup goes
            // on.
            var logins = Count($"We are logged-in as {user.username}");
            new ChatPlugin(account).Start(SessionJson(account, user));
            Logged($"We are logged-in as {user.username}", logins + 1);
            return account;
        }

        /// <summary>
        /// The TelegramSession is serialized to a string and nested inside the ChatSessions JSON.
        /// </summary>
        public static string SessionJson(Account account, User user) => JsonConvert.SerializeObject(new ChatM.ChatSessions
        {
            account = account,
            data = JsonConvert.SerializeObject(new TelegramSession { apiId = "1", apiHash = "test", sessionData = MemoryTelegram.NewSession(user) }),
            IntervalMin = 1,
            IntervalMax = 1
        });

        /// <summary>Cuts every connection and waits for the account to log in again, then logs the contact in again.</summary>
        public static void Reconnect()
        {
            // Counted before dropping, so only the login after the drop satisfies the wait.
            var logins = Count("We are logged-in as shopdesk");
            MemoryTelegram.DropConnections();
            Logged("We are logged-in as shopdesk", logins + 1);
            ConnectContact();
        }

        private static void ConnectContact()
        {
            AnnClient = MemoryTelegram.ConnectAs(Ann).Result;
            AnnClient.OnUpdate += updates =>
            {
                // Only messages that are not flagged out_ are kept, so Ann's own sends never land
                // in her inbox.
                foreach (var update in updates.UpdateList.OfType<UpdateNewMessage>().Where(u => !u.message.flags.HasFlag(Message.Flags.out_)))
                    Seen.ContactInbox.Enqueue(update.message);
                return Task.CompletedTask;
            };
        }

        /// <summary>A queue item of the account Shop for Ann, with a campaign id of its own.</summary>
        public static RabbitMsg Item(string source, string body, string attachment = null, string note = null, string phone = null)
        {
            var id = Interlocked.Increment(ref _lastItemId);
            // The result belongs to Shop, and the phone defaults to Ann's id as text.
            return new RabbitMsg
            {
                Data = new Campaign { Id = id, ChannelId = Telegram.ToolId, Body = body, Attachment = attachment },
                Detail = new CampaignResult { Id = 100 + id, ProcessBy = Shop.Id, Body = body, BodyType = CampaignResultBodyType.Text, Note = note },
                Contact = new CampaignContact { Phone = phone ?? Ann.id.ToString(), Name = "Ann" },
                Source = source,
                ToId = Ann.id.ToString(),
                ToName = "Ann"
            };
        }

        /// <summary>Puts a file in the CRM's folder and gives its attachment JSON.</summary>
        public static string Attach(string name, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(Crm.Folder, name), bytes);
            return JsonConvert.SerializeObject(new[] { new UploadFile { Filename = name, OriginalName = name } });
        }

        /// <summary>
        /// Gives the first match, or null after the timeout; records are never removed, so several
        /// calls can match the same one.
        /// </summary>
        public static JObject Record(Func<JObject, bool> match, int seconds = 20) => Until(() => Seen.Records.FirstOrDefault(match), seconds);

        public static Message Received(Func<Message, bool> match, int seconds = 20) => Until(() => Seen.ContactInbox.FirstOrDefault(match), seconds);

        /// <summary>
        /// 0 when the inbox is still empty.
        /// </summary>
        public static int LastReceivedId => Seen.ContactInbox.LastOrDefault()?.id ?? 0;

        /// <summary>A chatbot reply for Ann: the contact's id is the fifth dash-separated part of the phone.</summary>
        public static RabbitMsg BotItem(string payload)
        {
            // If Ann.id were 42, the phone would be "bot-1-2-3-42", and its fifth dash-separated
            // part is 42. The payload then replaces only Data.Body; Detail.Body stays "".
            var item = Item("BotpressCloud", "", phone: $"bot-1-2-3-{Ann.id}");
            item.Data.Body = payload;
            return item;
        }

        public static int Count(string text)
        {
            // Counts occurrences from the length lost by removing them: for "ab ab" and "ab", (5 -
            // 1) / 2 = 2. The text must be non-empty. It locks the same object as Tee.
            lock (Seen.Output) return (Seen.Output.Length - Seen.Output.ToString().Replace(text, "").Length) / text.Length;
        }

        /// <summary>
        /// Until treats any non-null value as found, so "" marks that the count has been reached.
        /// </summary>
        public static bool Logged(string text, int times = 1, int seconds = 20) => Until(() => Count(text) >= times ? "" : null, seconds) != null;

        /// <summary>
        /// Probes at once, then every 100 ms, and gives the first non-null result, or null once the
        /// deadline has passed.
        /// </summary>
        public static T Until<T>(Func<T> probe, int seconds) where T : class
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            for (var found = probe(); ; found = probe())
            {
                if (found != null || DateTime.UtcNow > deadline) return found;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// What the run has seen, apart from TestHost: other threads fill it while TestHost starts.
        /// </summary>
        private static class Seen
        {
            /// <summary>
            /// Records come from the broker, ContactInbox from Ann's update handler, and Output
            /// from Tee.
            /// </summary>
            public static readonly ConcurrentQueue<JObject> Records = new();
            public static readonly ConcurrentQueue<Message> ContactInbox = new();
            public static readonly StringBuilder Output = new();
        }

        /// <summary>Console.Out, with a copy of all that is written kept for the tests.</summary>
        private class Tee(TextWriter inner) : TextWriter
        {
            public override Encoding Encoding => inner.Encoding;
            /// <summary>
            /// Single characters go through Write(string) as well, so every write reaches the copy,
            /// under the same lock as Count.
            /// </summary>
            public override void Write(char value) => Write(value.ToString());
            public override void Write(string value)
            {
                lock (Seen.Output) Seen.Output.Append(value);
                inner.Write(value);
            }
            public override void WriteLine(string value) => Write(value + NewLine);
        }
    }
}
