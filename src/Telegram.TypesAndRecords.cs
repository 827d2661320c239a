/*
 * Defines the Telegram connector's data types and the part of the Telegram class that publishes
 * message records to a broker queue. ApiHelper posts base64 file content to an HTTP endpoint
 * through a clone of the host's API session, and returns the reply's Data as JSON text or an empty
 * string. MessageSendOptions, RsApi, Pluginsession and ListRabbit are plain holders with defaults.
 * In Telegram, RabbitContact and RabbitAccount build a record with MessageRecord, and
 * RabbitAccountCRM builds its record directly. All three pass the record to PublishRabbit, which
 * serializes it to UTF-8 JSON and publishes it under one static lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using TL;
using ChatManagerShared;

namespace ChatTelegram
{
    public class ApiHelper
    {
        public class UploadFileToMyObsalinResponse
        {
            public bool IsError { get; set; }
            public string Error { get; set; }
            public dynamic Data { get; set; }
        }
        public class UploadFileToMyObsalinRequest
        {
            public string mimetype { get; set; }
            public string data { get; set; }
            public string filename { get; set; }
        }
        /// <summary>
        /// Returns "" when no cookie is set, when the status is not OK, when the reply has IsError
        /// set, or when any step throws; only a successful reply yields text. Step records how far
        /// the call got, so the logged number shows which stage failed.
        /// </summary>
        public async Task<string> Base64ToMyObsalinFileAsync(string resource, string mimetype, string data, string filename, bool CheckAccessDenied = true)
        {
            var Step = 0;
            var Hasil = "";
            try
            {
                Step = 1;
                if (string.IsNullOrEmpty(ChatM.ApiSession.Cookie))
                {
                    Console.WriteLine("Unauthorized. Please login first.", "Error");
                    return Hasil;
                }
                Step = 2;
                // The client and the request settings both come from the cloned session, not from
                // ChatM.ApiSession itself.
                var session = ChatM.ApiSession.Clone();
                var client = session.client;
                // The request starts as Get and is switched to Post on the next line, so Post is
                // the method actually sent.
                var request = new RestSharp.RestRequest(resource, RestSharp.Method.Get);
                request.Method = RestSharp.Method.Post;
                var UploadFileToMyObsalinRequest = new UploadFileToMyObsalinRequest
                {
                    filename = filename,
                    data = data,
                    mimetype = mimetype
                };

                // Wraps the fields under one key, so the posted JSON is
                // {"media":{"mimetype":...,"data":...,"filename":...}}.
                Dictionary<string, dynamic> requestMedia = new Dictionary<string, dynamic>(){
                        { "media", UploadFileToMyObsalinRequest }
                    };
                var body = Newtonsoft.Json.JsonConvert.SerializeObject(requestMedia);
                request.AddJsonBody(body);
                // Called after the body is set and before ExecuteAsync, so whatever it adds goes
                // out with this request.
                session.SetRequestTambahan(request);
                Step = 3;
                RestSharp.RestResponse<UploadFileToMyObsalinResponse> response = await client.ExecuteAsync<UploadFileToMyObsalinResponse>(request);
                Step = 4;
                // Both checks must pass; any other outcome leaves Hasil empty and logs nothing.
                if (response.StatusCode == HttpStatusCode.OK && response.ResponseStatus == RestSharp.ResponseStatus.Completed)
                {
                    var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadFileToMyObsalinResponse>(response.Content);
                    if (!jsonResponse.IsError)
                    {
                        // Data is dynamic, so it is serialized back to JSON; an object reply comes
                        // back as its "{...}" text.
                        Hasil = Newtonsoft.Json.JsonConvert.SerializeObject(jsonResponse.Data);
                    }
                    else
                    {
                        Console.WriteLine(jsonResponse.Error);
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Base64ToMyObsalinFileAsync step {Step} : {ex.Message}");
            }
            return Hasil;
        }
    }

    public class TelegramSession
    {
        public string apiId { get; set; }
        public string apiHash { get; set; }
        public byte[] sessionData { get; set; }
    }

    public class MessageSendOptions
    {
        public bool? linkPreview { get; set; }
        public bool? sendAudioAsVoice { get; set; }
        public bool? sendVideoAsGif { get; set; }
        public bool? sendMediaAsSticker { get; set; }
        public bool? sendMediaAsDocument { get; set; }
        public bool? parseVCards { get; set; }
        public string caption { get; set; }
        public string quotedMessageId { get; set; }
        public List<TL.Contact> mentions { get; set; }
        public bool? sendSeen { get; set; }
        public string stickerAuthor { get; set; }
        public string stickerName { get; set; }
        public List<string> stickerCategories { get; set; }
        public MessageMedia media { get; set; }
        public object extra { get; set; }
        public List<string> mentionedJidList { get; set; }
        public MessageMedia attachment { get; set; }
        public Microsoft.CodeAnalysis.Location location { get; set; }
        public dynamic contactCard { get; set; }
        public List<dynamic> contactCardList { get; set; }
        public bool? sendVideoAsSticker { get; set; }
        public bool? isBroadcast { get; set; }
        public object taskResult { get; set; }
        public bool? isDelay { get; set; }
        public string title { get; set; }

        /// <summary>
        /// Construct Send Option
        /// </summary>
        /// <param name="settings">App Setting</param>
        public MessageSendOptions(AppSettings settings = null)
        {
            this.linkPreview = true;
            this.sendAudioAsVoice = false;
            this.sendVideoAsGif = false;
            this.sendMediaAsSticker = false;
            this.sendMediaAsDocument = false;
            this.parseVCards = true;
            this.caption = null;
            this.quotedMessageId = null;
            this.mentions = null;
            this.sendSeen = true;
            this.stickerAuthor = null;
            this.stickerName = null;
            this.stickerCategories = null;
            this.media = null;
            this.extra = null;
            this.attachment = null;
            this.location = null;
            this.contactCard = null;
            this.contactCardList = null;

            // mentionedJidList is the only collection created here, so callers can add to it at
            // once; mentions and stickerCategories stay null.
            this.mentionedJidList = new List<string>();

            if (settings != null)
            {
                sendMediaAsDocument = settings.IsSendMediaAsDocument;
                sendMediaAsSticker = settings.IsSendImageAsSticker;
                sendAudioAsVoice = settings.IsSendAudioAsVoice;
                sendVideoAsSticker = settings.IsSendVideoAsSticker;
                sendVideoAsGif = settings.IsSendVideoAsGif;
            }
        }
    }

    /// <summary>
    /// Api Response
    /// </summary>
    public class RsApi<T>
    {
        /// <summary>
        /// Data, EntityId and CustomData are left at their defaults (null for reference types),
        /// while Output and ErrMsg start as empty strings.
        /// </summary>
        public RsApi()
        {
            Id = "";
            IsError = false;
            ErrCode = 0;
            ErrMsg = "";
            Output = "";
        }
        public string Id { get; set; }
        public bool IsError { get; set; }
        public T Data { get; set; }
        public dynamic EntityId { get; set; }
        public Dictionary<string, dynamic> CustomData { get; set; }
        public string Output { get; set; }
        public int ErrCode { get; set; }
        public string ErrMsg { get; set; }
        /// <summary>
        /// Marks the result failed but leaves ErrCode at whatever it already held, 0 unless set
        /// elsewhere.
        /// </summary>
        public void Error(string Message)
        {
            IsError = true;
            ErrMsg = Message;
        }
    }

    public class Pluginsession
    {
        /// <summary>
        /// Leaves Id at 0 and Tool, Data at null; only the other constructor draws an id.
        /// </summary>
        public Pluginsession(){}
        public Pluginsession(string Tool, long AccountId, dynamic Data )
        {
            // The host's shared generator, so sessions made in the same tick get distinct ids.
            Id = IdGenerator2.NextId();
            this.Tool = Tool;
            this.AccountId=AccountId;
            this.Data=Data;
        }

        public long Id { get; set; }
        public string Tool { get; set; }
        public long AccountId { get; set; }
        public Object Data { get; set; }
    }
    /// <summary>
    /// An agent or CRM send waiting for its outgoing copy, which Client_OnUpdate matches by Pesan.
    /// </summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public partial class Telegram
    {
        /// <summary>
        /// Telegram's ChannelId in the host's queue (ChatM.MsgQueues).
        /// </summary>
        public const long ToolId = 3;
        /// <summary>
        /// The broker queue that RabbitContact, RabbitAccount and RabbitAccountCRM publish to.
        /// </summary>
        public const string RabbitQueue = "chat.telegram";
        /// <summary>
        /// One static lock for every instance, because PublishRabbit uses the single shared
        /// ChatM._channel, and a broker channel should not publish from two threads at once.
        /// </summary>
        private static readonly object RabbitLock = new object();

        public static Serilog.ILogger Logger;
        public static ManualResetEvent ExitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Static and shared by every Telegram instance, keyed by Telegram id; a plain Dictionary
        /// gives no locking of its own.
        /// </summary>
        public static Dictionary<long, TL.User> Users = new Dictionary<long, TL.User>();
        public static Dictionary<long, ChatBase> Chats = new Dictionary<long, ChatBase>();
        // Matched with filename.Contains (Client_OnUpdate) and mime_type.EndsWith (ProcessFile), so
        // they hold extensions and mime subtypes.
        public static List<string> lSticker = new List<string> { "webp", ".tgs", "x-tgsticker" };
        /// <summary>
        /// Entries with a leading dot match only file names, while bare ones also match mime
        /// subtypes; for example, "video/quicktime" ends with "quicktime", and "clip.mov" contains
        /// ".mov".
        /// </summary>
        public static List<string> lVideo = new List<string> { "mp4", ".mov", ".avi", ".mkv", "webm", "quicktime", "x-msvideo", "x-matroska", "3gpp" };
        public static List<string> lAudio = new List<string> { "mp3", "mpeg", "ogg", ".oga", "opus", "wav", ".m4a", "aac", "flac" };

        public List<NbChat> LstChats;
        public List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
        /// <summary>
        /// Ticks every 1000 ms. TimerSendMessage below is created without an interval, so it keeps
        /// the System.Timers default of 100 ms until it is changed.
        /// </summary>
        public System.Timers.Timer TimerAntrian = new System.Timers.Timer(1000);
        public System.Timers.Timer TimerSendMessage = new System.Timers.Timer();
        public Queue<OutboxMessage> LstSendMessage = new Queue<OutboxMessage>();
        public bool IsStopped;
        public AxInbox Inbox;
        public Chatbot Bot;
        public Chatbot Bot2;
        public TelegramSession Session;

        /// <summary>
        /// Records a private message the contact sent to the account.
        /// </summary>
        public async void RabbitContact(TL.User user, TL.Message msg, Account account)
        {
            var step = 0;
            try
            {
                step = 1;
                var Pesan = await MessageRecord("contact", user, msg, account);
                step = 2;
                PublishRabbit(Pesan);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"RabbitContact step {step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Records a private message the account sent, with the agent and message ids of the queued
        /// send it matched ("0" and 0 when it matched none).
        /// </summary>
        public async void RabbitAccount(TL.User user, TL.Message msg, Account account, string idAgent, long idPesan, bool dariCRM)
        {
            var step = 0;
            try
            {
                step = 1;
                var Pesan = await MessageRecord("account", user, msg, account);
                step = 2;
                Pesan["IdAgent"] = idAgent;
                Pesan["IdPesan"] = idPesan;
                Pesan["dariCRM"] = dariCRM;
                PublishRabbit(Pesan);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"RabbitAccount step {step} : {ex.Message}");
            }
        }

        /// <summary>
        /// Reports a queue item sent (or, for a campaign, handed to the outbox) to the CRM.
        /// </summary>
        public void RabbitAccountCRM(string toId, RabbitMsg r, Account account, long campaignId, RsApi<TL.Message> post, string source, bool isAudio = false)
        {
            var step = 0;
            try
            {
                step = 1;
                PublishRabbit(new Dictionary<string, object>
                {
                    ["Type"] = "crm",
                    ["AccountId"] = account.Id,
                    ["ToId"] = toId,
                    ["CampaignId"] = campaignId,
                    ["MessageId"] = post?.Data?.ID,
                    ["Source"] = source,
                    ["IsAudio"] = isAudio,
                    ["Item"] = r
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"RabbitAccountCRM step {step} : {ex.Message}");
            }
        }

        /// <summary>
        /// The fields both message records carry; media goes through ProcessFile, whose
        /// "type[=<-|++|->=]body" gives BodyType and Body, and the text stays as Caption.
        /// </summary>
        private async Task<Dictionary<string, object>> MessageRecord(string type, TL.User user, TL.Message msg, Account account)
        {
            var Hasil = new Dictionary<string, object>
            {
                ["Type"] = type,
                ["AccountId"] = account.Id,
                ["User"] = new NbUser(user.id, user.access_hash, user.first_name, user.last_name, user.username, user.phone),
                ["MessageId"] = msg.ID,
                ["BodyType"] = (int)CampaignResultBodyType.Text,
                ["Body"] = msg.message
            };
            if (msg.flags.HasFlag(TL.Message.Flags.has_media))
            {
                // Splits on the whole separator string, not on its characters; any parts after the
                // second are ignored.
                var media = (await ProcessFile(msg)).Split("[=<-|++|->=]");
                Hasil["BodyType"] = media.Length > 1 ? int.Parse(media[0]) : (int)CampaignResultBodyType.Text;
                Hasil["Body"] = media.Length > 1 ? media[1] : "";
                Hasil["Caption"] = msg.message;
            }
            return Hasil;
        }

        private static void PublishRabbit(object Pesan)
        {
            // The JSON is built outside the lock, so only the publish itself is serialized.
            var body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(Pesan));
            lock (RabbitLock)
            {
                // The empty exchange name is the broker's default exchange, which routes by queue
                // name, so the message goes straight to "chat.telegram". Mandatory is false and no
                // properties are sent.
                ChatM._channel.BasicPublish("", RabbitQueue, false, null, body);
            }
        }
    }
}
