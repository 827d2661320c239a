/*
 * Drains a queue of outgoing messages one per timer tick, and sends media messages with a
 * normalized copy of the caller's send options. The timer handler stops its timer before sending
 * and restarts it afterwards unless the client is stopped, so a slow send never overlaps the next
 * tick. SendMessageMedia hands the actual send to SendMessageFile.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using TL;

namespace ChatTelegram
{
    public partial class Telegram
    {
        private async void OnTimerSendHandler(object sender, EventArgs e)
        {
            try
            {
                // Stopping first keeps ticks from running sendMessageBase concurrently; the
                // finally block restarts the timer.
                TimerSendMessage.Stop();
                if (IsStopped == true)
                    return;
                if (LstSendMessage.Count > 0)
                {
                    // Only one message is taken per tick, so the queue drains at the timer's
                    // interval.
                    var obj = LstSendMessage.Dequeue();
                    await sendMessageBase(obj.ToId, obj.Message, obj.Options, obj.CampaignId, obj.UrlPath, false, obj.OriName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"OnTimerSendHandler : {ex.Message}");
            }
            finally
            {
                // The restart also runs after an exception, so one failing message does not halt
                // the queue.
                if (!IsStopped)
                    TimerSendMessage.Start();
            }
        }

        public async Task<RsApi<Message>> SendMessageMedia(IdPlus To, dynamic content, string OriName, MessageSendOptions options, long CampaigId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string? IdAlias = null)
        {
            RsApi<Message> result = new RsApi<Message>();
            var step = 0;
            try
            {
                step = 1;
                // Null options fall back to defaults built from Cfg.
                if (options == null)
                    options = new MessageSendOptions(Cfg);
                step = 2;
                // Empty caption and quotedMessageId strings are passed on as null.
                var sendOptions = new MessageSendOptions(null)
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
                step = 4;
                result = await SendMessageFile(To, content, OriName, sendOptions, IdAlias: IdAlias);
            }
            catch (Exception err)
            {
                // The step value records how far the method got. On failure the caller receives
                // the freshly constructed RsApi.
                Logger.Error(err, $"SendMessageMedia '{To}' step {step} : {err.Message}");
            }

            return result;
        }
    }
}
