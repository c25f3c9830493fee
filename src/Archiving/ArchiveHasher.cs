/*
 * Zips one file into a scratch folder under the system temp path and returns the MD5 hash of the
 * resulting archive. ComputeArchiveHash runs CreateArchive on a task and chains HashArchive, which
 * calls ComputeMd5, as its continuation. The last archive built is kept in archiveFile. Dispose
 * removes the scratch folder along with every archive in it.
 */
using NLog;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zip;
using Ionic.Zlib;

namespace Archiving
{
    internal class ArchiveHasher : IDisposable
    {
        private bool disposed;
        private DirectoryInfo tempDirectory;
        /// <summary>
        /// Set by each CreateArchive call, so it refers to the most recent archive; it points to a
        /// deleted file after Dispose.
        /// </summary>
        private FileInfo archiveFile;
        public static Logger Log = LogManager.GetCurrentClassLogger();
        public FileInfo ArchiveFile
        {
            get { return archiveFile; }
        }
        public ArchiveHasher()
        {
            // The folder name is fixed, so every instance shares one folder, and disposing any
            // instance deletes it for all of them.
            tempDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "TCT6aViS47NdIhDVkdF"));
            if (!tempDirectory.Exists)
            {
                tempDirectory.Create();
            }
        }
        private FileInfo CreateArchive(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            try
            {
                using (var zipFile = new ZipFile(Encoding.GetEncoding(Comments.string_438)))
                {
                    // The empty directory path puts the entry at the archive root under the file's
                    // own name.
                    zipFile.AddFile(fileInfo.FullName, "").CompressionLevel = CompressionLevel.Default;
                    // The archive comment records the name of the machine that built it.
                    zipFile.Comment = string.Format(Comments.string_440, Dns.GetHostName());
                    var archivePath = Path.Combine(tempDirectory.FullName, Path.GetFileNameWithoutExtension(fileInfo.FullName) + Comments.string_439);
                    zipFile.Save(archivePath);
                    // Save has just written to archivePath, so zipFile.Name gives that path.
                    archiveFile = new FileInfo(zipFile.Name);
                    Log.Trace(Comments.string_442 + zipFile.Name + Comments.string_443 + archiveFile.Length + Comments.string_441);
                    return archiveFile;
                }
            }
            catch (ZipException ex)
            {
                Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex2)
            {
                Log.Fatal(ex2.ToString());
                throw ex2;
            }
        }
        public byte[] ComputeMd5(FileInfo file)
        {
            // The stream is read to its end, so the hash covers the whole archive.
            using (var fileStream = File.OpenRead(file.FullName))
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(fileStream);
                    if (hash != null)
                    {
                        Log.Trace(Comments.string_445);
                        return hash;
                    }
                }
            }
            Log.Error(Comments.string_446);
            return null;
        }
        public byte[] ComputeArchiveHash(string filePath)
        {
            try
            {
                var archiveTask = new Task<FileInfo>(() => CreateArchive(filePath));
                // The continuation runs only after CreateArchive finishes and receives its task.
                var task = archiveTask.ContinueWith<byte[]>(HashArchive);
                archiveTask.Start();
                // Result blocks until hashing ends, and any exception from either task arrives
                // wrapped in an AggregateException.
                return task.Result;
            }
            catch (AggregateException ex)
            {
                Log.Error(ex.ToString());
                return null;
            }
            catch (SecureManagement.SecManException ex2)
            {
                Log.Error(ex2.ToString());
                return null;
            }
            catch (Exception ex3)
            {
                Log.Fatal(ex3.ToString());
                throw ex3;
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (tempDirectory.Exists)
                {
                    // The recursive delete removes the folder together with every archive still
                    // inside it.
                    Directory.Delete(tempDirectory.FullName, true);
                }
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private byte[] HashArchive(Task<FileInfo> archiveTask)
        {
            // If CreateArchive caught a ZipException it returned null, and archiveTask.Result is
            // then null here, so ComputeMd5 fails on file.FullName.
            return ComputeMd5(archiveTask.Result);
        }
    }
}
