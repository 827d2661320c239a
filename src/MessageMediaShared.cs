/*
 * Same wrapper as MessageMedia with its own type: a mimetype taken from the extension via
 * MimeTypeMap, Base64 data and a filename. fromFilePathShared reads a local file synchronously,
 * and fromUrlShared downloads the URL. Failures are logged and the object is still returned, with
 * data left null when reading or downloading fails.
 */
using MimeTypes;
using Serenity;
using System;
using System.Threading.Tasks;
using TL;

namespace ChatTelegram
{
    public class MessageMediaShared
    {
        public string mimetype { get; set; }
        public string data { get; set; }
        public string filename { get; set; }

        public MessageMediaShared()
        { 

        }
        public MessageMediaShared(string mimetype, string  data, string filename = "")
        {

            this.mimetype = mimetype;
            this.data = data;
            this.filename = filename;

        }
        /// <summary>
        /// Returns whatever fields were set before any exception, so callers should check data and
        /// mimetype for null.
        /// </summary>
        public MessageMediaShared fromFilePathShared(string filePath)
        {
            MessageMediaShared Hasil = new MessageMediaShared();

            try
            { 

                Hasil.filename = System.IO.Path.GetFileName(filePath);

                string ExtFile = System.IO.Path.GetExtension(filePath).Replace(".", "");
                 Hasil.mimetype = MimeTypeMap.GetMimeType(ExtFile);

                Hasil.data = FileFolderHelpers.GetBase64FromFile(filePath);

    
            }
            catch (Exception ex)
            {
                Log.Error("fromFilePath '" + filePath + "' : " + ex.Message);
            }

            return Hasil;

         

        }
        /// <summary>
        /// options is not read; filename and mimetype both come from the URL, so one ending in
        /// "?id=1" gets a name with that query; the mimetype is read without it.
        /// </summary>
        public async Task<MessageMediaShared> fromUrlShared(string url, fromUrlOptionsShared options = null)
        {

            MessageMediaShared Hasil = new MessageMediaShared();

            try
            {
                Hasil.filename = System.IO.Path.GetFileName(url);

                // A null url throws here at Split; the exception is logged and the object returns
                // with filename null.
                string ExtFile = System.IO.Path.GetExtension(url.Split('?')[0]).Replace(".", "");
                Hasil.mimetype = MimeTypeMap.GetMimeType(ExtFile);

                // GetBase64FromUrlAsync catches its own failures, so a failed download returns
                // normally with data null and never reaches the catch below.
                Hasil.data = await FileFolderHelpers.GetBase64FromUrlAsync(url);
                return Hasil;


            }
            catch (Exception ex)
            {
                Log.Error("fromUrl '" + url + "' : " + ex.Message);
                return Hasil;
            }

          

        }
    }
}
