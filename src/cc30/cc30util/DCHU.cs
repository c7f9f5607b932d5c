/*
 * Wraps functions exported by InsydeDCHU.dll for reading and writing integers, 256-byte packages
 * and app-settings pages, and builds EC and H2RAM helpers on top of them. The wrappers catch every
 * exception and return 0 or the buffer as allocated, so callers get no error details. H2RAM access
 * is a pair of calls: SetWMI(0x6B, index) selects the index, then package 0x73 returns the data.
 * EC RAM access and the EC version query put a 7-byte request into a 256-byte buffer, send it
 * through SetWMIPackageEx with command 0x04, and read the reply starting at output byte 1.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
namespace CC30Workaround
{
    public class DCHU
    {
        /// <summary>
        /// outlog receives the message of any exception thrown while the constructor sets the
        /// sources and log names.
        /// </summary>
        EventLog inlog;
        EventLog outlog;

        [DllImport("InsydeDCHU.dll", EntryPoint = "GetDCHU_Data_Integer")]
        public static extern int GetDCHU_Data_Integer(int command, ref int data);
        [DllImport("InsydeDCHU.dll", EntryPoint = "SetDCHU_Data")]
        public static extern int SetDCHU_Data(int command, byte[] buffer, int length);
        [DllImport("InsydeDCHU.dll", EntryPoint = "SetDCHU_DataEx")]
        public static extern int SetDCHU_DataEx(int command, byte[] buffer, int length, ref byte OutputBuffer);
        [DllImport("InsydeDCHU.dll", EntryPoint = "GetDCHU_Data_Buffer")]
        public static extern int GetDCHU_Data_Buffer(int command, ref byte buffer);
        [DllImport("InsydeDCHU.dll", EntryPoint = "ReadAppSettings")]
        public static extern int ReadAppSettings(int page, int offset, int length, ref byte buffer);
        [DllImport("InsydeDCHU.dll", EntryPoint = "WriteAppSettings")]
        public static extern int WriteAppSettings(int page, int offset, int length, ref byte buffer);
        public readonly BackgroundWorker backgroundWorker1 = new BackgroundWorker();
        public DCHU()
        {
            inlog = new EventLog();
            outlog = new EventLog();
            try
            {
                outlog.Source = "PowerBIOSServer_Out";
                outlog.Log = "OutLog";
                inlog.Source = "PowerBiosServerSource";
                inlog.Log = "PowerBiosServerLog";
            }
            catch (Exception e)
            {
                outlog.WriteEntry(e.Message);
            }

        }
        /// <summary>
        /// Returns the integer filled in by the native call, or 0 if the call throws; the native
        /// return code is ignored.
        /// </summary>
        public int GetWMI(int command)
        {
            int data = 0;
            try
            {
                GetDCHU_Data_Integer(command, ref data);
            }
            catch
            {

            }
            return data;
        }
        /// <summary>
        /// The array has exactly length bytes; with length 0, buffer[0] throws, the exception is
        /// caught, and an empty array comes back.
        /// </summary>
        public byte[] ReadAppSettings(int page, int offset, int length)
        {
            byte[] buffer = new byte[length];
            try
            {
                ReadAppSettings(page, offset, length, ref buffer[0]);
            }
            catch
            {

            }
            return buffer;
        }
        /// <summary>
        /// Passes the native return code through, or returns 0 if the call throws, including for a
        /// null or empty buffer.
        /// </summary>
        public int WriteAppSettings(int page, int offset, int length, byte[] buffer)
        {
            int x;
            try
            {
                x = WriteAppSettings(page, offset, length, ref buffer[0]);
            }
            catch
            {
                return 0;
            }
            return x;

        }
        public int SetWMI(int command, uint data)
        {
            byte[] buffer = new byte[256];
            try
            {

                // GetBytes gives 4 bytes in machine byte order, so the native call gets length 4.
                // The method returns 1 whenever nothing throws, whatever the native result.
                buffer = BitConverter.GetBytes(data);
                SetDCHU_Data(command, buffer, buffer.Length);

            }
            catch
            {
                return 0;
            }
            return 1;
        }
        public int SetWMI(int command, int SubCommand, uint data)
        {
            byte[] buffer = new byte[256];
            try
            {

                buffer = BitConverter.GetBytes(data);
                // On little-endian machines byte 3 is the top byte of data, and it is replaced by
                // SubCommand; for example, data 0x12 with SubCommand 2 sends 12 00 00 02. A
                // SubCommand above 255 makes ToByte throw, and 0 is returned.
                buffer[3] = Convert.ToByte(SubCommand);
                SetDCHU_Data(command, buffer, buffer.Length);

            }
            catch
            {
                return 0;
            }
            return 1;
        }
        public byte[] GetWMIPackage(int command)
        {
            byte[] buffer = new byte[256];
            try
            {
                // If the call throws, the buffer is still returned with no error indication.
                GetDCHU_Data_Buffer(command, ref buffer[0]);


            }
            catch
            {

            }
            return buffer;
        }
        public int SetWMIPackage(int command, byte[] buffer)
        {
            int x = 0;
            try
            {
                x = SetDCHU_Data(command, buffer, buffer.Length);


            }
            catch
            {
                return 0;
            }
            return x;
        }


        /// <summary>
        /// Read-modify-write of one byte. With Data 0 it clears the Mask bits; otherwise it clears
        /// them and then ORs in Data. For example, read 0xFF with Mask 0x0C gives 0xF3 for Data 0
        /// and 0xF7 for Data 0x04. Data bits outside Mask are also set. The write with 0x75 does
        /// not select the index again.
        /// </summary>
        public void SetH2RAM(uint Index, uint Data, uint Mask)
        {
            uint ReadData = 0;
            SetWMI(0x6B, Index);
            byte[] temp = GetWMIPackage(0x73);
            // Only the first reply byte is used, so the value is in the range 0..255.
            ReadData = temp[0];
            uint NewData = 0;
            if (Data == 0)
            {
                NewData = ReadData & (~Mask);
            }
            else
            {
                uint tmpd = 0;
                Mask = ~Mask;
                tmpd = ReadData & Mask;
                NewData = Data | tmpd;
            }
            SetWMI(0x75, NewData);
        }
        public uint GetH2RAM(uint Index)
        {
            uint ReadData = 0;
            SetWMI(0x6B, Index);
            byte[] temp = GetWMIPackage(0x73);
            ReadData = temp[0];
            return ReadData;
        }
        /// <summary>
        /// Request layout: byte 0 = 0x01, bytes 1–2 = index high then low (0x0631 gives 06 31),
        /// byte 3 = count, byte 6 = 0xB1. Bits of index above 16 are dropped. Since length is at
        /// most 255, reading Outputbuffer[1..length] stays inside 256 bytes.
        /// </summary>
        public byte[] Read_ECRAM(uint index, Byte length)
        {
            byte[] Inputbuffer = new byte[256];
            byte[] Outputbuffer = new byte[256];
            byte[] rData = new byte[length];

            Inputbuffer[0] = 0x01;
            Inputbuffer[1] = Convert.ToByte((index >> 8) & 0xff);
            Inputbuffer[2] = Convert.ToByte((index) & 0xff);
            Inputbuffer[3] = length;
            Inputbuffer[4] = 0x00;
            Inputbuffer[5] = 0x00;
            Inputbuffer[6] = 0xB1;
            SetWMIPackageEx(0x04, Inputbuffer, ref Outputbuffer);
            for (int i = 0; i < length; i++)
            {
                rData[i] = Outputbuffer[1 + i];
            }
            return rData;

        }
        /// <summary>
        /// Reads two bytes as a little-endian word and computes (x | Data) &amp; (~Mask | Data):
        /// Mask bits are cleared unless they are set in Data. For example, x 0x00FF, Mask 0x0F and
        /// Data 0x05 give 0x00F5. Data must fit in 16 bits, or ToByte on the high byte throws.
        /// </summary>
        public void Write_ECRAM(uint index, uint Data, uint Mask)
        {
            byte[] y = Read_ECRAM(index, 0x2);
            int x = y[0] + (y[1] << 8);
            uint rData = (uint)x | Data;
            uint NMask = ~Mask | Data;
            rData &= NMask;

            byte[] Inputbuffer = new byte[256];
            byte[] Outputbuffer = new byte[256];


            Inputbuffer[0] = 0x01;
            Inputbuffer[1] = Convert.ToByte((index >> 8) & 0xff);
            Inputbuffer[2] = Convert.ToByte((index) & 0xff);
            Inputbuffer[3] = 0x01;
            // The low byte goes in byte 4 and the high byte in byte 5, together with 0xB2 in byte
            // 6.
            Inputbuffer[4] = Convert.ToByte((rData) & 0xff);
            Inputbuffer[5] = Convert.ToByte((rData) >> 8);
            Inputbuffer[6] = 0xB2;
            SetWMIPackageEx(0x04, Inputbuffer, ref Outputbuffer);



        }


        /// <summary>
        /// Always passes length 256 whatever buffer.Length is, so buffer must hold at least 256
        /// bytes. Returns the native result, or 0 if the call throws.
        /// </summary>
        public static int SetWMIPackageEx(int command, byte[] buffer, ref byte[] o_buffer)
        {
            int x = 0;
            try
            {

                x = SetDCHU_DataEx(command, buffer, 256, ref o_buffer[0]);


            }
            catch
            {
                return 0;
            }
            return x;
        }
        /// <summary>
        /// Sends four 0xDE requests with byte 1 set to 0 through 3. The first reply is not read;
        /// the next three each copy reply bytes 1–5 into CharBuffer 0–14, and bytes 15–23 stay
        /// zero.
        /// </summary>
        public string GetECVersion()
        {
            byte[] Inputbuffer = new byte[256];
            byte[] buffer = new byte[256];
            byte[] CharBuffer = new byte[24];
            string x;
            string x2 = "1.";

            Inputbuffer[0] = 0x01;
            Inputbuffer[1] = 0x00;
            Inputbuffer[2] = 0x00;
            Inputbuffer[3] = 0x00;
            Inputbuffer[4] = 0x00;
            Inputbuffer[5] = 0x00;
            Inputbuffer[6] = 0xDE;
            SetWMIPackageEx(0x04, Inputbuffer, ref buffer);
            Inputbuffer[0] = 0x01;
            Inputbuffer[1] = 0x01;
            Inputbuffer[2] = 0x00;
            Inputbuffer[3] = 0x00;
            Inputbuffer[4] = 0x00;
            Inputbuffer[5] = 0x00;
            Inputbuffer[6] = 0xDE;
            SetWMIPackageEx(0x04, Inputbuffer, ref buffer);
            CharBuffer[0] = buffer[1];
            CharBuffer[1] = buffer[2];
            CharBuffer[2] = buffer[3];
            CharBuffer[3] = buffer[4];
            CharBuffer[4] = buffer[5];
            Inputbuffer[0] = 0x01;
            Inputbuffer[1] = 0x02;
            Inputbuffer[2] = 0x00;
            Inputbuffer[3] = 0x00;
            Inputbuffer[4] = 0x00;
            Inputbuffer[5] = 0x00;
            Inputbuffer[6] = 0xDE;
            SetWMIPackageEx(0x04, Inputbuffer, ref buffer);
            CharBuffer[5] = buffer[1];
            CharBuffer[6] = buffer[2];
            CharBuffer[7] = buffer[3];
            CharBuffer[8] = buffer[4];
            CharBuffer[9] = buffer[5];

            Inputbuffer[0] = 0x01;
            Inputbuffer[1] = 0x03;
            Inputbuffer[2] = 0x00;
            Inputbuffer[3] = 0x00;
            Inputbuffer[4] = 0x00;
            Inputbuffer[5] = 0x00;
            Inputbuffer[6] = 0xDE;
            SetWMIPackageEx(0x04, Inputbuffer, ref buffer);
            CharBuffer[10] = buffer[1];
            CharBuffer[11] = buffer[2];
            CharBuffer[12] = buffer[3];
            CharBuffer[13] = buffer[4];
            CharBuffer[14] = buffer[5];
            // "1." is prepended and the text up to the first '$' is kept, with NULs trimmed; reply
            // text "07.01$" would give "1.07.01".
            x2 += System.Text.Encoding.ASCII.GetString(CharBuffer);

            string[] xbuffer = x2.Split('$');
            x = xbuffer[0].Trim('\0');
            return x;

        }

        /// <summary>
        /// Reads 3 EC RAM bytes starting at index 0x0631 through Read_ECRAM.
        /// </summary>
        public void GetECoff()
        {
            byte[] RamBuffer = new byte[3];
            RamBuffer = Read_ECRAM(0x0631, 3);
        }
    }

}
