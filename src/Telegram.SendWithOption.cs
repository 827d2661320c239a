/*
 * Sends a campaign message to one recipient, picking the text or media sender from a type string
 * and parsing the recipient and account ids from strings.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using ChatManagerShared;
using Newtonsoft.Json;
using RestSharp;
using TL;

namespace ChatTelegram
{
    public partial class Telegram
    {
        #region send

        public async Task SendWithOption(string accountId, string to, dynamic media, string caption, string tipe, long campaignId, long campaignResultId)
        {
            // Only "text" and "image" are matched; any other type sends nothing and completes
            // normally.
            if (tipe == "text")
            {
                // long.Parse throws on a non-numeric id, so the returned task faults before
                // sending.
                await SendText(new IdPlus
                {
                    Id = long.Parse(to)
                }, media, campaignId, campaignResultId, long.Parse(accountId));
            }
            else if (tipe == "image")
            {
                await SendMessageMedia(new IdPlus
                {
                    Id = long.Parse(to)
                }, media, caption, null, campaignId, campaignResultId, long.Parse(accountId));
            }
        }
        #endregion
    }
}
