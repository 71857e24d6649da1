/*
 * Event data carrying a server's IP, port, status and branch as plain strings; the constructor
 * copies its four arguments into the settable properties unchanged.
 */
using System;

namespace NORBEZA.Reborn.Managers
{
    public class ServerConfigEventArgs : EventArgs
    {
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Status { get; set; }
        public string Branch { get; set; }

        public ServerConfigEventArgs(string ip, string port, string status, string branch)
        {
            Ip = ip;
            Port = port;
            Status = status;
            Branch = branch;
        }
    }
}
