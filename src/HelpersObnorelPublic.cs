/*
 * Appends timestamped lines to log files and writes a byte buffer to the current HTTP response as
 * a download.
 */
using System;
using System.IO;
using System.Web;

namespace HelpersObnorelPublic
{
    public static class Log
    {
        public static void WriteLine(string file, string source, string message)
        {
            // Creates the folder when it is missing; each entry is local time, source and message,
            // tab-separated.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}{3}", DateTime.Now, source, message, Environment.NewLine));
        }
    }

    public static class HTTP
    {
        public enum ResponseType
        {
            Attachment
        }

        public static void ResponseBYTE(byte[] buffer, string fileName, ResponseType responseType, string contentType, bool endResponse)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.ContentType = contentType ?? "application/octet-stream";
            // The enum name is lowercased, giving for example attachment; filename=yoda.apr.
            response.AddHeader("Content-Disposition", responseType.ToString().ToLower() + "; filename=" + fileName);
            response.BinaryWrite(buffer);
            // End stops the request, so nothing after this call runs when endResponse is true.
            if (endResponse)
                response.End();
        }
    }
}
