// STAND-IN for the HiFTP device library (Rsi.HiFTP), outside code that is not to be had here.
// A small FTP client on the framework's FtpWebRequest with only the members its callers use. The
// driver looks Init, Open, Close, Read and Write up by name, so none of them is overloaded.
// Results: 0 success, 0x80000000 and above a failure, 0xC0000003 a timeout.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Rsi
{
    public class HiFTP
    {
        public const uint HI_OK = 0;
        public const uint HI_ERR_PARAMETER = 0x80000001;
        public const uint HI_ERR_NOT_OPEN = 0x80000002;
        public const uint HI_ERR_TRANSFER = 0x80000003;
        public const uint HI_ERR_TIMEOUT = 0xC0000003;

        /// <summary>A write here uploads the file whose path the buffer holds.</summary>
        public const uint UPLOAD_PATH_AREA = 0x2000;

        private bool ascii;
        private bool passive;
        private bool ssl;
        private bool keepAlive;
        private string localFolder = "";
        private string user;
        private string password = "";
        private Uri server;
        private byte[] lastFile;
        private string lastName;

        /// <summary>Takes '|' items: ASCII, PASV, SSL, KeepAlive, LocalFolder=, User=, Password=.</summary>
        public uint Init(string apiName, string config, uint timeout)
        {
            foreach (string item in config.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = item.Split('=', 2);
                switch (kv[0])
                {
                    case "ASCII": ascii = true; break;
                    case "PASV": passive = true; break;
                    case "SSL": ssl = true; break;
                    case "KeepAlive": keepAlive = true; break;
                    case "LocalFolder": localFolder = kv[1]; break;
                    case "User": user = kv[1]; break;
                    case "Password": password = kv[1]; break;
                    default: return HI_ERR_PARAMETER;
                }
            }
            return HI_OK;
        }

        /// <summary>Keeps the server's URL once a directory listing shows that it takes the login.</summary>
        public uint Open(string url, uint timeout)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeFtp) return HI_ERR_PARAMETER;
            server = uri;
            uint status = Transfer(Request("", WebRequestMethods.Ftp.ListDirectory, timeout), null);
            if (status != HI_OK) server = null;
            return status;
        }

        public uint Close()
        {
            server = null;
            return HI_OK;
        }

        public uint HiRead(ushort woID, uint address, ref byte[] buffer, uint size, uint timeout)
        {
            return Read(address, ref buffer, size, timeout);
        }

        /// <summary>
        /// At address 0 the buffer holds a remote path: the file is downloaded into LocalFolder.
        /// Elsewhere the buffer gets the bytes of the last downloaded file from that offset.
        /// </summary>
        public uint Read(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            if (buffer == null || size > buffer.Length) return HI_ERR_PARAMETER;
            if (address != 0)
            {
                if (lastFile == null || address + size > lastFile.Length) return HI_ERR_PARAMETER;
                Array.Copy(lastFile, address, buffer, 0, size);
                return HI_OK;
            }
            if (server == null) return HI_ERR_NOT_OPEN;
            string path = Encoding.ASCII.GetString(buffer, 0, (int)size);
            MemoryStream content = new MemoryStream();
            uint status = Transfer(Request(path, WebRequestMethods.Ftp.DownloadFile, timeout), response => response.GetResponseStream().CopyTo(content));
            if (status == HI_OK)
            {
                lastFile = content.ToArray();
                lastName = Path.GetFileName(path);
                Directory.CreateDirectory(LocalPath(""));
                File.WriteAllBytes(LocalPath(lastName), lastFile);
            }
            return status;
        }

        public uint HiWrite(ushort woID, uint address, ref byte[] buffer, uint size, uint timeout)
        {
            return Write(address, ref buffer, size, timeout);
        }

        /// <summary>
        /// At 0x2000 the buffer holds a path: that file of LocalFolder is uploaded to the same path.
        /// Below it the bytes go into the last downloaded file from that offset, and into its copy
        /// in LocalFolder.
        /// </summary>
        public uint Write(uint address, ref byte[] buffer, uint size, uint timeout)
        {
            if (address > UPLOAD_PATH_AREA || buffer == null || size > buffer.Length) return HI_ERR_PARAMETER;
            if (address < UPLOAD_PATH_AREA)
            {
                if (lastFile == null || address + size > lastFile.Length) return HI_ERR_PARAMETER;
                Array.Copy(buffer, 0, lastFile, address, size);
                File.WriteAllBytes(LocalPath(lastName), lastFile);
                return HI_OK;
            }
            if (server == null) return HI_ERR_NOT_OPEN;
            string path = Encoding.ASCII.GetString(buffer, 0, (int)size);
            byte[] content;
            try
            {
                content = File.ReadAllBytes(LocalPath(path));
            }
            catch (IOException)
            {
                return HI_ERR_PARAMETER;
            }
            FtpWebRequest request = Request(path, WebRequestMethods.Ftp.UploadFile, timeout);
            return Transfer(request, null, content);
        }

        private string LocalPath(string name)
        {
            return Path.Combine(localFolder.Length > 0 ? localFolder : ".", name);
        }

        private FtpWebRequest Request(string path, string method, uint timeout)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(server, path));
            request.Method = method;
            request.UseBinary = !ascii;
            request.UsePassive = passive;
            request.EnableSsl = ssl;
            request.KeepAlive = keepAlive;
            if (user != null) request.Credentials = new NetworkCredential(user, password);
            if (timeout > 0) request.Timeout = (int)Math.Min(timeout, int.MaxValue);
            return request;
        }

        // Sends the upload content, if any, then hands the response to read.
        private static uint Transfer(FtpWebRequest request, Action<FtpWebResponse> read, byte[] upload = null)
        {
            try
            {
                if (upload != null)
                {
                    using (Stream stream = request.GetRequestStream()) stream.Write(upload, 0, upload.Length);
                }
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    read?.Invoke(response);
                }
                return HI_OK;
            }
            catch (WebException ex)
            {
                return ex.Status == WebExceptionStatus.Timeout ? HI_ERR_TIMEOUT : HI_ERR_TRANSFER;
            }
            catch (IOException)
            {
                return HI_ERR_TRANSFER;
            }
        }
    }
}
