/*
 * Canale UDP verso il peer e trasferimento del file. I messaggi iniziano, come quelli del server,
 * con un comando di 10 caratteri. Il file passa come chunk numerati: lo 0 è l'intestazione (nome,
 * dimensione, numero di chunk), dall'1 i dati. Ogni chunk viene rispedito finché il ricevente non
 * ne conferma il numero.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace clishare
{
    public class UDPPeerBus
    {
        public Guid _id_peer { get; }
        public string _tipo { get; }
        public bool _connected { get; set; }

        private UdpClient _UDPChannel;
        private IPEndPoint _endpoint_private;
        private IPEndPoint _endpoint_public;
        private volatile IPEndPoint _endpoint_peer;     // da dove è arrivato l'ultimo messaggio del peer
        private volatile bool _stop = false;
        private volatile bool _finito = false;          // trasferimento concluso
        private volatile int _ack = -1;                 // ultimo chunk confermato dal ricevente
        private int _next_chunk = 0;                    // prossimo chunk atteso dal ricevente
        private DateTime _TStart;
        private AutoResetEvent _ack_ricevuto = new AutoResetEvent(false);

        private const int _header_size = 20;            // comando + numero del chunk
        private const int _timeout_ack = 1000;
        private const int _max_tentativi = 10;

        public UDPPeerBus(Guid id_peer, string ip_private, string ip_public, string tipo, int port_peer, int port_local)
        {
            _id_peer = id_peer;
            _tipo = tipo;
            _connected = false;
            _endpoint_private = new IPEndPoint(IPAddress.Parse(ip_private), port_peer);
            _endpoint_public = new IPEndPoint(IPAddress.Parse(ip_public), port_peer);
            // aperto subito: i primi datagrammi del peer possono arrivare prima di StartReceive
            _UDPChannel = new UdpClient(port_local);
            _UDPChannel.Client.ReceiveTimeout = 3000;
            UtilityVarie.log("PB porta " + port_local + " peer " + _endpoint_private + " / " + _endpoint_public + " tipo " + tipo, "log");
        }

        public Boolean StartReceive()
        {
            try
            {
                Thread rec = new Thread(ReceiveLoop);
                rec.IsBackground = true;
                rec.Start();
                return true;
            }
            catch (Exception e)
            {
                UtilityVarie.log("PB StartReceive Error: " + e.ToString(), "log");
                return false;
            }
        }

        /// <summary>
        /// Finché il peer non ha risposto, con entrambi il messaggio va sia all'indirizzo privato sia
        /// a quello pubblico; poi va dove è arrivato l'ultimo messaggio del peer.
        /// </summary>
        public bool sendSync(string messaggio, bool entrambi)
        {
            return send(Encoding.UTF8.GetBytes(messaggio), entrambi);
        }

        private bool send(byte[] data, bool entrambi)
        {
            try
            {
                IPEndPoint peer = _endpoint_peer;
                if (peer != null)
                {
                    _UDPChannel.Send(data, data.Length, peer);
                }
                else
                {
                    if (entrambi)
                        _UDPChannel.Send(data, data.Length, _endpoint_private);
                    _UDPChannel.Send(data, data.Length, _endpoint_public);
                }
                return true;
            }
            catch (Exception e)
            {
                UtilityVarie.log("PB sendSync Error: " + e.Message, "log");
                return false;
            }
        }

        public Boolean sendFile(string nomefile)
        {
            FInfo fi = GlobalVariables.Fmain._FInfo;
            try
            {
                fi._File_reader = new BinaryReader(File.OpenRead(nomefile));
            }
            catch (Exception e)
            {
                UtilityVarie.log("PB sendFile Error: " + e.ToString(), "log");
                return false;
            }
            fi._NameFile = Path.GetFileName(nomefile);
            fi._size = fi._File_reader.BaseStream.Length;
            fi._NumChunk = (int)((fi._size + GlobalVariables._chunk_lenght - 1) / GlobalVariables._chunk_lenght);
            GlobalVariables.Fmain.UpdateLabelSize(fi._size + " byte");

            Thread invio = new Thread(invia);
            invio.IsBackground = true;
            invio.Start();
            return true;
        }

        private void invia()
        {
            FInfo fi = GlobalVariables.Fmain._FInfo;
            try
            {
                for (int n = 0; n <= fi._NumChunk; n++)
                {
                    string testa = "FILECHUNKS" + UtilityVarie.format_send(n.ToString(), "NUMCHUNK");
                    byte[] data;
                    if (n == 0)
                    {
                        data = Encoding.UTF8.GetBytes(testa + UtilityVarie.format_send(fi._NameFile, "PATH") + UtilityVarie.format_send(fi._size.ToString(), "FILESIZE") + UtilityVarie.format_send(fi._NumChunk.ToString(), "NUMCHUNK"));
                    }
                    else
                    {
                        byte[] chunk = fi._File_reader.ReadBytes(GlobalVariables._chunk_lenght);
                        data = new byte[_header_size + chunk.Length];
                        Encoding.UTF8.GetBytes(testa).CopyTo(data, 0);
                        chunk.CopyTo(data, _header_size);
                    }
                    int tentativi = 0;
                    while (_ack < n)
                    {
                        if (_stop)
                            return;
                        if (tentativi++ == _max_tentativi)
                        {
                            UtilityVarie.log("PB chunk " + n + " senza conferma", "log");
                            GlobalVariables.Fmain.Interrompi("ER", "Il client remoto non risponde");
                            return;
                        }
                        send(data, false);
                        _ack_ricevuto.WaitOne(_timeout_ack);
                    }
                    if (n == 0)
                        _TStart = DateTime.Now;
                    else
                        avanzamento(n);
                    if (_stop || GlobalVariables.Fmain._abort)
                        return;
                }
                fine("File inviato correttamente");
            }
            catch (Exception e)
            {
                UtilityVarie.log("PB invio Error: " + e.ToString(), "log");
                if (!_stop)
                    GlobalVariables.Fmain.Interrompi("ER", e.Message);
            }
        }

        private void ReceiveLoop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            while (!_stop)
            {
                byte[] data;
                try
                {
                    data = _UDPChannel.Receive(ref remote);
                }
                catch (Exception)
                {
                    // nessun messaggio da qualche secondo: il chiamante può aver chiesto di interrompere
                    if (!_stop)
                        GlobalVariables.Fmain.cotroll_abort_transfer();
                    continue;
                }
                if (_stop || data.Length < 10)
                    continue;
                _endpoint_peer = remote;
                try
                {
                    elabora(data);
                }
                catch (Exception e)
                {
                    UtilityVarie.log("PB ricezione Error: " + e.ToString(), "log");
                    if (!_stop)
                        GlobalVariables.Fmain.Interrompi("ER", e.Message);
                }
            }
        }

        private void elabora(byte[] data)
        {
            string testa = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, _header_size));
            string cmd = UtilityVarie.get_cmd(testa);
            switch (cmd)
            {
                case "SENFAKEMSG":
                    UtilityVarie.log("PB SENFAKEMSG <- " + _endpoint_peer, "log");
                    break;
                case "HELLOFRIEN":
                    UtilityVarie.log("PB HELLOFRIEN <- " + _endpoint_peer, "log");
                    _connected = true;
                    if (_tipo == "P")
                        sendSync("HELLOFRIEN", false);
                    break;
                case "FILECHUNKS":
                    ricevi(Convert.ToInt32(testa.Substring(10).Trim()), data);
                    break;
                case "CHUNKACKNO":
                    int n = Convert.ToInt32(testa.Substring(10).Trim());
                    if (n > _ack)
                        _ack = n;
                    _ack_ricevuto.Set();
                    break;
                case "CLOSEFRIEN":
                    UtilityVarie.log("PB CLOSEFRIEN <- " + _endpoint_peer, "log");
                    if (!_finito)
                        GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata dal client remoto");
                    break;
                default:
                    UtilityVarie.log("PB messaggio sconosciuto: " + cmd, "log");
                    break;
            }
        }

        /// <summary>
        /// Scrive solo il chunk atteso e conferma anche quelli ripetuti.
        /// </summary>
        private void ricevi(int n, byte[] data)
        {
            FInfo fi = GlobalVariables.Fmain._FInfo;
            if (n > _next_chunk)
                return;
            bool ripetuto = n < _next_chunk;
            if (!ripetuto)
            {
                if (n == 0)
                {
                    string msg = Encoding.UTF8.GetString(data);
                    int l = GlobalVariables._MaxPathLength;
                    fi._NameFile = msg.Substring(_header_size, l).Trim();
                    fi._size = Convert.ToInt64(msg.Substring(_header_size + l, 10).Trim());
                    fi._NumChunk = Convert.ToInt32(msg.Substring(_header_size + l + 10, 10).Trim());
                    fi._File_writer = new BinaryWriter(File.Create(CommandLine.Parameters.FileName));
                    GlobalVariables.Fmain.UpdateLabelSize(fi._size + " byte");
                    UtilityVarie.log("PB file " + fi._NameFile + " " + fi._size + " byte in " + fi._NumChunk + " chunk", "log");
                    _TStart = DateTime.Now;
                }
                else
                {
                    fi._File_writer.Write(data, _header_size, data.Length - _header_size);
                }
                _next_chunk++;
            }
            send(Encoding.UTF8.GetBytes("CHUNKACKNO" + UtilityVarie.format_send(n.ToString(), "NUMCHUNK")), false);
            if (ripetuto)
                return;
            if (n > 0)
                avanzamento(n);
            if (n == fi._NumChunk && !_stop)
                fine("File ricevuto correttamente");
        }

        private void avanzamento(int n)
        {
            GlobalVariables.Fmain.UpdateProgressBar(n, GlobalVariables.Fmain._FInfo._NumChunk);
            GlobalVariables.Fmain.UpdateLabelVelocity(_TStart, n);
            GlobalVariables.Fmain.cotroll_abort_transfer();
        }

        private void fine(string messaggio)
        {
            _finito = true;
            chiudiFile();
            GlobalVariables.Fmain.writestat("status", "DONE");
            GlobalVariables.Fmain.writestat("result", "OK");
            GlobalVariables.Fmain.writestat("message", messaggio);
            UtilityVarie.log("PB " + messaggio, "log");
            GlobalVariables.Fmain.Chiudi(messaggio);
        }

        private void chiudiFile()
        {
            FInfo fi = GlobalVariables.Fmain._FInfo;
            if (fi._File_reader != null)
                fi._File_reader.Close();
            if (fi._File_writer != null)
                fi._File_writer.Close();
        }

        /// <summary>
        /// Avvisa il peer che questo capo si ferma.
        /// </summary>
        public void SendCloseMSG()
        {
            if (!_stop)
                sendSync("CLOSEFRIEN", true);
        }

        public void StopReceive()
        {
            _stop = true;
            _ack_ricevuto.Set();
            _UDPChannel.Close();
            chiudiFile();
            UtilityVarie.log("PB StopReceive", "log");
        }
    }
}
