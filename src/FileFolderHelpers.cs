/*
 * Small file helpers: opening Explorer at a path, converting files or downloaded bytes to and from
 * Base64, and ensuring a trailing backslash. The Base64 helpers catch every exception, write its
 * message to the console and return null or false instead. Callers must therefore check the
 * result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ChatTelegram
{
    public static class FileFolderHelpers
    {
        /// <summary>
        /// A file path opens Explorer with that file selected, a folder path opens the folder, and
        /// a path that is neither does nothing.
        /// </summary>
        public static void OpenDir(string dir)
        {
            //ex. C:/Directory/file.txt
            if (File.Exists(dir))
            {
                string argument = "/select," + dir;
                Process.Start("Explorer.exe", argument);
            }
            //ex. C:/Directory
            if (Directory.Exists(dir))
            {
                string argument = dir;
                Process.Start("Explorer.exe", argument);
            }
        }

        public static string GetBase64FromFile(string path)
        {
            string hasil = null;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                hasil= Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {

                Console.WriteLine("GetBase64FromFile : " + ex.Message);
            }
            return hasil;
       
        }
        public static bool SaveBase64ToFile(string b64Str, string path)
        {
            bool hasil = false;
            try
            {
                byte[] bytes = Convert.FromBase64String(b64Str);
                File.WriteAllBytes(path, bytes);
                hasil = true;
            }
            catch (Exception ex)
            {

                Console.WriteLine("SaveBase64ToFile : " + ex.Message);
            }
            return hasil;

        }
        public static async Task<string> GetBase64FromUrlAsync(string url)
        {
            string hasil = null;
            try
            {
                // A new HttpClient is created and disposed on every call; a non-success status
                // makes GetByteArrayAsync throw, which ends in the null return below.
                using (HttpClient client = new HttpClient())
                {
                    var bytes = await client.GetByteArrayAsync(url);
                    hasil = Convert.ToBase64String(bytes);

                } 
                return hasil;

            }
            catch (Exception ex)
            {

                Console.WriteLine("GetBase64FromUrlAsync : " + ex.Message);
                return hasil;
            }
            
        }
        /// <summary>
        /// Adds a backslash unless the last character already is one: "C:\dir" gives "C:\dir\", an
        /// empty string gives "\", and null input throws.
        /// </summary>
        public static string TambahBackslash(this string input)
        {

            var hasil = input;
            var karakterAkhir = input.Substring(Math.Max(input.Length - 1, 0), Math.Min(1, input.Length));

            if (karakterAkhir != @"\")
            {
                hasil = hasil + @"\";

            }
            return hasil;

        }
    }
}
