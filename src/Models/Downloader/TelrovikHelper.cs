/*
 * Sends one request and reads one reply, opening the port at 19200 baud, 8 data bits, no parity
 * and one stop bit only if it is closed, and leaving it open for the next call. Bytes before a
 * 0x56 are skipped; the next four are stored and bytes 3 and 4 give the payload length, low byte
 * first. Payload and CRC follow, and the call returns null once the CRC matches or a message on
 * any failure.
 */
using System;
using System.IO.Ports;

namespace Telrovik.Models.Downloader
{
    class TelrovikHelper
    {
        public static string SendReceive(SerialPort sp, byte[] buf, int length, byte[] rbuf)
        {
            try
            {
                if (!sp.IsOpen)
                {
                    sp.BaudRate = 19200;
                    sp.StopBits = StopBits.One;
                    sp.Parity = Parity.None;
                    sp.DataBits = 8;
                    sp.ReadTimeout = 3000;
                    sp.WriteTimeout = 3000;
                    System.Threading.Thread.Sleep(100);
                    sp.Open();
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                }
                sp.Write(buf, 0, length);
            }
            catch
            {
                return "Ошибка открытия COM порта";
            }

            byte b;
            byte stage = 0;
            byte fin = 0;
            int length_pk = 0;


            while (fin == 0)
            {
                try
                {
                    // A read that times out after 3000 ms throws, and the exception's message is
                    // returned with the port left open.
                    b = (byte)sp.ReadByte();// прочитать байт



                    switch (stage)
                    {
                        case 0:
                            if (b == 86)
                            {
                                rbuf[stage] = b;
                                stage++;
                            }
                            break;
                        case 1:
                            rbuf[stage] = b;
                            stage++;
                            break;
                        case 2:
                            rbuf[stage] = b;
                            stage++;
                            break;
                        case 3:
                            rbuf[stage] = b;
                            stage++;
                            break;
                        case 4:
                            rbuf[stage] = b;
                            stage++;
                            length_pk = (b << 8) | rbuf[3];
                            break;

                        default:
                            // Stage counts stored bytes, so at length + 6 the CRC low byte already
                            // sits in rbuf[length + 5] and b is the high byte; for length 1 bytes
                            // 0 to 6 are stored and Updcrc gets start 1 and count 5.
                            if (stage == (length_pk + 6))
                            {


                                if (((b << 8) | rbuf[stage - 1]) == CRC16.Updcrc(rbuf, 1, length_pk + 4)) fin = 1;//проверка crc
                                else
                                {
                                    // Only a CRC mismatch closes the port here.
                                    sp.Close();
                                    return "Ошибка контрольной суммы";
                                }
                            }
                            else
                            {
                                rbuf[stage] = b;
                                stage++;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
            return null;
        }
    }
}
