/*
 * Defines the fixed-layout block exchanged with the PLC over TCP: a heartbeat flag, a one-byte
 * protocol field and six arrays of typed IO values. Each array's length comes from a constant, so
 * Marshal.SizeOf gives the full wire size. EstructuraTCP pairs one block for each direction.
 */
using System;
using System.Runtime.InteropServices;
using SCPLibrary;

namespace ODB.TCP
{
    public struct DadesTCP_typ
    {
        [MarshalAs(UnmanagedType.U1)]
        public Boolean Heart_beat;
        /// <summary>
        /// Every ByValArray field must hold exactly its SizeConst elements when marshalled, which
        /// is why the TCP client allocates each array at these lengths.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U1)]
        public byte[] Protocol;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = InicialitzadorEstructuraTCP.MAX_IO_BOOL, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U1)]
        public byte[] IO_Bool;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = InicialitzadorEstructuraTCP.MAX_IO_USINT, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U1)]
        public byte[] IO_Usint;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = InicialitzadorEstructuraTCP.MAX_IO_UINT, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U2)]
        public ushort[] IO_Uint;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = InicialitzadorEstructuraTCP.MAX_IO_INT, ArraySubType = System.Runtime.InteropServices.UnmanagedType.I2)]
        public short[] IO_Int;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = InicialitzadorEstructuraTCP.MAX_IO_REAL, ArraySubType = System.Runtime.InteropServices.UnmanagedType.R4)]
        public float[] IO_Real;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = InicialitzadorEstructuraTCP.MAX_IO_UDINT, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U4)]
        public uint[] IO_Udint;

    }
    
    public struct EstructuraTCP
    {
        /// <summary>
        /// Estructura de dades rebudes del PLC
        /// </summary>
        public DadesTCP_typ DadesPLC_ODB;
        /// <summary>
        /// Block built locally and sent to the PLC on every cycle, with its heartbeat flipped each
        /// time.
        /// </summary>
        public DadesTCP_typ DadesODB_PLC;
    }
    
    public static class InicialitzadorEstructuraTCP
    {
        /// <summary>
        /// These counts fix the array lengths in the marshalled layout, so changing one changes the
        /// number of bytes sent and expected in each message.
        /// </summary>
        public const int MAX_IO_BOOL = 20;  
        public const int MAX_IO_USINT = 20;  
        public const int MAX_IO_UINT = 20;   
        public const int MAX_IO_INT = 20;    
        public const int MAX_IO_REAL = 20;   
        public const int MAX_IO_UDINT = 20;  
        
    }
}
