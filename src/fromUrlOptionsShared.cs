/*
 * Option bags shaped like fromUrlOptions (a mime flag, filename, untyped client and nested size
 * holder), typed for fromUrlShared's options parameter.
 */
namespace ChatTelegram
{
    public class fromUrlOptionsShared
    {
        public bool unsafeMime { get; set; }
        public string filename { get; set; }
        public object client { get; set; }
        public reqOptionsShared reqOptions { get; set; }
    }
    public class reqOptionsShared
    {
        public int size { get; set; }
    }
}
