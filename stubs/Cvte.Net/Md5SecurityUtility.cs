// Stand-in for the maker's Cvte.Security library, which can't be had here: only the member this
// project calls.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Cvte.Security
{
    public static class Md5SecurityUtility
    {
        /// <summary>
        /// The file's MD5 as lowercase hex.
        /// </summary>
        public static string GetMd5HashFromFile(string path)
        {
            using var file = File.OpenRead(path);
            return Convert.ToHexStringLower(MD5.HashData(file));
        }
    }
}
