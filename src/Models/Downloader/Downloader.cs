/*
 * Loads a firmware image from a file and sends it to a device over a serial port on a background
 * thread that the constructor starts. The thread sends one command in the framing chosen by
 * ProtType, waits four seconds, then uses TelrovikHelper frames at address 1 to read hardware
 * information, write the image in 512-byte blocks, check each block and send a closing command.
 * Callers poll State, Error, ProcessState and the info fields through the Get methods while it
 * runs.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Telrovik.Models.Downloader
{


    class Downloader
    {

        readonly string Com;
        readonly string Path;
        readonly object Locker;
        readonly Thread T;
        string Error;
        readonly int fSize;
        int Adr;

        readonly PROT_TYPE ProtType;

        /// <summary>
        /// The image must fit in 0x20000 bytes; bytes past the file length stay zero and pad the
        /// last 512-byte block.
        /// </summary>
        readonly byte[] fBuffer = new byte[0x20000];
        readonly byte[] password;
        byte HVers = 0;


        byte MCType = 0;
        ushort MCID = 0;

        bool fInfo = false;
        DOWNLOADER_STATE State = DOWNLOADER_STATE.IDLE;
        int ProcessState = 0;

        /// <summary>
        /// File errors are thrown from here before the thread exists; after that, failures show
        /// only as State ERROR with a message in Error.
        /// </summary>
        public Downloader(string _Com, int _Adr, string _Path, PROT_TYPE _ProtType, byte[] pass)
        {
            //Значения свойств
            Com = _Com;
            Path = _Path;
            Adr = _Adr;
            ProtType = _ProtType;
            Locker = new object();
            password = pass;
            using FileStream f_read = new FileStream(Path, FileMode.Open);
            f_read.Read(fBuffer, 0, (int)f_read.Length);
            fSize = (int)f_read.Length;
            f_read.Close();
            T = new Thread(ProcessDownload) { IsBackground = true };
            T.Start();

        }

        public DOWNLOADER_STATE GetStatus()
        {
            lock (Locker)
            {
                return State;
            }
        }

        public string GetError()
        {
            lock (Locker)
            {
                return Error;
            }
        }

        /// <summary>
        /// Percent of blocks done in the current phase; it is not reset between writing and
        /// checking, so it reads 100 until the first checked block completes.
        /// </summary>
        public int GetProcess()
        {
            return ProcessState;
        }

        /// <summary>
        /// Returns false, with zeros in the outputs, until the hardware information reply has been
        /// parsed.
        /// </summary>
        public bool GetInfo(out int id, out int hver, out int type)
        {
            id = MCID;
            hver = HVers;
            type = MCType;
            return fInfo;
        }

        private void ProcessDownload()
        {

            // One port object serves every exchange: the AZT helper opens and closes it per call,
            // while TelrovikHelper opens it with its own settings only when closed and leaves it
            // open.
            SerialPort sp = new SerialPort { PortName = Com };






            byte[] txBuf = new byte[100];
            byte[] rxBuf = new byte[100];
            byte[] txB = new byte[1000];
            byte[] rxB = new byte[1000];

            int count = (fSize + 511) / 512;
            int ind = 0;
            string resS;
            int e;

            if (ProtType == PROT_TYPE.PROT_AZT)
            {
                byte[] pass_pkt = new byte[9];
                pass_pkt[0] = (byte)'O';
                pass_pkt[1] = (byte)'Q';
                pass_pkt[2] = (byte)'Q';
                // The password needs at least six bytes; the reply and any error of this exchange
                // are discarded and the sequence goes on.
                Array.Copy(password, 0, pass_pkt, 3, 6);
                int wr = AztHelperDwld.MakeAztPacket(txBuf, Adr, pass_pkt, 9);
                AztHelperDwld.SendReceive(sp, txBuf, wr, rxBuf, out _, out _);
            }
            else
            {
                txBuf[0] = 0x10;
                txBuf[1] = 0x02;
                txBuf[2] = (byte)(Adr + 0x30);
                txBuf[3] = 0xfe;
                e = SankiHelper.SankiCalcCrc(txBuf, 0x02, 0x02);
                // A CRC of 0x210 or 0x310 would put 0x10 then 0x02 or 0x03 into the frame, the
                // pairs that open and close it, so it is complemented; 0x210 becomes the bytes
                // 0xEF, 0xFD.
                if (e == 0x210) e = ~e;
                if (e == 0x310) e = ~e;
                txBuf[4] = (byte)(e & 0xff);
                txBuf[5] = (byte)((e >> 8) & 0xff);
                txBuf[6] = 0x10;
                txBuf[7] = 0x03;
                SankiHelper.SankiSendReceive(sp, txBuf, 8);
            }
            Thread.Sleep(4000);




            // Frames start with 0x56, then address and payload length low byte first, the payload,
            // and a CRC low byte first; the address is forced to 1 and the one-byte payload here
            // is 0x04.
            Adr = 1;
            txB[0] = 0x56;
            txB[1] = (byte)(Adr & 0xff);
            txB[2] = (byte)((Adr >> 8) & 0xff);
            txB[3] = 0x01;
            txB[4] = 0x00;
            txB[5] = 0x04;
            e = CRC16.Updcrc(txB, 1, 5);
            txB[6] = (byte)(e & 0xff);
            txB[7] = (byte)((e >> 8) & 0xff);
            resS = TelrovikHelper.SendReceive(sp, txB, 8, rxB);
            if (string.IsNullOrEmpty(resS))
            {
                // A first payload byte of 3 accepts the reply; the ID is little-endian, so 0x34 in
                // byte 8 and 0x12 in byte 9 give 0x1234.
                if (rxB[5] == 3)
                {
                    HVers = rxB[6];
                    MCType = rxB[7];
                    MCID = (ushort)((rxB[9] << 8) | rxB[8]);
                    fInfo = true;
                }
                else
                {
                    sp.Close();
                    sp.Dispose();
                    Error = "Ошибка запроса номера аппаратной версии";
                    State = DOWNLOADER_STATE.ERROR;
                    return;
                }
            }
            else
            {
                sp.Close();
                sp.Dispose();
                Error = resS;
                State = DOWNLOADER_STATE.ERROR;
                return;
            }

            Error = null;
            State = DOWNLOADER_STATE.WRITE;

            // Each block frame has payload length 0x0203 (515): 0x02, 0x01, the block index low
            // byte first and 512 image bytes, so Updcrc gets 519 and the frame is 522 bytes.
            while (ind < count)
            {
                int ac = 0;
                txB[ac++] = 0x56;
                txB[ac++] = (byte)(Adr & 0xff);
                txB[ac++] = (byte)((Adr >> 8) & 0xff);
                txB[ac++] = 0x03;
                txB[ac++] = 0x02;
                txB[ac++] = 0x01;
                txB[ac++] = (byte)(ind & 0xff);
                txB[ac++] = (byte)((ind >> 8) & 0xff);
                for (int i = 0; i < 512; i++)
                {
                    txB[ac++] = fBuffer[i + (ind * 512)];
                }
                e = CRC16.Updcrc(txB, 1, 519);
                txB[ac++] = (byte)(e & 0xff);
                txB[ac++] = (byte)((e >> 8) & 0xff);
                // Cleared before each exchange so a value left by the previous reply is not
                // carried into the check.
                rxB[5] = 0;
                resS = TelrovikHelper.SendReceive(sp, txB, ac, rxB);
                // A block fails on an error string or a first reply byte other than 0x01; the port
                // is closed here, which the return after the loop relies on.
                if (!(string.IsNullOrEmpty(resS) && rxB[5] == 0x01))
                {
                    lock (Locker)
                    {
                        Error = string.IsNullOrEmpty(resS) ? "Ошибка записи блока" : resS;
                        State = DOWNLOADER_STATE.ERROR;
                        sp.Close();
                        sp.Dispose();
                    }
                    break;
                }
                ind++;
                ProcessState = ((ind * 100) / count);
            }

            if (!string.IsNullOrEmpty(Error)) return;

            Error = null;
            count = (fSize + 511) / 512;
            State = DOWNLOADER_STATE.VERIFY;
            ind = 0;
            // Sends each block again with 0x02 in place of 0x01 and applies the same reply test;
            // every failure, transport errors included, gets the same verification message.
            while (ind < count)
            {
                int ac = 0;
                txB[ac++] = 0x56;
                txB[ac++] = (byte)(Adr & 0xff);
                txB[ac++] = (byte)((Adr >> 8) & 0xff);
                txB[ac++] = 0x03;
                txB[ac++] = 0x02;
                txB[ac++] = 0x02;
                txB[ac++] = (byte)(ind & 0xff);
                txB[ac++] = (byte)((ind >> 8) & 0xff);
                for (int i = 0; i < 512; i++)
                {
                    txB[ac++] = fBuffer[i + (ind * 512)];
                }

                e = CRC16.Updcrc(txB, 1, 519);
                txB[ac++] = (byte)(e & 0xff);
                txB[ac++] = (byte)((e >> 8) & 0xff);
                rxB[5] = 0;

                resS = TelrovikHelper.SendReceive(sp, txB, ac, rxB);
                if (!(string.IsNullOrEmpty(resS) && rxB[5] == 0x01))
                {
                    lock (Locker)
                    {
                        Error = "Ошибка верификации блока";
                        State = DOWNLOADER_STATE.ERROR;
                    }
                    break;
                }
                ind++;
                ProcessState = ((ind * 100) / count);
            }

            if (!string.IsNullOrEmpty(Error))
            {
                sp.Close();
                sp.Dispose();
                return;
            }

            // The closing command has the one-byte payload 0x03; success depends only on the
            // exchange returning no error, not on the reply content.
            txB[0] = 0x56;
            txB[1] = (byte)(Adr & 0xff);
            txB[2] = (byte)((Adr >> 8) & 0xff);
            txB[3] = 0x01;
            txB[4] = 0x00;
            txB[5] = 0x03;
            e = CRC16.Updcrc(txB, 1, 5);
            txB[6] = (byte)(e & 0xff);
            txB[7] = (byte)((e >> 8) & 0xff);
            resS = TelrovikHelper.SendReceive(sp, txB, 8, rxB);
            sp.Close();
            sp.Dispose();
            if (string.IsNullOrEmpty(resS))
            {
                lock (Locker)
                {
                    State = DOWNLOADER_STATE.SUCCESS;
                }
            }
            else
            {
                lock (Locker)
                {
                    Error = resS;
                    State = DOWNLOADER_STATE.ERROR;
                }
            }

        }
    }
}
