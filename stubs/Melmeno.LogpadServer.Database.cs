// Stand-in for the maker's Melmeno.LogpadServer.Database library: a file storage over a folder of
// this machine, with '/'-separated names relative to that folder, and a read-only stream over a range
// of one file. It has no database, no remote storage and no caching.
using System;
using System.IO;
using System.Linq;

namespace Melmeno.LogpadServer.Database
{
    public interface IDatabaseStorage
    {
        /// <summary>
        /// Files directly in the folder whose name starts with prefix; none for a missing folder.
        /// </summary>
        DBFile[] ListFiles(string folder, string prefix);
        string[] ListFolders(string folder);
        void AddFile(string name, byte[] data);
        void DeleteFile(string name);
        int ReadFile(string name, long offset, byte[] buffer, int count);
    }

    public class DBFile
    {
        /// <summary>
        /// The path in the storage, '/'-separated.
        /// </summary>
        public readonly string Name;
        public readonly long Length;
        public readonly DateTime LastModified;

        public DBFile(string name, long length, DateTime lastModified)
        {
            Name = name;
            Length = length;
            LastModified = lastModified;
        }

        public override string ToString()
        {
            return Name + " (" + Length + " bytes)";
        }
    }

    public class FolderStorage : IDatabaseStorage
    {
        private readonly string m_Root;

        public FolderStorage(string root)
        {
            m_Root = root;
        }

        public DBFile[] ListFiles(string folder, string prefix)
        {
            var path = FullPath(folder);
            if (!Directory.Exists(path))
            {
                return new DBFile[0];
            }

            return new DirectoryInfo(path).GetFiles()
                .Where(f => f.Name.StartsWith(prefix, StringComparison.Ordinal))
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new DBFile(Join(folder, f.Name), f.Length, f.LastWriteTimeUtc))
                .ToArray();
        }

        /// <summary>
        /// The folder's subfolders as storage paths.
        /// </summary>
        public string[] ListFolders(string folder)
        {
            return new DirectoryInfo(FullPath(folder)).GetDirectories()
                .Select(d => Join(folder, d.Name))
                .OrderBy(d => d, StringComparer.Ordinal)
                .ToArray();
        }

        public void AddFile(string name, byte[] data)
        {
            var path = FullPath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public void DeleteFile(string name)
        {
            File.Delete(FullPath(name));
        }

        public int ReadFile(string name, long offset, byte[] buffer, int count)
        {
            using (var file = File.OpenRead(FullPath(name)))
            {
                file.Position = offset;
                return file.ReadAtLeast(buffer.AsSpan(0, count), count, false);
            }
        }

        private string FullPath(string name)
        {
            return Path.Combine(m_Root, name);
        }

        private static string Join(string folder, string name)
        {
            return folder.Length == 0 ? name : folder.TrimEnd('/') + "/" + name;
        }
    }

    /// <summary>
    /// A read-only stream over length bytes of a stored file from offset, read chunkSize bytes at
    /// a time.
    /// </summary>
    public class BlobStream : Stream
    {
        private readonly IDatabaseStorage m_Storage;
        private readonly string m_Name;
        private readonly long m_Offset;
        private readonly long m_Length;
        private readonly byte[] m_Chunk;
        private int m_ChunkPosition;
        private int m_ChunkLength;
        private long m_Fetched;

        public BlobStream(IDatabaseStorage storage, string name, long fileLength, long offset, long length, int chunkSize)
        {
            m_Storage = storage;
            m_Name = name;
            m_Offset = offset;
            m_Length = Math.Min(length, fileLength - offset);
            m_Chunk = new byte[chunkSize];
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_ChunkPosition == m_ChunkLength && m_Fetched < m_Length)
            {
                m_ChunkLength = m_Storage.ReadFile(m_Name, m_Offset + m_Fetched, m_Chunk, (int)Math.Min(m_Chunk.Length, m_Length - m_Fetched));
                m_ChunkPosition = 0;
                m_Fetched += m_ChunkLength;
            }

            int copied = Math.Min(count, m_ChunkLength - m_ChunkPosition);
            Buffer.BlockCopy(m_Chunk, m_ChunkPosition, buffer, offset, copied);
            m_ChunkPosition += copied;
            return copied;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return m_Length; } }

        public override long Position
        {
            get { return m_Fetched - (m_ChunkLength - m_ChunkPosition); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
