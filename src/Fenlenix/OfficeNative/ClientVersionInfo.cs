/*
 * Plain data holders for a client version check result and for the date and time values reported
 * by a server.
 */
using System;
using System.Windows.Forms;

namespace Fenlenix.OfficeNative
{
    internal sealed class ClientVersionInfo
    {
        public string Version;
        public string DownloadUrl;
        public string Notes;
    }

    internal sealed class ServerTimeInfo
    {
        public string BeijingDate;
        public string BeijingTime;
        public string UtcTime;
    }
}
