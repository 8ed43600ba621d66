/*
 * Builds and exchanges framed packets on a serial port that it sets to 4800 baud, 7 data bits,
 * even parity and two stop bits. MakeAztPacket writes a request into a caller's buffer and returns
 * its length, which SendReceive then writes before reading one reply. The reply is either a data
 * frame checked against an XOR checksum or a single acknowledge byte. SendReceive opens the port
 * itself, so the port must be closed when it is called.
 */
using System.IO.Ports;

namespace Telrovik.Models.Downloader
{
    class AztHelperDwld
    {
        /// <summary>
        /// Returns null on success or an error message; ack is set only for a 6 after 0x7F, and a
        /// first byte other than 0x7F returns null with r_length 0 and ack false.
        /// </summary>
        public static string SendReceive(SerialPort sp, byte[] request, int length, byte[] response, out int r_length, out bool ack)
        {
            r_length = 0;
            ack = false;




            try
            {
                sp.BaudRate = 4800;
                sp.StopBits = StopBits.Two;
                sp.Parity = Parity.Even;
                sp.DataBits = 7;
                sp.ReadTimeout = 500;
                sp.Open();
                sp.Write(request, 0, length);
            }
            catch
            {
                return "Ошибка открытия COM порта";
            }

            try
            {
                sp.Read(response, 0, 1);
                if (response[0] == 0x7f)
                {
                    byte d = 0; byte co = 0; byte f = 0;
                    sp.Read(response, 0, 1);
                    if (response[0] == 2)
                    {
                        // Each pass reads a value and its complement, but d advances by one, so
                        // the next value overwrites the complement and response[0..d-1] keeps only
                        // values; r_length includes the final 0x03.
                        while (f == 0)
                        {
                            sp.Read(response, d, 1);
                            sp.Read(response, d + 1, 1);

                            if (response[d] == 3 && response[d + 1] == 3)
                            {
                                f = 1;
                            }

                            co ^= response[d];
                            d++;
                        }

                        sp.Read(response, d, 1);
                        co |= 0x40;
                        if (response[d] == co)
                        {
                            r_length = d;
                        }
                        else
                        {
                            sp.Close();
                            return "Ошибка контрольной суммы";
                        }
                    }
                    else
                    {
                        sp.Close();
                        if (response[0] == 6)
                        {
                            ack = true;
                            return null;
                        }
                        else
                        {
                            return "Команда не принята";
                        }
                    }
                }
            }
            catch
            {
                sp.Close();
                return "Нет ответа от устройства";
            }

            sp.Close();
            return null;
        }

        public static int MakeAztPacket(byte[] sbuf, int azt_adr, byte[] buf, int len)
        {
            byte l_cs = 0;

            int l_wr = 0;
            sbuf[l_wr++] = 0x7F;
            // The address is split by 15: 17 gives this byte 1 + 6 = 7, then 0x22 and its
            // complement 0xDD, while 5 gives 2, then 0x25 and 0xDA.
            int baddr = azt_adr / 15;
            sbuf[l_wr++] = (byte)((baddr == 0) ? 2 : baddr + 6);
            azt_adr = azt_adr % 15;
            sbuf[l_wr++] = (byte)(0x20 | azt_adr);
            sbuf[l_wr++] = (byte)(~(0x20 | azt_adr));
            l_cs ^= (byte)(0x20 | azt_adr);


            int i = 0;
            // Only the plain payload byte enters the checksum, and sbuf needs 2 * len + 7 bytes,
            // so len 9 gives 25.
            while (len > 0)
            {
                sbuf[l_wr++] = buf[i];
                sbuf[l_wr++] = (byte)(~buf[i]);
                l_cs ^= buf[i++];
                len--;
            }
            l_cs ^= 0x03;
            l_cs |= 0x40;

            sbuf[l_wr++] = 0x03;
            sbuf[l_wr++] = 0x03;
            sbuf[l_wr++] = l_cs;

            return l_wr;
        }




    }
}
