/*
 * Each test drives the running account through the in-memory Telegram, either as the contact's
 * client AnnClient sending to the account, or as a second session of the account's own user
 * ("phone") sending to Ann, and then waits for the outcome in what TestHost gathers: JSON records
 * from the broker queue, messages in Ann's inbox, or counts of console output. All tests share the
 * one account and connection that TestHost starts once. Records and output pile up over the run,
 * so each test matches by message id or compares against a count taken before it acts.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TL;
using WTelegram;
using Xunit;
using static ChatTelegram.Tests.TestHost;

namespace ChatTelegram.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Waits up to 20 seconds for the first record that carries the sent message's id and is
        /// not of Type "crm", which skips reports made to the CRM under the same id; on timeout
        /// Record gives null, so the test's indexer then throws.
        /// </summary>
        private static JObject RecordOf(Message sent) => Record(r => (string)r["Type"] != "crm" && (int?)r["MessageId"] == sent.id);

        /// <summary>
        /// Each row gives a file name, the BodyType its record must carry and the word the receive
        /// log must show; for example "clip.mp4" expects BodyType 4 and "video".
        /// </summary>
        [Theory]
        [InlineData("sticker.webp", 7, "sticker")]
        [InlineData("clip.mp4", 4, "video")]
        [InlineData("voice.mp3", 2, "audio")]
        [InlineData("terms.pdf", 5, "document")]
        public async Task IncomingDocuments_AreClassifiedByNameAndMimeType(string name, int bodyType, string logged)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // The count is taken before sending, so exactly one more log line is needed, whatever
            // earlier tests logged.
            var before = Count($"Received message from @annlee: {logged}");
            var sent = await AnnClient.SendMediaAsync(Me, "", await AnnClient.UploadFileAsync(path));
            Assert.Equal(bodyType, (int)RecordOf(sent)["BodyType"]);
            Assert.True(Logged($"Received message from @annlee: {logged}", before + 1));
        }

        [Fact]
        public async Task VoiceNotesWithoutAFileName_AreClassifiedByMimeTypeBothWays()
        {
            var path = Path.Combine(Folder, "note.ogg");
            File.WriteAllBytes(path, new byte[] { 7, 8, 9 });
            var before = Count("Received message from @annlee: audio");
            // The Document carries only the uploaded id and a mime type, with no file name, so
            // only "audio/ogg" can lead to BodyType 2.
            var incoming = await AnnClient.SendMediaAsync(Me, "", new MessageMediaDocument { document = new Document { id = (await AnnClient.UploadFileAsync(path)).id, mime_type = "audio/ogg" } });
            Assert.Equal(2, (int)RecordOf(incoming)["BodyType"]);
            Assert.True(Logged("Received message from @annlee: audio", before + 1));

            // A second client logged in as the account's own user; what it sends to Ann is
            // recorded with Type "account". The using block disposes it, which detaches it from
            // MemoryTelegram.
            using var phone = await MemoryTelegram.ConnectAs(Me);
            var outgoing = await phone.SendMediaAsync(Ann, "", new MessageMediaDocument { document = new Document { id = (await phone.UploadFileAsync(path)).id, mime_type = "audio/ogg" } });
            var record = RecordOf(outgoing);
            Assert.Equal(("account", 2), ((string)record["Type"], (int)record["BodyType"]));
        }

        [Fact]
        public async Task SendMessageBase_RepliesToTheQuotedMessage_AndMarksAFailedSendAsAnError()
        {
            // lstTele is keyed by the account id as a string, "1" for Shop.
            var tele = ChatPlugin.lstTele[Shop.Id.ToString()];
            var asked = await AnnClient.SendMessageAsync(Me, "Is it in stock?");
            // quotedMessageId is passed as a string; the check is that Ann's copy of the answer
            // has reply_to_msg_id equal to the question's id.
            await tele.sendMessageBase(new IdPlus { Id = Ann.id }, "Yes, it is", new MessageSendOptions { quotedMessageId = asked.id.ToString() }, 0);
            Assert.Equal(asked.id, Received(m => m.message == "Yes, it is").reply_to?.reply_to_msg_id);

            // 424242 is neither Me nor Ann, so the send fails, and the result reports IsError.
            var failed = await tele.sendMessageBase(new IdPlus { Id = 424242 }, "to nobody", null, 0);
            Assert.True(failed.IsError);
        }

        [Fact]
        public async Task IncomingContactVenueAndGeo_AreRecordedAsTheirBodies()
        {
            // The vcard must come back as the record's Body unchanged, with BodyType 12.
            var vcard = "BEGIN:VCARD\nFN:Bob\nEND:VCARD";
            var contact = RecordOf(await AnnClient.SendMediaAsync(Me, "", new MessageMediaContact { vcard = vcard }));
            Assert.Equal((12, vcard), ((int)contact["BodyType"], (string)contact["Body"]));

            var venue = RecordOf(await AnnClient.SendMediaAsync(Me, "", new MessageMediaVenue { geo = new GeoPoint { lat = -6.2, lon = 106.8 }, title = "Shop", address = "Main St 1" }));
            Assert.Equal(9, (int)venue["BodyType"]);
            // A venue's Body is JSON whose loc joins title and address with a newline; the live
            // geo below has neither, so its loc is "".
            Assert.Equal("{\"lat\":-6.2,\"lng\":106.8,\"loc\":\"Shop\\nMain St 1\",\"file\":null}", (string)venue["Body"]);

            var geo = RecordOf(await AnnClient.SendMediaAsync(Me, "", new MessageMediaGeoLive { geo = new GeoPoint { lat = 1.5, lon = 2.5 } }));
            Assert.Equal("{\"lat\":1.5,\"lng\":2.5,\"loc\":\"\",\"file\":null}", (string)geo["Body"]);
        }

        [Fact]
        public async Task UnmatchedOutgoingMedia_IsRecordedWithItsOwnCaption()
        {
            var path = Path.Combine(Folder, "catalogue.pdf");
            File.WriteAllBytes(path, new byte[] { 4, 5, 6 });
            using var phone = await MemoryTelegram.ConnectAs(Me);
            var captioned = RecordOf(await phone.SendMediaAsync(Ann, "our catalogue", await phone.UploadFileAsync(path)));
            // The record keeps the caption as sent, and IdAgent is "0".
            Assert.Equal(("account", "our catalogue", "0"), ((string)captioned["Type"], (string)captioned["Caption"], (string)captioned["IdAgent"]));
            var bare = RecordOf(await phone.SendMediaAsync(Ann, "", await phone.UploadFileAsync(path)));
            // With an empty caption the record holds "", not null.
            Assert.Equal("", (string)bare["Caption"]);
        }

        /// <summary>
        /// Each row gives the chatbot payload, the exact text Ann receives (prefixed with the bot
        /// name "Helper" set in StartAccount) and the text reported to the CRM; for a choice only
        /// the prompt is reported, without the option lines.
        /// </summary>
        [Theory]
        [InlineData("{\"type\":\"carousel\",\"payload\":{\"items\":[{\"title\":\"Shoes\",\"subtitle\":\"Red\",\"imageUrl\":\"u1\"},{\"title\":\"Hat\",\"subtitle\":\"Blue\",\"imageUrl\":\"u2\"}]}}",
            "Helper: \n- Shoes\nRed\nu1\n\n- Hat\nBlue\nu2\n", "Helper: \n- Shoes\nRed\nu1\n\n- Hat\nBlue\nu2\n")]
        [InlineData("{\"type\":\"location\",\"payload\":{\"address\":\"Main St 1\",\"latitude\":\"-6.2\",\"longitude\":\"106.8\"}}",
            "Helper: https://maps.google.com/maps?q=-6.2,106.8&z=20", "Helper: https://maps.google.com/maps?q=-6.2,106.8&z=20")]
        [InlineData("{\"type\":\"choice\",\"payload\":{\"text\":\"Pick one\",\"options\":[{\"label\":\"Yes\",\"value\":\"1\"},{\"label\":\"No\",\"value\":\"2\"}]}}",
            "Helper: Pick one\n- Yes\n    ketik \"1\"\n- No\n    ketik \"2\"", "Helper: Pick one")]
        public void ChatbotTextPayloads_AreWrittenOutAndReported(string payload, string sent, string reported)
        {
            ChatM.MsgQueues.Add(BotItem(payload));
            var reply = Received(m => m.message == sent);
            // The crm report is found by the id of the message Ann actually received.
            Assert.Equal(reported, (string)Record(r => (string)r["Type"] == "crm" && (int?)r["MessageId"] == reply.id)["Item"]["Detail"]["Body"]);
        }

        /// <summary>
        /// Rows give the payload type, the key holding the URL, the file served and how the sent
        /// document's name must end; null means the reply must be a photo, as for image and card.
        /// </summary>
        [Theory]
        [InlineData("image", "imageUrl", "bot.png", null)]
        [InlineData("card", "imageUrl", "card.png", null)]
        [InlineData("audio", "audioUrl", "tune.mp3", ".mp3")]
        [InlineData("video", "videoUrl", "clip.mp4", ".mp4")]
        [InlineData("file", "fileUrl", "terms.pdf", "Terms")]
        public void ChatbotMediaPayloads_ReachTheContactAsMedia(string type, string key, string file, string documentNameEnd)
        {
            // The same bytes go into every file, whatever its extension.
            File.WriteAllBytes(Path.Combine(Crm.Folder, file), Convert.FromBase64String(Png));
            // Only messages with ids above the last one seen count, since earlier tests left media
            // in the inbox.
            var mark = LastReceivedId;
            ChatM.MsgQueues.Add(BotItem(JsonConvert.SerializeObject(new { type, payload = new Dictionary<string, string> { [key] = Crm.BaseUrl + "file/" + file, ["title"] = "Terms" } })));
            var reply = Received(m => m.id > mark && m.media != null);
            if (documentNameEnd == null) Assert.IsType<MessageMediaPhoto>(reply.media);
            else Assert.EndsWith(documentNameEnd, Assert.IsType<MessageMediaDocument>(reply.media).document.Filename);
        }

        [Fact]
        public void UnknownOrNeverStartedAccounts_AreIgnoredByStopDeleteAndUpdateBot()
        {
            // Account 99 is listed in ChatM.Accounts but never started; account 98 is not listed
            // at all.
            var never = new Account { Id = 99, Name = "never" };
            ChatM.Accounts.Add(never);
            var plugin = new ChatPlugin(never);
            foreach (var account in new[] { never, new Account { Id = 98 } })
            {
                var json = JsonConvert.SerializeObject(account);
                plugin.Stop(json);
                plugin.Delete(json);
                plugin.UpdateBot(json);
            }
            // None of the calls may have opened a Telegram client, and Delete must not have taken
            // account 99 off the list.
            Assert.Null(plugin._Tele);
            Assert.Contains(never, ChatM.Accounts);
            // Removed so later tests don't see the extra account.
            ChatM.Accounts.Remove(never);
        }

        [Fact]
        public async Task Upload_WithoutOrWithAWrongCookie_GivesAnEmptyBody()
        {
            // The original cookie is restored in finally, so later tests still pass the CRM's
            // check.
            var cookie = ChatM.ApiSession.Cookie;
            try
            {
                // An empty cookie and a wrong one log different texts; because "Unauthorized" is
                // also part of the first text, the second pass counts both kinds, yet only one new
                // line may appear in it.
                foreach (var (tried, said) in new[] { ("", "Unauthorized. Please login first."), ("crm=wrong", "Unauthorized") })
                {
                    ChatM.ApiSession.Cookie = tried;
                    var before = Count(said);
                    // On refusal the helper gives an empty string rather than throwing.
                    Assert.Equal("", await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "text/plain", "aGk=", "a.txt"));
                    Assert.Equal(before + 1, Count(said));
                }
            }
            finally
            {
                ChatM.ApiSession.Cookie = cookie;
            }
        }

        [Fact]
        public async Task MediaHelpers_GiveNullOrFalseOnFailure()
        {
            Assert.False(FileFolderHelpers.SaveBase64ToFile("not base64!", Path.Combine(Folder, "bad.bin")));
            Assert.Null(FileFolderHelpers.GetBase64FromFile(Path.Combine(Folder, "missing.bin")));
            Assert.Null(await FileFolderHelpers.GetBase64FromUrlAsync(Crm.BaseUrl + "file/missing.bin"));
            var media = await new MessageMedia().fromUrl(Crm.BaseUrl + "file/missing.pdf");
            // For a missing file, fromUrl still derives the mime type from the extension, but its
            // data stays null.
            Assert.Equal(("application/pdf", null), (media.mimetype, media.data));
        }
    }
}
