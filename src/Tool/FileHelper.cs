/*
 * Small file utilities: a byte-sum check, a lower-cased extension lookup, and a test of whether a
 * file can be opened exclusively.
 */
using System.IO;
using System.Security.Cryptography;

namespace Tool
{
    public static class FileHelper
    {
        /// <summary>
        /// Adds every byte as an unsigned value into an int, e.g. 1, 2, 255 sum to 258, and
        /// compares the total with sum.
        /// </summary>
        public static bool CheckFileSum(byte[] file, int sum)
        {
            int num = 0;
            foreach (byte b in file)
            {
                num += (int)b;
            }
            return num == sum;
        }

        public static string GetFileExtensionName(string fileName)
        {
            FileInfo fileInfo = new FileInfo(fileName);
            return fileInfo.Extension.ToLower();
        }

        /// <summary>
        /// Returns false only when an exclusive read open succeeds; any exception, including one
        /// for a missing file, gives true.
        /// </summary>
        public static bool IsFileInUse(string fileName)
        {
            bool flag = true;
            FileStream fileStream = null;
            try
            {
                fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                flag = false;
            }
            catch
            {
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return flag;
        }
    }
}
