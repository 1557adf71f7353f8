/*
 * Groups a shard's stored files into blobs. A file whose name contains ".part" past its first
 * character becomes a part of the blob named by the text before ".part". Other files become
 * single-file blobs. Parts are ordered by the number in their ".partN" extension.
 */
using Melmeno.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmeno.LogpadServer.Database;

namespace ESBackupExporter
{
    public class ShardBlob
    {
        public readonly string Name;
        public readonly DBFile File;
        public readonly DBFile[] Parts;
        public bool IsMultipart { get { return Parts != null; } }

        public ShardBlob(DBFile file)
        {
            Name = file.Name;
            File = file;
        }

        public ShardBlob(string name, List<DBFile> parts)
        {
            Name = name;
            // Sorts the caller's list in place before copying it.
            parts.Sort(new PartNameComparer());
            Parts = parts.ToArray();
        }
        
        public long Length
        {
            get
            {
                if (!IsMultipart)
                {
                    return File.Length;
                }
                
                return Parts.Sum(p => p.Length);
            }
        }

        public string DisplayName
        {
            get
            {
                if (!IsMultipart)
                {
                    return File.Name;
                }

                // Parts "b.part0" through "b.part2" display as "b.part0--.part2".
                return Parts[0].Name + "--" + Path.GetExtension(Parts.Last().Name);
            }
        }

        public override string ToString()
        {
            if (!IsMultipart)
            {
                return File.ToString();
            }

            return string.Join(",", Parts.Select(p => p.ToString()));
        }

        class PartNameComparer : IComparer<DBFile>
        {
            public int Compare(DBFile x, DBFile y)
            {
                // "x.part12" gives extension ".part12" and number 12, so part 10 sorts after part
                // 9, unlike text order.
                int xPart = int.Parse(Path.GetExtension(x.Name).Substring(".part".Length));
                int yPart = int.Parse(Path.GetExtension(y.Name).Substring(".part".Length));
                return Comparer<int>.Default.Compare(xPart, yPart);
            }
        }

    }

    public class ShardBlobs 
    {
        public readonly Dictionary<string, ShardBlob> Files = new Dictionary<string, ShardBlob>();

        public ShardBlobs(DBFile[] files)
        {
            var partitions = new Dictionary<string, List<DBFile>>();

            foreach (var f in files)
            {
                // Uses the first ".part"; "abc.part1" groups under "abc". A name that starts with
                // ".part" stays a single-file blob.
                int partIndex = f.Name.IndexOf(".part");
                if (partIndex > 0)
                {
                    string name = f.Name.Substring(0, partIndex);
                    List<DBFile> parts;
                    if (!partitions.TryGetValue(name, out parts))
                    {
                        partitions[name] = parts = new List<DBFile>();
                    }

                    parts.Add(f);
                }
                else
                {
                    Files[f.Name] = new ShardBlob(f);
                }
            }

            foreach (var part in partitions)
            {
                // If a plain file has the same name as a part group's base, the group assigned
                // here replaces it.
                Files[part.Key] = new ShardBlob(part.Key, part.Value);
            }
        }

        public ShardBlob GetBlob(string file)
        {
            // Returns null for unknown names instead of throwing.
            if (!Files.ContainsKey(file))
            {
                return null;
            }

            return Files[file];
        }
    }
}
