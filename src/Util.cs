using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Com.Torbevex.Styx
{
    static class Util
    {
        /// <summary>
        /// Lower-case hex of the MD5 of the text's UTF-8 bytes.
        /// </summary>
        internal static string Md5(string text)
        {
            return Md5(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        internal static string Md5(Stream stream)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// 1536 gives "1.5 KB"; sizes below 1024 stay in bytes.
        /// </summary>
        internal static string PrettyBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return (unit == 0 ? bytes.ToString() : size.ToString("0.0")) + " " + units[unit];
        }

        /// <summary>
        /// Drops the characters that a file name may not hold, so the result names a file in the
        /// folder it is combined with.
        /// </summary>
        internal static string GetCleanedPathComponent(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (Array.IndexOf(invalid, c) < 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        internal static T GetAssemblyAttribute<T>() where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(typeof(Util).Assembly, typeof(T));
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        /// <summary>
        /// The image path of the process behind the handle, or null when Windows does not give it.
        /// </summary>
        internal static string GetProcessPath(IntPtr processHandle)
        {
            var path = new StringBuilder(1024);
            int size = path.Capacity;
            return QueryFullProcessImageName(processHandle, 0, path, ref size) ? path.ToString(0, size) : null;
        }
    }
}
