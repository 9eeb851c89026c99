/*
 * Represents one slice of a file of at most PartSize bytes, identified by the SHA-256 of its
 * bytes. Equality and hash code use only that hash, so a HashSet of parts holds each distinct
 * content once. Scanner builds the parts while it reads a file front to back, FB assigns their
 * segmentId, and GetData rereads their bytes from disk for upload.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Uploader
{
    [System.Serializable]
    class FilePartEntity
    {
        /// <summary>
        /// When set, GetData returns eight zero bytes instead of reading the file.
        /// </summary>
        public static bool MockFileRead = false;

        public FileEntity parent;       //FileEntity owner of part

        public long offset;             //offset of part in file
        public long size;               //size of part
        public string sha256;           //Hash256

        [JsonIgnore]
        public long segmentId = 0;      //returned from server, zero if not set
        [JsonIgnore]
        public byte[] debugData = null;


        public const long PartSize = 10 * 1024 * 1024;  //10Mb

        //-----------------------------
        public override int GetHashCode()
        {
            return sha256.GetHashCode();
        }

        //-----------------------
        public override bool Equals(object obj)
        {
            return (obj is FilePartEntity) && Equals((FilePartEntity)obj);
        }

        //-----------------------
        public bool Equals(FilePartEntity p)
        {
            return sha256 == p.sha256;
        }

        //-----------------------
        public static int PartsCountByFileSize(long size)
        {
            // Rounds up: 25 MiB gives 3 parts, exactly 10 MiB gives 1, and 0 gives 0.
            return (int)Math.Ceiling((double)size / PartSize);
        }

        public static FilePartEntity CreateOnePart(FileEntity parent, FileStream fileStream)
        {
            var part = new FilePartEntity();
            part.parent = parent;
            part.offset = 0;
            part.size = parent.size;
            part.sha256 = Utils.sha256(fileStream);
            return part;
        }

        public static FilePartEntity CreatePartEntity(FileEntity parent, long offset, FileStream fileStream, SHA256Managed fileSHA256)
        {
            //create part
            var part = new FilePartEntity();

            // Reads from the stream's current position, so calls must come in offset order on the
            // same stream; for example, a 25 MiB file at offset 20 MiB reads 5 MiB and is the
            // final block.
            long to = Math.Min(offset + PartSize, parent.size);
            long bytesCount = to - offset;

            var isFinal = to >= parent.size;
            var buffer = Utils.ReadBytes(fileStream, bytesCount);

            // The final block closes the whole-file hash so that its Hash can be read; the int
            // cast is safe from overflow because a block is at most PartSize.
            if (isFinal)
                fileSHA256.TransformFinalBlock(buffer, 0, (int)bytesCount);
            else
                fileSHA256.TransformBlock(buffer, 0, (int)bytesCount, null, 0);

            part.parent = parent;
            part.offset = offset;
            part.size = bytesCount;
            part.sha256 = Utils.sha256(buffer); //do not use file SHA! it is wrong for each part!

            return part;
        }

        public bool HasSegmentId()
        {
            return (segmentId != 0);
        }

        public byte[] GetData()
        {
            // Order matters: mock and debug data take precedence over disk, and an empty part
            // never opens the file. A null return on read failure makes UploadSegment fail.
            if (MockFileRead)
                return new byte[8];

            if (debugData != null)
                return debugData;

            if (size == 0)
                return new byte[0];

            try
            {
                using (FileStream fileStream = File.OpenRead(parent.fullPath))
                {
                    fileStream.Seek(offset, SeekOrigin.Begin);
                    return Utils.ReadBytes(fileStream, size);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetData [" + parent.fullPath + "] error = " + e.Message);
                return null;
            }
        }

        public override string ToString()
        {
            return string.Format("[FilePartEntity] offset = {0}. size = {1}. sha = {2}. segmentId = {3}", offset, size, sha256, segmentId);
        }
    }
}
