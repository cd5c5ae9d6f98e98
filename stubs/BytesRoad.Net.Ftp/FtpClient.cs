// Stand-in for the BytesRoad.Net.Ftp library, which no package registry serves: only the members
// that RssFeedDownloader calls. The upload is handed on to the framework's FtpWebRequest.
using System;
using System.IO;
using System.Net;

namespace BytesRoad.Net.Ftp
{
    public class FtpClient
    {
        private string server;
        private int port;
        private NetworkCredential credentials;

        public bool PassiveMode { get; set; }

        public void Connect(int timeout, string server, int port)
        {
            this.server = server;
            this.port = port;
        }

        public void Login(int timeout, string username, string password)
        {
            credentials = new NetworkCredential(username, password);
        }

        // Stores the local file as remotePath on the server (STOR); a refused login or an
        // unreachable server throws here.
        public void PutFile(int timeout, string remotePath, string localFile)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new UriBuilder("ftp", server, port, remotePath).Uri);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.UsePassive = PassiveMode;
            request.Timeout = timeout;
            request.Credentials = credentials;

            using (FileStream file = File.OpenRead(localFile))
            using (Stream stream = request.GetRequestStream())
            {
                file.CopyTo(stream);
            }
            request.GetResponse().Close();
        }
    }
}
