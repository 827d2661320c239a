// Stand-in for the Serenity framework (not served here): only Log.Error, which the media helpers
// call, and the empty Serenity.Data namespace that Telegram.SendMessageBase.cs imports.
namespace Serenity
{
    public static class Log
    {
        public static void Error(string message) => Console.Error.WriteLine("ERROR " + message);
    }
}

namespace Serenity.Data
{
    // A namespace with no type is not seen by a referencing assembly.
    internal static class NamespaceMarker { }
}
