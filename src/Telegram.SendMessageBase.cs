using ChatManagerShared;
using Newtonsoft.Json;
using RestSharp;
using Serenity.Data;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading.Tasks;
using TL;
using WTelegram;

namespace ChatTelegram
{
    public partial class Telegram
    {
        /// <summary>
        ///  Send Message Base Function
        /// </summary>
        /// <param name="To"></param>
        /// <param name="content"></param>
        /// <param name="options"></param>
        /// <param name="CampaigId"></param>
        /// <param name="urlPath"></param>
        /// <returns>Task<RsApi<TL.Message>></returns>
        public async Task<RsApi<TL.Message>> sendMessageBase(IdPlus To, dynamic content, MessageSendOptions options, long CampaigId, string urlPath = null, bool isLocation = false, string OriName = "", [Description("alias to be used with tracking-link")]string IdAlias = null)
        {
            // Marked as an error by the catch when any step throws.
            RsApi<TL.Message> result = new RsApi<TL.Message>();
            // Incremented before each stage so the logged value names the stage that failed: 1
            // defaults the options, 2 copies them, 3 sends.
            int step = 0;
            try
            {
                step++;
                if (options == null)
                    options = new MessageSendOptions(Cfg);

                // Empty caption and quotedMessageId strings become null in the copy, so blank
                // values count as unset and the caller's options object is left unchanged.
                step++;
                var opt = new MessageSendOptions(null)
                {
                    linkPreview = options.linkPreview,
                    sendAudioAsVoice = options.sendAudioAsVoice,
                    sendVideoAsGif = options.sendVideoAsGif,
                    sendMediaAsSticker = options.sendMediaAsSticker,
                    sendMediaAsDocument = options.sendMediaAsDocument,
                    parseVCards = options.parseVCards,
                    caption = string.IsNullOrEmpty(options.caption) ? null : options.caption,
                    quotedMessageId = string.IsNullOrEmpty(options.quotedMessageId) ? null : options.quotedMessageId,
                    mentions = options.mentions,
                    sendSeen = options.sendSeen,
                    stickerName = options.stickerName,
                    stickerAuthor = options.stickerAuthor,
                    stickerCategories = options.stickerCategories
                };

                step++;
                // The media check runs before isLocation, so media content is sent as media even
                // when isLocation is true. Media is sent from urlPath and OriName, not from
                // content.
                if (content is MessageMedia || content is MessageMediaShared)
                    result = await SendMessageMedia(To, urlPath, OriName, opt, IdAlias: IdAlias);
                else if (isLocation)
                {
                    // Location and text sends take the quoted message id as the reply when no
                    // IdAlias is given.
                    result = await SendLocation(To, content, IdAlias: IdAlias ?? opt.quotedMessageId);
                }
                else
                {
                    result = await SendText(To, content, IdAlias: IdAlias ?? opt.quotedMessageId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"sendMessageBase '{To}' step {step} : {ex.Message}");
                // This second call adds the recipient, the content, the account and the campaign
                // to the log entry.
                Logger.Error(To.ToString(), content, Account, CampaigId, $"sendMessageBase '{To}' step {step} : {ex.Message}");
                result.Error($"sendMessageBase '{To}' step {step} : {ex.Message}");
            }

            return result;
        }
    }
}
