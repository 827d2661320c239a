/*
 * Routes plugin commands to one Telegram instance per account. Start parses the session JSON,
 * stores a new Telegram under the account Id in a static dictionary shared by all plugin
 * instances, then starts it. Stop, Delete and UpdateBot each take account JSON and check that the
 * Id is also in ChatM.Accounts. They then pass that listed Account to the stored Telegram, and a
 * miss at any step does nothing.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChatTelegram
{
    public class ChatPlugin : IPlugin
    {
        public readonly Account Account;
        /// <summary>
        /// Keyed by the account Id as a decimal string, so Id 42 becomes "42"; because it is
        /// static, every plugin instance reads and writes the same entries.
        /// </summary>
        public static Dictionary<String, Telegram> lstTele = new Dictionary<String, Telegram>();
        /// <summary>
        /// Holds whichever Telegram the last Stop, Delete or UpdateBot call looked up.
        /// </summary>
        public Telegram _Tele;
        public ChatPlugin(Account account)
        {
            Account = account;
        }

        public string Name()
        {
            return Account.Name;
        }

        /// <summary>
        /// The new Telegram built here is the one started and stored for the account, replacing a
        /// session stored by an earlier Start, so Stop, Delete and UpdateBot reach the running one.
        /// </summary>
        public void Start(string telegramSession)
        {
            Telegram tele = new Telegram();
            // The session JSON must contain an account, or reading its Id below throws before
            // anything is stored.
            ChatM.ChatSessions Session = JsonConvert.DeserializeObject<ChatM.ChatSessions>(telegramSession);
            // Registers the session just started for the account Id.
            lstTele[Session.account.Id + ""] = tele;
            tele.Start(Session.account, telegramSession);
        }
        public void Stop(String akun)
        {
            // The deserialized object is only used for its Id; the Account passed on below is the
            // matching entry from ChatM.Accounts.
            Account akunFix = JsonConvert.DeserializeObject<Account>(akun);
            if (akunFix != null)
            {
                Account acc = ChatM.Accounts.Where(x => x.Id == akunFix.Id).FirstOrDefault();
                if (acc != null)
                {
                    // An account that is listed but was never started has no entry, so the call is
                    // skipped silently.
                    bool ada = lstTele.ContainsKey(akunFix.Id + "");
                    if (ada)
                    {
                        _Tele = lstTele[akunFix.Id + ""];
                        _Tele.Stop(acc);
                    }
                }

            }
        }
        public void Delete(String akun)
        {
            Account akunFix = JsonConvert.DeserializeObject<Account>(akun);
            if (akunFix != null)
            {
                Account acc = ChatM.Accounts.Where(x => x.Id == akunFix.Id).FirstOrDefault();
                if (acc != null)
                {
                    bool ada = lstTele.ContainsKey(akunFix.Id + "");
                    if (ada)
                    {
                        _Tele = lstTele[akunFix.Id + ""];
                        _Tele.Delete(acc);
                    }
                }

            }
        }
        public void UpdateBot(String akun)
        {
            Account akunFix = JsonConvert.DeserializeObject<Account>(akun);
            if (akunFix != null)
            {
                Account acc = ChatM.Accounts.Where(x => x.Id == akunFix.Id).FirstOrDefault();
                if (acc != null)
                {
                    bool ada = lstTele.ContainsKey(akunFix.Id + "");
                    if (ada)
                    {
                        _Tele = lstTele[akunFix.Id + ""];
                        _Tele.UpdateBot(acc);
                    }
                }

            }
        }
    }
}
