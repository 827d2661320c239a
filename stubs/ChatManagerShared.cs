// Stand-in for the chat-manager host's shared library (namespace ChatManagerShared), which can't be
// had here: a plain version of the program that loads the plug-in, with only the members the
// plug-in calls. The host (examples/Host, the tests) fills ChatM before it starts a plug-in.
using RabbitMQ.Client;
using RestSharp;
using Serilog;

namespace ChatManagerShared
{
    public interface IPlugin
    {
        string Name();
        void Start(string telegramSession);
        void Stop(string akun);
        void Delete(string akun);
        void UpdateBot(string akun);
    }

    public class Account
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        /// <summary>The account's Telegram phone number.</summary>
        public string ApiClient { get; set; }
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
        public string Channel { get; set; }
    }

    public static class ChatM
    {
        public class ChatSessions
        {
            public Account account { get; set; }
            /// <summary>TelegramSession JSON.</summary>
            public string data { get; set; }
            public int IntervalMin { get; set; }
            public int IntervalMax { get; set; }
        }
        public class ListPlugins
        {
            public string idAkun { get; set; }
        }
        public class Config
        {
            /// <summary>The CRM's base URL, with a trailing slash.</summary>
            public string BaseUrl { get; set; }
        }

        public static List<Account> Accounts = new();
        public static List<ListPlugins> LstPlugin = new();
        /// <summary>Folder of the sessions, with a trailing separator.</summary>
        public static string PathSessions;
        public static IModel _channel;
        public static Config Cfg = new();
        public static List<RabbitMsg> MsgQueues = new();
        public static ApiSessions ApiSession = new();

        public static ILogger GetSerilogsPlugin(string tool, string name) => new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(outputTemplate: $"[{{Timestamp:HH:mm:ss}} {{Level:u3}}] {tool} {name}: {{Message:lj}}{{NewLine}}{{Exception}}")
            .CreateLogger();
    }

    /// <summary>The host's logged-in session on the CRM.</summary>
    public class ApiSessions
    {
        public string Cookie { get; set; }
        public RestClient client { get; set; }

        public ApiSessions Clone() => new ApiSessions { Cookie = Cookie, client = new RestClient(ChatM.Cfg.BaseUrl) };

        public void SetRequestTambahan(RestRequest request) => request.AddHeader("Cookie", Cookie);
    }

    public class RabbitMsg
    {
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
        public CampaignContact Contact { get; set; }
        /// <summary>"Campaign", "BotpressCloud", or the sender of an agent or CRM reply, e.g. "OutboxCRM".</summary>
        public string Source { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
    }
    public class Campaign
    {
        public long Id { get; set; }
        public long ChannelId { get; set; }
        /// <summary>JSON array of UploadFile.</summary>
        public string Attachment { get; set; }
        public string Body { get; set; }
        public string Name { get; set; }
    }
    public class CampaignResult
    {
        public long Id { get; set; }
        public long ProcessBy { get; set; }
        public string Body { get; set; }
        public CampaignResultBodyType BodyType { get; set; }
        public string Note { get; set; }
    }
    public class CampaignContact
    {
        public string Phone { get; set; }
        public string Name { get; set; }
        public string ExtId { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }
    public enum CampaignResultBodyType
    {
        Text = 1,
        Audio = 2,
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
        public string Name { get; set; }
    }
    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    public class BotCloudWebhook
    {
        public string type { get; set; }
        public BotCloudPayload payload { get; set; }
    }
    public class BotCloudPayload
    {
        public string text { get; set; }
        public string imageUrl { get; set; }
        public string audioUrl { get; set; }
        public string videoUrl { get; set; }
        public string fileUrl { get; set; }
        public string title { get; set; }
        public List<BotCloudItem> items { get; set; }
        public string address { get; set; }
        public string latitude { get; set; }
        public string longitude { get; set; }
        public List<BotCloudOption> options { get; set; }
    }
    public class BotCloudItem
    {
        public string title { get; set; }
        public string subtitle { get; set; }
        public string imageUrl { get; set; }
    }
    public class BotCloudOption
    {
        public string label { get; set; }
        public string value { get; set; }
    }

    /// <summary>Unique, time-ordered ids: milliseconds in the high bits, the generator's node below.</summary>
    public class IdGenerator
    {
        private static readonly object Gate = new();
        private static long _last;
        private readonly long _node;

        public IdGenerator(int generatorId, int datacenterId, int workerId)
        {
            _node = ((generatorId * 32L + datacenterId) * 32L + workerId) & 0x3FF;
        }

        public long NextId()
        {
            lock (Gate) return _last = Math.Max((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() << 22) | (_node << 12), _last + 1);
        }
    }
    public static class IdGenerator2
    {
        private static readonly IdGenerator Generator = new(0, 0, 0);
        public static long NextId() => Generator.NextId();
    }

    public class BotResult
    {
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        public string Output { get; set; }
    }
    /// <summary>The host's chatbot connection; only its set-up is called.</summary>
    public class Chatbot
    {
        private readonly string BotName, BotEngine, BotEndpoint;

        public Chatbot(object owner, string BotName, string BotEngine, string BotEndpoint, string BotChannel, string BotUsername, string BotPassword, string BotOptions, string Channel)
        {
            (this.BotName, this.BotEngine, this.BotEndpoint) = (BotName, BotEngine, BotEndpoint);
        }

        public Task<BotResult> BotInit()
        {
            var missing = new[] { ("BotName", BotName), ("BotEngine", BotEngine), ("BotEndpoint", BotEndpoint) }.Where(s => string.IsNullOrEmpty(s.Item2)).Select(s => s.Item1).ToList();
            return Task.FromResult(missing.Count > 0
                ? new BotResult { IsError = true, ErrMsg = "Bot settings missing: " + string.Join(", ", missing) }
                : new BotResult { Output = $"Bot {BotName} ({BotEngine}) ready at {BotEndpoint}" });
        }
    }
    /// <summary>The host's inbox of an account; the plug-in only creates it.</summary>
    public class AxInbox
    {
        public AxInbox(object owner)
        {
        }
    }
}
