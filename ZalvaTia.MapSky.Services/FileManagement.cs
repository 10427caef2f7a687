using Lorvatra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZalvaTia.MapSky.Services
{
    /// <summary>
    /// 数据文件管理：the work folder's files, and copies into and out of it with progress.
    /// </summary>
    public class FileManagement
    {
        public FileManagement(string workPath)
        {
            Directory = workPath;
        }

        public string Directory { get; }

        /// <summary>Full paths of the work folder's files whose name is nameOrExtension or whose extension is it (".soly").</summary>
        public List<string> GetFiles(string nameOrExtension)
        {
            return System.IO.Directory.GetFiles(Directory)
                .Where(f => string.Equals(Path.GetFileName(f), nameOrExtension, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(Path.GetExtension(f), nameOrExtension, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>Copies the file into the work folder under its own name.</summary>
        public void AddFile(string sourcePath, ReportProgressHandler reportProgressHandler, CancellationTokenSource cancellationTokenSource)
        {
            CopyFile(sourcePath, Path.Combine(Directory, Path.GetFileName(sourcePath)), reportProgressHandler, cancellationTokenSource);
        }

        /// <summary>
        /// Copies in chunks, reporting the share copied out of 100. A cancelled copy deletes what
        /// it wrote and throws OperationCanceledException.
        /// </summary>
        public void CopyFile(string sourcePath, string destPath, ReportProgressHandler reportProgressHandler, CancellationTokenSource cancellationTokenSource)
        {
            string name = Path.GetFileName(sourcePath);
            bool cancelled = false;
            using (FileStream source = File.OpenRead(sourcePath))
            using (FileStream target = File.Create(destPath))
            {
                byte[] buffer = new byte[1 << 20];
                long copied = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }
                    target.Write(buffer, 0, read);
                    copied += read;
                    reportProgressHandler?.Invoke(name, (int)(copied * 100 / source.Length), 100);
                }
            }
            if (cancelled)
            {
                File.Delete(destPath);
                throw new OperationCanceledException(cancellationTokenSource.Token);
            }
        }
    }
}
