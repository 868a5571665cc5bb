// Stand-in for Firebase's local persistence (Firebase): a server that can't be reached from here; this helper writes the stand-in's files under the data folder atomically.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Firebase
{
    /// <summary>File helpers shared by the Auth and Firestore stand-ins: whole-file writes through a temporary file and a rename,
    /// so that two players on this machine never read half a document.</summary>
    internal static class LocalFiles
    {
        internal static readonly object Gate = new object();

        const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        internal static string ReadAllTextOrNull(string path)
        {
            lock (Gate)
            {
                try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
            }
        }

        internal static void WriteAllTextAtomic(string path, string text)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                File.Move(temp, path, true);
            }
        }

        internal static bool Delete(string path)
        {
            lock (Gate)
            {
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
        }

        /// <summary>A random id of letters and digits, like Firebase's generated user and document ids.</summary>
        internal static string NewId(int length)
        {
            var chars = new char[length];
            byte[] bytes = RandomNumberGenerator.GetBytes(length);
            for (int i = 0; i < length; i++) chars[i] = IdChars[bytes[i] % IdChars.Length];
            return new string(chars);
        }
    }
}
