/*
 * Reads switches from the raw process command line, fills the shared CommandLine.Parameters object
 * and decides whether the launch is accepted. CheckParameters returns true only when source equals
 * UtilityVarie.HashMD5 of userid followed by guid, and guid and command are both present. checkCMD
 * separately tests a command against GlobalVariables.accepted_command. TCPServerBus reads
 * Parameters directly, so CheckParameters has to run first.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows;


namespace clishare
{
    class CommandLine
    {
        /// <summary>
        /// Set by CheckParameters whether or not the call is valid, and null until then.
        /// </summary>
        internal static CommandLineParameters Parameters;

        /// <summary>
        /// Returns the value after ' /name ' or ' -name ', or an empty string when the switch is
        /// absent. The last occurrence wins, and the slash form is tried first. Matching uses a
        /// lowercased copy, but the value is cut from the original string, so its case is kept.
        /// </summary>
        private static string FindParameter(string parameterName)
        {
            var cl = Environment.CommandLine.ToLower();
            // The spaces on both sides keep 'show' from matching inside ' /showmessages '. They
            // also mean that a switch at the very end of the line, with no value and no trailing
            // space, is not found.
            var nameParam = " /" + parameterName.ToLower() + " ";
            var namePar = " -" + parameterName.ToLower() + " ";

            if(cl.Contains (nameParam) || cl.Contains (namePar))
            {
                int index = cl.LastIndexOf(nameParam);

                if (index <=0)
                {
                    index = cl.LastIndexOf(namePar);
                 
                }


                if (index > 0)
                { 
                    // Skips the leading space, the slash or dash, the name and the trailing space.
                    // Example: in 'app.exe /guid abc' the match starts at 7, so 7 + 2 + 4 + 1 = 14
                    // points at 'a'.
                    var indexStart = index + 2 + parameterName.Length + 1;
                    int length = 0;

                    // A quoted value runs to the next double quote, or to the end of the line if
                    // none follows, and the quotes are left out. An unquoted value ends at the
                    // next space or at the end of the line.
                    if (cl[indexStart] == '"')
                    {
                        var lastPosquote = cl.IndexOf('"', indexStart + 1);

                        if (lastPosquote <= 0)
                            lastPosquote = cl.Length;

                        length = lastPosquote - indexStart - 1;

                        indexStart = indexStart + 1;
                    }
                    else
                    {
                        var lastPosSpace = cl.IndexOf(' ', indexStart);

                        if (lastPosSpace <= 0)
                            lastPosSpace = cl.Length;

                        length = lastPosSpace - indexStart;
                    }

                    return (Environment.CommandLine.Substring(indexStart, length));
                }
                else
                    return "";
     
            }
            else
               return "";
        }

        
        internal static Boolean CheckParameters()
        {
            var guid = FindParameter("guid");
            var remote = FindParameter("remote");
            var command = FindParameter("command");
            var filename = FindParameter("filename");
            var userid = FindParameter("userid");
            var logging = FindParameter("logging");
            var source = FindParameter("source");
            var caller = FindParameter("caller");
            var language = FindParameter("language");
            var server = FindParameter("server");
            var logfolder = FindParameter("logfolder");
            var logfilename = FindParameter("logfilename");
            var statfilename = FindParameter("statfilename");
            var showmessages = FindParameter("showmessages");

            var show = FindParameter("show");
            var sport = FindParameter("port");

            // An absent port switch leaves 0, which loginServer treats as "derive a port". A
            // non-numeric value makes Convert.ToInt32 throw out of this method.
            int port = 0;
            if (sport != "")
                port = Convert.ToInt32(sport);

            var tocheck = userid + guid;
            var check = UtilityVarie.HashMD5(tocheck);

            var valid_call = (source == check);

            // Parameters is filled even when the call is rejected. Logging, Caller and Show accept
            // 'yes' in any case, while ShowMessages needs a lowercase 'yes'.
            Parameters = new CommandLineParameters()
            {
                GID = guid,
                SourceApplication = source,
                Command = command,
                Remote = remote,
                UserId = userid,
                Logging = logging.ToLower() == "yes",
                Caller = caller.ToLower() == "yes",
                Language = language,
                Server = server,
                FileName = filename,
                Logfolder = logfolder,
                Logfilename = logfilename,
                Statfilename = statfilename,
                ShowMessages = showmessages == "yes",
                Show = show.ToLower() == "yes",
                Port =port,

            };

            UtilityVarie.log("PROGRAM VERSION : " + GlobalVariables._Program_Version,"log");
            UtilityVarie.log("[" + guid + "]", "log");
            UtilityVarie.log("Source parameter is: \"" + source + "\"", "log");
            UtilityVarie.log("Command parameter is: \"" + remote + "\"", "log");
            UtilityVarie.log("Userid parameter is: \"" + userid + "\"", "log");
            UtilityVarie.log("Command parameter is: \"" + command + "\"", "log");
            UtilityVarie.log("Nomefile parameter is: \"" + filename + "\"", "log");
            UtilityVarie.log("Caller parameter is: \"" + caller + "\"", "log");
            UtilityVarie.log("Language parameter is: \"" + language + "\"", "log");
            UtilityVarie.log("Server parameter is: \"" + server + "\"", "log");
            UtilityVarie.log("Logfolder parameter is: \"" + logfolder + "\"", "log");
            UtilityVarie.log("Logfilename parameter is: \"" + logfilename + "\"", "log");
            UtilityVarie.log("Statfilename parameter is: \"" + statfilename + "\"", "log");
            UtilityVarie.log("ShowMessages parameter is: \"" + showmessages + "\"", "log");

            UtilityVarie.log("Show parameter is: \"" + show + "\"", "log");
            UtilityVarie.log("Port parameter is: \"" + sport+ "\"", "log");




            if (valid_call && guid != "" && command != "")
            {
                return true;
            }
            else
            {
                UtilityVarie.log("!!!Not called by Ixlebex Remote!!!", "log");
                return false;
            }

        }
        /// <summary>
        /// Exact, case-sensitive match, so 'send' and null both return false.
        /// </summary>
        internal static Boolean checkCMD(string command)
        {
            Boolean valid = false;
            for (int i = 0; i < GlobalVariables.accepted_command.Length; i++)
            {

                if (GlobalVariables.accepted_command[i] == command)
                {

                    valid = true;
                    break;
                }
            }
            return valid;
        }
    }
}
