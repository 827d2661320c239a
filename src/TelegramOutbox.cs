using ChatManagerShared;

namespace ChatTelegram
{
    /// <summary>
    /// One queued send: a text, or a file sent as media from its URL.
    /// </summary>
    public class OutboxMessage
    {
        public IdPlus ToId { get; set; }
        /// <summary>
        /// The text, or a MessageMedia for a file.
        /// </summary>
        public object Message { get; set; }
        public MessageSendOptions Options { get; set; }
        public long CampaignId { get; set; }
        public string UrlPath { get; set; }
        public string OriName { get; set; }
    }

    /// <summary>
    /// Paces campaign sends: OnTimerSendHandler sends one queued item a TimerSendMessage tick, at an
    /// interval drawn between intervalMin and intervalMax seconds.
    /// </summary>
    public class TelegramOutbox
    {
        private readonly Telegram Tele;
        private readonly int IntervalMin;
        private readonly int IntervalMax;

        public TelegramOutbox(Telegram telegram, int intervalMin, int intervalMax)
        {
            Tele = telegram;
            IntervalMin = intervalMin;
            IntervalMax = intervalMax;
        }

        /// <summary>
        /// Queues one item per recipient and body (empty bodies aside), then one per recipient and
        /// file, and starts the timer.
        /// </summary>
        public void AddMessage(List<IdPlus> ids, List<string> bodies, List<ObsalinFile> files, bool isBroadcast, long campaignId, long campaignResultId, long senderAccountId)
        {
            foreach (var id in ids)
            {
                foreach (var body in bodies.Where(b => !string.IsNullOrEmpty(b)))
                    Tele.LstSendMessage.Enqueue(new OutboxMessage { ToId = id, Message = body, CampaignId = campaignId });
                foreach (var f in files)
                    Tele.LstSendMessage.Enqueue(new OutboxMessage { ToId = id, Message = new MessageMedia(), Options = new MessageSendOptions(Telegram.Cfg) { caption = f.Caption }, CampaignId = campaignId, UrlPath = f.Filename, OriName = f.Name });
            }
            Tele.TimerSendMessage.Interval = Random.Shared.Next(IntervalMin, IntervalMax + 1) * 1000;
            Tele.TimerSendMessage.Start();
        }
    }
}
