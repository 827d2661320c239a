/*
 * Wraps a file as mimetype, Base64 data and filename, built from a local path or a URL. The
 * mimetype comes from the file extension through MimeTypeMap. The data comes from the
 * FileFolderHelpers Base64 helpers, which return null on failure, so a returned object can carry a
 * name and type but no data. Errors are logged rather than thrown.
 */
using System;
using System.Threading.Tasks;
using MimeTypes;
using Serenity;

namespace ChatTelegram
{
    public class MessageMedia
    {

        public string mimetype { get; set; }
        public string data { get; set; }
        public string filename { get; set; }
        public MessageMedia()
        { 

        }
        public MessageMedia(string mimetype, string  data, string filename = "")
        {

            this.mimetype = mimetype;
            this.data = data;
            this.filename = filename;

        }
        /// <summary>
        /// Builds and returns a new MessageMedia rather than filling this one; with no await
        /// inside, it completes synchronously.
        /// </summary>
        public async Task<MessageMedia> fromFilePath(string filePath)
        {
            MessageMedia Hasil = new MessageMedia();

            try
            { 

                Hasil.filename = System.IO.Path.GetFileName(filePath);

                // The extension loses its dot before the lookup, so "photo.jpg" yields "jpg".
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
        /// options is not read. A non-empty OriginalName overrides the filename; the mimetype comes
        /// from the filename's extension, without a query string.
        /// </summary>
        public async Task<MessageMedia> fromUrl(string url, fromUrlOptions options = null, string OriginalName = "")
        {

            MessageMedia Hasil = new MessageMedia();

            try
            {
                // A null OriginalName is not equal to "", so GetFileName(null) sets filename to
                // null, and the extension below is then read from the URL instead.
                Hasil.filename = System.IO.Path.GetFileName(OriginalName != "" ?OriginalName:url);

                string ExtFile = System.IO.Path.GetExtension((Hasil.filename ?? url).Split('?')[0]).Replace(".", "");
                Hasil.mimetype = MimeTypeMap.GetMimeType(ExtFile);

                Hasil.data = await FileFolderHelpers.GetBase64FromUrlAsync(url);


            }
            catch (Exception ex)
            {
                Log.Error("fromUrl '" + url + "' : " + ex.Message);
            }

            return Hasil;



        }
    }
    public class fromUrlOptions
    {
        public bool unsafeMime { get; set; }
        public string filename { get; set; }
        public object client { get; set; }
        public reqOptions reqOptions { get; set; }
    }
    public class reqOptions
    {
        public int size { get; set; }
    }
}
