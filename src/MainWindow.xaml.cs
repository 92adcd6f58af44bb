/*
 * Runs one send or receive in a WPF window that may stay hidden. The constructor checks the
 * command-line parameters. It then either shows the window, so that Fmain_Loaded starts
 * RunConnectProcedure, or starts that procedure at once. The procedure prepares folders and the
 * status file, checks the command and the file, then hands control to Connector. The connection
 * code reports back through the public Update*, writestat, Interrompi and Chiudi methods, which
 * re-run themselves on the UI thread when called from elsewhere. Cancellation comes from the
 * buttons or from an "AB" action read out of the status file; both end in Interrompi.
 */
using System;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Timers;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace clishare
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened only when both a log folder and a status file name are given. While it is null,
        /// writestat writes nothing.
        /// </summary>
        private IniFile _FStat;
        public Guid _ID { get; set; }
        public Connector _connector;
        /// <summary>
        /// Set by Interrompi, and by cotroll_abort_transfer according to the status file.
        /// </summary>
        public bool _abort { get; set; } = false;
        /// <summary>
        /// Caller mode enables the Annulla button, the title-bar close button and the closing
        /// message box.
        /// </summary>
        public bool _caller { get; set; } = false;
        private bool _parametersOK = false;
        private string _NomeFile { get; set; } = "";
        public FInfo _FInfo = new FInfo();
        private int _nProcessID = 0;

        public MainWindow()
        {

            GlobalVariables._Program_Version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

            _parametersOK = CommandLine.CheckParameters();
            this.ShowInTaskbar = false;
            // The window starts hidden and out of the taskbar. Invalid parameters close it without
            // it ever being shown.
            this.Visibility = Visibility.Hidden;

            if (_parametersOK)
            {

                GlobalVariables.Fmain = this;
                // Every run starts with the slow chunk length, which UpdateLabelVelocity uses to
                // turn a chunk count into bytes.
                GlobalVariables._chunk_lenght = GlobalVariables._chunk_SLOW_lenght;
                _caller = CommandLine.Parameters.Caller;

                _nProcessID = Process.GetCurrentProcess().Id;


                _abort = false;	/// inizializza variabili - per sicurezza
                InitializeComponent();

                l_stato.Content = "";		/// inizializza variabili - per sicurezza
                l_velocita.Content = "";	/// inizializza variabili - per sicurezza
                l_size.Content = "";		/// inizializza variabili - per sicurezza
                l_filename.Content = "";	/// inizializza variabili - per sicurezza
                b_close.Visibility = System.Windows.Visibility.Hidden;


                // With Show, connecting waits for Fmain_Loaded. Without it, the procedure runs
                // here, inside the constructor.
                if (CommandLine.Parameters.Show == true)
                {
                    this.ShowInTaskbar = true;
                    this.Visibility = Visibility.Visible;

                    // Non-caller runs get the 160-pixel window with Annulla hidden; callers get
                    // 200 pixels with it visible.
                    if (_caller == false)
                    {
                        this.Fmain.Height = 160;
                        this.b_close.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        this.Fmain.Height = 200;
                        this.b_close.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    RunConnectProcedure();
                }
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Writes to the status-file section named after _ID. Each value is preceded by a lastwrite
        /// stamp in yyyyMMddHmmss form, with the hour not zero-padded.
        /// </summary>
        public void writestat(string key, string value)
        {

            // A call from another thread is re-run synchronously on the UI thread through
            // Dispatcher.Invoke, and the outer call then returns. The other public methods here
            // use the same pattern.
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<string, string>(writestat), key, value);
                return;
            }

            if (_FStat != null)
            {
                string id = _ID.ToString();
                _FStat.IniWriteValue(id, "lastwrite", DateTime.Now.ToString("yyyyMMddHmmss"));
                _FStat.IniWriteValue(id, key, value);
            }

        }

        /// <summary>
        /// Reads the action key of this transfer's section. "AB" sets _abort and ends the run
        /// through Interrompi; any other value clears _abort.
        /// </summary>
        public void cotroll_abort_transfer()
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action(cotroll_abort_transfer));
                return;
            }
            else
            {
                string id = _ID.ToString();
                string actionstr = _FStat.IniReadValue(id, "action");
                _abort = (actionstr == "AB");
                if (_abort){
                    Interrompi("AB", "Operazione interrotta");
                }
            }
        }

        /// <summary>
        /// A message box appears only with a non-empty message, caller mode and ShowMessages. When
        /// a connector exists, its server bus is logged out and the closing is logged before the
        /// window closes.
        /// </summary>
        public void Chiudi(string msg = "")
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<string>(Chiudi), msg);
                return;
            }

            if ((msg != "") && (_caller == true) && (CommandLine.Parameters.ShowMessages==true))
            {
                System.Windows.MessageBox.Show(msg, "Ixlebex CliShare", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }

            if (_connector != null)
            {
                if (_connector._serverBusTCP != null)
                {
                    _connector._serverBusTCP.LogoutServer();
                }
                UtilityVarie.log("Chiusura applicazione", "log");
            }
            Close();
        }

        /// <summary>
        /// Result codes at the call sites shown are "AB" for cancel and "ER" for error. The peer is
        /// told to close and receiving stops before DONE, the result and the message are written.
        /// Without a connector, nothing is written or logged. Chiudi is then called with an empty
        /// message, so this path never shows a message box.
        /// </summary>
        public void Interrompi(string result, string msg)
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<string, string>(Interrompi), result, msg);
                return;
            }

            if (_connector != null)
            {
                if (_connector._peerBus != null)
                {
                    _connector._peerBus.SendCloseMSG();
                    _connector._peerBus.StopReceive();
                }

                _abort = true;
                writestat("status", "DONE");
                writestat("result", result);
                writestat("message", msg);

                UtilityVarie.log("Interrompi :" + result +"|" + msg,"log");
            }

            Chiudi("");
        }

        private void PART_TITLEBAR_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void PART_CLOSE_Click(object sender, RoutedEventArgs e)
        {
            // Outside caller mode this button does nothing.
            if (_caller)
            {
                Interrompi("AB", "Operazione annullata");
            }
        }

        private void PART_MINIMIZE_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        public void UpdateLabelFilename(string msg)
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<string>(UpdateLabelFilename), msg);
                return;
            }
            else
            {
                l_filename.Content = msg;
            }
        }

        public void UpdateLabelSize(string msg)
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<string>(UpdateLabelSize), msg);
                return;
            }
            else
            {
                l_size.Content = msg;
            }

        }


        public void UpdateLabelStatus(string msg)
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<string>(UpdateLabelStatus), msg);
                return;
            }
            else
            {
                l_stato.Content = msg;
            }

        }

        /// <summary>
        /// Average speed since TStart, and time left. Bytes done are numero_cunk times the chunk
        /// length, except at the last chunk, where the exact file size is used. Example: 512000
        /// bytes in 10 s give 51200 B/s and 50.0 Kb/s. With a 1024000-byte file, remain is 10 s,
        /// shown as 00:00:10.
        /// </summary>
        public void UpdateLabelVelocity(DateTime TStart, int numero_cunk)
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<DateTime,int>(UpdateLabelVelocity), TStart, numero_cunk);
                return;
            }
            else
            {
                TimeSpan d = DateTime.Now - TStart;
                double secs = d.TotalSeconds;
                double bytes;
                if (_FInfo._NumChunk == numero_cunk)
                {
                    bytes = _FInfo._size;
                }
                else
                {
                    bytes = numero_cunk * GlobalVariables._chunk_lenght;
                }
                double kbytes = bytes / 1024.0;
                double speed = bytes / secs;	//Byte al sec
                double speedk = kbytes / secs;
                int remain = Convert.ToInt32((_FInfo._size - bytes) / speed);
                writestat("speed", speed.ToString("0"));
                writestat("Kspeed", speedk.ToString("0.0"));
                writestat("eta", remain.ToString("0"));
                writestat("sizetrans", bytes.ToString());
                // remain_min % 60 keeps minutes under an hour, and remain_hrs counts whole hours.
                int remain_min = remain / 60;
                int remain_sec = remain % 60;
                int remain_hrs = remain_min / 60;
                l_velocita.Content = speedk.ToString("0.0") + " Kb/s (" + remain_hrs.ToString("00") + ":" + (remain_min % 60).ToString("00") + ":" + remain_sec.ToString("00") + ") ";
            }
        }

        /// <summary>
        /// The percentage uses integer division before it becomes a double, so it truncates: 37 of
        /// 120 gives 3700 / 120 = 30. max must be nonzero.
        /// </summary>
        public void UpdateProgressBar(int posizion, int max)
        {
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(new Action<int,int>(UpdateProgressBar), posizion, max);
                return;
            }
            else
            {
                double perc = (posizion * 100) / max;
                if (CommandLine.Parameters.Command == "SEND"){
                    l_stato.Content = "Inviato " + perc.ToString("0") + "%";
                }
                if (CommandLine.Parameters.Command == "RECEIVE"){
                    l_stato.Content = "Ricevuto " + perc.ToString("0") + "%";
                }
                pb.Value = perc;
                writestat("progress", perc.ToString("0"));
            }
        }

        /// <summary>
        /// Folders are created only when no log folder is given, and the status file only when one
        /// is. Only SEND requires the local file to exist. A given server name is turned into an IP
        /// address in GlobalVariables._ServerIP before Connector looks for the remote peer.
        /// </summary>
        private void RunConnectProcedure()
        {
            bool file_exists = true;

            if (_parametersOK)
            {

                GlobalVariables._GUID = CommandLine.Parameters.GID;
                // GID must be a GUID string, or new Guid throws FormatException outside any try
                // block.
                _ID = new Guid(GlobalVariables._GUID);

                GlobalVariables._program_data_path = UtilityVarie.getProgramDataPath() + "\\IxlebexRemote\\clishare\\";	// percorso dove salvare i dati del pairing
                GlobalVariables._default_log_path = GlobalVariables._program_data_path + "log\\";

                if (CommandLine.Parameters.Logfolder == "")
                {
                    if (Directory.Exists(GlobalVariables._program_data_path) == false)
                    {
                        Directory.CreateDirectory(GlobalVariables._program_data_path);
                    }

                    if (Directory.Exists(GlobalVariables._default_log_path) == false)
                    {
                        Directory.CreateDirectory(GlobalVariables._default_log_path);
                    }
                }
                else
                {
                    if (CommandLine.Parameters.Statfilename != "")
                    {
                        _FStat = new IniFile(CommandLine.Parameters.Logfolder + CommandLine.Parameters.Statfilename);
                    }
                }

                //parametri->display su Form
                if (CommandLine.checkCMD(CommandLine.Parameters.Command))
                {
                    // getting the variables to use
                    _NomeFile = Path.GetFileName(CommandLine.Parameters.FileName);
                    UpdateLabelFilename(_NomeFile);
                    
                    if (CommandLine.Parameters.Command == "SEND")
                    {
                        if (File.Exists(CommandLine.Parameters.FileName) == false)
                        {
                            file_exists = false;
                        }
                    }
                    if (file_exists)
                    {
                        writestat("FileName", _NomeFile);

                        if (CommandLine.Parameters.Server != "")
                        {
                            // lookup se il paramtero passato è un host name
                            try
                            {
                                // A lookup failure ends the run with ER and the exception message.
                                GlobalVariables._ServerIP = CommandLine.Parameters.Server.ToIPAddress(false).ToString();
                            }
                            catch (Exception ex)
                            {
                                this.Interrompi("ER", ex.Message);
                                return;
                            }
                        }

                        // esecuzione ricerca e connessione 
                        try
                        {
                            writestat("Status", "CONN");
                            l_stato.Content = "Procedure preliminari";
                            _connector = new Connector(_ID);
                            _connector.GetAndConnectPeer(CommandLine.Parameters.Remote);
                        }
                        catch (Exception e)
                        {
                            // in caso di eccezione non gestita usa questo
                            l_stato.Content = "Errore : " + e.ToString();
                            Interrompi("ER", e.Message);
                        }
                    }
                    else
                    {
                        Interrompi("ER", "File da inviare inesistente");
                        return;
                    }
                }
                else
                {
                    Interrompi("ER", "Comando non riconosciuto");
                }
            }
        }

        private void Fmain_Initialized(object sender, EventArgs e)
        {
        }

        private void Fmain_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the file version read in the constructor.
            this.Title = "Ixlebex CliShare [" + GlobalVariables._Program_Version + "] ";
            this.RunConnectProcedure();
        }

        private void Fmain_Unloaded(object sender, RoutedEventArgs e)
        {
        }        

        /// <summary>
        /// The Annulla button, visible only in caller mode, cancels with result AB.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Interrompi("AB","Operazione annullata");
        }
    }
}
