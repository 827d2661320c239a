/*
 * Holds tunable settings as plain properties: three min/max interval pairs named idle, normal and
 * fast, plus flags for loading images or a browser and for how media is sent; the constructor
 * fills in the defaults.
 */
namespace ChatTelegram
{
    public class AppSettings
    {
        public int IntervalIdleMin { get; set; }

        public int IntervalIdleMax { get; set; }

        public int IntervalNormalMin { get; set; }

        public int IntervalNormalMax { get; set; }

        public int IntervalFastMin { get; set; }

        public int IntervalFastMax { get; set; }

        public bool IsLoadImage { get; set; }

        public bool IsLoadBrowser { get; set; }

        public bool IsSendMediaAsDocument { get; set; }
        public bool IsSendImageAsSticker { get; set; }
        public bool IsSendAudioAsVoice { get; set; }

        public bool IsSendVideoAsSticker { get; set; }

        public bool IsSendVideoAsGif { get; set; }

        public AppSettings()
        {
            // The defaults keep min below max in each pair (30–60, 20–40, 15–30), but the setters
            // do not enforce that order once a value is changed.
            IntervalIdleMin = 30;
            IntervalIdleMax = 60;
            IntervalNormalMin = 20;
            IntervalNormalMax = 40;
            IntervalFastMin = 15;
            IntervalFastMax = 30;
            IsSendMediaAsDocument = false;
            IsSendImageAsSticker = false;
            IsSendAudioAsVoice = false;
            IsSendVideoAsSticker = false;
            IsSendVideoAsGif = false;
            IsLoadImage = false;
            IsLoadBrowser = true;
        }
    }
}
