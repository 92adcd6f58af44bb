using System.IO;
using System.Windows;
using System.Reflection;
namespace clishare
{
    public class GlobalVariables
    {

        private static FieldInfo maxPathField = typeof(Path).GetField("MaxPath", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField);
        public static string _Program_Version = "";
        public static int _ServerNatPortTCP = 2701;
        public static int _ServerNatPortUDP = 2700;
        public static int _minimumPackedSize = 1024;
        public static string _ServerIP = "203.0.113.10";
        /*
         * L'impostazione ottimale per MTU è il valore MTU 1500 del protocollo di rete Ethernet . 
         * A volte però rimuovendo il valore di 28 byte dovuto ad intestazioni UDP /IP il valore ottimale
         * scende al di sotto di 1400 byte, ma non è deterministico. 
         * Tutte le connessioni Internet devono supportare un MTU standard di 576 byte.
         * 
         * Per ADSL l'impostazione consigliata è MTU 1492
         * 
         * */
        public static int _chunk_lenght = 25590;
        public static int _chunk_SLOW_lenght = 12790;       //lenght canali lenti   e SLOW
        public static int _chunk_MEDIM_lenght = 25590;      //lenght canali medi  e MEDIM
        public static int _chunk_FAST_lenght = 51190;       //lenght canali veloci   e FAST


        public static string _default_log_path ;
        public static string _program_data_path;
        public static string _GUID = "log";
       public static int _MaxPathLength =  (int) maxPathField.GetValue(null); 
 

        public GlobalVariables()
        {

        }
        public static string[] accepted_command = {"SEND", "RECEIVE"};

        public static MainWindow Fmain;
    }
}
