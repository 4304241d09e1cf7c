// Stands in for Tamir.SharpSsh (not served): the Sftp members that 005 SFTPHelper calls, handed on to SSH.NET.
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class Sftp
    {
        private readonly string host, user, password;
        private readonly List<PrivateKeyFile> keys = new List<PrivateKeyFile>();
        private SftpClient client;

        public Sftp(string host, string user, string password)
        {
            this.host = host;
            this.user = user;
            this.password = password;
        }

        public Sftp(string host, string user) : this(host, user, null)
        {
        }

        public void AddIdentityFile(string file)
        {
            keys.Add(new PrivateKeyFile(file.Replace('\\', '/')));
        }

        /// <summary>Logs in with the identity files, then the password; host keys are not checked.</summary>
        public void Connect(int port)
        {
            List<AuthenticationMethod> auth = new List<AuthenticationMethod>();
            if (keys.Count > 0) auth.Add(new PrivateKeyAuthenticationMethod(user, keys.ToArray()));
            if (password != null) auth.Add(new PasswordAuthenticationMethod(user, password));
            client = new SftpClient(new ConnectionInfo(host, port, user, auth.ToArray()));
            client.Connect();
        }

        /// <summary>A remote path ending in '/' is a folder: the file keeps its name there. Relative paths start at the login folder.</summary>
        public void Put(string localFile, string remotePath)
        {
            localFile = localFile.Replace('\\', '/');
            if (remotePath.EndsWith("/")) remotePath += Path.GetFileName(localFile);
            using (FileStream fs = File.OpenRead(localFile)) client.UploadFile(fs, remotePath, true);
        }

        public void Mkdir(string dir)
        {
            client.CreateDirectory(dir);
        }

        public void Close()
        {
            client?.Dispose();
        }
    }
}
