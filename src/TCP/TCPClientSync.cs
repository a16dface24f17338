/*
 * Runs a synchronous TCP client on its own thread that trades fixed-size blocks with a PLC in a
 * loop. Each cycle flips a heartbeat, marshals the outgoing block and sends it, then reads until
 * one full incoming block has built up. It unmarshals that block and passes it to a ProtocolTCP
 * built from this connector's TCP bindings. Start creates the thread, and StopClient clears the
 * running flag that the loops check. When a socket fails, the client disconnects and, if a
 * reconnect delay is set, sleeps and retries; otherwise the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using DrabetecTools;

namespace ODB.TCP
{
    public class TCPClientSync
    {
        /// <summary>
        /// Run can replace this with a fresh thread after an unexpected error, so Join waits on
        /// whichever thread is current.
        /// </summary>
        Thread thread;
        /// <summary>
        /// Shared by the caller's thread and the worker: StopClient clears it, Run and Connect
        /// check it, and Connect also clears it when a connection attempt fails and retries are
        /// off.
        /// </summary>
        private bool running;

        // Declaracions
        #region Declaracions

        private readonly string ipAddress;
        private readonly int port;
        /// <summary>
        /// Delay in milliseconds before a retry; zero or less turns off every retry path.
        /// </summary>
        private readonly int reconnectTime;
        /// <summary>
        /// Used as the send and receive timeout of each new socket, in milliseconds.
        /// </summary>
        private readonly int sendReceiveFreq;
        /// <summary>
        /// Marshalled byte size of one incoming block; a response is processed only after this many
        /// bytes have arrived.
        /// </summary>
        private readonly int sizeStructToRec;


        private IPEndPoint remoteEP;
        private Socket sender;
        /// <summary>
        /// Set by Connect on success and cleared by Disconnect; Run reconnects when this is false,
        /// when the socket is null or when the poll reports the peer closed.
        /// </summary>
        private bool connected = false;

        /// <summary>
        /// Also the size of the temporary array used to shift leftover bytes.
        /// </summary>
        private const int BUFFER_SIZE = 2048; // Mida dels paquets de comunicació
        private const int MAX_BUFFER_SIZE = 16384; // Mida màxima del buffer (8 vegades BUFFER_SIZE).

        /// <summary>
        /// The outgoing block keeps its heartbeat state across cycles, while the incoming block is
        /// replaced by each response.
        /// </summary>
        private EstructuraTCP EstructuraComunicacio;
        /// <summary>
        /// Selects which configured TCP bindings this client handles.
        /// </summary>
        public string ConnectorID;

        private readonly ProtocolTCP protocol;

        #endregion

        /// <summary>
        /// Copies the settings, sizes the incoming block, builds the protocol from this connector's
        /// bindings and allocates every array in both blocks.
        /// </summary>
        public TCPClientSync(string ipAddress, int port, int reconnectTime, int sendReceiveFreq, string connectorID)
        {
            ConnectorID = connectorID;
            this.ipAddress = ipAddress;
            this.port = port;
            this.reconnectTime = reconnectTime;
            this.sendReceiveFreq = sendReceiveFreq;
            // Marshal.SizeOf reads the layout from the type, so the size is known before any array
            // exists.
            sizeStructToRec = Marshal.SizeOf(EstructuraComunicacio.DadesPLC_ODB);

            // Configuració del protocol
            List<BindingTCP> llistatBindingTCP = ODB.Config.BindingsTCP.ToList();
            llistatBindingTCP = llistatBindingTCP.FindAll(item => item.VariableTCP.ConnectorId == ConnectorID);
            // Triggers are the bindings whose Disparador is exactly the string "True"; the
            // comparison is case-sensitive.
            List<BindingTCP> llistatDisparadorsTCP = llistatBindingTCP.FindAll(item => item.VariableTCP.Disparador == "True");

            
            protocol = new ProtocolTCP(llistatBindingTCP, llistatDisparadorsTCP);
            // Init runs once here, before Start, so the protocol is ready before the first
            // response arrives.
            protocol.Init();

            // Agafem l'estructura per defecte
            EstructuraComunicacio.DadesPLC_ODB.Protocol = new byte[1];
            EstructuraComunicacio.DadesODB_PLC.Protocol = new byte[1];
            EstructuraComunicacio.DadesPLC_ODB.IO_Bool = new byte[InicialitzadorEstructuraTCP.MAX_IO_BOOL];
            EstructuraComunicacio.DadesODB_PLC.IO_Bool = new byte[InicialitzadorEstructuraTCP.MAX_IO_BOOL];
            EstructuraComunicacio.DadesPLC_ODB.IO_Usint = new byte[InicialitzadorEstructuraTCP.MAX_IO_USINT];
            EstructuraComunicacio.DadesODB_PLC.IO_Usint = new byte[InicialitzadorEstructuraTCP.MAX_IO_USINT];
            EstructuraComunicacio.DadesPLC_ODB.IO_Uint = new ushort[InicialitzadorEstructuraTCP.MAX_IO_UINT];
            EstructuraComunicacio.DadesODB_PLC.IO_Uint = new ushort[InicialitzadorEstructuraTCP.MAX_IO_UINT];
            EstructuraComunicacio.DadesPLC_ODB.IO_Int = new short[InicialitzadorEstructuraTCP.MAX_IO_INT];
            EstructuraComunicacio.DadesODB_PLC.IO_Int = new short[InicialitzadorEstructuraTCP.MAX_IO_INT];
            EstructuraComunicacio.DadesPLC_ODB.IO_Real = new float[InicialitzadorEstructuraTCP.MAX_IO_REAL];
            EstructuraComunicacio.DadesODB_PLC.IO_Real = new float[InicialitzadorEstructuraTCP.MAX_IO_REAL];
            EstructuraComunicacio.DadesPLC_ODB.IO_Udint = new uint[InicialitzadorEstructuraTCP.MAX_IO_UDINT];
            EstructuraComunicacio.DadesODB_PLC.IO_Udint = new uint[InicialitzadorEstructuraTCP.MAX_IO_UDINT];
        }

        /// <summary>
        /// The running flag is set before the thread starts so Run's loop does not exit at once.
        /// </summary>
        public void Start()
        {
            running = true;
            thread = new Thread(Run);
            thread.Start();
        }

        /// <summary>
        /// Only clears the flag; it neither waits for the thread nor closes the socket, which Run
        /// does itself when its loop ends.
        /// </summary>
        public void Stop()
        {
            StopClient();
        }

        /// <summary>
        /// Signals the stop, then waits at most 5000 ms and returns even if the thread is still
        /// running.
        /// </summary>
        public void Join()
        {
            if (thread != null)
            {
                try
                {
                    StopClient();
                    thread.Join(5000); // li donem temps a que es tanqui
                }
                catch (Exception e)
                {

                    // Reached only if stopping or joining throws.
                    thread.Abort();
                }

                
            }
        }

        /// <summary>
        /// Atura el bucle del client perquè tanqui la connexió amb el PLC.
        /// </summary>
        public void StopClient()
        {
            Log.Write(L10n.T("Aturant socket client del PLC"), LMType.TCPIP, LMLevel.INFO);
            // Run and Connect see this only at their next check, so a blocked Receive or a
            // reconnect sleep delays the stop by up to the socket timeout or the reconnect delay.
            running = false;
        }

        private void Run()
        {
            try
            {


                // bytes takes each chunk, buffer collects the chunks, and numBytesRecBuffer counts
                // the valid bytes in buffer; all three last for the whole run, so bytes left over
                // from one cycle begin the next.
                byte[] bytes = new byte[BUFFER_SIZE];
                byte[] buffer = new byte[MAX_BUFFER_SIZE];
                byte[] response = new byte[sizeStructToRec];
                int numBytesRecBuffer = 0;

                //Iniciem ips
                if (remoteEP == null)
                    remoteEP = new IPEndPoint(IPAddress.Parse(ipAddress), port);

                while (running)
                {
                    //Connectem amb el server si cal
                    try
                    {
                        if (!connected || sender == null || !sender.IsConnected())
                        {
                            // Returns once connected or once running is cleared; in the second
                            // case the socket may be unusable, and the Send below then fails into
                            // the catch.
                            Connect();
                        }
                    }
                    catch (SocketException se)
                    {
                        Log.Write(L10n.T("Excepció al socket: {0}", se.Message), LMType.TCPIP, LMLevel.ERROR);
                    }
                    catch (Exception e)
                    {
                        Log.Write(L10n.T("Excepció: {0}", e.Message), LMType.TCPIP, LMLevel.ERROR);
                    }

                    // Enviem heartbeat
                    EstructuraComunicacio.DadesODB_PLC.Heart_beat = !EstructuraComunicacio.DadesODB_PLC.Heart_beat;
                    // Both directions use the same type, so the request has the same size as a
                    // full response.
                    byte[] request = StructureToByteArray(EstructuraComunicacio.DadesODB_PLC);


                    try
                    {

                        int sent = sender.Send(request);

                        // A send of zero bytes, like a receive of zero bytes, is treated as a lost
                        // connection by throwing into the handler below.
                        if (sent <= 0)
                            throw new SocketException();

                        int bytesRec;

                        // Keeps reading until one whole block is buffered; a stop request ends the
                        // wait early.
                        while (numBytesRecBuffer < sizeStructToRec && running)
                        {
                            bytesRec = sender.Receive(bytes);

                            if (bytesRec <= 0)
                                throw new SocketException();

                            // Each chunk is appended after the bytes already held. For example,
                            // with a block of 100 bytes and two reads of 60, the count goes 60 and
                            // then 120.
                            Buffer.BlockCopy(bytes, 0, buffer, numBytesRecBuffer, bytesRec);

                            numBytesRecBuffer += bytesRec;
                        }

                        // Reached only when running was cleared during the read; continue lets the
                        // outer while condition end the loop.
                        if (numBytesRecBuffer < sizeStructToRec)
                            continue;

                        if (numBytesRecBuffer >= sizeStructToRec)
                        {
                            Buffer.BlockCopy(buffer, 0, response, 0, sizeStructToRec);

                            if (numBytesRecBuffer > sizeStructToRec)
                            {
                                byte[] bufferTemp = new byte[BUFFER_SIZE];

                                // Continuing the example, 120 − 100 = 20 leftover bytes are moved
                                // to the front of buffer and the count becomes 20, so the next
                                // cycle needs only 80 more.
                                int bytesToMove = numBytesRecBuffer - sizeStructToRec;
                                Buffer.BlockCopy(buffer, sizeStructToRec, bufferTemp, 0, bytesToMove);
                                Buffer.BlockCopy(bufferTemp, 0, buffer, 0, bytesToMove);
                                numBytesRecBuffer -= sizeStructToRec;
                            }
                            else
                                numBytesRecBuffer = 0;
                        }

                    }
                    catch (Exception e)
                    {
                        // Any send, receive or null-socket error lands here. The socket is closed;
                        // if retries are on and no stop was requested, the cycle restarts after
                        // the delay and the top of the loop reconnects.
                        Log.Write(L10n.T("S'ha perdut la connexió amb el servidor {0}. Error: {1}", ipAddress, e.ToString()), LMType.TCPIP, LMLevel.ERROR);
                        Disconnect();

                        if (reconnectTime > 0 && running)
                        {
                            Log.Write(L10n.T("Reconnectant en {0} mil·lisegons...", reconnectTime), LMType.TCPIP, LMLevel.INFO);
                            Thread.Sleep(reconnectTime);
                            continue;
                        }

                        Log.Write(L10n.T("Finalitzant client"), LMType.TCPIP, LMLevel.INFO);
                        break;
                    }

                    // Processar els valors. Perquè no se t'ocorri fer-ho al socket, que t'aturaries el fil.
                    try
                    {
                        // Runs only after a full response. Errors in unmarshalling or in the
                        // protocol are logged without dropping the connection.
                        EstructuraComunicacio.DadesPLC_ODB = ByteArrayToStructure<DadesTCP_typ>(response);

                        protocol.Run(EstructuraComunicacio.DadesPLC_ODB);
                    }
                    catch(Exception e)
                    {
                        Log.Write(L10n.T("Error processant dades rebudes del PLC: {0}", e.Message), LMType.TCPIP, LMLevel.ERROR);
                    }
                }
                try
                {
                    // Closes the socket once the loop has ended, whether through a stop or through
                    // the break.
                    Disconnect();
                }
                catch (SocketException se)
                {
                    Log.Write(L10n.T("Excepció al socket: {0}", se.Message), LMType.TCPIP, LMLevel.ERROR);
                }
                catch (Exception e)
                {
                    Log.Write(L10n.T("Excepció: {0}", e.Message), LMType.TCPIP, LMLevel.ERROR);
                }

                Log.Write(L10n.T("Finalitzant client"), LMType.TCPIP, LMLevel.INFO);
            }

            catch (Exception e)
            {
                Log.Write(e.ToString(), LMType.GENERAL, LMLevel.ERROR);
                if (reconnectTime > 0 && running)
                {
                    Log.Write(L10n.T("S'ha reinciat per la gracia de Deu"), LMType.GENERAL, LMLevel.ERROR);
                    Thread.Sleep(reconnectTime);
                    if (running)
                    {
                        thread = new Thread(Run);
                        thread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until connected or until running is cleared. The socket is created once and
        /// reused across attempts. On a socket failure it sleeps and retries when reconnectTime is
        /// positive, and otherwise clears running. Any other exception is logged and the next
        /// attempt follows at once.
        /// </summary>
        public void Connect()
        {
            while (!connected && running)
            {
                if (sender == null)
                {
                    sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sender.ReceiveTimeout = sendReceiveFreq;
                    sender.SendTimeout = sendReceiveFreq;
                }

                try
                {
                    sender.Connect(remoteEP);
                    Log.Write(L10n.T("Connexió realitzada al PLC: {0}", sender.RemoteEndPoint.ToString()), LMType.TCPIP, LMLevel.INFO);
                    connected = true;
                }
                catch (SocketException s)
                {
                    Log.Write(L10n.T("No s'ha pogut realitzar la connexió amb el PLC: {0}", s.ToString()), LMType.TCPIP, LMLevel.ERROR);

                    if (reconnectTime > 0)
                    {
                        Log.Write(L10n.T("Reconnectant en {0} mil·lisegons...", reconnectTime), LMType.TCPIP, LMLevel.INFO);
                        Thread.Sleep(reconnectTime);
                        continue;
                    }

                    running = false;
                }
                catch (Exception e)
                {
                    Log.Write(L10n.T("Excepció: {0}", e.Message), LMType.TCPIP, LMLevel.ERROR);
                }
            }
        }

        /// <summary>
        /// connected is cleared first so Run reconnects on its next cycle even if closing fails. A
        /// failed Shutdown is logged and Close still runs. sender is nulled so that Connect creates
        /// a new socket.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                connected = false;
                try
                {
                    sender?.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e)
                {
                    Log.Write(L10n.T("Excepció Shutdown {0}", e.Message), LMType.TCPIP, LMLevel.ERROR);
                }
                sender?.Close();
                sender = null;
            }
            catch (Exception e)
            {
                Log.Write(L10n.T("Excepció desconnectant socket: {0}", e.Message), LMType.TCPIP, LMLevel.ERROR);
            }
        }

        //Metodes de convertir struct a array de bytes
        
        private byte[] StructureToByteArray<T>(T structure) where T : struct
        {
            // Pins a new array of the marshalled size so StructureToPtr can write the struct's
            // unmanaged layout straight into it, then frees the handle before returning.
            int size = Marshal.SizeOf(structure);
            byte[] byteArray = new byte[size];

            GCHandle handle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), true);
            Marshal.Copy(handle.AddrOfPinnedObject(), byteArray, 0, size);
            handle.Free();

            return byteArray;
        }

        /// <summary>
        /// Reads a T from the start of the pinned array, which must hold at least Marshal.SizeOf of
        /// T bytes; Run meets this by passing the response array of sizeStructToRec bytes.
        /// </summary>
        private T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            T structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();

            return structure;
        }
    }
}
