/*
 * Keeps the TCP link between this client and the server and runs the steps that lead to a peer
 * link. Callers use connectServer, then loginServer, then GetPeerBus, and LogoutServer ends the
 * session and closes the socket. loginServer registers the local IP, ID, UDP port, user ID and
 * operation code, then probes how the server sees a separate UDP socket. GetPeerBus runs GPB on
 * its own thread. GPB asks the server for the remote peer, builds the UDPPeerBus on the global
 * connector from the fixed-width reply, then runs the handshake and the SEND or RECEIVE command.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace clishare
{
    public class TCPServerBus
    {
        public Guid _id { get; }
        public int _Port_Server { get; }
        public int _Port_Server_UDP { get; }
        /// <summary>
        /// Chosen in loginServer and passed to the UDPPeerBus that GPB creates, so login must come
        /// first.
        /// </summary>
        public int _UDP_Port { get; set; }
        public string _Ope { get; }
        public IPAddress _IP_Server { get; }
        public IPAddress _IP_Local { get; }

        //------------------------------------
        public bool connected { get; set; }
        /// <summary>
        /// Set by a successful login; LogoutServer sends the logout message only while it is true.
        /// </summary>
        public bool logined { get; set; }
        //------------------------------------
        public TcpClient _TCPChannel;
        private IPEndPoint _endpoint_server;
        private IPEndPoint _endpoint_local;
        public byte[] data_msg;

        //---------------------------------
        public TCPServerBus(Guid id, string ip_server, int port_server, int port_server_UDP)
        {
            // The first character of the command ("S" or "R" for the accepted commands) is
            // appended to server messages; an empty command would throw here.
            _Ope = CommandLine.Parameters.Command.Substring(0, 1);
            _id = id;
            _Port_Server = port_server;
            _Port_Server_UDP = port_server_UDP;

            _IP_Server = IPAddress.Parse(ip_server);
            _IP_Local = NetworkingExtensions.getLocalIP();

            _endpoint_server = new IPEndPoint(_IP_Server, _Port_Server);
            // Binding to any address and port 0 lets the system choose the local endpoint before
            // connecting.
            _endpoint_local = new IPEndPoint(IPAddress.Any, 0);
            _TCPChannel = new TcpClient(_endpoint_local);

            // Blocking sends and receives throw a SocketException after 5 seconds, which the retry
            // loops below catch and count as a failed attempt.
            _TCPChannel.Client.SendTimeout = 5000;
            _TCPChannel.Client.ReceiveTimeout = 5000;
            _TCPChannel.ReceiveTimeout = 5000;
            _TCPChannel.SendTimeout = 5000;
            connected = false;
            logined = false;

        }


        #region CONNESSIONE AL SERVER E AL PEER_UDP

        //------------------------------------
        /// <summary>
        /// INIZIO TRASMISSIONE CONSOLIDAMENTO CONNESSIONE P2P
        /// </summary>
        /// <param name="id_RemotePeer"></param>
        private void GPB(Guid id_RemotePeer)
        {
            // Runs on the thread started by GetPeerBus. It asks the server for the remote peer up
            // to 19 times, stopping early on any reply other than UNKNOWPEER or NCPORTPEER. Each
            // path, including exceptions, ends either in the command dispatch or in a call to
            // Interrompi.
            string ip_private = "";
            string messaggio_info = "";
            string responce = "";
            byte[] data_received = new byte[1024];

            int n;
            var bad_responce = false;
            var noping2pconne = false;
            n = 1;
            try
            {
                do
                {

                    try
                    {
                        UtilityVarie.log("Tentativo connessione al peer n " + n, "log");
                        ip_private = UtilityVarie.format_send(_IP_Local.ToString(), "IP");
                        // Request layout: RECONNPEER, the formatted private IP, this client's
                        // GUID, the remote GUID, then the one-character operation code.
                        messaggio_info = CommandAdmintted.RECONNPEER + ip_private + _id.ToString() + id_RemotePeer.ToString() + _Ope;
                        sendSync(messaggio_info);
                        Thread.Sleep(200);


                        UtilityVarie.log("SB Try Recive", "log");
                        // Receive blocks for up to the 5-second timeout; on timeout the
                        // SocketException handler below marks the round for retry.
                        _TCPChannel.Client.Receive(data_received);

                        UtilityVarie.log("SB [" + Encoding.UTF8.GetString(data_received) + "] <- " + _TCPChannel.Client.RemoteEndPoint + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");

                        messaggio_info = Encoding.UTF8.GetString(data_received);
                        responce = UtilityVarie.get_cmd(messaggio_info);

                        UtilityVarie.log("SB " + messaggio_info.Trim() + " <-" + _TCPChannel.Client.RemoteEndPoint + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");
                        switch (responce)
                        {
                            //' Richiesta di connessione di un Peer B validata
                            //' dal server al Peer A perchè inizi a martellare                   
                            case "DOOPEPEER2":
                                // DOOPEPEER2 carries fixed-width fields after the ten-character
                                // code. Characters 10–24 hold the private IP, 25–29 the port,
                                // 30–65 the remote GUID (36 characters), 66–80 the public IP and
                                // 81 the peer type. Each field is trimmed before use.
                                var ip_priv = messaggio_info.Substring(10, 15).Trim();
                                var sport = messaggio_info.Substring(25, 5).Trim();
                                var id_remote = messaggio_info.Substring(30, 36).Trim();
                                var ip_pub_remote = messaggio_info.Substring(66, 15).Trim();
                                var tipo = messaggio_info.Substring(81, 1).Trim();

                                // The new UDPPeerBus is stored on the shared connector, and the
                                // check after the loop tests exactly that field for success.
                                GlobalVariables.Fmain._connector._peerBus = new UDPPeerBus(new Guid(id_remote), ip_priv, ip_pub_remote, tipo, Convert.ToInt32(sport), _UDP_Port);
                                bad_responce = false;
                                break;
                            // The server refused a peer link: the loop ends, and the flag selects
                            // the NOP2P message below.
                            case "NOP2PCONNE":

                                UtilityVarie.log("NO P2P CONNECTION ", "log");
                                noping2pconne = true;
                                bad_responce = false;
                                break;
                            // UNKNOWPEER and NCPORTPEER are the only replies that retry, after a
                            // 500 ms pause.
                            case "UNKNOWPEER":
                                bad_responce = true;
                                UtilityVarie.log("UNKNOW PEER : RETRY ", "log");
                                Thread.Sleep(500);
                                break;
                            case "NCPORTPEER":
                                bad_responce = true;
                                UtilityVarie.log("NO CHECK PORT PEER : RETRY ", "log");
                                Thread.Sleep(500);
                                break;
                            //'--------------------------------------- 11----5-------
                            case "CARISERROR":

                                var char_error = messaggio_info.Substring(10).Trim();
                                UtilityVarie.log("ERROR: " + char_error, "log");
                                bad_responce = false;
                                break;
                            default:
                                UtilityVarie.log("BAD REQUEST", "log");
                                bad_responce = false;
                                break;
                        }
                    }
                    catch (SocketException RCVError01)
                    {
                        bad_responce = true;
                        UtilityVarie.log("GPB connessione: socket error " + RCVError01.ToString(), "log");
                    }
                    catch (Exception RCVError02)
                    {
                        bad_responce = true;
                        UtilityVarie.log("GPB connessione: error " + RCVError02.ToString(), "log");
                    }
                    // Failed rounds count toward the limit of 19, and the loop also stops once
                    // Fmain._abort is set.
                    if (bad_responce)
                    {
                        GlobalVariables.Fmain.cotroll_abort_transfer();
                        n++;
                    }
                } while (bad_responce && n < 20 && !GlobalVariables.Fmain._abort);

                if (GlobalVariables.Fmain._connector._peerBus != null)
                {
                    var tipo = GlobalVariables.Fmain._connector._peerBus._tipo;
                    // ConnectWithPeer runs on this same thread, so its handshake waits block only
                    // this thread, not the caller of GetPeerBus.
                    if (GlobalVariables.Fmain._connector.ConnectWithPeer(tipo))
                    {
                        switch (CommandLine.Parameters.Command)
                        {
                            // Only SEND starts work here; RECEIVE only logs.
                            case "SEND":
                                var nomefile = CommandLine.Parameters.FileName;

                                UtilityVarie.log("In invio " + nomefile, "log");
                                GlobalVariables.Fmain._connector.SendFile(nomefile);
                                break;
                            case "RECEIVE":
                                UtilityVarie.log("In ricezione", "log");
                                break;
                            default:
                                UtilityVarie.log("Comando Sconoscuto : " + CommandLine.Parameters.Command, "log");
                                GlobalVariables.Fmain.Interrompi("ER", "Comando Sconoscuto : " + CommandLine.Parameters.Command);
                                break;
                        }
                    }
                    else
                    {
                        if (GlobalVariables.Fmain._abort == false)
                        {
                            GlobalVariables.Fmain.Interrompi("ER", "Errore connessione client");
                        }
                        else
                        {
                            GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
                        }
                    }
                }
                else
                {
                    // No peer bus means the lookup failed; the message depends on whether the
                    // server answered NOP2PCONNE.
                    if (GlobalVariables.Fmain._abort == false)
                    {
                        if (noping2pconne)
                        {
                            GlobalVariables.Fmain.Interrompi("ER", "NOP2P-Connessione non consentita");
                        }
                        else
                        {
                            GlobalVariables.Fmain.Interrompi("ER", "Connnessione al client non riuscita");
                        }
                    }
                    else
                    {
                        GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
                    }
                }

            }
            catch (SocketException SKettRr)
            {

                // Errors outside the retry loop, such as in ConnectWithPeer or SendFile, end here.
                // They are reported as a failed client connection unless the user aborted.
                UtilityVarie.log("GPB Socket Error: " + SKettRr.ToString(), "log");
                if (GlobalVariables.Fmain._abort == false)
                    GlobalVariables.Fmain.Interrompi("ER", "Connnessione al client non riuscita");
                else
                    GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
            }
            catch (Exception e)
            {

                UtilityVarie.log("GPB Errore " + e.ToString() , "log");
                if (GlobalVariables.Fmain._abort == false)
                    GlobalVariables.Fmain.Interrompi("ER", "Connnessione al client non riuscita");
                else
                    GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
            }





        }

        //-------------------------------------------
        public bool sendSync(string str_msg)
        {
            // Encodes the message as UTF-8, passes it through UtilityVarie.control_packed_size and
            // sends it in one call, returning false after logging on any exception. The local
            // array hides the data_msg field, which stays untouched.
            try
            {
                byte[] data_msg = Encoding.UTF8.GetBytes(str_msg);
                
                data_msg = UtilityVarie.control_packed_size(data_msg);
                //----------------------------
                UtilityVarie.log("SB try sendSync -> " + _TCPChannel.Client.RemoteEndPoint + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");
                _TCPChannel.Client.Send(data_msg); 

                return true;
            }
            catch (SocketException e)
            {
                UtilityVarie.log("SB sendSync socket Error: " + e.ToString() , "log");
                return false;
            }
            catch (Exception e)
            {
                UtilityVarie.log("SB sendSync Error: " + e.ToString() , "log");
                return false;
            }

        }
        public byte[] receiveSync()
        {
            // Returns the whole 100-byte buffer whatever count was received, so bytes past the
            // message stay zero, and anything beyond 100 bytes is left for the next Receive.
            // Returns null on any exception, including the 5-second timeout.
            byte[] receive_data = new byte[100];
            try
            {
                _TCPChannel.Client.Receive(receive_data);
                UtilityVarie.log("SB receiveSync <- " + _TCPChannel.Client.RemoteEndPoint + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");
            }
            catch (SocketException e)
            {
                UtilityVarie.log("SB receiveSync socket Error: " + e.ToString() , "log");
                receive_data = null;
            }
            catch (Exception e)
            {
                UtilityVarie.log("SB receiveSync Error: " + e.ToString(), "log");
                receive_data = null;
            }
            return receive_data;
        }
        public void GetPeerBus(Guid id_RemotePeer)
        {
            GlobalVariables.Fmain.UpdateLabelStatus("Connessione al client in corso..");
            UtilityVarie.log("Connessione al peer " + id_RemotePeer, "log");

            // GPB runs on a new thread, so this returns at once. Thread is a foreground thread by
            // default, so the process stays alive until GPB ends.
            ThreadStart REC = new ThreadStart(() => GPB(id_RemotePeer));
            Thread recPeer = new Thread(REC);
            recPeer.Start();
        }
        public Boolean connectServer()
        {
            GlobalVariables.Fmain.UpdateLabelStatus("Connessione server in corso.. ");
            // Returns at once when already connected. Otherwise it tries up to four times, waiting
            // 2 seconds per try and 1 second after each failure.
            if (!connected)
            {
                try
                {
                    var n = 1;
                    IAsyncResult result = null;
                    do
                    {
                        UtilityVarie.log("Connnect to server attempt " + n, "log");
                        // A new BeginConnect starts only when no attempt is pending. If the
                        // previous one is still running after its 2 seconds, the next round waits
                        // on it again instead of starting another.
                        if (result == null || result.IsCompleted)
                            result = _TCPChannel.BeginConnect(_endpoint_server.Address, _endpoint_server.Port, null, null);
                        // Counts as connected only if the wait finished in time and the socket
                        // reports connected; a refused attempt completes but leaves
                        // Client.Connected false.
                        connected = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2)) && _TCPChannel.Client.Connected;
                        if (connected)
                            _TCPChannel.EndConnect(result);
                        n++;
                        if (!connected)
                        {
                            GlobalVariables.Fmain.cotroll_abort_transfer();
                            Thread.Sleep(1000);
                        }
                    } while (!connected && n < 5 && !GlobalVariables.Fmain._abort);
                }
                catch (SocketException Er01)
                {
                    UtilityVarie.log("Connect Server Socket Error:" + Er01.ToString(),"log");
                }
                catch (Exception Er02)
                {
                    UtilityVarie.log("Connect Server Error:" + Er02.ToString(), "log");
                }
            }
            return connected;
        }
        public IPAddress loginServer()
        {
            // Returns the public address the server reports. It returns null when not connected,
            // when no valid reply comes within five sends, or on abort.
            IPAddress ip_public = null;
            if (connected)
            {
                byte[] data_received = new byte[1024];
                //----------------------
                string messaggio_out = "";
                string messaggio_in = "";

                string ip_private = UtilityVarie.format_send(_IP_Local.ToString(), "IP");

                //----------------------
                if (CommandLine.Parameters.Port != 0)
                {
                    _UDP_Port = CommandLine.Parameters.Port;

                }
                else
                {
                    string[] ipSplited = _IP_Local.ToString().Split('.');

                    int range_port = 27000 + Convert.ToInt32(ipSplited[3]);
                    var ix = new Random();
                    var xx = ix.Next(-101, 101);
                    range_port = range_port + xx;

                    _UDP_Port = NetworkingExtensions.getAvailableUDPPort("" ,range_port);
                }



                // Login layout: the LOGIN code, the formatted private IP, this client's GUID, the
                // formatted UDP port, the formatted user ID, then the operation code.
                messaggio_out = CommandAdmintted.LOGIN + ip_private + _id + UtilityVarie.format_send(_UDP_Port.ToString(), "PORT") + UtilityVarie.format_send(CommandLine.Parameters.UserId, "ID")+ _Ope;
                int n;
                n = 0;
                do
                {
                    try
                    {
                        // n is counted before sending, so the break below allows at most five
                        // login sends.
                        n++;
                        sendSync(messaggio_out);
                        UtilityVarie.log("SB [" + messaggio_out + "] -> " + _endpoint_server + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");
                        _TCPChannel.Client.Receive(data_received);
                        UtilityVarie.log("SB [" + Encoding.UTF8.GetString(data_received) + "] <- " + _endpoint_server, "log");

                        // The reply begins with a ten-character code, and only LOGOK counts as
                        // success. The next 15 characters hold the public IP, trimmed before
                        // parsing.
                        string cmd = Encoding.UTF8.GetString(data_received).Substring(0, 10);
                        messaggio_in = Encoding.UTF8.GetString(data_received).Substring(10, 15).Trim();
                        if (cmd == CommandAdmintted.LOGOK)
                        {
                            UtilityVarie.log("SB Logined <-> " + _endpoint_server + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");
                            logined = true;
                            ip_public = IPAddress.Parse(messaggio_in);
                        }
                        if (!logined)
                        {
                            Thread.Sleep(500);
                            GlobalVariables.Fmain.cotroll_abort_transfer();
                        }
                        else
                        {
                            // After login, a separate UDP socket probes how the server sees this
                            // client. The result is only logged, and the socket is closed
                            // afterwards.
                            UtilityVarie.log("SB checkport ", "log");
                            // The probe port search starts at _UDP_Port + 10 rather than at the
                            // registered port itself.
                            int local_check_port = NetworkingExtensions.getAvailableUDPPort(CommandLine.Parameters.Command, _UDP_Port + 10);
                            IPEndPoint ipe_local = new IPEndPoint(GlobalVariables.Fmain._connector._ip_private, local_check_port);
                            UdpClient UDPChecker ;
                            messaggio_out = "CHKUDPPORT" + _id + UtilityVarie.format_send(local_check_port.ToString() , "PORT");
                            UDPChecker = new UdpClient();
                            // ExclusiveAddressUse must be set before Bind; changing it on a bound
                            // socket throws.
                            UDPChecker.ExclusiveAddressUse = false;
                            UDPChecker.Client.SendTimeout = 2000;
                            UDPChecker.Client.ReceiveTimeout = 2000;
                            UDPChecker.Client.Bind(ipe_local);
                            IPEndPoint ipe_server = new IPEndPoint(_IP_Server, _Port_Server_UDP);

                            byte[] data_msg = Encoding.UTF8.GetBytes(messaggio_out);
                            UDPChecker.Send(data_msg, data_msg.Length, ipe_server);

                            //---------------------
                            //receive byte array
                            try
                            {
                                // Receive waits at most 2 seconds; no reply leads to the
                                // SocketException branch, logged as restricted port cone.
                                data_msg = UDPChecker.Receive(ref ipe_server);
                                messaggio_out = Encoding.UTF8.GetString(data_msg);
                                // Characters 10–11 of the reply are compared with "NO". On that
                                // answer a CHKCONENAT message follows from the same socket, and
                                // its send errors are only logged.
                                if (messaggio_out.Substring(10, 2) == "NO")
                                {
                                    ipe_server = new IPEndPoint(_IP_Server, _Port_Server_UDP);

                                    messaggio_out = "CHKCONENAT" + _id;
                                    data_msg = Encoding.UTF8.GetBytes(messaggio_out);
                                    try {
                                        UDPChecker.Send(data_msg, data_msg.Length, ipe_server);
                                    }
                                    catch (SocketException SKetCHKCONE)
                                    {
                                        UtilityVarie.log("SB CHKCONENAT Socket error " + SKetCHKCONE.Message, "log");
                                    }
                                    catch(Exception eCHKCONE)
                                    {
                                        UtilityVarie.log("SB CHKCONENAT error " + eCHKCONE.Message, "log");
                                    }
                                    UtilityVarie.log("SB checkport completed:RESTRICTED CONE NAT ", "log");
                                }
                                else
                                {
                                    UtilityVarie.log("SB checkport completed:SYMMETRIC", "log");
                                }

                            }
                            catch (SocketException SKetChk)
                            {
                                UtilityVarie.log("SB checkport completed(SOCKET): RESTRICTED PORT CONE NAT :" + SKetChk.Message, "log");
                            }
                            catch (Exception eChk)
                            {
                                UtilityVarie.log("SB checkport completed: RESTRICTED PORT CONE NAT :" + eChk.Message, "log");
                            }
                            UDPChecker.Close();
                        }
                    }
                    catch (SocketException e)
                    {
                        UtilityVarie.log("SB Login server socket error : "  + e.ToString(), "log");
                    }
                    catch (Exception e)
                    {
                        UtilityVarie.log("SB Login server error : " + e.ToString(), "log");
                    }

                    // Stops after a successful login or the fifth send, and otherwise repeats
                    // until abort. A failure inside the NAT probe is caught by the handlers above
                    // after logined is already true, so it does not undo the login.
                    if (logined || n >= 5)
                        break;
                } while (!GlobalVariables.Fmain._abort);

            }
            else
            {
                UtilityVarie.log("SB not connected to server!", "log");
            }
            return ip_public;
        }
        public void LogoutServer()
        {
            // The logout message is sent only after a successful login, and its send result is
            // ignored; the TCP client is closed either way.
            if (logined)
            {

                string messaggio_out = "";
                //----------------------
                messaggio_out = CommandAdmintted.LOGOUT + UtilityVarie.format_send(_IP_Local.ToString(), "IP") + _id + _Ope;
                sendSync(messaggio_out);
                UtilityVarie.log("SB [" + messaggio_out + "] -> " + _TCPChannel.Client.RemoteEndPoint + "(" + _TCPChannel.Client.LocalEndPoint + ")", "log");
                logined = false;
            }
            _TCPChannel.Close();

        }
        //------------------------------------
        #endregion
    }
}
