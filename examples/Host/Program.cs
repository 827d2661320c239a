// Example host: does the chat-manager host's part for one Telegram account. It sets ChatM up,
// starts the CRM stand-in, opens the RabbitMQ channel, registers the account and a contact with the
// Telegram stand-in, starts ChatPlugin and prints every record the plug-in publishes. Commands are
// read from standard input; see README.md.
using System.Text;
using ChatManagerShared;
using ChatTelegram;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using TL;
using WTelegram;

// Reads an environment variable and falls back to the default when it is unset or empty. For
// example, with CRM_PORT unset this gives "5080", which int.Parse turns into 5080.
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

var folder = Path.Combine(Path.GetTempPath(), "chattelegram-host");
// The folder is wiped on every start, so sessions and CRM uploads from an earlier run are gone.
// The account then always logs in from the session made below.
if (Directory.Exists(folder)) Directory.Delete(folder, true);
ChatM.PathSessions = Path.Combine(folder, "sessions") + Path.DirectorySeparatorChar;
Directory.CreateDirectory(ChatM.PathSessions);

// A new random cookie is made on each run. CrmServer is given the same value and stores an upload
// only when the request's Cookie header equals it, so the cookie must be set before the server is
// built.
ChatM.ApiSession.Cookie = "crm-session=" + Guid.NewGuid().ToString("N");
using var crm = new CrmServer(int.Parse(Setting("CRM_PORT", "5080")), Path.Combine(folder, "crm"), ChatM.ApiSession.Cookie);
// The CRM base URL ends in a slash, so crm.BaseUrl + "bot" and the file/ links join without adding
// one.
ChatM.Cfg.BaseUrl = crm.BaseUrl;
File.WriteAllText(Path.Combine(crm.Folder, "brochure.txt"), "Opening hours: 9 to 5.");
// These are two files for the CRM's file/ route to serve. The route picks each Content-Type from
// the file extension.
File.WriteAllBytes(Path.Combine(crm.Folder, "logo.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));

using var connection = new ConnectionFactory { HostName = Setting("RABBITMQ_HOST", "localhost") }.CreateConnection();
ChatM._channel = connection.CreateModel();
using var listening = connection.CreateModel();
// The queue is declared before the consumer attaches so that it exists. RabbitMQ accepts a repeat
// declaration with the same durable, exclusive and autoDelete settings, but refuses one whose
// settings differ from the existing queue.
listening.QueueDeclare(Telegram.RabbitQueue, durable: false, exclusive: false, autoDelete: false);
var consumer = new EventingBasicConsumer(listening);
consumer.Received += (_, e) => Console.WriteLine("RECORD " + Encoding.UTF8.GetString(e.Body.Span));
// Because autoAck is true, each record counts as acknowledged on delivery and is not delivered
// again.
listening.BasicConsume(Telegram.RabbitQueue, true, consumer);

// RegisterUser returns the existing user for a phone that is already registered, so repeated calls
// with the same phone give the same user.
var me = MemoryTelegram.RegisterUser("+15550001", "Shop", "Desk", "shopdesk");
var ann = MemoryTelegram.RegisterUser("+15550002", "Ann", "Lee", "annlee");
// CreateGroup and CreateChannel each store a first message, the title, from the creator. The group
// and channel therefore appear in the account's dialogs before anyone writes in them.
MemoryTelegram.CreateGroup("Shop team", me, ann);
MemoryTelegram.CreateChannel("Shop news", me, ann);

// ApiClient holds the phone number that MemoryTelegram.Login looks the user up by when no session
// file matches. BotEndpoint points at the CRM server, which answers 404 for every path except
// file/ and the upload route.
var account = new Account { Id = 1, Name = "shop", Code = "TG", ApiClient = me.phone, BotName = "Helper", BotEngine = "BotpressCloud", BotEndpoint = crm.BaseUrl + "bot" };
ChatM.Accounts.Add(account);
ChatM.LstPlugin.Add(new ChatM.ListPlugins { idAkun = account.Id.ToString() });
// sessionData is a token registered by NewSession, so Login finds the user from the session and
// asks for no code.
var telegramSession = new TelegramSession { apiId = "1", apiHash = "example", sessionData = MemoryTelegram.NewSession(me) };
var plugin = new ChatPlugin(account);
// Start takes a ChatSessions as JSON, and its data field is itself a JSON string of the
// TelegramSession, so the session is serialized twice.
plugin.Start(JsonConvert.SerializeObject(new ChatM.ChatSessions { account = account, data = JsonConvert.SerializeObject(telegramSession), IntervalMin = 2, IntervalMax = 4 }));

// A second client, logged in as Ann from its own session file, plays the contact's side of the
// conversation.
var annClient = await MemoryTelegram.ConnectAs(ann);
annClient.OnUpdate += updates =>
{
    // MemoryTelegram pushes each private message to the clients of both sender and recipient and
    // flags the sender's copy with out_. Skipping out_ messages leaves only what Ann receives.
    foreach (var message in updates.UpdateList.OfType<UpdateNewMessage>().Select(u => u.message).Where(m => !m.flags.HasFlag(Message.Flags.out_)))
        Console.WriteLine($"ANN GOT {message.id}: {message.message}" + (message.reply_to != null ? $" (reply to {message.reply_to.reply_to_msg_id})" : "") + message.media switch
        {
            MessageMediaPhoto p => $" [photo {p.photo.id}]",
            MessageMediaDocument d => $" [document {d.document.Filename}, {d.document.mime_type}]",
            _ => "",
        });
    return Task.CompletedTask;
};
Console.WriteLine($"Host ready: account {account.Id} is Telegram user {me.id}, contact Ann is user {ann.id}; ToolId {Telegram.ToolId}; CRM files at {crm.BaseUrl}file/ (brochure.txt, logo.png). Type help.");

string line;
// ReadLine returns null at end of input, which ends the loop just as quit does.
while ((line = Console.ReadLine()) != null)
{
    // Split with a count of 2 keeps everything after the first space as one argument. For example,
    // "file /tmp/a.pdf my caption" gives ["file", "/tmp/a.pdf my caption"], and the file case
    // splits that again into path and caption.
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            // me converts to an InputPeer that carries its id and access hash, and
            // MemoryTelegram.Send checks both.
            case "text": await annClient.SendMessageAsync(me, rest); break;
            case "file":
                var file = rest.Split(' ', 2);
                // In MemoryTelegram, an upload with a jpeg, png or bmp extension arrives as a
                // photo. Any other extension arrives as a document whose MIME type comes from the
                // extension.
                await annClient.SendMediaAsync(me, file.Length > 1 ? file[1] : "", await annClient.UploadFileAsync(file[0]));
                break;
            case "contact": await annClient.SendMediaAsync(me, "", new MessageMediaContact { vcard = "BEGIN:VCARD\nFN:Bob Lee\nTEL:+15550003\nEND:VCARD" }); break;
            case "venue": await annClient.SendMediaAsync(me, "", new MessageMediaVenue { geo = new GeoPoint { lat = -6.2, lon = 106.8 }, title = "Shop", address = "Main St 1" }); break;
            case "geo": await annClient.SendMediaAsync(me, "", new MessageMediaGeo { geo = new GeoPoint { lat = -6.2, lon = 106.8 } }); break;
            case "queue": ChatM.MsgQueues.Add(JsonConvert.DeserializeObject<RabbitMsg>(rest)); break;
            case "bot":
                // Any word other than "on", including none, turns the bot off.
                account.BotActive = rest == "on" ? 1 : 0;
                plugin.UpdateBot(JsonConvert.SerializeObject(account));
                break;
            case "dialogs":
                // The indexer throws if lstTele has no entry for the account id; the catch below
                // prints the message.
                var tele = ChatPlugin.lstTele[account.Id.ToString()];
                foreach (var chat in await tele.GetDialogs())
                    Console.WriteLine($"DIALOG {chat.type} {chat.id} {chat.title}");
                await tele.GetAllDialog();
                await tele.GetContactGroup();
                break;
            case "option":
                var option = rest.Split(' ', 2);
                var image = option[0] == "image" ? option[1].Split(' ', 2) : new[] { option[1], "" };
                await ChatPlugin.lstTele[account.Id.ToString()].SendWithOption(account.Id.ToString(), ann.id.ToString(), image[0], image.Length > 1 ? image[1] : "", option[0], 0, 0);
                break;
            case "stop": plugin.Stop(JsonConvert.SerializeObject(account)); break;
            case "delete": plugin.Delete(JsonConvert.SerializeObject(account)); break;
            // Returning from the top-level statements ends the program. The using declarations
            // then dispose the listening channel, the connection and the CRM server, in that
            // order.
            case "quit": return;
            default:
                Console.WriteLine("Commands: text <words> | file <path> [caption] | contact | venue | geo | queue <RabbitMsg JSON> | bot on|off | dialogs | option text <words> | option image <url> <name> | stop | delete | quit");
                break;
        }
    }
    catch (Exception ex)
    {
        // A failing command, such as bad JSON or a missing argument, is reported here and the loop
        // reads the next line.
        Console.WriteLine("ERROR " + ex.Message);
    }
}
