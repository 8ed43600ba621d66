using System;
using System.IO.Ports;
using System.Threading;

namespace Telrovik.Models.Pump
{
    /// <summary>
    /// Driver for pump controllers on one serial line; every request is built into the shared sbuf
    /// and every reply is read into the shared rbuf, so calls on one instance must not overlap.
    /// </summary>
    public class AztAsync : IDisposable
    {
        /// <summary>
        /// The port is opened in the constructor and stays open until Dispose.
        /// </summary>
        private readonly SerialPort p;

        /// <summary>
        /// Digit counts of dose, money and price fields in a completed-fill reply; they set the
        /// offsets used by FullTransactionReq.
        /// </summary>
        private int dose_size;
        private int money_size;
        private int price_size;

        /// <summary>
        /// Both buffers hold 100 bytes; a reply whose data runs past that before the 0x03 0x03 end
        /// mark throws IndexOutOfRangeException.
        /// </summary>
        private readonly byte[] sbuf = new byte[100];
        private readonly byte[] rbuf = new byte[100];

        public class AztTransactionInfo
        {
            public int Volume;
            public int Amount;
            public int Price;
        }

        public class AztEvent
        {
            public int Quantity { get; set; }
            public int Number { get; set; }
            public DateTime Date { get; set; }
            public AztEventTypes EventType { get; set; }
            public int ParameterNumber { get; set; }
            public decimal AlteredValue { get; set; }
            public decimal PreviousValue { get; set; }
            public int ChannelNumber { get; set; }
            public DateTime PreviousDate { get; set; }
            public DateTime AlteredDate { get; set; }
            public int ErrorCode { get; set; }
            public int Volume { get; set; }
        }

        public enum AztEventTypes
        {
            ET_CHANGED_PARAMETER_VALUE = 0,
            ET_CHANGED_ADJUSTMENT_RATIO = 1,
            ET_CHANGED_DATETIME = 2,
            ET_OCCURRED_ERROR = 3,
            ET_OCCURRED_FATAL_ERROR = 4,
            ET_RESETTED_ERROR = 5,
            ET_OVERFLOW = 6,
            ET_UNEXPECTED_ISSUE_START = 7,
            ET_UNEXPECTED_ISSUE_CONFIRM = 8
        }

        /// <summary>
        /// Opens the port at 4800 baud, 7 data bits, even parity, two stop bits, with a 1 s read
        /// timeout, so a silent device surfaces as a TimeoutException from ReadByte.
        /// </summary>
        public AztAsync(string comPort, string displayType = "")
        {
            p = new SerialPort(comPort)
            {
                BaudRate = 4800,
                DataBits = 7,
                StopBits = StopBits.Two,
                Parity = Parity.Even,
                ReadTimeout = 1000
            };

            if (!p.IsOpen)
                p.Open();

            // The display type letter is matched case-insensitively; any unknown or empty value
            // falls to the default sizes 5/7/4.
            switch (displayType.ToLower())
            {
                case "c": // Значения на дисплее: доза 999999.9л; сумма 99999.99р; цена 99.99р/л, 
                case "d":
                case "e":
                case "a":
                    dose_size = 6;
                    money_size = 6;
                    price_size = 4;
                    break;
                case "f": // Значения на дисплее: доза 999999.9л; сумма 999999.99р; цена 999999.99р/л, 
                case "g":
                case "b":
                    dose_size = 6;
                    money_size = 8;
                    price_size = 6;
                    break;
                default: // Значения на дисплее: доза 99999.9л; сумма 9999999р; цена 9999р/л, 
                    dose_size = 5;
                    money_size = 7;
                    price_size = 4;
                    break;
            }
        }

        /// <summary>
        /// Overrides the sizes chosen from the display type; takes effect on the next
        /// FullTransactionReq.
        /// </summary>
        public void SetValuesSize(int dose, int amount, int price)
        {
            dose_size = dose;
            money_size = amount;
            price_size = price;
        }

        // Пытается прочесть указанное событие из памяти ТРК,
        // возвращаемое событие всегда имеет тип AztEvent
        // В случае неудачи возбуждает исключение...
        public AztEvent GetEvent(int address, int index = 0)
        {
            // Request is the '^' code plus a three-digit event index, 4 data bytes in total.
            var buf = new byte[10];
            buf[0] = (byte)AztCommands.GET_LOG_ITEM;		// event journal command
            AztHelper.Int2Ascii(buf, 1, index, 3);

            var len = MakeAztPacket(address, buf, 4);
            if (SendReceive(len, out len))
            {
                // A one-byte reply is a bare control code from a device other than the controller,
                // not event data.
                if (len > 1)
                {
                    var ev = new AztEvent();

                    var ptr = 0;
                    // Number is one-based while the index sent to the device is zero-based.
                    ev.Number = index + 1;
                    // Reply layout: 4-digit count, then YYMMDDhhmmss stamp, then a one-digit type,
                    // then fields that depend on the type.
                    ev.Quantity = (int)AztHelper.AztParse(rbuf, ptr, 4);
                    ptr += 4;
                    // Two-digit year, so 24 becomes 2024; an out-of-range month or day makes the
                    // DateTime constructor throw.
                    var year = (int)AztHelper.AztParse(rbuf, ptr, 2) + 2000;
                    ptr += 2;
                    var mon = (int)AztHelper.AztParse(rbuf, ptr, 2);
                    ptr += 2;
                    var day = (int)AztHelper.AztParse(rbuf, ptr, 2);
                    ptr += 2;
                    var hour = (int)AztHelper.AztParse(rbuf, ptr, 2);
                    ptr += 2;
                    var min = (int)AztHelper.AztParse(rbuf, ptr, 2);
                    ptr += 2;
                    var sec = (int)AztHelper.AztParse(rbuf, ptr, 2);
                    ptr += 2;
                    ev.Date = new DateTime(year, mon, day, hour, min, sec);
                    var eventType = (int)AztHelper.AztParse(rbuf, ptr, 1);
                    ptr++;

                    // Unknown type codes throw instead of being cast, since the remaining layout
                    // would be unknown.
                    if (!Enum.IsDefined(typeof(AztEventTypes), eventType))
                        throw new Exception($"Получен неизвестный код события: {eventType}");

                    ev.EventType = (AztEventTypes)eventType;
                    switch (ev.EventType)
                    {
                        case AztEventTypes.ET_CHANGED_PARAMETER_VALUE: // параметры
                            ev.ParameterNumber = (int)AztHelper.AztParse(rbuf, ptr, 3);
                            ptr += 3;
                            // Parameter values come as 10 raw digits and are stored as whole
                            // numbers.
                            ev.PreviousValue = (int)AztHelper.AztParse(rbuf, ptr, 10);
                            ptr += 10;
                            ev.AlteredValue = (int)AztHelper.AztParse(rbuf, ptr, 10);
                            break;

                        case AztEventTypes.ET_CHANGED_ADJUSTMENT_RATIO: // калибровка
                            ev.ChannelNumber = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            // Ratios carry six implied decimal places, so digits 0001234567 give
                            // 1.234567.
                            ev.PreviousValue = AztHelper.AztParse(rbuf, ptr, 10) / 1000000M;
                            ptr += 10;
                            ev.AlteredValue = AztHelper.AztParse(rbuf, ptr, 10) / 1000000M;
                            break;

                        case AztEventTypes.ET_CHANGED_DATETIME: // часы
                            year = (int)AztHelper.AztParse(rbuf, ptr, 2) + 2000;
                            ptr += 2;
                            mon = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            day = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            hour = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            min = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            sec = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            ev.PreviousDate = new DateTime(year, mon, day, hour, min, sec);
                            year = (int)AztHelper.AztParse(rbuf, ptr, 2) + 2000;
                            ptr += 2;
                            mon = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            day = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            hour = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            min = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            sec = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ev.AlteredDate = new DateTime(year, mon, day, hour, min, sec);
                            break;

                        case AztEventTypes.ET_OCCURRED_ERROR: // error has occurred
                        case AztEventTypes.ET_OCCURRED_FATAL_ERROR: // fatal error has occurred
                        case AztEventTypes.ET_RESETTED_ERROR: // error has reset
                            ev.ChannelNumber = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            ev.ErrorCode = (int)AztHelper.AztParse(rbuf, ptr, 3);
                            break;

                        case AztEventTypes.ET_UNEXPECTED_ISSUE_START:
                            ev.ChannelNumber = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            break;

                        case AztEventTypes.ET_OVERFLOW:
                        case AztEventTypes.ET_UNEXPECTED_ISSUE_CONFIRM:
                            ev.ChannelNumber = (int)AztHelper.AztParse(rbuf, ptr, 2);
                            ptr += 2;
                            ev.Volume = (int)AztHelper.AztParse(rbuf, ptr, 6);
                            break;
                    }

                    return ev;
                }
                // 0x15 and 0x18 are single-byte replies; any other single byte falls through to
                // the no-response exception.
                if (rbuf[0] == 0x15)
                    throw new Exception("Команда не поддерживается");
                if (rbuf[0] == 0x18)
                    throw new Exception("Журнал событий пуст");
            }
            throw new Exception("Нет ответа от запрашиваемого устройства");
        }

        //Пытается прочитать состояние указанного ТРК,
        //в случае неудачи возбуждает исключение
        public AztStatus GetStatus(int address)
        {
            var buf = new byte[10];
            // Status request is the single byte '1'.
            buf[0] = (byte)AztCommands.STATUS_REQUEST;		//status request command

            var len = MakeAztPacket(address, buf, 1);
            if (SendReceive(len, out len))
                if (Enum.IsDefined(typeof(AztStatus), (int)rbuf[0]))
                {
                    // Only replies of 2 or 3 bytes (data plus end mark) are accepted.
                    if (len == 3 || len == 2)
                    {
                        if (len == 3)
                        {
                            // In a 3-byte reply only a leading '4' is valid; a following '1' marks
                            // completion with overflow.
                            if (rbuf[0] == '4' && rbuf[1] == '1')
                                return AztStatus.ISSUE_COMPLITE_OVF;
                            else if (rbuf[0] == '4')
                                return AztStatus.ISSUE_COMPLITE_NORM;
                            else
                                throw new Exception("Статус ТРК " + rbuf[0].ToString("X2") + " не соответсвует протоколу");
                        }
                        else
                            return (AztStatus)rbuf[0];
                    }
                    else
                        throw new Exception("Длина отклика статуса не соответсвует протоколу");
                }
                else
                    throw new Exception("Статус ТРК " + rbuf[0].ToString("X2") + " не соответсвует протоколу");
            throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        //Пытается прочитать параметры завершенной заправки,
        //в случае неудачи возбуждает одноименное исключение
        public AztTransactionInfo FullTransactionReq(int address)
        {
            var buf = new byte[10];
            buf[0] = (byte)AztCommands.FULL_TRANS_REQ; //full transaction request

            var len = MakeAztPacket(address, buf, 1);
            // A one-byte reply is a bare control code, not transaction data.
            if (SendReceive(len, out len) && len > 1)
            {
                var aztr = new AztTransactionInfo();

                // Volume is scaled by 10 before returning; with dose_size 6, digits 001234 give
                // 12340.
                aztr.Volume = (int)AztHelper.AztParse(rbuf, 0, dose_size) * 10;	//We have to make conversion anyway, so we make it first to avoid truncation
                // Money and price follow the dose in the same reply, at offsets dose_size and
                // dose_size + money_size.
                aztr.Amount = (int)AztHelper.AztParse(rbuf, dose_size, money_size);
                aztr.Price = (int)AztHelper.AztParse(rbuf, dose_size + money_size, price_size);

                return aztr;
            }
            throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        //Пытается прочесть накопительный счетчик ТРК
        //в случае неудачи выбрасывает исключение
        public double TotalRequest(int address)
        {
            var buf = new byte[10];
            buf[0] = (byte)AztCommands.TOTAL_REQ;		//query totalizer command

            var len = MakeAztPacket(address, buf, 1);
            // A one-byte reply is a bare control code, not a total.
            if (SendReceive(len, out len) && len > 1)
            {
                // cnt counts the first 0x03 of the end mark as well, so one is subtracted to get
                // the data length.
                len -= 1; //we had some data in sbuf as the start of total response
                // The remaining data is the total followed by its inversion, so half is the total
                // itself: 17 counted bytes give 8 digits.
                len /= 2; //response has forn of <total> + <inverted total>, let's find out how many bytes do we have in reply(not inverted) and ignore inversed version
                // Scaled by 10, so 8 digits 12345678 become 123456780.
                return AztHelper.AztParse(rbuf, 0, len) * 10; // Умножаем на 10 для получения 9-значного значения
            }
            throw new Exception("Нет ответа от запрашиваемого устройства");
        }

        //Пытается прочесть параметр ТРК с номером paramNumber
        //в случае успеха возвращает значение параметра в виде целого
        //в случае неуспеха бросает исключение...
        public int? ReadParamRequest(int address, int paramNumber)
        {
            var buf = new byte[10];
            buf[0] = (byte)AztCommands.READ_PARAM_EXT;//read parameter command
            // Parameter numbers are sent as three digits, so only 0..999 are valid.
            AztHelper.Int2Ascii(buf, 1, paramNumber, 3);

            var len = MakeAztPacket(address, buf, 4);
            if (SendReceive(len, out len))
            {
                //response without sign
                if (len > 1)
                {
                    return (int)AztHelper.AztParse(rbuf, 0, 10);
                }

                //have got NACK - invalid parameter number
                return null;
            }
            throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        //Пытается прочесть уникальный ID чипа ID
        //в случае неуспеха бросает исключение...
        public string GetChipUID(int address)
        {
            var buf = new byte[10];
            buf[0] = (byte)AztCommands.READ_PARAM_EXT;//read parameter command
            // Parameter 998 is read as the chip identifier.
            AztHelper.Int2Ascii(buf, 1, 998, 3);

            var len = MakeAztPacket(address, buf, 4);
            if (SendReceive(len, out len))
            {
                //response without sign
                if (len > 1)
                {
                    var value = "";

                    // The first 24 reply bytes are copied as characters without checking the reply
                    // length.
                    for (int i = 0; i < 24; i++)
                        value += ((char)rbuf[i]).ToString();

                    return value;
                }

                //have got NACK - invalid parameter number
                return null;
            }

            throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        //Пытается записать значение paramValue в параметр ТРК c номером paramNumber
        //с передачей пароля password
        //возвращае true в случае успеха
        //false в случае неуспеха(нет ответа...)
        public bool WriteParamRequest(int address, int paramNumber, int paramValue, byte[] password)
        {
            var buf = new byte[50];
            buf[0] = (byte)AztCommands.WRITE_PARAM_EXT;//write parameter command
            // The password must hold at least 6 bytes; it fills bytes 1..6 of the request,
            // followed by a 3-digit number and a 10-digit value, 20 bytes in all.
            Array.Copy(password, 0, buf, 1, 6);
            AztHelper.Int2Ascii(buf, 7, paramNumber, 3);
            AztHelper.Int2Ascii(buf, 10, paramValue, 10);

            var len = MakeAztPacket(address, buf, 20);
            if (SendReceive(len, out len))
                if (rbuf[0] == 0x06)
                    return true;
            return false;
        }

        //Пытается записать значение totalValue в общий счетчик ТРК
        //возвращает true в случае успеха
        //false в случае неудачи(нет ответа..)
        public bool WriteTotal(int address, int totalValue)
        {
            // 'J' plus 8 digits is exactly 9 bytes, so totals above 99999999 do not fit the field.
            var buf = new byte[9];
            buf[0] = (byte)AztCommands.WRITE_TOTAL;//write total command
            AztHelper.Int2Ascii(buf, 1, totalValue, 8);

            var len = MakeAztPacket(address, buf, 9);
            if (SendReceive(len, out len))
                if (rbuf[0] == 0x06)
                    return true;
            return false;
        }

        //Эта команда не ждет ответа, она используется непосредственно для
        //быстрой записи общих параметров(формат протокола COMMON) одного и того же
        //типа(параметр+пароль)
        //параметры записываются без всякой квитировки
        public void WriteCommonParam(int paramNumber, int paramValue)
        {
            // The bytes are written straight to the port and no reply is read; values are
            // truncated to one byte each.
            MakeCommonAztPacket((byte)paramNumber, (byte)paramValue);
        }

        //Пытается прочесть ID ТРК - COMMON формат
        //возвращает ID ТРК, null в случае неуяеха(нет ответа...)
        public int? ReadID()
        {
            // Sent to the broadcast address 0x02 in COMMON format, so only one pump should be on
            // the line.
            byte check = 0; //общая сумма

            int i = 0; //индекс, по которому пишем данные в sbuf(выходной буфер)
            sbuf[i++] = 0x7F; //маркер начала пакета
            sbuf[i++] = 0x2; //широковещательный адрес
            //байт кода команды
            byte cmdcode = (byte)'W';
            sbuf[i++] = cmdcode;
            sbuf[i++] = (byte)~cmdcode;
            check ^= cmdcode;
            //байт параметра
            byte paramnum = 0x31;
            sbuf[i++] = paramnum;
            sbuf[i++] = (byte)~paramnum;
            check ^= paramnum;
            //пароль
            byte password = (byte)'?';
            sbuf[i++] = password;
            sbuf[i++] = (byte)~password;
            check ^= password;

            // The checksum XORs the raw data bytes with 0x03 and then sets bit 6, matching
            // MakeAztPacket.
            check ^= 0x3;
            check |= 0x40;
            sbuf[i++] = 0x3;
            sbuf[i++] = 0x3;
            sbuf[i++] = check;

            int rl;
            if (SendReceive(i, out rl))
            {
                // A reply of length 1 is a bare control code; otherwise the first 4 digits are the
                // ID.
                if (rl != 1)
                {
                    return (int)AztHelper.AztParse(rbuf, 0, 4);
                }

                //have got NACK - invalid parameter number
                return null;
            }
            else throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        //Получить адрес по ID насоса и индексу насоса(COMMON)
        //возвращает кортеж (a,i)
        //где, a - адрес (null в случае неудачи)
        //i - индекс (null в случае неудачи)
        public (int?, int?) ReadAddressByID(int id, int idx)
        {
            byte[] buf = new byte[10];

            // Data block: 4-digit ID, one index digit and a 3-digit address of 000, which asks for
            // the current address.
            AztHelper.Int2Ascii(buf, 0, id, 4); //ID
            buf[4] = (byte)(idx + 0x30); //idx
            buf[5] = (byte)'0'; //запрашиваемый адрес равен 0
            buf[6] = (byte)'0'; //запрашиваемый адрес равен 0
            buf[7] = (byte)'0'; //запрашиваемый адрес равен 0

            byte check = 0; //общая сумма

            int i = 0; //индекс, по которому пишем данные в sbuf(выходной буфер)
            sbuf[i++] = 0x7F; //маркер начала пакета
            sbuf[i++] = 0x2; //широковещательный адрес
            //байт кода команды
            byte cmdcode = (byte)']';
            sbuf[i++] = cmdcode;
            sbuf[i++] = (byte)~cmdcode;
            check ^= cmdcode;

            var c = 8; //8 байт данных
            int j = 0; //индекс массива
            while (c > 0)
            {
                sbuf[i++] = buf[j];
                sbuf[i++] = (byte)~buf[j];
                check ^= buf[j++];
                c--;
            }

            check ^= 0x3;
            check |= 0x40;
            sbuf[i++] = 0x3;
            sbuf[i++] = 0x3;
            sbuf[i++] = check;

            int rl;
            if (SendReceive(i, out rl))
            {
                if (rl != 1)
                {
                    var addr = (int)AztHelper.AztParse(rbuf, 0, 3);

                    // The index is returned only when the fourth byte is an ASCII digit '0'..'3'.
                    if (rbuf[3] >= 0x30 && rbuf[3] <= 0x33)
                        return (addr, (rbuf[3] - 0x30));
                    else
                        return (addr, null);
                }

                //have got NACK - invalid parameter number
                return (null, null);
            }
            else throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }
        //Записать адрес АЗ, имея ID+idx+режим опроса насоса(COMMON)
        //mode - 001 или 002 - положительная/отрицательная логика опроса
        //адрес АЗ == [1..255]
        public bool WriteAddressByID(int id, int idx, int address, int mode)
        {
            byte[] buf = new byte[10];

            // Data block: 4-digit ID, index digit, 3-digit address, then a mode digit, 9 bytes in
            // all.
            AztHelper.Int2Ascii(buf, 0, id, 4); //ID
            buf[4] = (byte)(0x30 + idx); //idx
            AztHelper.Int2Ascii(buf, 5, address, 3); //адрес
            buf[8] = (byte)(0x30 + mode); //1 или 2 - mode

            byte check = 0; //общая сумма

            int i = 0; //индекс, по которому пишем данные в sbuf(выходной буфер)
            sbuf[i++] = 0x7F; //маркер начала пакета
            sbuf[i++] = 0x2; //широковещательный адрес
            //байт кода команды
            byte cmdcode = (byte)AztCommands.WRITE_DEVICE_ADDR;
            sbuf[i++] = cmdcode;
            sbuf[i++] = (byte)~cmdcode;
            check ^= cmdcode;

            var c = 9; //9 байт данных
            int j = 0; //индекс массива
            while (c > 0)
            {
                sbuf[i++] = buf[j];
                sbuf[i++] = (byte)~buf[j];
                check ^= buf[j++];
                c--;
            }

            check ^= 0x3;
            check |= 0x40;
            sbuf[i++] = 0x3;
            sbuf[i++] = 0x3;
            sbuf[i++] = check;

            int rl;
            if (SendReceive(i, out rl))
            {
                if (rbuf[0] == 0x06)
                    return true;
                else
                    return false;
            }
            else throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        public int? ReadDose(int address)
        {
            byte[] buf = new byte[10];
            buf[0] = (byte)AztCommands.READ_DOSE; //команда Х

            var len = MakeAztPacket(address, buf, 1);
            if (SendReceive(len, out len))
            {
                // A one-byte reply is a bare control code and gives no dose; otherwise the first
                // 6 reply digits are returned as is.
                if (len == 1)
                    return null;
                return (int)AztHelper.AztParse(rbuf, 0, 6);
            }
            else throw new Exception("Нет ответа от запрашиваемого устрйоства");
        }

        public bool SetPrice(int address, int price)
        {
            byte[] buf = new byte[10];
            buf[0] = (byte)AztCommands.SET_PRICE; //команда Q
            // The price is sent as 4 digits; larger values give non-digit bytes from Int2Ascii.
            AztHelper.Int2Ascii(buf, 1, price, 4); //price

            var len = MakeAztPacket(address, buf, 5);
            if (SendReceive(len, out len))
            {
                if (rbuf[0] == 0x06)
                    return true;
            }
            return false;
        }

        public bool SetMoney(int address, int money)
        {
            byte[] buf = new byte[10];
            buf[0] = (byte)AztCommands.SET_MONEY; //команда S
            // The money preset is sent as 6 digits.
            AztHelper.Int2Ascii(buf, 1, money, 6); //money

            var len = MakeAztPacket(address, buf, 7);
            if (SendReceive(len, out len))
            {
                if (rbuf[0] == 0x06)
                    return true;
            }
            return false;
        }

        public bool SetVolume(int address, int volume)
        {
            byte[] buf = new byte[10];
            buf[0] = (byte)AztCommands.SET_VOLUME; //команда T
            // The volume is divided by 10 before sending, the inverse of the x10 in
            // FullTransactionReq: 12340 is sent as 01234.
            AztHelper.Int2Ascii(buf, 1, volume / 10, 5); //volume

            var len = MakeAztPacket(address, buf, 6);
            if (SendReceive(len, out len))
            {
                if (rbuf[0] == 0x06)
                    return true;
            }
            return false;
        }

        //Пытается отправить ТРК команду "Санкционирование",
        //возвращает true в случае успеха false в случае неуспеха
        public bool Sanction(int address)
        {
            return SendCmd(address, AztCommands.SANCTION);
        }
        //Пытается отправить ТРК команду "Сброс",
        //возвращает true в случае успеха false в случае неуспеха
        public bool Reset(int address)
        {
            return SendCmd(address, AztCommands.RESET);
        }
        //Пытается отправить ТРК команду "Подтвердить",
        //возвращает true в случае успеха false в случае неуспеха
        public bool Confirm(int address)
        {
            return SendCmd(address, AztCommands.CONFIRM);
        }
        //Пытается отправить ТРК команду "Отозвать",
        //возвращает true в случае успеха false в случае неуспеха
        public bool Leaving(int address)
        {
            return SendCmd(address, AztCommands.LEAVING);
        }
        //Пытается отправить ТРК команду "Старт",
        //возвращает true в случае успеха false в случае неуспеха
        public bool Start(int address)
        {
            return SendCmd(address, AztCommands.START);
        }

        // Отправляет к ТРК command, отбирая код команды, и проверяет
        // на ответ ACK. Возвращает true в случае успеха. false в
        // случае неуспеха.
        private bool SendCmd(int address, AztCommands cmd)
        {
            // Every control command is the command code as a single data byte.
            var buf = new byte[5];
            buf[0] = (byte)cmd;

            var len = MakeAztPacket(address, buf, 1);
            if (SendReceive(len, out len))
                if (rbuf[0] == 0x06)
                    return true;
            return false;
        }

        // Формирует пакет запроса AZT2 Protocol
        private int MakeAztPacket(int address, byte[] buf, int len)
        {
            byte check = 0;

            /*
            +++++++++++++++++++++++++++++++++++
            PREAMBLE
            +++++++++++++++++++++++++++++++++++
            */
            int sbufptr = 0;
            sbuf[sbufptr++] = 0x7F;													// AZT2 protocol preamble code 7Fh (127)
            // Addresses are grouped 15 per bus: 1..15 use broadcast byte 0x02, 16..30 use 7,
            // 31..45 use 8. Address 0 or less gives a negative baddr.
            int baddr = (address - 1) / 15;
            sbuf[sbufptr++] = (byte)(baddr == 0 ? 0x02 : (baddr + 6));  // Broadcast on bus we have choosen or broadcast address

            // The address within the bus is 1..15, sent as 0x20 OR'd with it, followed by its
            // inversion; 17 becomes 2, sent as 0x22.
            address = (address - 1) % 15; // already on bus, extract address
            address++;
            sbuf[sbufptr++] = (byte)(0x20 | address);
            sbuf[sbufptr++] = (byte)~(0x20 | address);
            check ^= (byte)(0x20 | address);

            int bufptr = 0;
            // Each data byte is followed by its bitwise inversion, and only the uninverted bytes
            // are XORed into the checksum.
            while (len > 0) // data bytes, each followed by its inversion
            {
                sbuf[sbufptr++] = buf[bufptr];
                sbuf[sbufptr++] = (byte)~buf[bufptr];
                check ^= buf[bufptr++];
                len--;
            }

            // The end mark 0x03 0x03 follows, and the checksum counts one 0x03 and has bit 6 set.
            check ^= 0x3;
            check |= 0x40;
            sbuf[sbufptr++] = 0x3;
            sbuf[sbufptr++] = 0x3;
            sbuf[sbufptr++] = check;

            return sbufptr;
        }

        //Формирует COMMON-пакет запроса AZT2 Protocol
        private void MakeCommonAztPacket(byte param, byte val)
        {
            byte check = 0;

            /*
            +++++++++++++++++++++++++++++++++++
            PREAMBLE
            +++++++++++++++++++++++++++++++++++
            */
            int sbufptr = 0;
            sbuf[sbufptr++] = 0x7F;		// AZT2 protocol preamble code 7Fh (127)
            sbuf[sbufptr++] = 0x2;		// Broadcast address (Common Protocol)

            // Идентификатор команды
            byte cmd = 0x57;
            sbuf[sbufptr++] = cmd;
            sbuf[sbufptr++] = (byte)~cmd;
            check ^= cmd;

            // параметр
            sbuf[sbufptr++] = param;
            sbuf[sbufptr++] = (byte)~param;
            check ^= param;

            // значение
            sbuf[sbufptr++] = val;
            sbuf[sbufptr++] = (byte)~val;
            check ^= val;

            check ^= 0x3;
            check |= 0x40;
            sbuf[sbufptr++] = 0x3;
            sbuf[sbufptr++] = 0x3;
            sbuf[sbufptr++] = check;

            p.Write(sbuf, 0, sbufptr);
        }


        //Посылает ТРК сообщение и ждет ответ
        private bool SendReceive(int slen, out int rlen)
        {
            // Выждем паузу между командами (рекомендовано в техническом протоколе 5мс)
            Thread.Sleep(5);

            rlen = 0;
            p.Write(sbuf, 0, slen);
            // The first byte must be the 0x7F preamble; anything else throws, and so does a
            // timeout.
            int r = p.ReadByte();
            if (r == 0x7F) // got packet
            {
                byte cnt = 0;
                byte check = 0;
                byte endpacket = 0;

                r = p.ReadByte(); // Who is talking to us
                // Only a 0x02 sender starts a framed reply; any other byte is returned as a
                // one-byte reply with length 1.
                if (r == 0x2) // ok, it's SU
                {
                    while (endpacket == 0) // get data until we got 0x03 0x03 sequence(end of packet mark)
                    {
                        // Bytes are read in pairs, data then inversion; the inversion is not
                        // checked, and the next pair overwrites it because cnt advances by one.
                        r = p.ReadByte(); // Get our data
                        rbuf[cnt] = (byte)r;
                        r = p.ReadByte();
                        rbuf[cnt + 1] = (byte)r;

                        if (rbuf[cnt] == 0x3 && rbuf[cnt + 1] == 0x3)
                        {
                            endpacket = 1;      // end of packet
                        }

                        // The first 0x03 of the end mark is XORed in and counted, which is why
                        // callers subtract one from the length.
                        check ^= rbuf[cnt];
                        cnt++;
                    }
                    r = p.ReadByte();
                    check |= 0x40;
                    if (r == check)
                    {
                        rlen = cnt;
                        return true;
                    }
                    else
                        throw new Exception("Ошибка контрольной суммы");
                }
                else
                {
                    rlen = 1;
                    rbuf[0] = (byte)r;
                    return true;
                }
            }
            else
            {
                throw new Exception("Ответ ТРК на соответсвует протоколу");
            }
        }

        public void Dispose()
        {
            // Dispose is still reached if Close throws.
            try
            {
                p.Close();
            }
            finally
            {
                p.Dispose();
            }
        }
    }
}
