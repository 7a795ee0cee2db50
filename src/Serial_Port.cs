/*
 * Runs one serial link through shared static fields, so Main must open the port before any other
 * method is used. DataReceivedHandler gathers incoming bytes, cuts them into whole replies and
 * passes each to ReadSerialData, which stores values in Saveset or turns polling on. Freq sends a
 * speed frame with its own CRC, and its first call on a link starts the amps thread. While polling
 * is on, that thread keeps writing a query and the last command kept in Saveset.Fool. close stops
 * and joins that thread before it closes the port.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace HYPLUGIN
{
    public class Serial_Port
    {
        static SerialPort _serialPort;
        /// <summary>
        /// Volatile because amps reads it on its own thread while close clears it from the caller's
        /// thread.
        /// </summary>
        static volatile bool _continue;
        static Thread _pollThread;
        /// <summary>
        /// Stays true until Freq has started the polling thread for the current link, and close
        /// sets it back.
        /// </summary>
        static bool firstSpeed = true;
        /// <summary>
        /// Replies of six or seven bytes and the command senders set it, xontinue clears it, and
        /// amps writes only while it is true.
        /// </summary>
        static volatile bool polling = false;
        /// <summary>
        /// Holds received bytes that do not yet make a whole reply; DataReceivedHandler appends to
        /// it and slices replies off its front.
        /// </summary>
        static byte[] pending = [];
        static ManualResetEvent WaitToRead = new ManualResetEvent(false);
        public static void Main()
        {

            string Ba = Saveset.Baud2;
            _serialPort = new SerialPort();
            _serialPort.PortName = Saveset.Port2;
            // Convert.ToInt32 throws on a baud string that is not a number, so the port is never
            // opened.
            _serialPort.BaudRate =Convert.ToInt32(Ba);
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DtrEnable = true;
            _serialPort.RtsEnable = true;
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
            // A reply cut short by closing the last link is not carried onto this one.
            pending = [];
            // Open throws if the named port is absent or already in use, and _continue then stays
            // false.
            _serialPort.Open();

            _continue = true;
        }
        public static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (!_serialPort.IsOpen) return;
            // Reads what has arrived so far and keeps it until a whole reply is in: byte 2 counts
            // the reply's data bytes, and address, function, count and CRC add five.
            int dataLength = _serialPort.BytesToRead;
            byte[] data = new byte[dataLength];
            _serialPort.Read(data, 0, dataLength);
            pending = [.. pending, .. data];
            // The first check keeps pending[2] from being read before three bytes are in. For
            // example, with 9 bytes pending and pending[2] equal to 3, one 8-byte reply is handled
            // and 1 byte waits for the next event.
            while (pending.Length >= 3 && pending.Length >= pending[2] + 5)
            {
                int size = pending[2] + 5;
                ReadSerialData(pending[..size]);
                pending = pending[size..];
            }
        }

        static void ReadSerialData(byte[] respBuffer)
        {
            var readBuffer = respBuffer;
            // Replies are told apart by length and, for eight-byte ones, by byte 1; any other
            // length is ignored.
            if (readBuffer.Length == 8)
            {
                int Code = readBuffer[1];
                if (Code == 4)
                {
                    Saveset.Func = readBuffer[5];
                    
                }
                if (Code == 1)
                {
                    Saveset.HYset = true;
                }
            }
            // A six- or seven-byte reply lets amps resume writing.
            if (readBuffer.Length == 7)
            {
                polling = true;
            }
            if (readBuffer.Length == 6)
            {
                polling = true;
            }
        }

        public static void amps()
        {
            
            // Spins without sleeping while polling is false, and the waits below only pause
            // because WaitToRead is never set.
            while (_continue)
            {
                if (polling){
                    if (Saveset.AmpCB)
                    {
                        byte[] z = { 0x01, 0x04, 0x03, 0x02, 0x00, 0x00, 0x51, 0x8e };
                        _serialPort.Write(z, 0, z.Length);
                        WaitToRead.WaitOne(500);
                    }
                    if (Saveset.Fool != null)
                    {
                        _serialPort.Write(Saveset.Fool, 0, Saveset.Fool.Length);
                        WaitToRead.WaitOne(500);
                    }
               }
            }
            
        }
        public static void CWsend()
        {
            // Runs twice (i is 1, then 2), writing the same frame and waiting 500 ms each time.
            for(int j = 2, i=1;i<=j;i++)
            {
                byte[] z = {0x01, 0x03, 0x01, 0x01, 0x31, 0x88};
                _serialPort.Write(z, 0, z.Length);
                // Keeping the frame in Fool makes amps repeat it on each pass while polling is on.
                Saveset.Fool = z;
                Thread.Sleep(500);
                polling = true;
            }
        }
        /// <summary>
        /// Works like CWsend with a different fixed frame.
        /// </summary>
        public static void CWWsend()
        {
            for(int j = 2, i=1;i<=j;i++)
            {
                byte[] z = {0x01, 0x03, 0x01, 0x11, 0x30, 0x44 };
                _serialPort.Write(z, 0, z.Length);
                Saveset.Fool = z;
                Thread.Sleep(500);
                polling = true;
            }
        }
        /// <summary>
        /// Works like CWsend with a different fixed frame.
        /// </summary>
        public static void STOP()
        {
            for(int j = 2, i=1;i<=j;i++)
            {
                byte[] z = { 0x01, 0x03, 0x01, 0x08, 0xf1, 0x8e };
                _serialPort.Write(z, 0, z.Length);
                Saveset.Fool = z;
                Thread.Sleep(500);
                polling = true;
            }
        }
        /// <summary>
        /// Full2 needs at least four hex digits: for example, "1A2B" gives byte 3 as 0x1A and byte
        /// 4 as 0x2B. The empty catch swallows any failure, such as a short string, a non-hex
        /// string or a write timeout.
        /// </summary>
        public static void Freq(string Full2)
        {
            try
            {

                string hex1 = "0x" + Full2.Substring(0, 2);
                int val1 = Convert.ToInt32(hex1, 16);
                string hex2 = "0x" + Full2.Substring(2, 2);
                int val2 = Convert.ToInt32(hex2, 16);

                int[] Frame = new int[7];
                Frame[0] = 0x01;
                Frame[1] = 0x05;
                Frame[2] = 0x02;
                Frame[3] = val1;
                Frame[4] = val2;
                int xdat = 0xFFFF;
                // Frame.Length - 2 is 5, so the CRC covers bytes 0 to 4. It starts at 0xFFFF and,
                // on each bit, shifts right, XORing in 0xA001 when the bit shifted out was 1.
                for (int i = 0; i < Frame.Length - 2; i++)
                {
                    xdat ^= Frame[i];
                    for (int j = 0; j < 8; j++)
                    {
                        int xdat1 = xdat & 0x01;
                        xdat >>= 1;
                        xdat &= 0x7fff;
                        if (xdat1 == 1)
                            xdat ^= 0xa001;
                    }
                }
                int xdat_L = xdat & 0xff;
                int xdat_H = (xdat >> 8) & 0xff;

                byte[] Frame_bytes = new byte[7];
                // Copies indices 0 to 5; index 5 is still zero here and is then overwritten by the
                // CRC low byte.
                for (int i = 0; i <= Frame.Length - 2; i++)
                {
                    Frame_bytes[i] = (byte)Frame[i];
                }
                byte xdat_b;
                xdat_b = (byte)xdat_L;
                // The CRC goes low byte first at index 5, then high byte at index 6.
                Frame_bytes[Frame.Length - 2] = xdat_b;
                xdat_b = (byte)xdat_H;
                Frame_bytes[Frame.Length - 1] = xdat_b;

                _serialPort.Write(Frame_bytes, 0, Frame_bytes.Length);
                if (firstSpeed)
                {
                    // Only the first speed frame after Main or close starts the polling thread,
                    // followed by a 500 ms pause.
                    startt();
                    Thread.Sleep(500);
                    firstSpeed = false;
                }
            
                }
                catch (Exception)
                {
                }
        }
        public static void connectest()
        {
            // Writes the test frame without waiting; any reply arrives through
            // DataReceivedHandler.
            byte[] ctest = { 0x01, 0x01, 0x03, 0x8e, 0x00, 0x00, 0x5c, 0x65 };
            _serialPort.Write(ctest, 0, ctest.Length);
        }
        public static void xontinue()
        {
            // amps keeps looping without writing until polling is set again or close ends it.
            polling = false;
        }
        public static void close()
        {
            // Ends the polling loop first, so it never writes to a closed port; the first speed
            // frame on the next link starts it again.
            _continue = false;
            // The null check lets close run when no speed frame ever started the thread.
            _pollThread?.Join();
            firstSpeed = true;
            _serialPort.Close();
        }
        public static void startt()
        {
            // As a background thread it does not keep the process alive, and its reference is
            // stored so close can join it.
            Thread t = new Thread(new ThreadStart(amps));
            t.IsBackground = true;
            t.Start();
            _pollThread = t;
           
        }
    }
}
