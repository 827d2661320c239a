/*
 * Drains this account's share of the shared outgoing message queue on each tick of a timer and
 * sends each item to a Telegram contact, then reports each successful send to the CRM.
 * OnTimerAntrian stops the timer, takes every queued item whose channel matches ToolId and whose
 * ProcessBy matches this account, and removes each from ChatM.MsgQueues before handling it.
 * Campaign items go to Outbox in one call. Chatbot items are decoded from webhook JSON and sent by
 * payload type. All other items send their text first and then each attachment. Each send goes
 * through sendMessageBase, and CRM reports go through RabbitAccountCRM; the timer is restarted in
 * finally unless the account is stopped.
 */
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MimeTypes;
using System.Runtime.CompilerServices;
using System.Dynamic;


namespace ChatTelegram
{
    public partial class Telegram
    {
        /// <summary>
        /// Timer handler that processes one batch per tick. Because it is async void, callers
        /// cannot await it, so the stop/start of TimerAntrian around the body is what stops a
        /// second batch from starting while sends are still being awaited. Every exception inside
        /// the body is caught and logged rather than escaping to the timer.
        /// </summary>
        async void OnTimerAntrian()
        {
            // Progress marker that is raised as the body moves forward and is written into the
            // error log. A logged step 5, for example, means the failure happened while the
            // contact was being read or parsed. Several media branches reuse the value 19, so it
            // does not tell those branches apart.
            int step = 0;
            // Declared outside the loop so the item being handled is still in scope after the loop
            // body. Each iteration overwrites it.
            RabbitMsg r = null;
            // A fresh AppSettings is built on every tick, and the send-option flags read below
            // (IsSendMediaAsDocument, IsSendImageAsSticker, IsSendAudioAsVoice,
            // IsSendVideoAsSticker, IsSendVideoAsGif) come from this instance. The base URL is
            // read from ChatM.Cfg instead.
            Cfg = new AppSettings();
            try
            {
                string url = $"{ChatM.Cfg.BaseUrl}file/";
                step = 1;
                // The timer is stopped while the batch runs so that ticks do not overlap during
                // the awaited sends. The finally block restarts it, even after an error, unless
                // the account was stopped.
                TimerAntrian.Stop();
                // When the account has been stopped, the method returns here with the timer
                // already stopped. The finally block still runs but does not restart the timer, so
                // ticks end until something else starts the timer again.
                if (IsStopped)
                    return;

                {
                    step = 2;
                    // ToList takes a snapshot of the matching items, so removing them from
                    // ChatM.MsgQueues inside the loop does not break the enumeration. Items are
                    // chosen only when their campaign ChannelId equals ToolId and the detail's
                    // ProcessBy equals this account's Id, so other accounts' items stay in the
                    // queue. Null entries are filtered first because the second Where dereferences
                    // x.Data.
                    foreach (var rMsg in ChatM.MsgQueues.Where(x => x != null).Where(x => x.Data.ChannelId == ToolId && x.Detail.ProcessBy == Account.Id).ToList())
                    {
                        r = rMsg;
                        // The item leaves the shared queue before any send is attempted, so an
                        // item that fails is not retried by later ticks. An exception ends the
                        // whole loop in the outer catch, but items not yet reached stay in
                        // MsgQueues and are picked up on the next tick.
                        ChatM.MsgQueues.Remove(rMsg);
                        step = 3;
                        var campaign = r.Data;
                        var campaignResult = r.Detail;
                        // The contact object is changed in place just below for chatbot items, so
                        // any other holder of this Contact sees the shortened Phone as well.
                        var to = r.Contact;
                        step = 5;

                        // A chatbot item keeps the contact's id in the fifth dash-separated part
                        // of the phone field (fewer parts and the index throws); it is reduced
                        // before ids and ID below are built from it.
                        if (r.Source == "BotpressCloud") to.Phone = to.Phone.Split('-')[4];
                        // The body and recipient are wrapped in single-element lists because
                        // Outbox.AddMessage takes lists of recipients and bodies. Only the
                        // campaign branch uses these lists.
                        List<string> bodies = new List<string>() { campaignResult.Body };
                        // The phone string must parse as a long. A value such as "+62..." or one
                        // with spaces throws FormatException, which ends the batch and is logged
                        // with step 5.
                        List<IdPlus> ids = new List<IdPlus>() { new IdPlus(long.Parse(to.Phone), to.Name, to.ExtId, to.Email, to.Phone, to.Username, to.AccesHash) };
                        // Filled only from the campaign's Attachment JSON. It is used both by
                        // Outbox for campaign items and by the per-file send loop for other
                        // sources.
                        List<ObsalinFile> files = new List<ObsalinFile>();
                        step = 6;

                        // Holds one fixed marker string per attachment. The first entry becomes
                        // the Pesan text of the ListRabbit record for an attachment-only send.
                        List<string> filenames = new List<string>();
                        if (!string.IsNullOrEmpty
                            (campaign.Attachment))
                        {
                            step = 7;

                            // The campaign's Attachment field is a JSON array of UploadFile
                            // objects. Malformed JSON throws here (step 7), and a JSON null leaves
                            // Attachment null, so the foreach below then throws.
                            UploadFile[] Attachment = JsonConvert.DeserializeObject<UploadFile[]>(campaign.Attachment);
                            foreach (var d in Attachment)
                            {
                                // Each attachment is addressed by the base file URL plus its
                                // stored Filename. The user-facing OriginalName becomes the name
                                // passed to the send, and the caption is left empty.
                                files.Add(new ObsalinFile() { Filename = url + d.Filename, Caption = "", Name = d.OriginalName });
                                filenames.Add("[-|<=telegram=>|-]");
                            }
                        }
                        // Built from the same fields as the entry in ids. It is the single
                        // recipient used by every direct sendMessageBase call and CRM report
                        // below.
                        IdPlus ID = new IdPlus(long.Parse(to.Phone), to.Name, to.ExtId, to.Email, to.Phone, to.Username, to.AccesHash);

                        step = 8;
                        // Campaign items are not sent here. They are handed to Outbox, which
                        // receives the recipients, bodies and files together with the campaign id,
                        // result id and sending account id.
                        if (r.Source == "Campaign")
                        {
                            var source = "campaign";

                            Outbox.AddMessage(ids, bodies, files, false, campaign.Id, campaignResult.Id, campaignResult.ProcessBy);
                            // The CRM report for a campaign uses the numeric Telegram id as a
                            // string and passes no send result (null), because nothing has been
                            // posted yet at this point.
                            RabbitAccountCRM(ID.Id.ToString(), r, Account, campaign.Id, null, source);
                        }

                        else
                        {
                            if (r.Source == "BotpressCloud")
                            {
                                // For chatbot items, the campaign Body is the raw webhook JSON.
                                // Its type field picks one of the cases below, and any other type,
                                // or a missing payload, sends nothing.
                                var botData = JsonConvert.DeserializeObject<BotCloudWebhook>(r.Data.Body);
                                if (botData != null && botData.payload != null)
                                {
                                    // The bot's display name is looked up in the shared account
                                    // list by this account's Id. Every text that the bot branches
                                    // build is prefixed with it.
                                    var account = ChatM.Accounts.Where(X => X.Id == Account.Id).FirstOrDefault();
                                    // Starts as an empty result and is replaced by each send. The
                                    // carousel case reads IsError from it only when a send was
                                    // made.
                                    RsApi<TL.Message> lastPost = new RsApi<TL.Message>();
                                    switch (botData.type)
                                    {
                                        case "text":
                                            if (botData.payload.text != null)
                                            {
                                                // Plain text goes out as "BotName: text". The two
                                                // zero arguments mean no campaign or result id is
                                                // attached, since bot replies are not tied to a
                                                // campaign.
                                                lastPost = await sendMessageBase(ID, $"{account.BotName}: " + botData.payload.text.ToString(), null, null, 0, 0, campaignResult.ProcessBy);
                                                if (!lastPost.IsError)
                                                {
                                                    // On success, both bodies are rewritten to the exact
                                                    // text that was sent. This happens before
                                                    // RabbitAccountCRM reads r, so the CRM record
                                                    // matches what the contact received.
                                                    campaign.Body = account.BotName + ": " + botData.payload.text.ToString();
                                                    campaignResult.Body = account.BotName + ": " + botData.payload.text.ToString();
                                                    // Bot sends are reported to the CRM under the
                                                    // contact's ExtId, with source "inbox" and campaign
                                                    // id 0.
                                                    RabbitAccountCRM(ID.ExtId, r, Account, 0, lastPost, "inbox");
                                                }
                                            }
                                            break;
                                        case "image":
                                            if (botData.payload.imageUrl != null)
                                            {
                                                MessageSendOptions mso = new(null);

                                                // The image is fetched from the bot's URL. The same
                                                // URL is passed as the last sendMessageBase
                                                // argument, where the file-loop sends pass the
                                                // file's location.
                                                string filename = botData.payload.imageUrl.ToString();
                                                MessageMedia file = await new MessageMedia().fromUrl(filename, null, "");
                                                step = 19;
                                                // Only the major part of the MIME type chooses the
                                                // options. "image/png" gives "image" and "audio/ogg"
                                                // gives "audio". A major type not listed, such as
                                                // "font", keeps the default options from new(null),
                                                // and a mimetype without a slash simply yields the
                                                // whole string.
                                                string AttachmentType = file.mimetype.Split("/")[0];
                                                switch (AttachmentType)
                                                {
                                                    case "image":
                                                        // Images start with the configured document flag. If
                                                        // sticker mode is on, sticker wins and the document
                                                        // flag is cleared, so the two are never set
                                                        // together.
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendImageAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "application":
                                                        // Application and text types only take the
                                                        // configured document flag, with no special mode.
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "text":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "audio":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        // When voice mode is on, audio is sent as a voice
                                                        // note and the document flag is cleared.
                                                        if (Cfg.IsSendAudioAsVoice)
                                                        {
                                                            mso.sendAudioAsVoice = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "video":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        // For video, both flags are checked in order, so GIF
                                                        // mode has the last word. With sticker and GIF both
                                                        // enabled, the result is sendVideoAsGif true,
                                                        // sendMediaAsSticker false and sendMediaAsDocument
                                                        // false.
                                                        if (Cfg.IsSendVideoAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        if (Cfg.IsSendVideoAsGif)
                                                        {
                                                            mso.sendVideoAsGif = true;
                                                            mso.sendMediaAsSticker = false;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                }
                                                // The media goes out with an empty caption and no
                                                // bot-name prefix, and this branch does not rewrite
                                                // the bodies.
                                                lastPost = await sendMessageBase(ID, file, "", mso, 0, 0, campaignResult.ProcessBy, filename);
                                            }
                                            break;
                                        case "audio":
                                            // Audio payloads go through the same download and
                                            // MIME-to-options mapping as images. The options
                                            // follow the MIME type the server reports, not the
                                            // payload type, so a URL that returns "video/mp4" gets
                                            // the video rules.
                                            if (botData.payload.audioUrl != null)
                                            {
                                                MessageSendOptions mso = new(null);

                                                string filename = botData.payload.audioUrl.ToString();
                                                MessageMedia file = await new MessageMedia().fromUrl(filename, null, "");
                                                step = 19;
                                                // Same major-type split as in the image case. The
                                                // switch below repeats the image case's mapping line
                                                // for line.
                                                string AttachmentType = file.mimetype.Split("/")[0];
                                                switch (AttachmentType)
                                                {
                                                    case "image":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendImageAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "application":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "text":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "audio":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendAudioAsVoice)
                                                        {
                                                            mso.sendAudioAsVoice = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "video":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendVideoAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        if (Cfg.IsSendVideoAsGif)
                                                        {
                                                            mso.sendVideoAsGif = true;
                                                            mso.sendMediaAsSticker = false;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                }
                                                // Sent exactly like the image case, with an empty
                                                // caption and the URL as the file reference.
                                                lastPost = await sendMessageBase(ID, file, "", mso, 0, 0, campaignResult.ProcessBy, filename);
                                            }
                                            break;
                                        case "video":
                                            // Video payloads use the same download and mapping.
                                            // With both video flags enabled, the GIF rule
                                            // overrides the sticker rule here too.
                                            if (botData.payload.videoUrl != null)
                                            {
                                                MessageSendOptions mso = new(null);
                                                string filename = botData.payload.videoUrl.ToString();
                                                MessageMedia file = await new MessageMedia().fromUrl(filename, null, "");
                                                step = 19;
                                                // Same major-type split and option mapping as the
                                                // image case.
                                                string AttachmentType = file.mimetype.Split("/")[0];
                                                switch (AttachmentType)
                                                {
                                                    case "image":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendImageAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "application":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "text":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "audio":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendAudioAsVoice)
                                                        {
                                                            mso.sendAudioAsVoice = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "video":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendVideoAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        if (Cfg.IsSendVideoAsGif)
                                                        {
                                                            mso.sendVideoAsGif = true;
                                                            mso.sendMediaAsSticker = false;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                }
                                                // Same send call as the image and audio cases.
                                                lastPost = await sendMessageBase(ID, file, "", mso, 0, 0, campaignResult.ProcessBy, filename);
                                            }
                                            break;
                                        case "file":
                                            // File payloads need both a URL and a title. When
                                            // either is missing, nothing is sent.
                                            if (botData.payload.fileUrl != null && botData.payload.title != null)
                                            {
                                                MessageSendOptions mso = new(null);

                                                string filename = botData.payload.fileUrl.ToString();
                                                // The title is passed where the other media cases
                                                // pass an empty string, the same position where the
                                                // file loop below passes the attachment's display
                                                // name.
                                                string title = botData.payload.title.ToString();
                                                MessageMedia file = await new MessageMedia().fromUrl(filename, null, "");
                                                step = 19;
                                                // Same major-type split. A PDF reported as
                                                // "application/pdf" takes only the document flag.
                                                string AttachmentType = file.mimetype.Split("/")[0];
                                                switch (AttachmentType)
                                                {
                                                    case "image":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendImageAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "application":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "text":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "audio":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendAudioAsVoice)
                                                        {
                                                            mso.sendAudioAsVoice = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "video":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendVideoAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        if (Cfg.IsSendVideoAsGif)
                                                        {
                                                            mso.sendVideoAsGif = true;
                                                            mso.sendMediaAsSticker = false;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                }
                                                // The file is sent with its title. As in the other
                                                // media cases, the bodies are left unchanged.
                                                lastPost = await sendMessageBase(ID, file, title, mso, 0, 0, campaignResult.ProcessBy, filename);
                                            }
                                            break;

                                        case "carousel":
                                            // Every item must have non-null title, subtitle and
                                            // imageUrl. A missing one makes ToString throw, and
                                            // the batch ends in the catch.
                                            if (botData.payload.items != null)
                                            {
                                                string TextCarousel = "";
                                                string TextItem = "";
                                                foreach (var item in botData.payload.items)
                                                {
                                                    // Each item becomes three lines plus a trailing
                                                    // newline. Joining with another newline puts a blank
                                                    // line between items: two items give "-
                                                    // A\nsa\nua\n\n- B\nsb\nub\n".
                                                    TextItem = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n";
                                                    TextCarousel += TextCarousel == "" ? TextItem : ("\n" + TextItem);
                                                }

                                                if (TextCarousel != "")
                                                {
                                                    // The list is sent as a single text message below a
                                                    // "BotName:" line. An empty items array produces no
                                                    // text and no send.
                                                    lastPost = await sendMessageBase(ID, account.BotName + ": \n" + TextCarousel, null, null, 0, 0, campaignResult.ProcessBy);
                                                }

                                                // Checking TextCarousel first means the initial
                                                // empty lastPost is never used to decide the CRM
                                                // report when nothing was sent.
                                                if (TextCarousel != "" && !lastPost.IsError)
                                                {
                                                    campaign.Body = account.BotName + ": \n" + TextCarousel;
                                                    campaignResult.Body = account.BotName + ": \n" + TextCarousel;
                                                    RabbitAccountCRM(ID.ExtId, r, Account, 0, lastPost, "inbox");
                                                }
                                            }
                                            break;
                                        case "card":
                                            if (botData.payload.imageUrl != null)
                                            {
                                                MessageSendOptions mso = new(null);

                                                string filename = botData.payload.imageUrl.ToString();
                                                MessageMedia file = await new MessageMedia().fromUrl(filename, null, "");
                                                step = 19;
                                                string AttachmentType = file.mimetype.Split("/")[0];
                                                switch (AttachmentType)
                                                {
                                                    case "image":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendImageAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "application":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "text":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        break;
                                                    case "audio":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendAudioAsVoice)
                                                        {
                                                            mso.sendAudioAsVoice = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                    case "video":
                                                        mso = new MessageSendOptions(null) { sendMediaAsDocument = Cfg.IsSendMediaAsDocument };
                                                        if (Cfg.IsSendVideoAsSticker)
                                                        {
                                                            mso.sendMediaAsSticker = true;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        if (Cfg.IsSendVideoAsGif)
                                                        {
                                                            mso.sendVideoAsGif = true;
                                                            mso.sendMediaAsSticker = false;
                                                            mso.sendMediaAsDocument = false;
                                                        }
                                                        break;
                                                }
                                                lastPost = await sendMessageBase(ID, file, "", mso, 0, 0, campaignResult.ProcessBy, filename);
                                            }
                                            break;
                                        case "location":
                                            // Address, latitude and longitude must all be present,
                                            // but only the two coordinates are used in the
                                            // message.
                                            if (botData.payload.address != null && botData.payload.latitude != null && botData.payload.longitude != null)
                                            {
                                                string Mapurl = "https://maps.google.com/maps?q={0},{1}&z=20";
                                                string url2 = string.Format(Mapurl, botData.payload.latitude.ToString(), botData.payload.longitude.ToString());
                                                lastPost = await sendMessageBase(ID, account.BotName + ": " + url2, null, null, 0, 0, campaignResult.ProcessBy);

                                                if (!lastPost.IsError)
                                                {
                                                    // The CRM body is the same "BotName: link" text that
                                                    // was sent.
                                                    campaign.Body = account.BotName + ": " + url2;
                                                    campaignResult.Body = account.BotName + ": " + url2;
                                                    RabbitAccountCRM(ID.ExtId, r, Account, 0, lastPost, "inbox");
                                                }
                                            }
                                            break;

                                        case "choice":
                                            // Only the options list is checked here. payload.text
                                            // is read without a check, so a choice payload without
                                            // text throws when the message is built.
                                            if (botData.payload.options != null)
                                            {
                                                string TextOptions = "";
                                                string TextOption = "";
                                                foreach (var option in botData.payload.options)
                                                {
                                                    // Each option is one line with its label, then an
                                                    // indented second line that asks the user to reply
                                                    // with the quoted value. For label "Yes" and value
                                                    // "1", the second line ends in "\"1\"".
                                                    TextOption = "- " + option.label.ToString() + "\n    ketik \"" + option.value.ToString() + "\"";
                                                    TextOptions += TextOptions == "" ? TextOption : ("\n" + TextOption);
                                                }

                                                if (TextOptions != "")
                                                {
                                                    // The prompt text and the option lines go out
                                                    // together in one message.
                                                    lastPost = await sendMessageBase(ID, account.BotName + ": " + botData.payload.text.ToString() + "\n" + TextOptions, null, null, 0, 0, campaignResult.ProcessBy);

                                                    if (!lastPost.IsError)
                                                    {
                                                        // Only the prompt is stored in the CRM bodies,
                                                        // without the option lines that were sent.
                                                        campaign.Body = account.BotName + ": " + botData.payload.text.ToString();
                                                        campaignResult.Body = account.BotName + ": " + botData.payload.text.ToString();
                                                        RabbitAccountCRM(ID.ExtId, r, Account, 0, lastPost, "inbox");
                                                    }
                                                }
                                            }

                                            break;
                                    }
                                }
                            }

                            else
                            {
                                // Every other source, including "OutboxCRM", is sent directly. The
                                // text goes first, then each attachment.
                                step = 12;
                                // The record keeps who sent to whom, the agent id from Note (or
                                // "0" when Note is null), the campaign id and the body text.
                                // dariCRM is true only for the "OutboxCRM" source.
                                if (campaignResult.Body != "")
                                    ListPsnRbt.Add(new ListRabbit() { IdTo = r.ToId, IdFrom = r.Detail.ProcessBy.ToString(), IdAgent = r.Detail.Note == null ? "0" : r.Detail.Note, IdPesan = campaign.Id, Pesan = campaignResult.Body == "" ? filenames.FirstOrDefault() : campaignResult.Body, dariCRM = r.Source == "OutboxCRM" });

                                if (campaignResult.Body != "")
                                {
                                    step = 14;
                                    // The text send carries the campaign id and the sending
                                    // account. The audio flag is true only when BodyType is Audio,
                                    // and the same flag goes to the CRM report on success.
                                    var post = await sendMessageBase(ID, campaignResult.Body, null, null, campaign.Id, 0, campaignResult.ProcessBy, "", campaignResult.BodyType == CampaignResultBodyType.Audio, r.Data.Name);
                                    if (!post.IsError)
                                    {
                                        var source = "inbox";
                                        RabbitAccountCRM(ID.ExtId, r, Account, campaign.Id, post, source, campaignResult.BodyType == CampaignResultBodyType.Audio);
                                        Logger.Information($"Send message to: {r.ToName ?? r.ToId} - {campaignResult.Body}");
                                    }
                                    step = 16;
                                    // The body is cleared whether or not the send succeeded. This
                                    // makes the Body == "" check below pass, so attachments of an
                                    // item that also had text are still sent after it.
                                    campaignResult.Body = "";

                                }

                                MessageSendOptions obsaLinPersonalMessageSendOptions = new(null);
                                // Files are sent only when the body is empty, which after the
                                // clearing above holds for both text-plus-file and file-only
                                // items. An item with neither text nor files sends nothing.
                                if (files.Count > 0 && campaignResult.Body == "")
                                {
                                    // One record per item covers all its attachments, with the
                                    // first marker string as its text.
                                    ListPsnRbt.Add(new ListRabbit() { IdTo = r.ToId, IdFrom = r.Detail.ProcessBy.ToString(), IdAgent = r.Detail.Note == null ? "0" : r.Detail.Note, IdPesan = campaign.Id, Pesan = filenames.FirstOrDefault(), dariCRM = r.Source == "OutboxCRM" });
                                    step = 17;
                                    foreach (ObsalinFile f in files)
                                    {
                                        step = 18;
                                        // The options are rebuilt for each file, so settings
                                        // chosen for an earlier file never carry over to the next
                                        // one.
                                        obsaLinPersonalMessageSendOptions = new(null);
                                        MessageMedia murl;
                                        if (StringHelper.Left(f.Filename.ToLower(), 4) == "http")
                                        {
                                            murl =
                                                await new MessageMedia().fromUrl(f.Filename, null, f.Caption);
                                        }
                                        else
                                        {
                                            murl =
                                                await new MessageMedia().fromFilePath(f.Filename);
                                        }
                                        step = 19;

                                        // Same mapping as the bot media cases. For "video/mp4"
                                        // with only sticker mode enabled, the file goes out as a
                                        // sticker with the document flag cleared.
                                        string AttachmentType = murl.mimetype.Split("/")[0];
                                        switch (AttachmentType)
                                        {
                                            case "image":
                                                obsaLinPersonalMessageSendOptions = new MessageSendOptions(null)
                                                {
                                                    sendMediaAsDocument = Cfg.IsSendMediaAsDocument,
                                                };
                                                if (Cfg.IsSendImageAsSticker)
                                                {
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsSticker = true;
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "application":
                                                obsaLinPersonalMessageSendOptions = new MessageSendOptions(null)
                                                {
                                                    sendMediaAsDocument = Cfg.IsSendMediaAsDocument,
                                                };
                                                break;
                                            case "text":
                                                obsaLinPersonalMessageSendOptions = new MessageSendOptions(null)
                                                {
                                                    sendMediaAsDocument = Cfg.IsSendMediaAsDocument,
                                                };
                                                break;
                                            case "audio":
                                                obsaLinPersonalMessageSendOptions = new MessageSendOptions(null)
                                                {
                                                    sendMediaAsDocument = Cfg.IsSendMediaAsDocument,
                                                };
                                                if (Cfg.IsSendAudioAsVoice)
                                                {
                                                    obsaLinPersonalMessageSendOptions.sendAudioAsVoice = true;
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "video":
                                                obsaLinPersonalMessageSendOptions = new MessageSendOptions(null)
                                                {
                                                    sendMediaAsDocument = Cfg.IsSendMediaAsDocument,
                                                };
                                                if (Cfg.IsSendVideoAsSticker)
                                                {
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsSticker = true;
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsDocument = false;
                                                }
                                                if (Cfg.IsSendVideoAsGif)
                                                {
                                                    obsaLinPersonalMessageSendOptions.sendVideoAsGif = true;
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsSticker = false;
                                                    obsaLinPersonalMessageSendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                        }
                                        // The caption is set after the switch because each case
                                        // replaces the whole options object. Set earlier, it would
                                        // be lost.
                                        obsaLinPersonalMessageSendOptions.caption = f.Caption;
                                        step = 20;
                                        // Unlike the text send, each file send carries both the
                                        // campaign id and the result id, along with the file
                                        // location and the campaign name.
                                        var post = await sendMessageBase(ID, murl, f.Name, obsaLinPersonalMessageSendOptions, r.Data.Id, r.Detail.Id, r.Detail.ProcessBy, f.Filename, false, r.Data.Name);
                                        if (!post.IsError)
                                        {
                                            var source = "inbox";
                                            // Each file that posts successfully gets its own CRM
                                            // report under the same campaign id.
                                            RabbitAccountCRM(ID.ExtId, r, Account, campaign.Id, post, source);
                                        }
                                    }
                                }
                                if (filenames.Count > 0)
                                {
                                    step = 21;
                                    // Removes the first marker string. filenames is rebuilt for
                                    // each item, so this only affects the rest of the current
                                    // item.
                                    filenames.Remove(filenames.FirstOrDefault());
                                }
                            }
                        }
                        
                    }

                }
            }
            catch (Exception ex)
            {
                // The step value tells which stage failed. The item being handled when the
                // exception was thrown has already left the queue, and the loop does not resume
                // for the remaining items in this tick.
                Logger.Error($"OnTimerAntrian step {step} : {ex.Message}", "Error");
            }
            finally
            {
                // Stop is called again before the restart so the timer is left in a known state.
                // It then restarts only when the account is still running, which also covers the
                // early return above.
                TimerAntrian.Stop();
                if (!IsStopped)
                    TimerAntrian.Start();
            }
        }
    }
}
