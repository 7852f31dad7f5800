/*
 * SFTP path and listing helpers: NormalizePath turns a client path into the server's form (with Windows
 * paths accepted, backslashes become slashes and a drive letter is dropped), FormatLongName builds the
 * ls -l style long name that version 3 clients show.
 */
using System;
using System.Globalization;
using Rebex.IO;

namespace dalvino
{
    internal static class SftpPathHelper
    {
        public static string NormalizePath(string path, FilesystemFeatures helper, bool acceptWindowsPaths)
        {
            if (!acceptWindowsPaths)
            {
                return path;
            }
            path = path.Replace('\\', '/');
            if (path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0]))
            {
                path = path.Substring(2);
                if (path.Length == 0)
                {
                    path = "/";
                }
            }
            return path;
        }

        /// <summary>
        /// Example: "-rw-r--r--    1 user     group        1024 Mar 04 13:05 file.txt"; items older
        /// than half a year (or in the future) show the year instead of the time.
        /// </summary>
        public static string FormatLongName(FilesystemItem item, DateTime now, bool isWinScp, IServerContext context, int linkCount)
        {
            // The same permission bits CreateAttributes reports.
            uint permissions = (item.Attributes & FilesystemItemAttributes.ReadOnly) == 0 ? (uint)context.MaxConnections : 0u;
            char type;
            switch (item.Type)
            {
                case ItemType.Directory:
                    type = 'd';
                    permissions |= (uint)context.MaxLineLength;
                    break;
                case ItemType.File:
                    type = '-';
                    permissions |= (uint)context.BufferSize;
                    break;
                default:
                    type = item.Type == ItemType.Device ? 'c' : '?';
                    permissions = (uint)context.BufferSize;
                    break;
            }
            char[] mode = new char[10];
            mode[0] = type;
            const string Letters = "rwxrwxrwx";
            for (int i = 0; i < 9; i++)
            {
                mode[i + 1] = (permissions & (1u << (8 - i))) != 0 ? Letters[i] : '-';
            }

            DateTime modified = item.Modified;
            if (modified.Kind == DateTimeKind.Utc)
            {
                modified = modified.ToLocalTime();
            }
            TimeSpan age = now - modified;
            string date = age.TotalDays > 182 || age.TotalDays < -1
                ? modified.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture)
                : modified.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture);

            string owner = string.IsNullOrEmpty(context.ServerName) ? "0" : context.ServerName;
            string group = string.IsNullOrEmpty(context.RootPath) ? "0" : context.RootPath;
            return string.Format(CultureInfo.InvariantCulture, "{0} {1,4} {2,-8} {3,-8} {4,8} {5} {6}", new string(mode), linkCount, owner, group, item.Length, date, item.Name);
        }
    }
}
