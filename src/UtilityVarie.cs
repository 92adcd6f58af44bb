/*
 * Static helpers used by the transfer code: the machine-wide data folder, MD5 hex digests, a
 * timestamped log, padding of text fields to fixed widths, reading the leading command code, and
 * padding byte packets to a minimum size. The methods keep no state of their own. log reads its
 * settings from CommandLine.Parameters, and its default folder from
 * GlobalVariables._default_log_path, which RunConnectProcedure in the window fills in.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Windows.Forms;

using System.Security.Cryptography;
using System.Xml.Serialization;

namespace clishare
{
    class UtilityVarie
    {

        /// <summary>
        /// Machine-wide application data folder (CommonApplicationData), the root for the program's
        /// data and default log folders.
        /// </summary>
        internal static string getProgramDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Returns the digest as 32 uppercase hex characters, two per byte through the X2 format.
        /// </summary>
        static internal string HashMD5(byte[] buffer)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] hash = md5.ComputeHash(buffer);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same output format as the byte overload, computed over the UTF-8 bytes of the text.
        /// </summary>
        static internal string HashMD5(string input)
        {
            // Use input string to calculate MD5 hash
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends one line only when logging is enabled. Folder and file name are joined with no
        /// separator, so a folder must end with a backslash. Without a file name, the file is the
        /// folder plus GID plus "_log.txt". Failures opening or writing the file are swallowed, so
        /// logging never throws.
        /// </summary>
        static internal void log(string msg, string tipolog = "log")
        {
            if (CommandLine.Parameters.Logging == true)
            {
                string nomefile_log = "";
                if (CommandLine.Parameters.Logfolder != "")
                {
                    nomefile_log = CommandLine.Parameters.Logfolder;
                }
                else
                {
                    nomefile_log = GlobalVariables._default_log_path;
                }
                if (CommandLine.Parameters.Logfilename != "")
                {
                    nomefile_log = nomefile_log + CommandLine.Parameters.Logfilename;
                }
                else
                {
                    nomefile_log = nomefile_log + CommandLine.Parameters.GID + "_log.txt";
                }
                DateTime TD = DateTime.Now;
                // Timestamp is day-month-year with 24-hour time, and the hour has no leading zero.
                string entry = TD.ToString("dd-MM-yyyy H:mm:ss") + " " + msg;
                try
                {
                    StreamWriter FI_LOG = new StreamWriter(nomefile_log, true);
                    FI_LOG.WriteLine(entry);
                    FI_LOG.Flush();
                    // Close the instance of StreamWriter.
                    FI_LOG.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Right-pads with spaces to the width for the field type: IP 15, ID 60, PORT 5, MSG 150,
        /// NUMCHUNK and FILESIZE 10, PATH _MaxPathLength. Longer values are returned as they are,
        /// not truncated, and an unknown type returns the input unchanged. Example: "8080" as PORT
        /// becomes "8080 ".
        /// </summary>
        static internal string format_send(string stringa, string tipo)
        {
            string s = stringa;
            switch (tipo)
            {
                case "IP":
                    for (int k = s.Length; k < 15; k++)
                    {
                        s += " ";
                    }
                    break;

                case "ID":
                    for (int k = s.Length; k < 60; k++)
                    {
                        s += " ";
                    }
                    break;

                case "PORT":
                    for (int k = s.Length; k < 5; k++)
                    {
                        s += " ";
                    }
                    break;

                case "MSG":
                    for (int k = s.Length; k < 150; k++)
                    {
                        s += " ";
                    }
                    break;

               case "NUMCHUNK":
                    for (int k = s.Length; k < 10; k++)
                    {
                        s += " ";
                    }
                    break;

               case "FILESIZE":
                    for (int k = s.Length; k < 10; k++)
                    {
                        s += " ";
                    }
                    break;

               case "PATH":
                    for (int k = s.Length; k < GlobalVariables._MaxPathLength; k++)
                    {
                        s += " ";
                    }
                    break;



            }
            return s;
        }

        /// <summary>
        /// The command code is the first 10 characters. A shorter message throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static internal string get_cmd(string msg)
        {
            // estrai comando da primi 10 caratteri
            return msg.Substring(0, 10);
        }

        /// <summary>
        /// Shorter packets are copied into a new array of exactly _minimumPackedSize bytes, with
        /// the tail filled with the character '0', not the zero byte. Packets already long enough
        /// come back as the same array. Example: with a minimum of 5, bytes {1,2,3} become
        /// {1,2,3,'0','0'}.
        /// </summary>
        static internal byte[] control_packed_size(byte[] pk)
        {
            byte[] pk1;
            if (pk.Length < GlobalVariables._minimumPackedSize)
            {
                pk1 = new byte[GlobalVariables._minimumPackedSize];
                byte z = Convert.ToByte('0');
                for (int i=0; i < GlobalVariables._minimumPackedSize; i++)
                {
                    if  (i<pk.Length)
                    {
                        pk1[i] = pk[i];
                    }
                    else
                    {
                        pk1[i] = z;
                    }
                }
            }
            else
            {
                pk1 = pk;
            }
            return pk1;
        }

    }
}
