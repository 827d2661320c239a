/*
 * Runs one Telegram user account inside the chat manager. Start stores the account, writes session
 * files that do not exist yet, builds the outbox, the inbox and an optional chatbot, launches
 * Login in the background and wires the queue timers. Login restores the stored session and calls
 * CreateAndConnect, which builds the WTelegram client with Config as its settings callback and
 * hooks Client_OnUpdate and Client_OnOther before logging in. Client_OnUpdate logs new one-to-one
 * messages and hands incoming ones to RabbitContact and outgoing ones to RabbitAccount. The Users
 * and Chats caches, the pending list ListPsnRbt and ExitEvent are state that several of these
 * methods read and write.
 */
#region Using Directive
using ChatManagerShared;
using MimeTypes;
using Newtonsoft.Json;
using Serilog;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Timers;
using TL;
using WTelegram;
using static ChatManagerShared.ChatM;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using File = System.IO.File;
using User = TL.User;
#endregion

namespace ChatTelegram
{
    /// <summary>
    /// Telegram
    /// </summary>
    public partial class Telegram
    {
        // variabel global untuk plugin ini yang semula private harus diset jadi public, contoh :
        public Account Account;

        /// <summary>
        /// Each Telegram instance (one per account) keeps its own client and logged-in user.
        /// </summary>
        public Client _client;
        /// <summary>
        /// Logged-in user returned by LoginUserIfNeeded in CreateAndConnect. It stays unset until
        /// that login finishes, and it is replaced on every reconnect.
        /// </summary>
        public global::TL.User _user;
        public static long Id_User = 0;
        public static AppSettings Cfg;

        /// <summary>
        /// Outgoing queue for this account, created in Start with the minimum and maximum send
        /// intervals taken from the chat session JSON.
        /// </summary>
        public TelegramOutbox Outbox;

        #region Telegram Clone
        /// <summary>
        /// Users
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string User(long id) => Users.TryGetValue(id, out var user) ? user.ToString() : $"User {id}";

        /// <summary>
        /// Chats
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string Chat(long id) => Chats.TryGetValue(id, out var chat) ? chat.ToString() : $"Chat {id}";

        /// <summary>
        /// Peers
        /// </summary>
        /// <param name="peer"></param>
        /// <returns></returns>
        public static string Peer(Peer peer) => peer is null ? null : peer is PeerUser user ? User(user.user_id) : peer is PeerChat or PeerChannel ? Chat(peer.ID) : $"Peer {peer.ID}";

        /// <summary>
        /// Configurasi Telegram
        /// </summary>
        /// <param name="what"></param>
        /// <returns></returns>
        private string Config(string what, string phone)
        {
            // Settings callback handed to the WTelegram client, which asks for each setting by
            // name. Returning null for an unlisted name leaves that setting at the library's
            // default.
            switch (what)
            {
                // apiId and apiHash come from Session, so Login must have loaded the session
                // before CreateAndConnect builds the client.
                case "api_id": return Session.apiId;
                case "api_hash": return Session.apiHash;
                // The phone is whatever the caller passes; CreateAndConnect passes
                // Account.ApiClient.
                case "phone_number": return phone;
                // The path is PathSessions followed by Code-Id.session, for example "5-12.session"
                // for code 5 and id 12. Login writes this same file from Session.sessionData when
                // it does not exist.
                case "session_pathname": return $"{PathSessions}{Account.Code}-{Account.Id}.session";
                // Blocks on console input whenever Telegram asks for a login code, so an account
                // with no valid session needs someone at the console.
                case "verification_code": Console.Write("Code: "); return Console.ReadLine();
                case "password":
                    // Asked only when the account has two-step verification. It also blocks on the
                    // console.
                    Console.WriteLine($"Enter 'password' for {Account.ApiClient} ({Account.Name}): "); return Console.ReadLine();
                default: return null;
            }
        }
        #endregion

        #region Telegram Event
        //----------------------------------------- Inbox Messages

        /// <summary>
        /// Client OnUpdate
        /// </summary>
        /// <param name="updates"></param>
        /// <returns></returns>
        private async Task Client_OnUpdate(UpdatesBase updates)
        {
            // Holds the sender or recipient id of the message being handled. It is outside the
            // loop, so it keeps the last value seen.
            long user_id = 0;
            // The step number is written into the error log so a failure can be placed within this
            // handler.
            var step = 0;
            try
            {
                step = 1;
                step = 2;

                // Adds the users and chats carried in this update to the shared caches. The Users
                // lookups further down depend on this, because a message usually arrives together
                // with its sender's user object.
                updates.CollectUsersChats(Users, Chats);

                step = 3;
                foreach (var ct in Chats)
                {
                    step = 4;
                    // cek nama grup sesuai list.
                    if (LstChats != null) { var Cek = LstChats.Where(x => x.title == ct.Value.Title); }
                }

                step = 11;
                // An exception thrown for one update jumps to the catch block below, and the
                // remaining updates in the same batch are not handled.
                foreach (var update in updates.UpdateList)
                {
                    switch (update)
                    {
                        // Only new messages are handled. Edits, deletions, read receipts and all
                        // other update types fall through to the default case.
                        case UpdateNewMessage unm:
                            step = 13;
                            // Accepts only ordinary Message objects sent in a private chat
                            // (PeerUser). Service messages and messages in groups or channels are
                            // passed over.
                            if (update is UpdateNewMessage { message: Message msg } && msg.peer_id is PeerUser { user_id: var tUser })
                            {
                                user_id = tUser;
                                step = 14;
                                // A message without the out_ flag was sent to this account by the
                                // other user. One with the flag was sent by this account, from
                                // this program or from another session of the same account.
                                if (!msg.flags.HasFlag(Message.Flags.out_))
                                {
                                    step = 15;
                                    // The sender is known when the cache already holds them,
                                    // usually because CollectUsersChats just added them.
                                    if (Users.TryGetValue(user_id, out var user))
                                    {
                                        step = 17;
                                        // For media the log names the media kind and not the text.
                                        // Media kinds not listed below, such as polls, log nothing
                                        // here but are still recorded.
                                        if (msg.flags.HasFlag(Message.Flags.has_media))
                                        {
                                            if (msg.media is MessageMediaPhoto)
                                                Logger.Information($"Received message from {user}: photo");

                                            else if (msg.media is MessageMediaDocument { document: Document document })
                                            {
                                                var filename = document.Filename ?? document.mime_type;
                                                // Documents are classified by substring matches on
                                                // the filename (the mime type when it has none, as
                                                // for a voice note), checked in the order sticker, video,
                                                // audio, with document as the fallback. A filename
                                                // matching several lists therefore counts as the
                                                // first one hit.
                                                if (lSticker.FirstOrDefault(filename.Contains) != null)
                                                    Logger.Information($"Received message from {user}: sticker");
                                                else if (lVideo.FirstOrDefault(filename.Contains) != null)
                                                    Logger.Information($"Received message from {user}: video");
                                                else if (lAudio.FirstOrDefault(filename.Contains) != null)
                                                    Logger.Information($"Received message from {user}: audio");
                                                else
                                                    Logger.Information($"Received message from {user}: document");
                                            }
                                            else if (msg.media is MessageMediaContact contact)
                                                Logger.Information($"Received message from {user}: contact");
                                            else if (msg.media is MessageMediaVenue venue)
                                                Logger.Information($"Received message from {user}: location");
                                            else if (msg.media is MessageMediaGeo geo)
                                                Logger.Information($"Received message from {user}: location");
                                            else if (msg.media is MessageMediaGeoLive liveGeo)
                                                Logger.Information($"Received message from {user}: location");
                                        }
                                        else
                                        {
                                            // Plain text messages are logged with their full text.
                                            Logger.Information($"Received message from {user}: {msg.message}");
                                        }
                                        #region Handling Record Message in Database
                                        step = 18;
                                        // Hands the incoming message, its sender and the account
                                        // to RabbitContact for recording. It is called whether or
                                        // not the media kind was recognised.
                                        RabbitContact(user, msg, Account);
                                        #endregion
                                    }
                                    else
                                    {
                                        // When the sender is unknown, the dialogs are reloaded and
                                        // the lookup is tried once more. If the user is still
                                        // missing, the message is dropped without a log entry.
                                        await GetDialogs();
                                        if (Users.TryGetValue(user_id, out var newUser))
                                        {
                                            // From here on this repeats the incoming branch above,
                                            // for a user found only after the reload.
                                            step = 21;
                                            if (msg.flags.HasFlag(Message.Flags.has_media))
                                            {
                                                if (msg.media is MessageMediaPhoto)
                                                    Logger.Information($"Received message from {newUser}: photo");
                                                else if (msg.media is MessageMediaDocument { document: Document document })
                                                {
                                                    var filename = document.Filename ?? document.mime_type;
                                                    if (lSticker.FirstOrDefault(filename.Contains) != null)
                                                        Logger.Information($"Received message from {newUser}: sticker");
                                                    else if (lVideo.FirstOrDefault(filename.Contains) != null)
                                                        Logger.Information($"Received message from {newUser}: video");
                                                    else if (lAudio.FirstOrDefault(filename.Contains) != null)
                                                        Logger.Information($"Received message from {newUser}: audio");
                                                    else
                                                        Logger.Information($"Received message from {newUser}: document");
                                                }
                                                else if (msg.media is MessageMediaContact contact)
                                                    Logger.Information($"Received message from {newUser}: contact");
                                                else if (msg.media is MessageMediaVenue venue)
                                                    Logger.Information($"Received message from {newUser}: location");
                                                else if (msg.media is MessageMediaGeo geo)
                                                    Logger.Information($"Received message from {newUser}: location");
                                                else if (msg.media is MessageMediaGeoLive liveGeo)
                                                    Logger.Information($"Received message from {newUser}: location");
                                            }
                                            else
                                            {
                                                Logger.Information($"Received message from {newUser}: {msg.message}");
                                            }
                                            #region Handling Record Message in Database
                                            step = 22;
                                            RabbitContact(newUser, msg, Account);
                                            #endregion
                                        }
                                    }
                                }
                                else // mssage keluar
                                {
                                    // Outgoing messages follow the same path, but they can be
                                    // matched to a pending entry in ListPsnRbt.
                                    step = 27;
                                    if (Users.TryGetValue(user_id, out var user))
                                    {
                                        step = 25;
                                        // Keeps the caption of a media message while its text is
                                        // swapped for the placeholder used in matching.
                                        var caption = "";
                                        if (msg.flags.HasFlag(Message.Flags.has_media))
                                        {
                                            if (msg.media is MessageMediaPhoto)
                                                Logger.Information($"Send message to {user}: photo");
                                            else if (msg.media is MessageMediaDocument { document: Document document })
                                            {
                                                var filename = document.Filename ?? document.mime_type;
                                                if (lSticker.FirstOrDefault(filename.Contains) != null)
                                                    Logger.Information($"Send message to {user}: sticker");
                                                else if (lVideo.FirstOrDefault(filename.Contains) != null)
                                                    Logger.Information($"Send message to {user}: video");
                                                else if (lAudio.FirstOrDefault(filename.Contains) != null)
                                                    Logger.Information($"Send message to {user}: audio");
                                                else
                                                    Logger.Information($"Send message to {user}: document");
                                            }
                                            else if (msg.media is MessageMediaContact contact)
                                                Logger.Information($"Send message to {user}: contact");
                                            else if (msg.media is MessageMediaVenue venue)
                                                Logger.Information($"Send message to {user}: location");
                                            else if (msg.media is MessageMediaGeo geo)
                                                Logger.Information($"Send message to {user}: location");
                                            else if (msg.media is MessageMediaGeoLive liveGeo)
                                                Logger.Information($"Send message to {user}: location");

                                            // Every outgoing media message is given the text
                                            // "[-|<=telegram=>|-]". Media with no caption gets it
                                            // directly; media with a caption has the caption saved
                                            // first.
                                            if (msg.message == "")
                                            {
                                                msg.message = "[-|<=telegram=>|-]";
                                            }
                                            else
                                            {
                                                caption = msg.message;
                                                msg.message = "[-|<=telegram=>|-]";
                                            }
                                        }
                                        else
                                        {
                                            Logger.Information($"Send message to {user}: {msg.message}");
                                        }

                                        // Finds the first pending entry whose Pesan equals the
                                        // message text. For media that text is the placeholder, so
                                        // media can only match an entry whose Pesan is that
                                        // placeholder.
                                        ListRabbit rbts = ListPsnRbt.FirstOrDefault(x => x.Pesan == msg.message);

                                        // A match means the message came from a send the program
                                        // queued. Its agent id, message id and CRM flag are passed
                                        // to RabbitAccount in place of the defaults.
                                        if (rbts != null)
                                        {
                                            // For a matched message the text is cleared before
                                            // recording, so RabbitAccount is given an empty
                                            // message string here.
                                            msg.message = "";
                                            RabbitAccount(user, msg, Account, rbts.IdAgent, rbts.IdPesan, rbts.dariCRM);
                                            // Removing the entry means each pending entry matches
                                            // only one echoed message. A second identical message
                                            // then takes the next entry, or falls to the default
                                            // branch.
                                            ListPsnRbt.Remove(rbts);
                                        }
                                        else
                                        {
                                            // Without a match the placeholder is undone. A photo
                                            // captioned "hi" goes back to "hi", and uncaptioned
                                            // media goes to "". A text message whose own text
                                            // equals the placeholder also ends up as "".
                                            if (msg.message == "[-|<=telegram=>|-]")
                                            {
                                                if (caption != "")
                                                {
                                                    msg.message = caption;
                                                }
                                                else
                                                {
                                                    msg.message = "";
                                                }
                                            }
                                            #region Handling Record Message in Database
                                            step = 26;
                                            // Unmatched outgoing messages are recorded with agent
                                            // "0", message id 0 and dariCRM false.
                                            RabbitAccount(user, msg, Account, "0", 0, false);
                                            #endregion
                                        }
                                    }
                                    else
                                    {
                                        // As in the incoming branch, an unknown recipient triggers
                                        // one dialog reload and lookup. If that fails, the message
                                        // is not recorded.
                                        await GetDialogs();
                                        if (Users.TryGetValue(user_id, out var newUser))
                                        {
                                            // From here on this repeats the outgoing branch above,
                                            // for a recipient found only after the reload.
                                            step = 28;
                                            var caption = "";
                                            if (msg.flags.HasFlag(Message.Flags.has_media))
                                            {
                                                if (msg.media is MessageMediaPhoto)
                                                    Logger.Information($"Send message to {newUser}: photo");
                                                else if (msg.media is MessageMediaDocument { document: Document document })
                                                {
                                                    var filename = document.Filename ?? document.mime_type;
                                                    if (lSticker.FirstOrDefault(filename.Contains) != null)
                                                        Logger.Information($"Send message to {newUser}: sticker");
                                                    else if (lVideo.FirstOrDefault(filename.Contains) != null)
                                                        Logger.Information($"Send message to {newUser}: video");
                                                    else if (lAudio.FirstOrDefault(filename.Contains) != null)
                                                        Logger.Information($"Send message to {newUser}: audio");
                                                    else
                                                        Logger.Information($"Send message to {newUser}: document");
                                                }
                                                else if (msg.media is MessageMediaContact contact)
                                                    Logger.Information($"Send message to {newUser}: contact");
                                                else if (msg.media is MessageMediaVenue venue)
                                                    Logger.Information($"Send message to {newUser}: location");
                                                else if (msg.media is MessageMediaGeo geo)
                                                    Logger.Information($"Send message to {newUser}: location");
                                                else if (msg.media is MessageMediaGeoLive liveGeo)
                                                    Logger.Information($"Send message to {newUser}: location");

                                                if (msg.message == "")
                                                {
                                                    msg.message = "[-|<=telegram=>|-]";
                                                }
                                                else
                                                {
                                                    caption = msg.message;
                                                    msg.message = "[-|<=telegram=>|-]";
                                                }
                                            }
                                            else
                                            {
                                                Logger.Information($"Received message from {newUser}: {msg.message}");
                                            }

                                            // Same lookup as above: the first entry whose Pesan
                                            // equals the text is taken and then removed.
                                            ListRabbit rbts = ListPsnRbt.FirstOrDefault(x => x.Pesan == msg.message);

                                            if (rbts != null)
                                            {
                                                msg.message = "";
                                                RabbitAccount(newUser, msg, Account, rbts.IdAgent, rbts.IdPesan, rbts.dariCRM);
                                                ListPsnRbt.Remove(rbts);
                                            }
                                            else
                                            {
                                                if (msg.message == "[-|<=telegram=>|-]")
                                                {
                                                    if (caption != "")
                                                    {
                                                        msg.message = caption;
                                                    }
                                                    else
                                                    {
                                                        msg.message = "";
                                                    }
                                                }
                                                #region Handling Record Message in Database
                                                step = 29;
                                                RabbitAccount(newUser, msg, Account, "0", 0, false);
                                                #endregion
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one in GetDialogs or the Rabbit calls, is logged here
                // with the step reached. The exception is not rethrown to the client.
                Logger.Error(ex, $"Client_OnUpdate step {step} : {ex.Message}");
            }
        }
        #endregion

        #region Proccess Exit
        /// <summary>
        /// CurrentDomainOnProcessExit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private static void CurrentDomainOnProcessExit(object? sender, EventArgs eventArgs)
        {
            // Start subscribes these static handlers on every call, so with several accounts
            // started, one shutdown logs once per subscription. Each one sets ExitEvent.
            Logger.Warning($"Exiting process");
            ExitEvent.Set();
        }
        /// <summary>
        /// DefaultOnUnloading
        /// </summary>
        /// <param name="assemblyLoadContext"></param>
        private static void DefaultOnUnloading(AssemblyLoadContext assemblyLoadContext)
        {
            Logger.Warning($"Unloading process");
            ExitEvent.Set();
        }
        /// <summary>
        /// ConsoleOnCancelKeyPress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ConsoleOnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            Logger.Warning($"Canceling process");
            // Cancelling the event stops Ctrl+C from ending the process at once. Setting ExitEvent
            // lets the code waiting on it carry on.
            e.Cancel = true;
            ExitEvent.Set();
        }
        #endregion

        #region Engine Start
        /// <summary>
        /// Memulai Engine
        /// </summary>
        public async void Start(Account account, string telegramSession)
        {
            // The step is reported in the error log. Start is async void, so any exception that
            // reaches the catch block is logged there and not seen by the caller.
            var step = 0;
            try
            {
                // Each account writes its log under its own name.
                Logger = GetSerilogsPlugin("Telegram", account.Name);
                step = 1;
                // Sends WTelegram's internal logging to the debug output and not to the console.
                Helpers.Log = (l, s) => Debug.WriteLine(s);
                // telegramSession is a ChatSessions JSON string. Its IntervalMin and IntervalMax
                // set up the outbox, and its data field goes to Login.
                ChatSessions chatSession = JsonConvert.DeserializeObject<ChatM.ChatSessions>(telegramSession);

                // The chat session JSON is written to PathSessions as ChatCode-Id.json only if
                // that file is missing. An existing file is not overwritten.
                bool adaSession = File.Exists($"{PathSessions}Chat{account.Code}-{account.Id}.json");
                if (!adaSession)
                {
                    File.WriteAllText($"{PathSessions}Chat{account.Code}-{account.Id}.json", telegramSession);
                }
                // The shutdown handlers are added before any connection is made, so an early exit
                // still sets ExitEvent.
                AppDomain.CurrentDomain.ProcessExit += CurrentDomainOnProcessExit;
                AssemblyLoadContext.Default.Unloading += DefaultOnUnloading;
                Console.CancelKeyPress += ConsoleOnCancelKeyPress;
                //Init Telegram
                Account = account;
                // Account has to be set before the outbox and inbox are built, since both take
                // this instance.
                Outbox = new TelegramOutbox(this, chatSession.IntervalMin, chatSession.IntervalMax);
                Inbox = new AxInbox(this);
                step = 2;
                Logger.Debug("|=======================|");
                Logger.Debug("|     CHAT TELEGRAM     |");
                Logger.Debug("|=======================|");

                #region --> Init Bot

                // The bot is built only when BotActive equals 1. With any other value Bot is left
                // as it was.
                if (account.BotActive == 1)
                {
                    Logger.Debug("{0} | Init bot...", account.Name);
                    Bot = new Chatbot(this, account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var Hsl = await Bot.BotInit();
                    // Bot2 is set after BotInit has finished, even when the result reports an
                    // error. The error is only logged.
                    Bot2 = Bot;
                    if (Hsl.IsError) Logger.Error("{0} | {1}", account.Name, Hsl.ErrMsg);
                    else Logger.Debug("{0} | {1}", account.Name, Hsl.Output);
                }

                #endregion

                step = 3;
                // Login runs without being awaited, so the timers below start before the client
                // has connected. Login catches and logs its own errors.
                _ = Task.Run(() => Login(account, chatSession.data));

                //Timer 1detik
                bool isDone = true;
                // The flag skips a tick that arrives while OnTimerAntrian is still running from an
                // earlier tick, so the queue is not processed twice at once.
                TimerAntrian.Start();
                TimerAntrian.Elapsed += async (sender, e) =>
                {
                    if (isDone)
                    {
                        isDone = false;
                        OnTimerAntrian();
                        isDone = true;
                    }
                };
                // Only the handler is attached here. This method does not start TimerSendMessage.
                TimerSendMessage.Elapsed += OnTimerSendHandler;
                step = 4;
                // Waits at most 10 seconds, or less if a shutdown handler sets ExitEvent, and then
                // Start returns.
                ExitEvent.WaitOne(10000);
            }
            catch (Exception ex)
            {
                Logger.Error($"Start step {step}: {ex.Message}");
            }
        }

        /// <summary>
		/// Dipanggil ketika user menghentikan server / stop
		/// </summary>
		public void Stop(Account account)
        {
            var step = 0;
            try
            {
                step = 1;
                // The account's timers stop with it, so its queue items wait for the next Start.
                IsStopped = true;
                // Only TimerAntrian is stopped. The TimerSendMessage handler stays attached.
                TimerAntrian.Stop();
                // This disposes the account's own client. A null client throws here, and then the
                // account is not removed from Accounts.
                _client.Dispose();
                step = 2;
                // Removes the account from the shared account list, so it no longer counts as
                // running.
                ChatM.Accounts.Remove(account);
                Console.WriteLine("Stop account {0}", account.Name);
            }
            catch (Exception e)
            {
                Logger.Error($"Stop step {step}: {e.Message}");
            }
        }

        /// <summary>
        /// Does the same as Stop and also removes the plugin entry for this account.
        /// </summary>
        public void Delete(Account account)
        {
            var step = 0;
            try
            {
                step = 1;
                // As in Stop, a null client throws at the Dispose call, and neither the account
                // nor its plugin entry is removed.
                IsStopped = true;
                TimerAntrian.Stop();
                _client.Dispose();
                step = 2;
                ChatM.Accounts.Remove(account);
                step = 3;
                // Plugin entries store the account id as a string, so Id is converted before
                // comparing. Only the first matching entry is removed.
                ChatM.ListPlugins plugin = LstPlugin.Where(x => x.idAkun == account.Id.ToString()).FirstOrDefault();
                if(plugin != null) LstPlugin.Remove(plugin);
                Console.WriteLine("Stop account {0}", account.Name);
            }
            catch (Exception e)
            {
                Logger.Error($"Delete step {step}: {e.Message}");
            }
        }

        /// <summary>
        /// Rebuilds or clears the chatbot from the account's current bot settings without
        /// reconnecting the Telegram client.
        /// </summary>
        public async void UpdateBot(Account account)
        {
            var Step = 0;
            try
            {
                Step = 1;
                // Same bot setup as in Start. The new Chatbot replaces Bot before BotInit runs,
                // while Bot2 keeps the old bot until init finishes.
                if (account.BotActive == 1)
                {
                    Logger.Debug("{0} | Init bot...", account.Name);
                    Bot = new Chatbot(this, account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var Hsl = await Bot.BotInit();
                    Bot2 = Bot;
                    if (Hsl.IsError) Logger.Error("{0} | {1}", account.Name, Hsl.ErrMsg);
                    else Logger.Debug("{0} | {1}", account.Name, Hsl.Output);
                }
                else
                {
                    // Any value other than 1 turns the bot off by clearing both references.
                    Bot = null;
                    Bot2 = null;
                    Logger.Debug("{0} | Successfully deactivated bot", account.Name);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"UpdateBot step {Step}: {ex.Message}");
            }
        }
        #endregion

        #region Cmd Handling
        /// <summary>
        /// Login Telegram
        /// </summary>
        private async Task Login(Account account, string telegramSession)
        {
            // Runs in the background from Start. Any error ends the login and is only logged, so
            // the account stays disconnected until Start runs again.
            int step = 0;
            try
            {
                step = 1;

                // The string is the data field of the chat session. Session is replaced only when
                // it deserializes to a non-null object; otherwise the earlier Session stays and
                // Config reads its keys.
                TelegramSession telegramSessionFix = JsonConvert.DeserializeObject<TelegramSession>(telegramSession);
                if (telegramSessionFix != null) Session = telegramSessionFix;
                step = 2;
                // The .session file is created from the stored session bytes only if it is
                // missing. An existing file, which WTelegram may have updated since, takes
                // precedence.
                bool adaJson = File.Exists($"{PathSessions}{account.Code}-{account.Id}.session");
                if (!adaJson)
                {
                    File.WriteAllBytes($"{PathSessions}{account.Code}-{account.Id}.session", Session.sessionData);
                }
                step = 3;
                Logger.Information("connecting & login " + account.ApiClient + " into Telegram server");
                step = 4;
                // Connects with the session file at the path Config reports, so the file written
                // above is the one used.
                await CreateAndConnect();
            }
            catch (Exception ex)
            {
                Logger.Error($"Login step {step}: {ex.Message}");
            }
        }

        #endregion

        #region Libs Function

        /// <summary>
        /// Create And Connect Telegram Server
        /// </summary>
        /// <returns></returns>
        private async Task CreateAndConnect()
        {
            // Every call builds a new client, which Config feeds using the account's ApiClient as
            // the phone number. Client_OnOther calls this again after a reactor error.
            _client = new WTelegram.Client(what => Config(what, Account.ApiClient));
            // The handlers are attached before logging in, so updates that arrive during login
            // reach Client_OnUpdate and errors reach Client_OnOther.
            _client.OnUpdate += Client_OnUpdate;
            _client.OnOther += Client_OnOther;

            // With a valid session file this resumes without prompting. Otherwise Config asks on
            // the console for a code and perhaps a password.
            _user = await _client.LoginUserIfNeeded();
            // A fixed five-second pause after login, before the connection is reported.
            await Task.Delay(5000);
            // Puts the account's own user into the cache, so it can be found by id in later
            // lookups.
            Users[_user.id] = _user;
            Logger.Information($"We are logged-in as {_user.username ?? (_user.first_name + " " + _user.last_name)} (id {_user.id})");
            Logger.Information("{0}", "Telegram Connected");
        }

        /// <summary>
        /// Event Client_OnOther
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private async Task Client_OnOther(TL.IObject arg)
        {
            // A ReactorError means the client's connection loop has stopped. Any other object is
            // only logged by type name.
            if (arg is ReactorError err)
            {
                var delay = 5000;   // Initial delay of 5 seconds.
                int sec = delay / 1000;
                Logger.Error("Fatal Reactor Error : Telegram Diconnected...<= " + err.Exception.Message + " =>");
                // Reconnecting waits until ChatM._channel is no longer closed.
                while (ChatM._channel.IsClosed)
                {
                }
                Logger.Information("Reconnecting Telegram...");
                // Retries only while the channel stays open. If it closes, the loop ends and the
                // client is left null.
                while (ChatM._channel.IsOpen)
                {
                    Logger.Information($"Disposing the client and trying to reconnect in {sec} seconds...");
                    // The broken client is disposed and cleared, so Stop or Delete called during
                    // the wait would find a null _client.
                    _client?.Dispose();
                    _client = null;
                    await Task.Delay(delay);
                    try
                    {
                        await CreateAndConnect();
                    }
                    catch (Exception)
                    {
                        // The delay grows by 5 seconds after each failed attempt, from 5 s to 10,
                        // 15, 20, 25 and then 30 s, where it stays.
                        if (delay < 30000)
                            delay += 5000;
                        Logger.Error("Telegram Diconnected, trying to reconnect...");
                        continue;    // Rinse and repeat.
                    }
                    // Reached only after CreateAndConnect succeeds, which ends the retry loop.
                    break;
                }
            }
            else
                Logger.Information("Other: " + arg.GetType().Name);
        }

        /// <summary>
        /// Memulai Pengecekan dan pemanggilan untuk mengirim pesan agar teratur antriannya
        /// </summary>
        /// <returns></returns>
        public static async Task<object> StartSendingRandom()
        {
            // Waits two seconds and then returns an empty string as an object. It sends nothing
            // itself.
            object Hasil = "";
            await Task.Delay(2000);
            return Hasil;
        }

        #endregion
    }
}
