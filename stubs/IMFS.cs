// Stand-in for the storage web service's file system client: every call does its work on the
// account's folder on disk, and answers a missing file or folder, or one that exists, with a fault.
using System;
using System.IO;
using System.Linq;

namespace NVXIMFS
{
    public class FSFolderAttributes
    {
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class FSFileAttributes
    {
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public long SizeBytes { get; set; }
    }

    public class FSFolderList
    {
        public int TotalFolderCount { get; set; }
        public int TotalFileCount { get; set; }
        public int PageFolderCount { get; set; }
        public int PageFileCount { get; set; }
        public FSFolderAttributes[] Folder { get; set; }
        public FSFileAttributes[] File { get; set; }
    }

    public class StorageNode
    {
        public string UploadHost { get; set; }
        public string UploadToken { get; set; }
    }

    public class IMFS
    {
        public string Login(string appName, string username, string password)
        {
            return StorageService.Login(username, password);
        }

        // Folders, then files, each by name; the page counts across both.
        // Linux keeps no creation time, so the last write stands for it.
        public FSFolderList ListFolder(string sessionToken, string folderPath, int pageNumber, int pageSize, string sortBy, bool ascending)
        {
            DirectoryInfo folder = new DirectoryInfo(ExistingFolder(sessionToken, folderPath));
            FileSystemInfo[] entries = Sorted<FileSystemInfo>(folder.GetDirectories(), ascending).Concat(Sorted(folder.GetFiles(), ascending)).ToArray();
            FileSystemInfo[] page = entries.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToArray();

            FSFolderList list = new FSFolderList();
            list.Folder = page.OfType<DirectoryInfo>().Select(d => new FSFolderAttributes { Name = d.Name, CreatedDate = d.LastWriteTime }).ToArray();
            list.File = page.OfType<FileInfo>().Select(f => new FSFileAttributes { Name = f.Name, CreatedDate = f.LastWriteTime, SizeBytes = f.Length }).ToArray();
            list.TotalFolderCount = entries.OfType<DirectoryInfo>().Count();
            list.TotalFileCount = entries.Length - list.TotalFolderCount;
            list.PageFolderCount = list.Folder.Length;
            list.PageFileCount = list.File.Length;
            return list;
        }

        public void CreateFolders(string sessionToken, string[] folderPaths)
        {
            string username = StorageService.UserOf(sessionToken);
            foreach (string folderPath in folderPaths)
            {
                string folder = StorageService.Resolve(username, folderPath);
                if (Directory.Exists(folder) || System.IO.File.Exists(folder))
                    throw StorageService.Fault("Already exists: " + folderPath);
                Directory.CreateDirectory(folder);
            }
        }

        public void DeleteFolders(string sessionToken, string[] folderPaths)
        {
            foreach (string folderPath in folderPaths)
            {
                Directory.Delete(ExistingFolder(sessionToken, folderPath), true);
            }
        }

        public void DeleteFiles(string sessionToken, string[] filePaths)
        {
            foreach (string filePath in filePaths)
            {
                System.IO.File.Delete(ExistingFile(sessionToken, filePath));
            }
        }

        public void MoveFiles(string sessionToken, string[] filePaths, string destinationFolder)
        {
            string folder = ExistingFolder(sessionToken, destinationFolder);
            foreach (string filePath in filePaths)
            {
                string file = ExistingFile(sessionToken, filePath);
                System.IO.File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
            }
        }

        // The new name is taken in the file's own folder.
        public void RenameFile(string sessionToken, string filePath, string newName)
        {
            string file = ExistingFile(sessionToken, filePath);
            System.IO.File.Move(file, Path.Combine(Path.GetDirectoryName(file), newName.TrimStart('/')));
        }

        public StorageNode GetStorageNode(string sessionToken, long expectedBytes, string preferredHost)
        {
            string username = StorageService.UserOf(sessionToken);
            return new StorageNode { UploadHost = StorageService.NodeHost, UploadToken = StorageService.NewUploadToken(username) };
        }

        // The download host serves each file at http://<host>/<session token>/<app name>/<user>/<path>.
        public string[] GetDownloadNodes(string sessionToken, string[] filePaths)
        {
            foreach (string filePath in filePaths)
            {
                ExistingFile(sessionToken, filePath);
            }
            DownloadServer.EnsureStarted();
            return filePaths.Select(f => StorageService.NodeHost).ToArray();
        }

        private static T[] Sorted<T>(T[] entries, bool ascending) where T : FileSystemInfo
        {
            Array.Sort(entries, (a, b) => ascending ? string.CompareOrdinal(a.Name, b.Name) : string.CompareOrdinal(b.Name, a.Name));
            return entries;
        }

        private static string ExistingFolder(string sessionToken, string folderPath)
        {
            string folder = StorageService.Resolve(StorageService.UserOf(sessionToken), folderPath);
            if (!Directory.Exists(folder))
                throw StorageService.Fault("No such folder: " + folderPath);
            return folder;
        }

        private static string ExistingFile(string sessionToken, string filePath)
        {
            string file = StorageService.Resolve(StorageService.UserOf(sessionToken), filePath);
            if (!System.IO.File.Exists(file))
                throw StorageService.Fault("No such file: " + filePath);
            return file;
        }
    }
}
