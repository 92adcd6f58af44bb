/*
 * Drives the client side of a peer-to-peer link arranged through the server. GetAndConnectPeer
 * connects and logs in over the TCPServerBus built in the constructor, then hands off to a
 * separate thread in TCPServerBus. That thread creates _peerBus and calls ConnectWithPeer.
 * ConnectWithPeer runs one of two handshakes, chosen by the peer type, combining server messages
 * with traffic on the UDP peer bus. The handshake ends when the peer bus reports connected, on
 * timeout or on user abort, and progress and failures are reported through GlobalVariables.Fmain.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace clishare
{
    public class Connector
    {
        public Guid _ID { get; }
        public IPAddress _ip_private { get; }
        public IPAddress _ip_public { get; set; }
        public bool _conn_to_server { get; set; }
        /// <summary>
        /// Set by ConnectWithPeer when a wait passes its time limit; it ends the current loop and
        /// makes the handshake fail.
        /// </summary>
        public bool _stop { get; set; }
        /// <summary>
        /// Null until the peer lookup in TCPServerBus assigns it; OnAir, ConnectWithPeer and
        /// SendFile all dereference it.
        /// </summary>
        public UDPPeerBus _peerBus;
        public TCPServerBus _serverBusTCP;
        //----------------------------------------------
        //----------------------------------------------
        public Connector(Guid id)
        {
            _ID = id;
            _stop = false;
            _conn_to_server = false;
            _ip_public = null;
            _ip_private = NetworkingExtensions.getLocalIP();


            // TCPServerBus reads CommandLine.Parameters.Command in its constructor, so the
            // parameters must be parsed before a Connector is built.
            _serverBusTCP = new TCPServerBus(id, GlobalVariables._ServerIP, GlobalVariables._ServerNatPortTCP, GlobalVariables._ServerNatPortUDP);

        }
        /// <summary>
        /// Attiva la ricezione dalla peerBus
        /// </summary>
        /// <returns></returns>
        public Boolean OnAir()
        {
            Boolean conn;
            int n;
            // Allows four StartReceive attempts: n runs from 1 to 4, and the loop stops once n
            // reaches 5, with a 200 ms sleep after each failure.
            n = 1;
            do
            {
                UtilityVarie.log("OnAir attempt" + n.ToString(), "log");
                conn = _peerBus.StartReceive();
                if (!conn)
                {
                    n++;
                    Thread.Sleep(200);
                }

            } while (!conn && n < 5);
            return conn;
        }
        /// <summary>
        /// Returns true only when the peer bus ends up connected without timeout or abort. A tipo
        /// other than "P" or "A" returns false after only the status update.
        /// </summary>
        public Boolean ConnectWithPeer(string tipo)
        {
            string messaggio = null;
            string message_rcv = null;
            Boolean conn = false;

            GlobalVariables.Fmain.UpdateLabelStatus("Connessione al client : meeting..");
            DateTime time1 = DateTime.Now;
            TimeSpan Tdelta;
            var isStart = false;
            // Type P sends on the peer bus and starts receiving first. It then sends ONAIRTOPER
            // with its formatted private IP, its own ID and the peer's ID over TCP, repeating
            // until the server answers.
            if (tipo == "P")
            {
                time1 = DateTime.Now;
                //INIZIA LA RICEZIONE CON ESITO
                //AVVISO IL CLIENT CHE TUTTO OK PER CONTINUARE
                messaggio = "SENFAKEMSG";
                _peerBus.sendSync(messaggio, true);
                UtilityVarie.log("PB ConnectWithPeer SENFAKEMSG ", "log");
                isStart = OnAir();

                if (isStart)
                {
                    _stop = false;
                    UtilityVarie.log("SB ConnectWithPeer START RECEIVE ASYNC", "log");
                    messaggio = "ONAIRTOPER" + UtilityVarie.format_send(_ip_private.ToString(), "IP") + _ID + _peerBus._id_peer;
                    do
                    {
                        try
                        {
                            _serverBusTCP.sendSync(messaggio);
                            // receiveSync returns null on error, which makes GetString throw; the
                            // catch turns that into an empty reply so the loop retries.
                            message_rcv = Encoding.Default.GetString(_serverBusTCP.receiveSync()).Trim();
                        }
                        catch
                        {
                            message_rcv = "";
                        }
                        if (message_rcv == "")
                        {
                            GlobalVariables.Fmain.cotroll_abort_transfer();
                            Thread.Sleep(200);
                            Tdelta = (DateTime.Now - time1);
                            // TimeSpan.Seconds is only the seconds component, so this fires about
                            // six seconds after time1. The other waits in this method use the same
                            // rule.
                            if (Tdelta.Seconds > 5)
                            {
                                _stop = true;
                            }
                        }

                    } while ((message_rcv == "") && !_stop && !GlobalVariables.Fmain._abort);

                    UtilityVarie.log("SB ConnectWithPeer RECEIVE " + message_rcv, "log");

                    // Restarting the clock gives the wait for the peer bus its own six seconds.
                    time1 = DateTime.Now;

                    //---------------------------------
                    if (!_peerBus._connected)
                    {
                        do
                        {
                            UtilityVarie.log("PB ConnectWithPeer NON connesso.. ", "log");
                            GlobalVariables.Fmain.cotroll_abort_transfer();

                            Tdelta = (DateTime.Now - time1);
                            if (Tdelta.Seconds > 5)
                            {
                                _stop = true;
                            }
                            Thread.Sleep(300);
                        } while (!_stop && !GlobalVariables.Fmain._abort && !_peerBus._connected);
                    }

                    if (!_stop && !GlobalVariables.Fmain._abort && _peerBus._connected)
                        conn = true;
                }
                else
                {
                    UtilityVarie.log("SB ConnectWithPeer OnAir fallito ", "log");
                }
            }

            // Type A waits for the server to confirm the other side with a reply starting
            // PERISONAIR0. It then keeps sending HELLOFRIEN on the peer bus until the bus
            // connects.
            if (tipo == "A")
            {
                time1 = DateTime.Now;
                _stop = false;
                string er = "";

                messaggio = "PERISONAIR" + UtilityVarie.format_send(_ip_private.ToString(), "IP") + _ID + _peerBus._id_peer;
                do
                {
                    try
                    {
                        _serverBusTCP.sendSync(messaggio);
                        message_rcv = Encoding.UTF8.GetString(_serverBusTCP.receiveSync()).Trim();
                    }
                    catch (Exception Er001)
                    {
                        UtilityVarie.log("PB ConnectWithPeer ER001: " + Er001.ToString(), "log");
                        message_rcv = "";
                    }
                    try
                    {
                        // Substring throws on a reply shorter than 11 characters; that counts as
                        // not confirmed, and the loop retries after 500 ms.
                        er = message_rcv.Substring(0, 11);
                    }
                    catch
                    {
                        er = "";
                    }

                    if (er != "PERISONAIR0")
                    {
                        UtilityVarie.log("PB ConnectWithPeer responce= " + er, "log");
                        Thread.Sleep(500);
                        GlobalVariables.Fmain.cotroll_abort_transfer();

                        var time_now = DateTime.Now;
                        Tdelta = time_now - time1;
                        if (Tdelta.Seconds > 5)
                        {
                            UtilityVarie.log("PB ConnectWithPeer Stop :" + Tdelta.Seconds + " " + time1.ToString("H:mm.ss") + " - " + time_now.ToString("H:mm.ss"), "log");
                            _stop = true;
                        }
                    }
                } while (er != "PERISONAIR0" && !_stop && !GlobalVariables.Fmain._abort);

                UtilityVarie.log("PB ConnectWithPeer RECEIVE " + message_rcv.Trim(), "log");
                time1 = DateTime.Now;

                // The HELLOFRIEN phase runs only if the confirmation arrived; after a timeout or
                // abort, conn stays false.
                if (!_stop && !GlobalVariables.Fmain._abort)
                {
                    do
                    {
                        messaggio = "HELLOFRIEN";
                        try
                        {
                            UtilityVarie.log("SEND " + messaggio, "log");
                            _peerBus.sendSync(messaggio, true);
                            // isStart is false on entering this path, so receiving starts after
                            // the first send and is not started again on later rounds unless OnAir
                            // failed.
                            if (!isStart)
                            {
                                isStart = OnAir();
                            }
                        }
                        catch (Exception Er002)
                        {
                            UtilityVarie.log("PB ConnectWithPeer ER002: " + Er002.ToString(), "log");
                        }
                        if (!_peerBus._connected)
                        {
                            GlobalVariables.Fmain.cotroll_abort_transfer();
                            Thread.Sleep(500);
                            Tdelta = (DateTime.Now - time1);
                            if (Tdelta.Seconds > 5)
                            {
                                _stop = true;
                            }
                        }                       
                    } while (!_peerBus._connected && !_stop && !GlobalVariables.Fmain._abort);
                }
                if (!_stop && !GlobalVariables.Fmain._abort && _peerBus._connected)
                    conn = true;
            }

            return conn;
        }
        /// <summary>
        /// id_remote must be a valid GUID string, or the Guid constructor throws. On success this
        /// returns as soon as the peer lookup thread starts, and the outcome is reported later by
        /// that thread.
        /// </summary>
        public void GetAndConnectPeer(string id_remote)
        {
            Guid remote_id = new Guid(id_remote);

            if (_serverBusTCP.connectServer())
            {
                GlobalVariables.Fmain.UpdateLabelStatus("Login al server in corso..");
                UtilityVarie.log("Login al server in corso..", "log");
                _ip_public = _serverBusTCP.loginServer();
                if (_ip_public != null)
                {
                    GlobalVariables.Fmain.UpdateLabelStatus("Login al server effettuato");
                    UtilityVarie.log("Login al server effettuato.", "log");
                    _serverBusTCP.GetPeerBus(remote_id);
                }
                else
                {
                    // Reports an error unless the user had already aborted, in which case it
                    // reports the abort instead.
                    if (GlobalVariables.Fmain._abort == false)
                        GlobalVariables.Fmain.Interrompi("ER", "Errore login server");
                    else
                        GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
                }
            }
            else
            {
                if (GlobalVariables.Fmain._abort == false)
                    GlobalVariables.Fmain.Interrompi("ER", "Error connessione server");
                else
                    GlobalVariables.Fmain.Interrompi("AB", "Operazione annullata");
            }
        }

        public void SendFile(string nomefile)
        {
            // Only a false return from the peer bus is reported here.
            if (_peerBus.sendFile(nomefile) == false)
                GlobalVariables.Fmain.Interrompi("ER", "Errore inizio trasferimento file");
        }
    }
}
