/*
 * Walks a directory tree and builds one FileEntity per file, keyed by its path relative to a base
 * folder, while counting files it fails to read. Files are processed in parallel. Within one file,
 * parts are read in sequence from a single stream, so each part hash and the incremental
 * whole-file hash see the bytes in order. A failed file still gets an entry, with the error text
 * in sha256 and null parts, and it raises the shared error count.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Uploader
{
    /// <summary>
    /// This class iterate all unity output directory and generates structure with information needed for uploading
    /// </summary>
    class Scanner
    {
        //-------------------------------------
        public static IDictionary<string,FileEntity> FindAllFiles(string sourceDirectory, out int errors)
        {
            var filesDict = new ConcurrentDictionary<string, FileEntity>();
            int errorCounter = 0;

            var files = Directory.EnumerateFiles(sourceDirectory, "*.*", SearchOption.AllDirectories);

            Parallel.ForEach<string>(files, currentFile =>
            {
                    // The +1 drops the separator after the base folder; for example, base C:\out
                    // and file C:\out\a\b.dat give the key a\b.dat.
                    var shortPath = currentFile.Substring(sourceDirectory.Length + 1);
                    filesDict[shortPath] = CreateEntity(currentFile, shortPath, ref errorCounter);
            });

            errors = errorCounter;
            return filesDict;
        }

        /// <summary>
        /// Enumerates only relDirectory, but keys stay relative to parentDirectory, so each key
        /// begins with that folder name, for example data\level0.
        /// </summary>
        public static IDictionary<string,FileEntity> FindAllFiles(string parentDirectory, string relDirectory, out int errors)
        {
            var filesDict = new ConcurrentDictionary<string, FileEntity>();
            int errorCounter = 0;

            string sourceDirectory = Path.Combine(parentDirectory, relDirectory);
            var files = Directory.EnumerateFiles(sourceDirectory, "*.*", SearchOption.AllDirectories);

            Parallel.ForEach<string>(files, currentFile =>
            {
                var shortPath = currentFile.Substring(parentDirectory.Length + 1);
                filesDict[shortPath] = CreateEntity(currentFile, shortPath, ref errorCounter);
            });

            errors = errorCounter;
            return filesDict;
        }

        //-----------------------------------
        private static FileEntity CreateEntity(string fullPath, string shortPath, ref int errorCounter)
        {
            // Any failure opening, reading or hashing the file is caught below. It is counted with
            // Interlocked because parallel workers share the counter, then turned into an entry
            // whose parts are null.
            try
            {
                //file exists
                using (FileStream fileStream = File.OpenRead(fullPath))
                {
                    //get file size
                    long sizeOfFile = fileStream.Length;

                    //empty file
                    if (sizeOfFile == 0)
                    {
                        // Zero-length files get no parts and no hash rather than a zero-part
                        // split.
                        return FileEntity.EmptyEntity(fullPath, shortPath);
                    }

                    //get count of part
                    int partsCount = FilePartEntity.PartsCountByFileSize(sizeOfFile);

                    Console.WriteLine("[" + fullPath + "] processing " + partsCount + " parts...");

                    //create file object
                    FileEntity result = new FileEntity();
                    result.fullPath = fullPath;
                    result.path = shortPath;    //file full path with slashes, relative from base path
                    result.size = sizeOfFile;   //size of whole file
                    result.parts = new FilePartEntity[partsCount]; //part count

                    // With several parts, the whole-file hash is built block by block while the
                    // parts are read. With one part, the part covers the whole file, so its hash
                    // is reused as the file hash.
                    if (partsCount > 1)
                    {
                        //sha256 of whole file (incremental, per block of data)
                        SHA256Managed fileSHA256 = new SHA256Managed();

                        long currentOffset = 0;    //read file in blocks
                        for (int i = 0; i < partsCount; i++)
                        {
                            // The offset advances by PartSize and the stream advances by the bytes
                            // read, which keeps the two in step until the short final block.
                            result.parts[i] = FilePartEntity.CreatePartEntity(result, currentOffset, fileStream, fileSHA256);

                            //move to the next block
                            currentOffset += FilePartEntity.PartSize;
                        }

                        result.sha256 = Utils.dataToString(fileSHA256.Hash);
                    }
                    else
                    {
                        result.parts[0] = FilePartEntity.CreateOnePart(result, fileStream);
                        result.sha256 = result.parts[0].sha256;
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
                //incremenet error counter
                Interlocked.Add(ref errorCounter, 1);

                Console.WriteLine("[" + fullPath + "] error = " + e.Message);

                var result = new FileEntity();
                result.fullPath = fullPath;
                result.path = shortPath;
                result.size = 0;
                result.sha256 = e.Message; //put error here to indicate that there's an error with this file
                result.parts = null;
                return result;
            }
        }

        public static void AppendFileIfExists(string parentFolder, string relativeFileName, IDictionary<string, FileEntity> dict, ref int errors)
        {
            string fullPath = Path.Combine(parentFolder, relativeFileName);
            // A missing file is skipped without counting an error; an existing one is keyed by its
            // bare relative name, replacing any entry with that key.
            if (File.Exists(fullPath))
                dict[relativeFileName] = CreateEntity(fullPath, relativeFileName, ref errors);
        }
    }
}
