/*
 * Holds the ten-character command codes that open messages to and from the server. The login reply
 * check compares the first ten characters of a reply with LOGOK, so each code is exactly ten
 * characters long.
 */
namespace clishare
{
    static class CommandAdmintted
    {

        public static string LOGIN = "RELOGINSRV";
        public static string REQHP = "REHOLEPUNC";
        public static string RECONNPEER = "RECONNPEER";
        public static string REHPC = "REHOLEPUCC";
        public static string SENFM = "RESEFAKEMS";
        public static string PUTFM = "SENDFAKEMS";
        public static string HADOP = "HAVEDOOROP";         
        public static string DOPE2 = "DOOPEPEER2";         
        public static string COPE2 = "CONNEPEER2";
        public static string LOGOK = "LOGINCOORE";
        public static string LOGOUT = "RELOGOUTSR";
        public static string CARISERROR = "CARISERROR";






    }
}
