/*
 * Runs each job of the plug-in end to end against the TestHost fixtures imported statically: an
 * in-memory Telegram (MemoryTelegram) where the account user Me runs the plug-in and the contact
 * Ann sends through AnnClient, a CRM that serves files (Crm), and the shared ChatM lists. A test
 * either acts as Ann or adds an item to ChatM.MsgQueues, then waits for the effect. Record waits
 * for a reported record that matches a predicate, Received for a message Ann got, and Until for a
 * condition, while Logged and Count read the log. All tests share the running Shop account and its
 * Telegram instance, so changes one test makes to Shop or the queue are visible to the others.
 */
using System.Diagnostics;
using System.Text;
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TL;
using WTelegram;
using Xunit;
using static ChatTelegram.Tests.TestHost;

namespace ChatTelegram.Tests
{
    /// <summary>One test for each job of the plug-in, through ChatPlugin and Telegram as the host joins them.</summary>
    public class JobTests
    {
        /// <summary>
        /// Fetches the Telegram instance the plug-in keeps for the Shop account, keyed by the
        /// account id as a string.
        /// </summary>
        private static Telegram Tele => ChatPlugin.lstTele[Shop.Id.ToString()];

        /// <summary>
        /// The nullable cast makes a record without a MessageId fail the match instead of throwing.
        /// </summary>
        private static bool IsRecord(JObject r, string type, int messageId) => (string)r["Type"] == type && (int?)r["MessageId"] == messageId;

        [Fact]
        public void Start_SavesTheSessionLogsInFromItAndRunsTimersAndBot()
        {
            // The host saved the session under "ChatTG-{Id}.json" and the Telegram session under
            // "TG-{Id}.session", and Shop's id gives the 1 in both names.
            var saved = JsonConvert.DeserializeObject<ChatM.ChatSessions>(File.ReadAllText($"{ChatM.PathSessions}ChatTG-1.json"));
            Assert.Equal(Shop.Id, saved.account.Id);
            Assert.True(File.Exists($"{ChatM.PathSessions}TG-1.session"));
            Assert.Equal(Me.id, Tele._user.id);
            // Until repeats the lambda for up to the given wait. Returning "" marks success and
            // null keeps it waiting, so a non-null result means the queue timer was enabled in
            // time.
            Assert.NotNull(Until(() => Tele.TimerAntrian.Enabled ? "" : null, 5));
            Assert.NotNull(Tele.Bot);
            Assert.True(Logged("Bot Helper (BotpressCloud) ready"));
        }

        [Fact]
        public async Task IncomingTextAndPhoto_AreRecordedThePhotoAsItsUploadedUrl()
        {
            var text = await AnnClient.SendMessageAsync(Me, "where is my order?");
            // A message Ann sends to Me comes back as a "contact" record that carries the sender's
            // id, name, username, phone and access hash.
            var record = Record(r => IsRecord(r, "contact", text.id));
            Assert.Equal((Shop.Id, Ann.id, "Ann Lee", "annlee", "+2000", Ann.access_hash.ToString()),
                ((long)record["AccountId"], (long)record["User"]["id"], (string)record["User"]["name"], (string)record["User"]["username"], (string)record["User"]["phone"], (string)record["User"]["access_hash"]));
            Assert.Equal((1, "where is my order?"), ((int)record["BodyType"], (string)record["Body"]));

            var path = Path.Combine(Folder, "receipt.png");
            File.WriteAllBytes(path, Convert.FromBase64String(Png));
            var photo = await AnnClient.SendMediaAsync(Me, "receipt", await AnnClient.UploadFileAsync(path));
            record = Record(r => IsRecord(r, "contact", photo.id));
            // BodyType 3 is the photo path of ProcessFile, and the caption is recorded separately
            // from the body.
            Assert.Equal((3, "receipt"), ((int)record["BodyType"], (string)record["Caption"]));
            var url = (string)JObject.Parse((string)record["Body"])["Url"];
            // The uploaded URL must serve the same bytes as the original file, which checks the
            // whole download, encode and upload chain.
            Assert.Equal(File.ReadAllBytes(path), await new HttpClient().GetByteArrayAsync(url));
        }

        [Fact]
        public async Task OutgoingMessages_AreMatchedAgainstQueuedSends()
        {
            // The note "42" is expected back as IdAgent, tying a send to the agent that queued it.
            var item = Item("Agent", "Your order shipped", note: "42");
            ChatM.MsgQueues.Add(item);
            var queued = Received(m => m.message == "Your order shipped");
            var matched = Record(r => IsRecord(r, "account", queued.id));
            // A send that came from the queue is matched to its queue item: IdPesan is the item's
            // Data.Id, and Body is empty.
            Assert.Equal(("42", item.Data.Id, false, ""), ((string)matched["IdAgent"], (long)matched["IdPesan"], (bool)matched["dariCRM"], (string)matched["Body"]));

            // A second session of Me stands in for the owner typing on a phone. Its message
            // matches no queued item, so it gets IdAgent "0" and IdPesan 0 and keeps its text as
            // Body.
            using var phone = await MemoryTelegram.ConnectAs(Me);
            var typed = await phone.SendMessageAsync(Ann, "typed on the phone");
            var own = Record(r => IsRecord(r, "account", typed.id));
            Assert.Equal(("0", 0L, false, "typed on the phone"), ((string)own["IdAgent"], (long)own["IdPesan"], (bool)own["dariCRM"], (string)own["Body"]));
        }

        [Fact]
        public async Task CrmReply_SendsTextThenAttachmentAndReportsEach()
        {
            var asked = await AnnClient.SendMessageAsync(Me, "May I have the invoice?");
            var item = Item("OutboxCRM", "Here is the invoice", Attach("invoice.pdf", Encoding.UTF8.GetBytes("%PDF-1.4 invoice")), note: "7");
            // Data.Name carries the id of the message to reply to, which every send for this item
            // must then quote.
            item.Data.Name = asked.id.ToString();
            ChatM.MsgQueues.Add(item);
            var text = Received(m => m.message == "Here is the invoice");
            var file = Received(m => m.media is MessageMediaDocument { document.Filename: string name } && name.EndsWith("invoice.pdf"));
            // The text must go out before the attachment, and message ids rise in send order.
            Assert.True(file.id > text.id);
            foreach (var sent in new[] { text, file })
            {
                // For each of the two sends, the test expects a reply to Ann's question, one "crm"
                // report with Source "inbox", and one "account" record marked as from the CRM with
                // agent "7".
                Assert.Equal(asked.id, sent.reply_to?.reply_to_msg_id);
                var report = Record(r => IsRecord(r, "crm", sent.id));
                Assert.Equal(("inbox", item.Data.Id, Ann.id.ToString()), ((string)report["Source"], (long)report["CampaignId"], (string)report["ToId"]));
                var outgoing = Record(r => IsRecord(r, "account", sent.id));
                Assert.Equal(("7", true), ((string)outgoing["IdAgent"], (bool)outgoing["dariCRM"]));
            }
        }

        [Fact]
        public void Campaign_GoesOutThroughTheOutboxAtTheSessionInterval()
        {
            // A campaign item sends its body first and its attachment after a pause taken from the
            // session's send interval.
            var item = Item("Campaign", "Big sale today", Attach("flyer.png", Convert.FromBase64String(Png)));
            ChatM.MsgQueues.Add(item);
            var report = Record(r => (string)r["Type"] == "crm" && (long)r["CampaignId"] == item.Data.Id);
            Assert.Equal("campaign", (string)report["Source"]);
            var text = Received(m => m.message == "Big sale today");
            // The stopwatch starts once the text has arrived, so it measures only the gap before
            // the photo.
            var watch = Stopwatch.StartNew();
            Assert.NotNull(Received(m => m.id > text.id && m.media is MessageMediaPhoto));
            // The gap must be at least 800 ms, which rules out an immediate second send, and at
            // most 5000 ms.
            Assert.InRange(watch.ElapsedMilliseconds, 800, 5000);
        }

        [Fact]
        public void ChatbotTextReply_ReachesTheContactUnderTheBotName()
        {
            ChatM.MsgQueues.Add(BotItem("{\"type\":\"text\",\"payload\":{\"text\":\"How can I help?\"}}"));
            // A chatbot text reply is sent with the bot name "Helper" and a colon prefixed to it.
            var reply = Received(m => m.message == "Helper: How can I help?");
            var report = Record(r => IsRecord(r, "crm", reply.id));
            Assert.Equal(("inbox", "Helper: How can I help?"), ((string)report["Source"], (string)report["Item"]["Detail"]["Body"]));
        }

        [Fact]
        public void UpdateBot_DeactivatesInitialisesOrRefusesTheBot()
        {
            // Each UpdateBot call reads the account from the JSON given, so the test changes Shop
            // and serialises it again each time.
            var plugin = new ChatPlugin(Shop);
            Shop.BotActive = 0;
            plugin.UpdateBot(JsonConvert.SerializeObject(Shop));
            Assert.Null(Tele.Bot);
            Assert.True(Logged("Successfully deactivated bot"));

            Shop.BotActive = 1;
            // With BotActive 1 but no endpoint, the failure message lists only BotEndpoint, the
            // one setting that is empty.
            Shop.BotEndpoint = null;
            plugin.UpdateBot(JsonConvert.SerializeObject(Shop));
            Assert.True(Logged("Bot settings missing: BotEndpoint"));

            // The count taken before the call lets the test tell the new "ready" line from the one
            // logged at start-up.
            var ready = Count("Bot Helper (BotpressCloud) ready");
            Shop.BotEndpoint = Crm.BaseUrl + "bot";
            plugin.UpdateBot(JsonConvert.SerializeObject(Shop));
            Assert.True(Logged("Bot Helper (BotpressCloud) ready", ready + 1));
            // The final call leaves Shop with BotActive 1 and a working endpoint, so later tests
            // see an active bot again.
            Assert.Same(Tele.Bot, Tele.Bot2);
        }

        [Fact]
        public async Task Stop_DisconnectsTheAccountAndDropsItFromAccounts()
        {
            var bob = MemoryTelegram.RegisterUser("+3000", "Bob", null, "bobshop");
            // A second account, with id 2, runs as Bob alongside Shop.
            var account = StartAccount(2, bob);
            await AnnClient.SendMessageAsync(bob, "before stop");
            Assert.NotNull(Record(r => (string)r["Body"] == "before stop" && (long)r["AccountId"] == 2));
            ChatM.MsgQueues.Add(Item("Agent", "sent while Bob runs"));
            // An item with no ProcessBy is still sent by Me while Bob runs.
            Assert.Equal(Me.id, Received(m => m.message == "sent while Bob runs").peer_id.ID);

            var stops = Count("Stop account account2");
            new ChatPlugin(account).Stop(JsonConvert.SerializeObject(account));
            Assert.True(Logged("Stop account account2", stops + 1));
            Assert.DoesNotContain(account, ChatM.Accounts);
            // An item with ProcessBy set to Bob's id must wait in the queue while Bob is stopped.
            var waiting = Item("Agent", "queued while Bob is stopped");
            waiting.Detail.ProcessBy = account.Id;
            ChatM.MsgQueues.Add(waiting);
            await AnnClient.SendMessageAsync(bob, "after stop");
            // With a wait of 3, Record gives null when nothing matches, so no record may appear
            // for a message to the stopped account.
            Assert.Null(Record(r => (string)r["Body"] == "after stop", 3));
            Assert.Contains(waiting, ChatM.MsgQueues);
            ChatM.MsgQueues.Add(Item("Agent", "sent after Bob stopped"));
            Assert.Equal(Me.id, Received(m => m.message == "sent after Bob stopped").peer_id.ID);

            // Started again: what waited goes out, and the next stop reaches the session started last.
            account = StartAccount(2, bob);
            // After the restart, the item that waited reaches Ann from Bob.
            Assert.Equal(bob.id, Received(m => m.message == "queued while Bob is stopped").peer_id.ID);
            await AnnClient.SendMessageAsync(bob, "after restart");
            Assert.NotNull(Record(r => (string)r["Body"] == "after restart" && (long)r["AccountId"] == 2));
            new ChatPlugin(account).Stop(JsonConvert.SerializeObject(account));
            Assert.True(Logged("Stop account account2", stops + 2));
            await AnnClient.SendMessageAsync(bob, "after second stop");
            Assert.Null(Record(r => (string)r["Body"] == "after second stop", 3));
        }

        [Fact]
        public void Delete_DisconnectsTheAccountAndDropsItsPluginEntry()
        {
            var cy = MemoryTelegram.RegisterUser("+4000", "Cy", null, "cyshop");
            var account = StartAccount(3, cy);

            new ChatPlugin(account).Delete(JsonConvert.SerializeObject(account));
            Assert.DoesNotContain(account, ChatM.Accounts);
            Assert.DoesNotContain(ChatM.LstPlugin, p => p.idAkun == "3");
            // Assert.Throws checks the exact exception type, so this passes only if the call on
            // the disposed client throws ObjectDisposedException directly rather than through
            // .Result.
            Assert.Throws<ObjectDisposedException>(() => ChatPlugin.lstTele["3"]._client.Messages_GetAllDialogs().Result);
        }

        [Fact]
        public async Task FatalConnectionError_ReconnectsWhileTheBrokerIsOpen()
        {
            var reconnecting = Count("Reconnecting Telegram...");
            Reconnect();
            // One simulated fatal error must cause exactly one reconnect, measured as a change in
            // the log count.
            Assert.Equal(reconnecting + 1, Count("Reconnecting Telegram..."));
            var message = await AnnClient.SendMessageAsync(Me, "are you back?");
            Assert.NotNull(Record(r => IsRecord(r, "contact", message.id)));
        }

        [Fact]
        public async Task SendWithOption_SendsTextAndImage()
        {
            // SendWithOption is called with the account id "1" and Ann's id, first with the "text"
            // mode.
            await Tele.SendWithOption("1", Ann.id.ToString(), "sent by option", "", "text", 0, 0);
            Assert.NotNull(Received(m => m.message == "sent by option"));
            // The last received id serves as a mark, so the photo check cannot match an earlier
            // photo.
            var mark = LastReceivedId;
            File.WriteAllBytes(Path.Combine(Crm.Folder, "option.png"), Convert.FromBase64String(Png));
            await Tele.SendWithOption("1", Ann.id.ToString(), Crm.BaseUrl + "file/option.png", "option.png", "image", 0, 0);
            Assert.NotNull(Received(m => m.id > mark && m.media is MessageMediaPhoto));
        }

        [Fact]
        public async Task Dialogs_ListUsersGroupsAndChannels()
        {
            // The group and channel each hold Me and Ann, which gives the participant count of 2
            // checked below.
            MemoryTelegram.CreateGroup("Test group", Me, Ann);
            MemoryTelegram.CreateChannel("Test channel", Me, Ann);
            var chats = await Tele.GetDialogs();
            Assert.Contains(chats, c => (c.type, c.id, c.title, c.username, c.phone) == ("User", Ann.id, "Ann Lee", "annlee", "+2000"));
            Assert.Contains(chats, c => (c.type, c.title, c.participants_count) == ("Group", "Test group", 2));
            Assert.Contains(chats, c => (c.type, c.title, c.participants_count) == ("Channel", "Test channel", 2));
            // GetDialogs must store the very list it returns in LstChats.
            Assert.Same(chats, Tele.LstChats);

            await Tele.GetAllDialog();
            // The expected line matches the format GetAllDialog writes. The user's ToString shows
            // "@annlee" here.
            Assert.True(Logged($"User @annlee id => {Ann.id} dan +2000"));
            // The chat's printed form includes its quoted title, so GetContactGroup must add
            // exactly one more such line.
            var listed = Count("\"Test group\"");
            await Tele.GetContactGroup();
            Assert.Equal(listed + 1, Count("\"Test group\""));
        }

        [Fact]
        public async Task Media_LoadsFromPathAndUrl_AndBase64RoundTrips()
        {
            var path = Path.Combine(Folder, "media.png");
            File.WriteAllBytes(path, Convert.FromBase64String(Png));
            File.Copy(path, Path.Combine(Crm.Folder, "media.png"), true);
            var url = Crm.BaseUrl + "file/media.png";

            var fromPath = await new MessageMedia().fromFilePath(path);
            Assert.Equal(("image/png", Png, "media.png"), (fromPath.mimetype, fromPath.data, fromPath.filename));
            // The third argument sets the filename reported for a URL, in place of the name taken
            // from the URL.
            var fromUrl = await new MessageMedia().fromUrl(url, null, "shown.png");
            Assert.Equal(("image/png", Png, "shown.png"), (fromUrl.mimetype, fromUrl.data, fromUrl.filename));
            var shared = new MessageMediaShared().fromFilePathShared(path);
            Assert.Equal(("image/png", Png, "media.png"), (shared.mimetype, shared.data, shared.filename));
            var sharedUrl = await new MessageMediaShared().fromUrlShared(url);
            Assert.Equal(("image/png", Png, "media.png"), (sharedUrl.mimetype, sharedUrl.data, sharedUrl.filename));

            var copy = Path.Combine(Folder, "copy.png");
            // The file is saved from base64 and read back, and must give the same base64 string.
            Assert.True(FileFolderHelpers.SaveBase64ToFile(Png, copy));
            Assert.Equal(Png, FileFolderHelpers.GetBase64FromFile(copy));
        }

        [Fact]
        public void OpenDir_RevealsAFileOrOpensAFolder()
        {
            var log = Path.Combine(Folder, "explorer.log");
            // EXPLORER_LOG names the file where the explorer launch is recorded during the test.
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            var file = Path.Combine(Folder, "shown.txt");
            File.WriteAllText(file, "shown");

            FileFolderHelpers.OpenDir(file);
            FileFolderHelpers.OpenDir(Folder);
            // A path that does not exist must open nothing, which keeps the log at exactly two
            // lines.
            FileFolderHelpers.OpenDir(Path.Combine(Folder, "no-such-thing"));
            Assert.NotNull(Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 2 ? "" : null, 10));
            // The extra half second gives any late third launch time to appear before the lines
            // are compared.
            Thread.Sleep(500);
            // The launches are not ordered, so the log lines are sorted before comparison.
            Assert.Equal(new[] { "Explorer: /select," + file, "Explorer: " + Folder }, File.ReadAllLines(log).Order());
        }

        [Fact]
        public void Main_WaitsForALineThenExits()
        {
            using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Telegram).Assembly.Location}\"") { RedirectStandardInput = true });
            // The program must still be running after one second because it waits for a line on
            // standard input.
            Assert.False(process.WaitForExit(1000));
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
