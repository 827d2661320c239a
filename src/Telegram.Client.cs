/*
 * Sends text, location and file messages to a Telegram user through the WTelegram client in
 * _client, and turns incoming media into the CRM's "BodyType[=<-|++|->=]Body" strings.
 * sendMessageBase picks SendText, SendLocation or SendMessageFile from the content's type. Each
 * send first loads all dialogs and looks the recipient up among their users, so the recipient must
 * already share a dialog with the account. SendMessageFile downloads a URL into the account's
 * session folder with GetLocalFile, uploads it and then deletes the local copy. GetDialogs fills
 * the shared Users, Chats and LstChats members, and ProcessFile downloads received media into the
 * same folder before uploading it through ApiHelper.
 */
using ChatManagerShared;
using TL;
using WTelegram;
using File = System.IO.File;
namespace ChatTelegram
{
    public partial class Telegram
    {
        /// <summary>
        /// Downloads media to a local file, uploads it and sends it to ToId.Id with
        /// options.caption, replying to message IdAlias when one is given. Any exception is caught
        /// and returned as IsError and ErrMsg instead of being thrown.
        /// </summary>
        public async Task<RsApi<TL.Message>> SendMessageFile(IdPlus ToId, string media, string OriName, MessageSendOptions options = null, string IdAlias = null)
        {
            var Hasil = new RsApi<TL.Message>();
            // step records the last stage reached, and the error message reports it. For example,
            // "SendMessageFile step 4: ..." means the download and the recipient lookup succeeded
            // but the upload failed.
            int step = 0;
            try
            {
                step = 1;
                // GetLocalFile logs its own failures and returns an empty path. In that case, the
                // upload at step 4 is the stage that throws.
                var localPath = GetLocalFile(media, OriName);
                step = 2;
                var dialogs = await _client.Messages_GetAllDialogs();
                step = 3;
                // Indexing the users dictionary throws KeyNotFoundException if the id has no
                // dialog with this account, which this method reports as step 3. The User converts
                // implicitly to an InputPeer.
                InputPeer peer = dialogs.users[ToId.Id];
                step = 4;
                InputFileBase inputFile = await _client.UploadFileAsync(localPath);
                step = 5;
                if (IdAlias != null)
                {
                    // An empty or null caption is sent as a single space. IdAlias must parse as an
                    // int message id, or int.Parse throws a FormatException.
                    Hasil.Data = await _client.SendMediaAsync(peer, string.IsNullOrEmpty(options.caption) ? " " : options.caption, inputFile,
                         reply_to_msg_id: int.Parse(IdAlias));
                }
                else
                {
                    Hasil.Data = await _client.SendMediaAsync(peer, string.IsNullOrEmpty(options.caption) ? " " : options.caption, inputFile,
                         reply_to_msg_id: 0);

                }

                // The downloaded copy is removed only after a successful send.
                if (File.Exists(localPath)) File.Delete(localPath);
            }
            catch (Exception ex)
            {
                // Because the catch covers every stage, the caller always gets an RsApi back
                // rather than an exception.
                string Msg = $"SendMessageFile step {step}: {ex.Message} ";

                Logger.Error(Msg);
                Hasil.IsError = true;
                Hasil.ErrMsg = Msg;
            }
            

            return Hasil ;


        }
        

        /// <summary>
        /// Unlike SendMessageFile, this method has no try/catch. A missing recipient or a
        /// non-numeric IdAlias throws to the caller.
        /// </summary>
        public async Task<RsApi<TL.Message>> SendText(IdPlus To, string msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0,
            string IdAlias = null)
        {
            var Hasil = new RsApi<TL.Message>();
            var dialogs = await _client.Messages_GetAllDialogs();
            // The dialog list is fetched again on every call, because the users dictionary is how
            // a bare id becomes a peer with its access hash.
            InputPeer peer = dialogs.users[To.Id];

            if (IdAlias != null)
            {
                Hasil.Data = await _client.SendMessageAsync(peer, msg,reply_to_msg_id: int.Parse(IdAlias));
            }
            else
            {
                // A reply_to_msg_id of 0 sends a plain message that replies to nothing.
                Hasil.Data = await _client.SendMessageAsync(peer, msg, reply_to_msg_id: 0);

            }

            return Hasil;
        }

        public async Task<RsApi<TL.Message>> SendLocation(IdPlus To, string msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0,
            string IdAlias = null)
        {
            var Hasil = new RsApi<TL.Message>();
            var dialogs = await _client.Messages_GetAllDialogs();
            InputPeer peer = dialogs.users[To.Id];

            // msg must be "lat[-{=||=}-]lng", which is the form sendMessageBase builds by joining
            // its list. For example, "-6.2[-{=||=}-]106.8" splits into "-6.2" and "106.8".
            var latlng = msg.Split("[-{=||=}-]");

            var messageMediaGeo = new TL.InputMediaGeoPoint()
            {
                geo_point = new TL.InputGeoPoint
                {
                    lat =  double.Parse(latlng[0]),
                    lon =  double.Parse(latlng[1]),
                    accuracy_radius = 0,
                    flags = 0
                }
            };

            

            // The location goes out as a text message holding a Google Maps link at zoom 21. Only
            // the send is inside the try: a malformed msg fails in Split or double.Parse above and
            // throws to the caller.
            try
            {
                if (IdAlias != null)
                {
                    Hasil.Data = await _client.SendMessageAsync(peer, $"https://maps.google.com/maps?q={latlng[0]},{latlng[1]}&z=21",
                        reply_to_msg_id: int.Parse(IdAlias));
                }
                else
                {
                    Hasil.Data = await _client.SendMessageAsync(peer, $"https://maps.google.com/maps?q={latlng[0]},{latlng[1]}&z=21",
                        reply_to_msg_id: 0);
                }
            }
            catch (Exception e) { Logger.Fatal(e.Message); Hasil.Error(e.Message); }

            

            return Hasil;
        }

        /// <summary>
        /// Prints every active chat, framed by two separator lines, to the console.
        /// </summary>
        public async Task GetContactGroup()
        {
            var chats = await _client.Messages_GetAllChats();
            Console.WriteLine("=============================================");
            // Messages_GetAllChats returns chats keyed by id, and only their values are printed.
            foreach (var chat in chats.chats.Values.Where(c => c.IsActive))
            {
                Console.WriteLine(chat);
            }
            Console.WriteLine("=============================================");
        }

        /// <summary>
        /// Builds one NbChat per dialog and stores the list in LstChats. frmCaller is only passed
        /// on to the logger.
        /// </summary>
        public async Task<List<NbChat>> GetDialogs(object frmCaller=null)
        {
            int Step = 0;
            var Hasil = new List<NbChat>();
            
            try
            {
                Step = 1;
                Step = 2;
                var dialogs = await _client.Messages_GetAllDialogs();
                // CollectUsersChats merges the dialog's users and chats into the shared Users and
                // Chats dictionaries, which the lookups below read.
                dialogs.CollectUsersChats(Users, Chats);     // for displaying names/titles based on id
                Step = 3;
                // dialogs.Messages holds the top message of each dialog, so each iteration
                // describes one dialog through its message's peer.
                foreach (var msg in dialogs.Messages)
                {
                    Step = 4;
                    // The id starts as the message id and stays that way only when the message has
                    // no peer.
                    var chat = new NbChat { id = msg.ID };

                    if (msg.Peer == null)
                    {
                        chat.title = "Peer is Null";
                        chat.type = "Unknown";
                    }
                    else
                    {
                        chat.id = msg.Peer.ID;

                        if (msg.Peer is PeerUser)
                        {
                            Step = 5;
                            var usr = Users[msg.Peer.ID];
                            // A user with first_name "Ann" and last_name "Lee" gets the title "Ann
                            // Lee". An empty last name leaves just the first name.
                            chat.title = string.IsNullOrEmpty(usr.last_name) ? usr.first_name : usr.first_name + " " + usr.last_name;
                            chat.type = "User";
                            chat.username = usr.username;
                            chat.phone = usr.phone;
                            chat.access_hash = usr.access_hash.ToString();
                        }
                        else if (msg.Peer is PeerChat)
                        {
                            Step = 6;
                            var cht = Chats[msg.Peer.ID];

                            if (cht is Chat ct)
                            {
                                chat.title = ct.Title;
                                chat.type = "Group";
                                chat.participants_count = ct.participants_count;
                            }
                            else if (cht is ChatForbidden chatForbidden)
                            {
                                chat.title = chatForbidden.Title;
                                chat.type = "ChatForbidden";
                            }
                        }
                        else if (msg.Peer is PeerChannel)
                        {
                            Step = 7;
                            // This branch reads dialogs.chats directly, which CollectUsersChats
                            // has also merged into Chats.
                            var cht = dialogs.chats[msg.Peer.ID];

                            if (cht is Channel chtx)
                            {
                                Step = 8;
                                chat.title = chtx.Title;
                                chat.type = "Channel";
                                chat.participants_count = chtx.participants_count;
                                chat.access_hash = chtx.access_hash.ToString();

                            }
                            else if (cht is ChannelForbidden channelForbidden)
                            {
                                chat.title = channelForbidden.Title;
                                chat.type = "ChannelForbidden";
                                chat.access_hash = channelForbidden.access_hash.ToString();
                            }
                        }
                        else
                        {
                            chat.title = $"Peer {msg.Peer.ID}";
                            chat.type = "Unknown";
                        }
                    }

                    // A group or channel of any other subtype keeps an empty title and type but is
                    // still added.
                    Hasil.Add(chat);
                }
                Step = 9;
                // LstChats is replaced only when the whole loop finishes. After an exception, the
                // caller still gets the partial list, but LstChats keeps its previous value.
                LstChats = Hasil;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"GetDialogs step {Step} : {ex.Message}", frmCaller);
            }

            return Hasil;
        }

        /// <summary>
        /// Writes each active user, with id and phone, and each active chat to the console.
        /// </summary>
        public async Task GetAllDialog()
        {
            var dialogs = await _client.Messages_GetAllDialogs();

            // UserOrChat resolves a dialog's peer to its User or ChatBase. Inactive entries and
            // other results match no case and are skipped.
            foreach (var dialog in dialogs.dialogs)
                switch (dialogs.UserOrChat(dialog))
                {
                    case TL.User user when user.IsActive:
                        Console.WriteLine($"User " + user + $" id => {user.id} dan {user.phone}");
                        break;
                    case ChatBase { IsActive: true } chat:
                        Console.WriteLine(chat);
                        break;
                }
        }

        /// <summary>
        /// Downloads Url into the account's session folder and returns the local path, or an empty
        /// string if any step fails.
        /// </summary>
        public string GetLocalFile(string Url, string OriName)
        {
            var HasilReturn = "";
            int step = 0;
            string localPath = "";
            string newName = OriName;
            try
            {
                step = 1;
                // The folder is PathSessions plus "{Code}-{Id}\". Path.GetDirectoryName drops the
                // trailing separator, so PathSessions "C:\s\", Code "TG" and Id 1 give
                // "C:\s\TG-1".
                string FolderTujuan = Path.GetDirectoryName(String.Concat(ChatManagerShared.ChatM.PathSessions, $"{Account.Code}-{Account.Id}\\"));
                if (!System.IO.Directory.Exists(FolderTujuan)) { System.IO.Directory.CreateDirectory(FolderTujuan); }
                step = 2; string extension = System.IO.Path.GetExtension(Url);
                step = 3;
                // An empty OriName produces a name from the local time as 14 digits
                // (yyyyMMddHHmmss) plus the URL's extension. Two downloads in the same second
                // therefore get the same path.
                if (newName == "")
                {
                    newName = System.DateTime.Now.ToString("yyyyMMddHHmmss") + extension;
                    localPath = (FolderTujuan + "\\" + newName);
                }
                else
                {
                    localPath = (FolderTujuan + "\\" + OriName);
                }
                step = 4;
                using (System.Net.WebClient Client = new System.Net.WebClient())
                {
                    step = 5;
                    // WebClient.DownloadFile blocks until the file is written and overwrites any
                    // file already at localPath.
                    Client.DownloadFile(new Uri(Url), localPath);
                }
                step = 6;
                HasilReturn = localPath;
            }
            catch (Exception e)
            {
                Logger.Error($"GetLocalFile step {step} : {e.Message}");
            }
            return HasilReturn;
        }
        public async void OnTimerSendMessage(Object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Routes content to the sender that matches its type. The campaign ids are accepted but
        /// are not passed on.
        /// </summary>
        public async Task<RsApi<TL.Message>> sendMessageBase(IdPlus To, object content, string OriName, MessageSendOptions options = null,
            long CampaigId=0, long CampaignResultId=0, long SenderAccountId=0, string urlPath="", bool isLocation=false, string IdAlias=null)
        {
            var Hasil = new RsApi<TL.Message>();

            // Defaulting options here keeps options.media readable in the media check below.
            if (options == null) options = new MessageSendOptions { isBroadcast = false, taskResult = null, isDelay = false, title = null };
            string modePesan = "text";
            // The checks run in order: a List<string> is always a location, even if options.media
            // is set. Content that is a MessageMedia, or any content when options.media is not
            // null, is media. Anything else is treated as text.
            if (content is List<string>)
            {
                modePesan = "location";
            }
            else if (content is MessageMedia || options.media != null)
            {
                modePesan = "media";
            }

            switch (modePesan)
            {
                case "text":
                    {
                        // The text branch casts content to string, so any other non-media type
                        // throws InvalidCastException.
                        Hasil = await SendText(To, (string)content, IdAlias: IdAlias);
                    }
                    break;
                case "location":
                    {
                        var latlng = (List<string>)content;
                        // The separator must stay identical to the one SendLocation splits on.
                        // Only the first two items are read as latitude and longitude.
                        Hasil = await SendLocation(To, string.Join("[-{=||=}-]", latlng), IdAlias: IdAlias);
                    }
                    break;
                case "media":
                    {
                        // The media branch sends the file at urlPath. The content object itself is
                        // not uploaded.
                        Hasil = await SendMessageFile(To, urlPath, OriName, options,IdAlias);
                    }
                    break;
            }
            
            return Hasil;
        }

        
        /// <summary>
        /// Downloads the media of a received message and returns "BodyType[=&lt;-|++|-&gt;=]Body".
        /// It returns an empty string for a message with no media or with a media type not handled
        /// below.
        /// </summary>
        public async Task<string> ProcessFile(TL.Message msg)
        {
            int BodyType = (int)CampaignResultBodyType.Text;
            string HasilReturn = "";


            //Download file if media exists
            string FolderTujuan = Path.GetDirectoryName(String.Concat(ChatManagerShared.ChatM.PathSessions, $"{Account.Code}-{Account.Id}\\"));
            // This is the same per-account folder that GetLocalFile uses for outgoing files.
            if (!System.IO.Directory.Exists(FolderTujuan)) { System.IO.Directory.CreateDirectory(FolderTujuan); }

            string filename = "";

            if (msg.media is MessageMediaPhoto { photo: TL.Photo photo })
            {
                // Photos are saved as "{photo.id}.jpg" and reported as BodyType 3.
                filename = $"{photo.id}.jpg";
                using (var fileStream = System.IO.File.Create(FolderTujuan + "\\" + filename))
                {
                    await _client.DownloadFileAsync(photo, fileStream);
                    // The stream is closed before fromFilePath reopens the file by path, so the
                    // download is flushed and the file is no longer held open.
                    fileStream.Close();
                    BodyType = 3;

                    var hasilMedia = new MessageMedia();
                    // fromFilePath reads the saved file into a MessageMedia whose mimetype, data
                    // and filename are handed to the upload below.
                    var atask = hasilMedia.fromFilePath(FolderTujuan + "\\" + filename);
                    await atask;
                    if (atask.Status == TaskStatus.RanToCompletion)
                    {
                        //Convert to URL
                        var Body = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", atask.Result.mimetype, atask.Result.data, atask.Result.filename, true);
                        // The local copy is deleted only after the upload returns, and Body holds
                        // whatever the upload call gave back.
                        System.IO.File.Delete(FolderTujuan + "\\" + filename);
                        HasilReturn = $"{BodyType}[=<-|++|->=]{Body}";
                    }
                }
            }
            else if (msg.media is TL.MessageMediaDocument { document: TL.Document document })
            {
                filename = document.Filename;
                // GetFileName strips any directory parts from the sender's filename, so the file
                // stays inside FolderTujuan.
                if (filename != null) { filename = Path.GetFileName(filename); }
                // Without a usable name, the mime subtype becomes the extension. For "video/mp4",
                // IndexOf('/') is 5, so Substring(6, 9 - 5 - 1) gives "mp4" and the name is
                // "{id}.mp4".
                if (string.IsNullOrEmpty(filename)){ filename = $"{document.id}.{document.mime_type.Substring(document.mime_type.IndexOf('/') + 1, document.mime_type.Length - document.mime_type.IndexOf('/') - 1)}"; }
                // The NextId prefix keeps two documents with the same name from overwriting each
                // other in the folder.
                filename = ChatManagerShared.IdGenerator2.NextId().ToString() + "_" + filename;
                using (var fileStream = System.IO.File.Create(FolderTujuan + "\\" + filename))
                {
                    await _client.DownloadFileAsync(document, fileStream);
                    fileStream.Close();

                    // The mime type is lower-cased and tested against the suffixes in lSticker,
                    // then lVideo, then lAudio. The first list with a match decides BodyType,
                    // giving 7, 4 or Audio; otherwise BodyType is 5.
                    if (lSticker.FirstOrDefault(ext => (document.mime_type.ToLower().EndsWith(ext))) != null)
                    {
                        BodyType = 7;
                    }
                    else if (lVideo.FirstOrDefault(ext => (document.mime_type.ToLower().EndsWith(ext))) != null)
                    {
                        BodyType = 4;
                    }
                    else if (lAudio.FirstOrDefault(ext => (document.mime_type.ToLower().EndsWith(ext))) != null)
                    {
                        BodyType = (int)CampaignResultBodyType.Audio;
                    }
                    else
                    {
                        BodyType = 5;
                    }

                    var hasilMedia = new MessageMedia();
                    var atask = hasilMedia.fromFilePath(FolderTujuan + "\\" + filename);
                    await atask;
                    if (atask.Status == TaskStatus.RanToCompletion)
                    {
                        //Convert to URL
                        var Body = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", atask.Result.mimetype, atask.Result.data, atask.Result.filename, true);
                        System.IO.File.Delete(FolderTujuan + "\\" + filename);
                        HasilReturn = $"{BodyType}[=<-|++|->=]{Body}";
                    }

                }
            }
            else if (msg.media is MessageMediaContact contact)
            {
                // A shared contact is reported as BodyType 12 with its vCard text as the body, and
                // nothing is downloaded.
                BodyType = 12;
                var Body = contact.vcard;
                HasilReturn = $"{BodyType}[=<-|++|->=]{Body}";
            }
            else if (msg.media is MessageMediaVenue venue)
            {
                // Venues and both kinds of geo point are reported as BodyType 9 with the same JSON
                // shape, {"lat":…,"lng":…,"loc":…,"file":null}. Only a venue fills loc, with its
                // title and address on two lines.
                var MsgLokasi = new Dictionary<string, object> {
                    { "lat", venue.geo.lat },
                    { "lng", venue.geo.lon },
                    { "loc", venue.title+"\n"+venue.address},
                    { "file", null }
                };
                BodyType = 9;
                var Body = Newtonsoft.Json.JsonConvert.SerializeObject(MsgLokasi);
                HasilReturn = $"{BodyType}[=<-|++|->=]{Body}";
            }
            else if (msg.media is MessageMediaGeo geo)
            {
                var MsgLokasi = new Dictionary<string, object> {
                    { "lat", geo.geo.lat },
                    { "lng", geo.geo.lon },
                    { "loc", ""},
                    { "file", null }
                };
                BodyType = 9;
                var Body = Newtonsoft.Json.JsonConvert.SerializeObject(MsgLokasi);
                HasilReturn = $"{BodyType}[=<-|++|->=]{Body}";
            }
            else if (msg.media is MessageMediaGeoLive liveGeo)
            {
                var MsgLokasi = new Dictionary<string, object> {
                    { "lat", liveGeo.geo.lat },
                    { "lng", liveGeo.geo.lon },
                    { "loc", ""},
                    { "file", null }
                };
                BodyType = 9;
                var Body = Newtonsoft.Json.JsonConvert.SerializeObject(MsgLokasi);
                HasilReturn = $"{BodyType}[=<-|++|->=]{Body}";
            }


            return HasilReturn;
        }

        public async Task OnTimerAntrian(Object sender, EventArgs e)
        {
        }
    }
}
