/*
 * Stores an uploaded stream under a random GUID name, keeping the original extension, in a files
 * folder beside the exe. It then records the original name, category, relative path and on-disk
 * size through Db.AddFile and returns the new id.
 */
using System;
using System.IO;
using BootTask.Common;

namespace BootTask.Server.Core
{
    /// <summary>上传文件仓库：文件存于 exe 同目录 files\，记录在数据库 files 表。</summary>
    public static class FileRepo
    {
        public static string FilesDir { get { return Path.Combine(AppContext.BaseDirectory, "files"); } }

        public static FileEntry SaveFile(Stream stream, string fileName, string category)
        {
            Directory.CreateDirectory(FilesDir);
            // 存储名不用原文件名，避免同名覆盖
            var stored = Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
            var path = Path.Combine(FilesDir, stored);
            // CreateNew throws rather than overwrite if the generated name already exists. The
            // size is read after the stream is closed, so it counts every copied byte.
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                stream.CopyTo(fs);
            var id = Db.AddFile(Path.GetFileName(fileName), category, Path.Combine("files", stored), new FileInfo(path).Length);
            return new FileEntry { id = id };
        }
    }
}
