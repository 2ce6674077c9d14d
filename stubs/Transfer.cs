// Stand-in for the storage web service's upload client: each block is appended to the file
// in the account's folder, and the last call completes the file.
using System.Collections.Generic;
using System.IO;
using NVXIMFS;

namespace VELDARIOTransfer
{
    public class Transfer
    {
        private static readonly Dictionary<string, FileStream> openUploads = new Dictionary<string, FileStream>();

        public string Url { get; set; } = "http://node1.storage.example/Transfer.asmx";

        public void AppendFile(string uploadToken, string filePath, byte[] data, bool lastBlock)
        {
            string username = StorageService.UploaderOf(uploadToken);
            string key = uploadToken + filePath;
            lock (openUploads)
            {
                FileStream upload;
                if (!openUploads.TryGetValue(key, out upload))
                {
                    upload = new FileStream(StorageService.Resolve(username, filePath), FileMode.Create);
                    openUploads[key] = upload;
                }
                upload.Write(data, 0, data.Length);
                if (lastBlock)
                {
                    upload.Close();
                    openUploads.Remove(key);
                }
            }
        }
    }
}
