/*
 * Plain holder for the launch switches, filled once by CommandLine.CheckParameters and read
 * afterwards through CommandLine.Parameters.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows;


namespace clishare
{
    class CommandLineParameters
    {
        public string GID
        {
            get;
            set;
        }
        public string SourceApplication
        {
            get;
            set;
        }
        /// <summary>
        /// TCPServerBus takes the first character of this value as the operation code it sends to
        /// the server, so it must not be empty by then.
        /// </summary>
        public string Command
        {
            get;
            set;
        }
        public string Remote
        {
            get;
            set;
        }
        public string UserId
        {
            get;
            set;
        }
        /// <summary>
        /// This and the other Boolean switches are true only when the switch value was 'yes'.
        /// </summary>
        public Boolean Logging
        {
            get;
            set;
        }
        public Boolean Caller
        {
            get;
            set;
        }
        public string FileName
        {
            get;
            set;
        }
        public string Language
        {
            get;
            set;
        }
        public string Server
        {
            get;
            set;
        }
        public string Logfolder
        {
            get;
            set;
        }
        public string Logfilename
        {
            get;
            set;
        }
        public string Statfilename
        {
            get;
            set;
        }
        public Boolean ShowMessages
        {
            get;
            set;
        }
        public Boolean Show
        {
            get;
            set;
        }
        /// <summary>
        /// Zero when no port switch was given, in which case loginServer derives a UDP port itself.
        /// </summary>
        public int Port
        {
            get;
            set;
        }
    }
}
