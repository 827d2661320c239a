/*
 * Plain chat record with snake_case fields, access_hash kept as a string; DataChat adds Chk and
 * Act on top.
 */
using TL;

namespace ChatTelegram
{
    public class NbChat
    {
        public long id { get; set; }
        public string title { get; set; }
        public string type { get; set; }
        public int participants_count { get; set; }
        public string username { get; set; }
        public string phone { get; set; }
        public string access_hash { get; set; }
    }
    public class DataChat:NbChat
    {
        public bool Chk { get; set; }
        public string Act { get; set; }
    }
}
