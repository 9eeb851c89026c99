/*
 * Describes one scanned file: its location on disk, its path relative to the scan root, its size,
 * its whole-file hash and its parts. fullPath is excluded from JSON, and Report turns the entity
 * into the per-file entry sent at confirmation.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Uploader
{
    [System.Serializable]
    class FileEntity
    {
        [JsonIgnore]
        public string fullPath;         //path to file on disk
        public string path;                 //relative path - for hash
        public long size;               //size of file
        public string sha256;           //Hash256
        public FilePartEntity[] parts;

        //---------------------
        public static FileEntity EmptyEntity(string fullPath, string shortPath)
        {
            // Used for zero-length files; the empty hash and empty parts array are what
            // FileEntityConfirmReport.IsEmpty checks for.
            var result = new FileEntity();

            result.fullPath = fullPath;
            result.path = shortPath;
            result.size = 0;
            result.sha256 = "";
            result.parts = new FilePartEntity[0];

            return result;
        }

        //---------------------
        public FileEntityConfirmReport Report()
        {
            var r = new FileEntityConfirmReport();
            r.sha256 = sha256;
            // Ids follow part order, and a part that never got an id contributes 0.
            r.segments = parts.Select(x => x.segmentId).ToArray();
            return r;
        }

        public override string ToString()
        {
            string p = "";
            foreach (var s in parts)
                p += s.ToString() + ", ";

            return String.Format("[FileEntity] fullpath = {0}. path = {1}. sha = {2}. parts = [{3}]", fullPath, path, sha256, p);
        }
    };
}
