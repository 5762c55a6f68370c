/*
 * Sends Modbus RTU requests over a serial port, and a few register calls as Modbus TCP-style
 * datagrams over UDP, then decodes the replies and device event codes into text. Most serial calls
 * build a frame, put the CRC from GetCRC into its last two bytes, write it to sp and fill a
 * fixed-size reply buffer through GetResponse. GetResponse waits under serialPortSync and stops on
 * per-byte or overall timeouts, on a closed port or on closeRequested. CheckResponse then checks
 * the reply CRC. Every outcome overwrites the shared modbusStatus text, and readlog and writelog
 * keep the last frames for printMessageR and printMessageW. Open must succeed before the serial
 * calls; Close and RequestClose raise the flag that cuts a pending wait short.
 */
using System;
using System.IO.Ports;
namespace Modbus
{
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    public class modbus
    {
        /// <summary>
        /// Written by Close and RequestClose from any thread and read inside the GetResponse loop
        /// without the lock. It is volatile so that loop sees the change on its next pass. Open
        /// clears it only on the path that actually opens the port.
        /// </summary>
        private volatile bool closeRequested;
        /// <summary>
        /// Replaced by a new client on each UDP call made with udp set to true.
        /// </summary>
        public UdpClient UDPServer;
        /// <summary>
        /// Set before each UDP exchange; Receive then overwrites it with the endpoint the datagram
        /// came from.
        /// </summary>
        public IPEndPoint endp;
        /// <summary>
        /// GetResponse clears this on entry and sets it only for its three timeout exits. Cancel, a
        /// closed port, a read error or an exception reply leave it false. write1reg relies on this
        /// to tell a silent device apart from other failures.
        /// </summary>
        private bool lastResponseTimedOut;
        /// <summary>
        /// Transaction identifier written big-endian into the first two bytes of every UDP frame.
        /// It is incremented after each frame is built, and as a ushort it wraps from 65535 to 0.
        /// The id in a reply is not compared with it.
        /// </summary>
        public ushort id_transaction;
        /// <summary>
        /// Milliseconds read_arhive sleeps between sending its request and reading the reply. It
        /// starts at 0 and changes only through set_interval.
        /// </summary>
        private int int_read = 0;
        /// <summary>
        /// One SerialPort object serves the whole lifetime of the instance. Open reconfigures it,
        /// and Close closes it without disposing it.
        /// </summary>
        public SerialPort sp = new SerialPort();
        /// <summary>
        /// Taken by Open, Close and GetResponse. The send paths write to sp without it, so only
        /// waiting for a reply is serialized.
        /// </summary>
        private readonly object serialPortSync = new object();

        /// <summary>
        /// Text of the last outcome. Many failure paths put their own context in front of the text
        /// GetResponse already left here, so the final message reads from the outer operation down
        /// to the cause.
        /// </summary>
        public string modbusStatus = string.Empty;
        /// <summary>
        /// Set by GetResponse to the caller's reply array itself, with no copy, so later writes to
        /// that array also show here. Before any reply it holds a single zero byte.
        /// </summary>
        byte[] readlog = new byte[1];
        /// <summary>
        /// Only the methods that assign it update it. restart, settime, CheckMB, SendFc55,
        /// read_arhive, close_arhc, read_id_device and TestSGM130 send without changing it.
        /// </summary>
        private byte[] writelog = Array.Empty<byte>();
        /// <summary>
        /// Message text for event codes, with the array index as the code.
        /// </summary>
        public string[] events_SGM = { ". нет", ". Отказ датчика (сенсора)", ". Сработал порог 1", ". Сработал порог 2", ". Превышение сигнала", ". Режим «обслуживание»", ". Ошибка связи", ". Выход из нештатной ситуации", ". Включение прибора", ". Выключение прибора", ". Сброс времени", ". Отказ АЦП", ". Блокировка звука", ". \"Warning\" ", ". \"Alarm\" ", ". \"Low Signal\"", ". \"Beam-Block\" ", ". \"Off-Line\" ", ". Нет связи с датчиком" };
        public string[] events_MAP = { ". ОК", ". Отказ сенсора", ". Сработал порог 1 ", ". Сработал порог 2 ", ". Превышение сигнала ", ". Обслуживание ", ". Ошибка связи ", ". Выход из нештатной ситуации", ". Включение прибора", ". Выключение прибора ", ". Сброс времени", ". Отказ АЦП", ". Блокировка звука ", ". Временное отключение канала", ". Включение канала " };
        /// <summary>
        /// State_text and State_MAP_digit use only the first eight entries, one per state bit.
        /// </summary>
        public string[] arrEventMAP = { "авария ", "порог 1", "порог 2", "кнопка \"Сброс\"", "режим \"Обслуживание\"", "превышение сигнала", "идёт инициализация модуля", "нет связи", "ошибка АЦП", "блокировка звука", "резерв 1", "резерв 2", "резерв 3", "резерв 4", "резерв 5", "временное отключение модуля" };
        public modbus() { }
        ~modbus() { }
        /// <summary>
        /// Applies every setting and then opens the port, all under serialPortSync. If the port is
        /// already open it returns false and changes nothing, so new settings need Close first. The
        /// read and write arguments are SerialPort timeouts in milliseconds, and ReplyTimeout takes
        /// its per-byte limit from read.
        /// </summary>
        public bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits, int read, int write)
        {
            lock (serialPortSync)
            {
                if (!sp.IsOpen)
                {
                    // Cleared before opening so that a cancel raised by an earlier Close does not
                    // abort the first reply of the new session.
                    closeRequested = false;
                    sp.PortName = portName;
                    sp.BaudRate = baudRate;
                    sp.DataBits = databits;
                    sp.Parity = parity;
                    sp.StopBits = stopBits;
                    sp.ReadTimeout = read;
                    sp.WriteTimeout = write;
                    try
                    {
                        // If this throws, the port stays closed and the exception text goes into
                        // modbusStatus.
                        sp.Open();
                    }
                    catch (Exception e)
                    {
                        modbusStatus = "Ошибка открытия " + portName + ": " + e.Message;
                        return false;
                    }
                    modbusStatus = portName + " успешно открыт";
                    return true;
                }
                else
                {
                    modbusStatus = portName + " уже октрыт";
                    return false;
                }
            }
        }
        /// <summary>
        /// Closes the port if it is open and reports the result through modbusStatus and the return
        /// value. A port that was not open gives false.
        /// </summary>
        public bool Close()
        {
            // Set before taking the lock on purpose. GetResponse holds serialPortSync for its
            // whole wait, and it checks this flag on every 2 ms pass. The waiting call therefore
            // returns quickly and frees the lock, instead of Close blocking until the reply times
            // out.
            closeRequested = true;

            lock (serialPortSync)
            {
                if (sp.IsOpen)
                {
                    try
                    {
                        sp.Close();
                    }
                    catch (Exception e)
                    {
                        modbusStatus = "Ошибка закрытия " + sp.PortName + ": " + e.Message;
                        return false;
                    }
                    modbusStatus = sp.PortName + " успешно закрыт";
                    return true;
                }
                else
                {
                    modbusStatus = sp.PortName + " не был открыт";
                    return false;
                }
            }
        }

        /// <summary>
        /// Asks a blocking Modbus request to stop waiting for a response.
        /// </summary>
        public void RequestClose()
        {
            closeRequested = true;
        }

        public bool CloseRequested => closeRequested;
        /// <summary>
        /// Modbus CRC-16. The register starts at 0xFFFF. Each byte is XORed in, then the register
        /// is shifted right eight times, with an XOR of 0xA001 whenever the bit shifted out was 1.
        /// The last two bytes of message are skipped because they are the CRC slot, so callers pass
        /// the whole frame with that slot included. For 01 03 00 00 00 01 the result is 0x0A84,
        /// stored as 84 0A. A message shorter than two bytes leaves 0xFFFF.
        /// </summary>
        public void GetCRC(byte[] message, ref byte[] CRC)
        {

            ushort i, j;
            bool flag;
            ushort temp, temp2;
            temp2 = 0xFFFF;
            for (i = 0; i < message.Length - 2; i++)
            {
                temp = (ushort)(message[i] ^ temp2);
                for (j = 0; j < 8; j++)
                {
                    flag = (temp & 0x0001) != 0;
                    temp >>= 1;
                    if (flag) temp ^= 0xA001;
                }
                temp2 = temp;
            }

            // The low byte goes into CRC[0] and the high byte into CRC[1], which is the order the
            // callers copy onto the wire: low byte first, unlike the big-endian register fields.
            CRC[1] = (byte)((temp2 >> 8) & 0xFF);
            CRC[0] = (byte)(temp2 & 0xFF);

        }
        /// <summary>
        /// Fills the standard six-byte request header: address, function, start address high then
        /// low, and register count high then low. It then writes the CRC into the last two bytes.
        /// Any data bytes after the header must already be in message, because the CRC covers
        /// everything before the final two bytes. For example, start 0x0102 becomes bytes 01 02.
        /// </summary>
        private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {

            byte[] CRC = new byte[2];
            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;

            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];

        }
        /// <summary>
        /// Writes only bytes 0 to 3: address, function and register, big-endian. Bytes 4 and 5 hold
        /// the caller's value and must already be set when this runs, or the CRC will not cover
        /// them. write1reg sets them first.
        /// </summary>
        private void Build1Message(byte address, byte type, ushort start, ref byte[] message)
        {

            byte[] CRC = new byte[2];
            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];

        }
        /// <summary>
        /// Recomputes the CRC over every byte but the last two and compares it with those two. The
        /// buffer must therefore be exactly the frame; a partly filled fixed-size buffer fails.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            byte[] CRC = new byte[2];
            GetCRC(response, ref CRC);
            if ((CRC[0] == response[response.Length - 2]) && (CRC[1] == response[response.Length - 1])) { return true; }
            return false;
        }
        /// <summary>
        /// How long a reply may keep silent: the port's ReadTimeout, or 1000 ms when that is zero or
        /// negative (SerialPort uses -1 for infinite).
        /// </summary>
        private int ReplyTimeout => sp.ReadTimeout > 0 ? sp.ReadTimeout : 1000;
        /// <summary>
        /// Fills response byte by byte until it holds expectedLength bytes, polling BytesToRead
        /// every 2 ms while holding serialPortSync. True only means the buffer is full; its CRC is
        /// checked only on the exception-reply path, so callers run CheckResponse themselves. An
        /// expectedFunction of 0 turns off exception-reply detection, which the non-standard
        /// function calls rely on.
        /// </summary>
        private bool GetResponse(ref byte[] response, byte expectedFunction = 0)
        {
            lock (serialPortSync)
            {
                lastResponseTimedOut = false;

                if (closeRequested)
                {
                    modbusStatus = "Обмен отменён пользователем";
                    return false;
                }

                if (!sp.IsOpen)
                {
                    modbusStatus = "COM-порт закрыт во время ожидания ответа";
                    return false;
                }

                int cnt = 0;
                // Starts as the buffer size and may shrink to 5 once an exception reply is
                // recognized.
                int expectedLength = response.Length;
                int byteTimeout = ReplyTimeout;
                // stopwatch measures silence since the last byte and is restarted after each byte.
                // overallTimer never restarts and limits the whole reply.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var overallTimer = System.Diagnostics.Stopwatch.StartNew();
                // Overall cap on one response: the larger of per-byte timeout plus 2 s and twice
                // the per-byte timeout, e.g. 1000 ms per byte gives 3000 ms, 5000 ms gives 10000
                // ms, plus the time the expected bytes take at the port's baud rate (11 bits a
                // byte), so a long archive read is not cut off while it is still arriving. It
                // stops a device that trickles bytes just under the per-byte limit from holding
                // the lock forever.
                long overallTimeout = Math.Max(byteTimeout + 2000L, byteTimeout * 2L) + expectedLength * 11000L / sp.BaudRate;

                try
                {
                    while (cnt < expectedLength)
                    {
                        if (overallTimer.ElapsedMilliseconds >= overallTimeout)
                        {
                            lastResponseTimedOut = true;
                            modbusStatus = $"Общий таймаут ответа Modbus: получено {cnt} из {expectedLength} байт";
                            return false;
                        }

                        if (closeRequested)
                        {
                            modbusStatus = "Обмен отменён пользователем";
                            return false;
                        }

                        if (!sp.IsOpen)
                        {
                            modbusStatus = "COM-порт был закрыт во время получения ответа";
                            return false;
                        }

                        // With nothing buffered, only the silence check can end the wait. The 2 ms
                        // sleep keeps the loop from spinning a core while the flag and port checks
                        // still run often.
                        if (sp.BytesToRead == 0)
                        {
                            if (stopwatch.ElapsedMilliseconds >= byteTimeout)
                            {
                                lastResponseTimedOut = true;
                                modbusStatus = $"Таймаут ответа Modbus: получено {cnt} из {expectedLength} байт";
                                return false;
                            }

                            Thread.Sleep(2);
                            continue;
                        }

                        int value = sp.ReadByte();
                        // ReadByte can return -1 at end of stream; that value is skipped and the
                        // loop goes on.
                        if (value < 0) { continue; }

                        response[cnt++] = (byte)value;
                        stopwatch.Restart();

                        // An exception reply echoes the function with its high bit set, so an
                        // expected 0x03 turns into 0x83. Such a frame is always 5 bytes: address,
                        // function, code and two CRC bytes. The target is cut to 5 so the loop
                        // does not wait out the timeout for bytes that never arrive.
                        if (cnt == 2 && expectedFunction != 0 && response[1] == (byte)(expectedFunction | 0x80))
                        {
                            expectedLength = 5;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    lastResponseTimedOut = true;
                    modbusStatus = $"Таймаут ответа Modbus: получено {cnt} из {expectedLength} байт";
                    return false;
                }
                catch (InvalidOperationException)
                {
                    modbusStatus = "COM-порт был закрыт во время получения ответа";
                    return false;
                }
                catch (System.IO.IOException ex)
                {
                    modbusStatus = "Ошибка чтения COM-порта: " + ex.Message;
                    return false;
                }

                // Stored even when the reply is an exception frame, so printMessageR shows what
                // the device actually sent.
                readlog = response;
                // An exception reply always returns false, even with a good CRC; modbusStatus
                // carries the device's exception code so callers can show it.
                if (expectedFunction != 0 && response[1] == (byte)(expectedFunction | 0x80))
                {
                    // Only the first five bytes form the exception frame. The rest of the
                    // full-size buffer is left over, so they are copied into an exactly sized
                    // array before the CRC check.
                    var errorResponse = new byte[5];
                    Array.Copy(response, errorResponse, 5);
                    if (!CheckResponse(errorResponse))
                    {
                        modbusStatus = "Повреждён короткий ответ Modbus (ошибка CRC)";
                        return false;
                    }

                    // Maps the standard Modbus exception codes 1, 2, 3, 4 and 6 to text. For
                    // example, 0x02 means the register address was rejected.
                    string modbusException = response[2] switch
                    {
                        0x01 => "недопустимая функция",
                        0x02 => "недопустимый адрес регистра",
                        0x03 => "недопустимое значение",
                        0x04 => "ошибка прибора",
                        0x06 => "прибор занят",
                        _ => "неизвестная ошибка"
                    };

                    modbusStatus = $"Прибор вернул ошибку Modbus {response[2]}: {modbusException}";
                    return false;
                }

                return true;
            }
        }
        /// <summary>
        /// Function 16, write multiple registers, from signed values. The frame is address, 16,
        /// start, count, byte count, 2 × registers data bytes and CRC, so 9 + 2n bytes; registers 2
        /// gives 13 bytes with byte count 4. values must hold at least registers items. The reply
        /// is the 8-byte echo of address, function, start and count, and only its CRC is checked.
        /// </summary>
        public bool SendFc16(byte address, ushort start, ushort registers, short[] values, string name)
        {

            if (sp.IsOpen)
            {
                // Clears leftovers from an earlier exchange so that stale bytes are not read as
                // this reply.
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] msg = new byte[9 + 2 * registers];
                byte[] response = new byte[8];
                msg[6] = (byte)(registers * 2);
                int x;
                for (x = 0; x < registers; x++)
                {
                    // Each value goes high byte first, so 0x1234 becomes 12 34 and -2 becomes FF
                    // FE.
                    msg[7 + 2 * x] = (byte)(values[x] >> 8);
                    msg[8 + 2 * x] = (byte)values[x];
                }
                // Runs after the data is in place, so the CRC covers the data too.
                BuildMessage(address, 16, start, registers, ref msg);
                int k = 0;
                while (k < msg.Length) Console.Write(msg[k++].ToString("x2") + " ");
                Console.WriteLine("");
                try
                {
                    sp.Write(msg, 0, msg.Length);
                    writelog = msg;
                    switch (address)
                    {
                        // Address 0x00, the Modbus broadcast address, and 0xFF are sent without
                        // waiting for a reply.
                        case 0x00:
                            break;
                        case 0xFF:
                            break;
                        default:
                            // Passing 0x10 lets GetResponse recognize a 0x90 exception reply and
                            // stop after 5 bytes.
                            if (!GetResponse(ref response, 0x10))
                            {
                                modbusStatus = "1Ошибка при записи группы регистров: " + modbusStatus;
                                return false;
                            }
                            break;
                    }
                }
                catch (Exception er)
                {
                    modbusStatus = "1Ошибка при записи группы регистров: " + er.Message;
                    return false;
                }

                // Returns before CheckResponse because no reply was read into response for these
                // addresses.
                switch (address)
                {
                    case 0x00:
                    case 0xFF:
                        modbusStatus = "Отправлен " + name;
                        return true;
                }


                if (CheckResponse(response))
                {
                    modbusStatus = "Группа регистров '" + name + "' успешно записана";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка при получении ответа записи группы регистров";
                    return false;
                }

            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Function 6, write single register. The frame is 8 bytes: address, 6, register high and
        /// low, value high and low, CRC. The device's 8-byte echo is checked only by CRC. When
        /// acceptMissingResponseAfterWrite is set, a timed-out reply still counts as success with a
        /// "sent but not confirmed" status. Cancel, a closed port, exception replies and CRC errors
        /// still fail.
        /// </summary>
        public bool write1reg(byte address, ushort start, short value, string name, bool acceptMissingResponseAfterWrite = false)
        {

            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] msg = new byte[8];
                byte[] response = new byte[8];
                // The value bytes go in before Build1Message so that its CRC covers them.
                msg[4] = (byte)(value >> 8);
                msg[5] = (byte)(value);
                Build1Message(address, 6, start, ref msg);
                int k = 0;
                while (k < msg.Length) Console.Write(msg[k++].ToString("x2") + " ");
                Console.WriteLine("");
                try
                {
                    sp.Write(msg, 0, msg.Length);
                    writelog = msg;
                    switch (address)
                    {
                        case 0x00:
                            break;
                        case 0xFF:
                            break;
                        default:
                            {
                                bool gotResponse = GetResponse(ref response, 0x06);
                                if (!gotResponse)
                                {
                                    // lastResponseTimedOut tells a silent device apart from the
                                    // other reasons GetResponse can fail.
                                    if (acceptMissingResponseAfterWrite && lastResponseTimedOut)
                                    {
                                        modbusStatus = "Команда " + name + " передана, но прибор не вернул полное подтверждение";
                                        return true;
                                    }

                                    modbusStatus = "Ошибка при получении ответа для регистра " + name + ": " + modbusStatus + " | пакет";
                                    // Adds every request byte as upper hex wrapped in colons, for
                                    // example ":01::06:", so the status shows the exact frame that
                                    // failed.
                                    for (int i = 0; i < msg.Length; i++) { modbusStatus = modbusStatus + ":" + msg[i].ToString("X2") + ":"; }
                                    return false;
                                }
                            }
                            break;
                    }
                }
                catch (TimeoutException ex)
                {
                    modbusStatus = "Timeout error during Write: " + ex.Message + " | пакет";
                    for (int i = 0; i < msg.Length; i++) { modbusStatus = modbusStatus + ":" + msg[i].ToString("X2") + ":"; }
                    return false;
                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при записи регистра " + name + ": " + er.Message + " | пакет";
                    for (int i = 0; i < msg.Length; i++) { modbusStatus = modbusStatus + ":" + msg[i].ToString("X2") + ":"; }
                    return false;
                }

                switch (address)
                {
                    case 0x00:
                    case 0xFF:
                        modbusStatus = "Отправлен " + name;
                        return true;
                }
                if (CheckResponse(response))
                {
                    modbusStatus = "Успешно записан регистр " + name;
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Reads registers using the function code passed in holdin, which also serves as the
        /// expected function for exception detection. The reply is address, function, byte count,
        /// data and CRC, so 5 + 2 × registers bytes; for example, 3 registers gives 11 bytes. The
        /// byte-count field is not compared with registers. values must hold registers items.
        /// Broadcast addresses get no special case here, so a reply is always awaited.
        /// </summary>
        public bool SendFc3(byte address, ushort start, ushort registers, ref short[] values, int holdin, string name)
        {
            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] msg = new byte[8];
                byte[] response = new byte[3 + 2 * registers + 2];

                BuildMessage(address, (byte)holdin, start, registers, ref msg);

                try
                {
                    sp.Write(msg, 0, msg.Length);
                    writelog = msg;
                    if (!GetResponse(ref response, (byte)holdin))
                    {
                        modbusStatus = "Ошибка при чтении " + name + ": " + modbusStatus + " | пакет";
                        for (int i = 0; i < msg.Length; i++)
                        {
                            modbusStatus = modbusStatus + ": " + msg[i].ToString("X2") + ":";
                        }
                        return false;
                    }

                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при чтении " + name + ": " + er.Message + " | пакет";
                    for (int i = 0; i < msg.Length; i++)
                    {
                        modbusStatus = modbusStatus + ": " + msg[i].ToString("X2") + ":";
                    }
                    return false;
                }
                if (CheckResponse(response))
                {
                    // (response.Length - 5) / 2 equals registers. Data starts at byte 3, after
                    // address, function and byte count.
                    for (int i = 0; i < ((response.Length - 5) / 2); i++)
                    {
                        // Built as a short in three steps, so the high byte carries the sign. FF
                        // FE gives -256 after the shift, plus 254, which is -2.
                        values[i] = response[2 * i + 3];
                        values[i] <<= 8;
                        values[i] += response[2 * i + 4];
                    }
                    modbusStatus = "Чтение получилось";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Writes one 32-bit value as two registers with function 16, in a 13-byte frame with byte
        /// count 4. BitConverter order follows the machine's byte order. On a little-endian
        /// machine, 0x11223344 gives temp 44 33 22 11. The default path then sends 33 44 11 22, low
        /// word first with each word big-endian; inverse sends 11 22 33 44. A reply is always
        /// awaited, whatever the address.
        /// </summary>
        public bool SendInt32(byte address, ushort start, int value, string name, bool inverse)
        {

            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] msg = new byte[13];
                byte[] response = new byte[8];
                byte[] temp = BitConverter.GetBytes(value);
                msg[6] = 4;
                if (!inverse)
                {
                    msg[10] = temp[2];   // старший   1-2
                    msg[9] = temp[3];   // младший   1-2к
                    msg[8] = temp[0];     // старший   3-4
                    msg[7] = temp[1];     // младший   3-4
                }
                else
                {
                    // Reverses temp so the most significant byte on a little-endian machine goes
                    // first.
                    for (int i = 0; i < 4; i++) { msg[7 + i] = temp[3 - i]; }

                }
                BuildMessage(address, 16, start, 2, ref msg);
                try
                {
                    sp.Write(msg, 0, msg.Length);
                    writelog = msg;
                    if (!GetResponse(ref response, 0x10))
                    {
                        modbusStatus = "Ошибка при записи числа Int: " + modbusStatus;
                        return false;
                    }
                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при записи числа Int: " + er.Message;
                    return false;
                }

                if (CheckResponse(response))
                {
                    modbusStatus = "Значение'" + name + "' успешно записано";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка при получении ответа записи группы регистров";
                    return false;
                }

            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Reads two registers with function holdin into a 9-byte reply: address, function, byte
        /// count, four data bytes, CRC. The default order mirrors SendInt32: data 33 44 11 22
        /// becomes temp 44 33 22 11, which is 0x11223344 on a little-endian machine. With inverse
        /// set, data 11 22 33 44 is read most significant byte first. value is written only after
        /// the CRC check passes.
        /// </summary>
        public bool ReadInt32(byte address, ushort start, ref int value, int holdin, bool inverse, string name)
        {

            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] msg = new byte[8];
                byte[] response = new byte[9];
                byte[] temp = new byte[4];

                BuildMessage(address, (byte)holdin, start, 2, ref msg);
                try
                {
                    sp.Write(msg, 0, msg.Length);
                    writelog = msg;
                    if (!GetResponse(ref response, (byte)holdin))
                    {
                        modbusStatus = "Ошибка при чтении " + name + " типа Long: " + modbusStatus + " | пакет";
                        return false;
                    }

                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при чтении " + name + " типа Long:" + er.Message + " | пакет";
                    for (int i = 0; i < msg.Length; i++)
                    {
                        modbusStatus = modbusStatus + ":" + msg[i].ToString() + ":";
                    }
                    return false;
                }
                if (CheckResponse(response))
                {
                    if (!inverse)
                    {
                        temp[3] = response[5];
                        temp[2] = response[6];
                        temp[1] = response[3];
                        temp[0] = response[4];
                    }
                    else
                    {
                        for (int i = 6; i > 3; i--)
                        {
                            temp[3] = response[3];
                            temp[2] = response[4];
                            temp[1] = response[5];
                            temp[0] = response[6];
                        }
                    }
                    // The bitwise AND equals 255 only when all four data bytes are 0xFF. That
                    // pattern yields 0 instead of the -1 it would otherwise decode to.
                    if ((response[3] & response[4] & response[5] & response[6]) != 255)
                    {
                        value = BitConverter.ToInt32(temp, 0);
                    }
                    else value = 0;
                    modbusStatus = "Чтение Int получилось";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }

        /// <summary>
        /// Same function 16 frame, reply handling and broadcast treatment as the short[] overload,
        /// but with unsigned values. Every failure status here also carries the request bytes in
        /// hex.
        /// </summary>
        public bool SendFc16(byte address, ushort start, ushort registers, ushort[] values, string name)
        {

            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] msg = new byte[9 + 2 * registers];
                byte[] response = new byte[8];
                msg[6] = (byte)(registers * 2);
                int x;
                for (x = 0; x < registers; x++)
                {
                    // High byte first, so 0xABCD becomes AB CD.
                    msg[7 + 2 * x] = (byte)(values[x] >> 8);
                    msg[8 + 2 * x] = (byte)values[x];
                }
                BuildMessage(address, 16, start, registers, ref msg);
                int k = 0;
                while (k < msg.Length) Console.Write(msg[k++].ToString("x2") + " ");
                Console.WriteLine("");
                try
                {
                    sp.Write(msg, 0, msg.Length);
                    writelog = msg;
                    switch (address)
                    {
                        case 0x00:
                            break;
                        case 0xFF:
                            break;
                        default:
                            if (!GetResponse(ref response, 0x10))
                            {
                                modbusStatus = "Ошибка при получении ответа записи группы регистров: " + modbusStatus + " | пакет";
                                for (int i = 0; i < msg.Length; i++)
                                {
                                    modbusStatus = modbusStatus + ":" + msg[i].ToString("X2") + ":";
                                }
                                return false;
                            }
                            break;
                    }
                }
                catch (TimeoutException ex)
                {
                    modbusStatus = "Timeout error during Write: " + ex.Message + " | пакет";
                    for (int i = 0; i < msg.Length; i++)
                    {
                        modbusStatus = modbusStatus + ":" + msg[i].ToString("X2") + ":";
                    }
                    return false;
                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при записи группы регистров: " + er.Message + " | пакет";
                    for (int i = 0; i < msg.Length; i++)
                    {
                        modbusStatus = modbusStatus + ":" + msg[i].ToString("X2") + ":";
                    }
                    return false;
                }

                switch (address)
                {
                    case 0x00:
                    case 0xFF:
                        modbusStatus = "Отправлен " + name;
                        return true;
                }


                if (CheckResponse(response))
                {
                    modbusStatus = "Группа регистров '" + name + "' успешно записана";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка при получении ответа записи группы регистров";
                    return false;
                }

            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Sends custom function 33: address, 33, channal, group, offset, a one-byte count, then
        /// count values high byte first, then CRC, 8 + 2n bytes in all. Addresses 0x00 and 0xFF get
        /// no reply read. Otherwise an 8-byte reply is awaited without an expected function, so
        /// GetResponse waits for all 8 bytes whatever function byte comes back, and only the CRC is
        /// checked.
        /// </summary>
        public bool SendFc33(byte address, byte channal, byte group, byte offset, byte registers, short[] values, string name)
        {
            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] CRC = new byte[2];
                byte[] message = new byte[8 + 2 * registers];
                byte[] response = new byte[8];

                message[0] = address;
                message[1] = 33;
                message[2] = channal;
                message[3] = group;
                message[4] = offset;
                message[5] = registers;
                for (int i = 0; i < registers; i++)
                {
                    message[6 + 2 * i] = (byte)(values[i] >> 8);
                    message[7 + 2 * i] = (byte)(values[i]);
                }
                // GetCRC covers everything except the two CRC bytes, so the values are placed
                // before it runs.
                GetCRC(message, ref CRC);
                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
                try
                {
                    sp.Write(message, 0, message.Length);
                    writelog = message;
                    switch (address)
                    {
                        case 0x00:
                            break;
                        case 0xFF:
                            break;
                        default:
                            if (!GetResponse(ref response))
                            {
                                modbusStatus = "Ошибка при канальной записи: " + modbusStatus;
                                return false;
                            }
                            break;
                    }
                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при канальной записи  : " + er.Message;
                    return false;
                }
                switch (address)
                {
                    case 0x00:
                    case 0xFF:
                        modbusStatus = "Отправлен " + name;
                        return true;
                }
                if (CheckResponse(response))
                {
                    modbusStatus = "Данные для канала: '" + name + "' успешно записаны";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка при получении ответа канальной записи";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Sends custom function 25 as a 7-byte request: address, 25, channal, group, a zero byte
        /// and CRC. It expects an 11-byte reply and takes two 16-bit values from bytes 5-6 and 7-8,
        /// high byte first, so values must hold at least two items. For addresses 0x00 and 0xFF it
        /// returns true without reading, without touching values and without changing modbusStatus.
        /// </summary>
        public bool SendFc25(byte address, byte channal, byte group, ref short[] values, string name)
        {
            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] CRC = new byte[2];
                byte[] message = new byte[7];
                byte[] response = new byte[11];

                message[0] = address;
                message[1] = 25;
                message[2] = channal;
                message[3] = group;
                message[4] = 0;

                GetCRC(message, ref CRC);
                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
                try
                {
                    sp.Write(message, 0, message.Length);
                    writelog = message;
                    switch (address)
                    {
                        case 0x00:
                            break;
                        case 0xFF:
                            break;
                        default:
                            if (!GetResponse(ref response))
                            {
                                modbusStatus = "Ошибка канального чтения: " + modbusStatus;
                                return false;
                            }
                            break;
                    }
                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка канального чтения: " + er.Message;
                    return false;
                }
                switch (address)
                {
                    case 0x00:;
                        return true;
                    case 0xFF:
                        return true;
                }
                if (CheckResponse(response))
                {
                    // Decoded the same way as in SendFc3, so a high byte of 0x80 or more gives a
                    // negative short.
                    values[0] = response[5];
                    values[0] <<= 8;
                    values[0] += response[6];
                    values[1] = response[7];
                    values[1] <<= 8;
                    values[1] += response[8];

                    modbusStatus = "Данные для канала: '" + name + "' успешно считаны";
                    return true;
                }
                else
                {
                    modbusStatus = "CRC ошибка при получении ответа канального чтения";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }
        /// <summary>
        /// Formats readlog for display, each byte followed by a space. Base 16 gives two-digit
        /// upper hex, base 10 plain decimal, and base 2 binary without leading zeros. Any other
        /// base gives only spaces. For example, bytes 01 0A in base 16 give "01 0A ".
        /// </summary>
        public string printMessageR(int basa)
        {
            string message = "";
            try
            {
                for (int i = 0; i < readlog.Length; i++)
                {
                    // Pads hex values below 16 with a zero, because ToString("X") alone would
                    // print 0x0A as "A".
                    if (readlog[i] < 16 && basa == 16) message = message + "0";
                    if (basa == 16) { message = message + readlog[i].ToString("X"); }
                    if (basa == 10) { message = message + readlog[i].ToString(); }
                    if (basa == 2) { message = message + Convert.ToString(readlog[i], 2); }
                    message = message + " ";
                }
                return message;
            }
            catch
            {
                message = "таймаут";
                return message;
            }
        }
        /// <summary>
        /// Same formatting as printMessageR, applied to the last frame recorded in writelog.
        /// </summary>
        public string printMessageW(int basa)
        {
            string message = "";
            try
            {
                for (int i = 0; i < writelog.Length; i++)
                {
                    if (writelog[i] < 16 && basa == 16) message = message + "0";
                    if (basa == 16) { message = message + writelog[i].ToString("X"); }
                    if (basa == 10) { message = message + writelog[i].ToString(); }
                    if (basa == 2) { message = message + Convert.ToString(writelog[i], 2); }
                    message = message + " ";
                }
                return message;
            }
            catch
            {
                message = "таймаут";
                return message;
            }
        }
        public void clearMessage()
        {
            return;
        }
        /// <summary>
        /// Sends a 4-byte frame of address, 0x5C and CRC, and does not read a reply. It does not
        /// check that the port is open or discard buffers first. A write error is only recorded in
        /// modbusStatus, because the method returns nothing.
        /// </summary>
        public void restart(byte adres)
        {

            byte[] buffer = new byte[4];
            buffer[0] = adres;
            buffer[1] = 0x5C;
            byte[] CRC = new byte[2];
            GetCRC(buffer, ref CRC);
            buffer[buffer.Length - 2] = CRC[0];
            buffer[buffer.Length - 1] = CRC[1];
            try
            { sp.Write(buffer, 0, buffer.Length); }
            catch (Exception er) { modbusStatus = "Ошибка при перезапуске: " + er.Message; }

        }
        /// <summary>
        /// Sends function 0x6F with a 13-byte frame: address, function, two zero bytes, second,
        /// minute, hour, day, month, then the year low byte at 9 and high byte at 10, then CRC. It
        /// reads a 4-byte reply and succeeds when the reply's second byte is 0x6F; the reply CRC is
        /// not checked. Unlike most calls, it neither checks IsOpen nor discards old input first.
        /// </summary>
        public bool settime(byte adres, DateTime sTime)
        {

            byte[] buffer = new byte[13];
            byte[] response = new byte[4];
            buffer[0] = adres;
            buffer[1] = 0x6F;
            buffer[2] = 0;
            buffer[3] = 0;
            buffer[4] = (byte)sTime.Second;
            buffer[5] = (byte)sTime.Minute;
            buffer[6] = (byte)sTime.Hour;
            buffer[7] = (byte)sTime.Day;
            buffer[8] = (byte)sTime.Month;
            buffer[10] = (byte)(sTime.Year >> 8);
            // Unlike the big-endian register fields, the year goes low byte first.
            buffer[9] = (byte)(sTime.Year);
            byte[] CRC = new byte[2];
            GetCRC(buffer, ref CRC);
            buffer[buffer.Length - 2] = CRC[0];
            buffer[buffer.Length - 1] = CRC[1];
            try
            {
                sp.Write(buffer, 0, buffer.Length);
                if (!GetResponse(ref response))
                {
                    modbusStatus = "Ошибка при записи времени: " + modbusStatus;
                    return false;
                }
            }
            catch (Exception er)
            {
                modbusStatus = "Ошибка при записи времени: " + er.Message;
                return false;
            }
            if (response[1] == 0x6F) return true;
            return false;
        }
        /// <summary>
        /// Presence probe: sends a standard 8-byte read of one register at registr using function
        /// fc, but reads only the first two reply bytes. It succeeds when the first byte echoes the
        /// address. The rest of the reply stays in the input buffer until the next call's
        /// DiscardInBuffer.
        /// </summary>
        public bool CheckMB(byte adres, ushort registr, byte fc)
        {
            sp.DiscardOutBuffer();
            sp.DiscardInBuffer();

            byte[] CRC = new byte[2];
            byte[] buffer = new byte[8];
            byte[] response = new byte[2];

            buffer[0] = adres;
            buffer[1] = fc;
            buffer[2] = (byte)(registr >> 8);
            buffer[3] = (byte)(registr);
            buffer[4] = 0;
            buffer[5] = 1;

            GetCRC(buffer, ref CRC);

            buffer[6] = CRC[0];
            buffer[7] = CRC[1];

            try
            {
                sp.Write(buffer, 0, buffer.Length);
                if (!GetResponse(ref response))
                {
                    modbusStatus = "Ошибка при отправке сообщения: " + modbusStatus;
                    return false;
                }
            }
            catch (Exception er)
            {
                modbusStatus = "Ошибка при отправке сообщения: " + er.Message + " | пакет";
                for (int i = 0; i < buffer.Length; i++) { modbusStatus = modbusStatus + ":" + buffer[i].ToString() + ":"; }
                return false;
            }

            if (response[0] == adres) { return true; }
            else
            { return false; }

        }
        /// <summary>
        /// Sends custom function 85 with the file name: address, 85, name length, the name
        /// characters, a zero terminator, CRC, 6 + bytes_file bytes in all. filename must have at
        /// least bytes_file characters. The 8-byte reply carries the file size big-endian in bytes
        /// 2-5; for example, 00 00 01 00 means 256. An all-ones size (uint.MaxValue) means the file
        /// does not exist and gives false.
        /// </summary>
        public bool SendFc55(byte address, byte bytes_file, string filename, ref uint size_file, string name)
        {
            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] CRC = new byte[2];
                byte[] message = new byte[6 + bytes_file];
                byte[] response = new byte[8];

                message[0] = address;
                message[1] = 85;
                message[2] = bytes_file;
                for (int i = 0; i < bytes_file; i++)
                {
                    // The char cast keeps only the low 8 bits, so names outside single-byte
                    // characters are sent altered.
                    message[3 + i] = (byte)filename[i];
                }
                message[3 + bytes_file] = 0;
                GetCRC(message, ref CRC);
                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];

                try
                {
                    sp.Write(message, 0, message.Length);
                    if (!GetResponse(ref response))
                    {
                        modbusStatus = "Ошибка при чтении файла " + name + ": " + modbusStatus;
                        return false;
                    }
                }
                catch (Exception er)
                {
                    modbusStatus = "Ошибка при чтении файла " + name + ":" + er.Message + " | пакет";
                    for (int i = 0; i < message.Length; i++)
                    {
                        modbusStatus = modbusStatus + ":" + message[i].ToString() + ":";
                    }
                    return false;
                }

                if (CheckResponse(response))
                {
                    size_file = (((uint)response[2]) << 24) + (((uint)response[3]) << 16) + (((uint)response[4]) << 8) + response[5];
                    if (size_file != uint.MaxValue)
                    {
                        modbusStatus = "Чтение файла '" + filename + "' прошло успешно. Длинна файла: " + size_file.ToString() + " байт (" + name + ")";
                        return true;
                    }
                    else
                    {
                        modbusStatus = "Файла '" + filename + "' не существует.(" + name + ")";
                        return false;
                    }
                }
                else
                {
                    modbusStatus = "CRC ошибка";
                    return false;
                }
            }
            else
            {
                modbusStatus = "Порт не открыт";
                return false;
            }
        }

        /// <summary>
        /// Sets the pause read_arhive takes between its request and its reply.
        /// </summary>
        public void set_interval(int ms)
        {
            int_read = ms;
        }
        /// <summary>
        /// Sends a 6-byte request with function 0x5A and t_porc big-endian in bytes 2-3, then waits
        /// int_read ms. It reads a 4-byte header whose bytes 2-3 give, big-endian, the length of
        /// the block that follows, and then reads exactly that many bytes into a new result array.
        /// For example, header bytes 01 00 mean 256 bytes. Neither the header nor the block is
        /// checked by CRC, and result is replaced only when the length is non-zero.
        /// </summary>
        public bool read_arhive(byte adress, ref byte[] result, int t_porc)
        {
            int len;
            byte[] message = new byte[6];
            byte[] response = new byte[4];
            byte[] CRC = new byte[2];
            try
            {
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
                message[0] = adress;
                message[1] = 0x5A;
                message[3] = (byte)(t_porc);
                message[2] = (byte)(t_porc >> 8);
                GetCRC(message, ref CRC);
                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
                sp.Write(message, 0, message.Length);
                // Gives the device int_read ms before the header wait starts; the default of 0
                // means no pause.
                System.Threading.Thread.Sleep(int_read);
                if (!GetResponse(ref response))
                {
                    return false;
                }
                len = (response[2] << 8) + response[3];
                if (len == 0) { return false; }
                result = new byte[len];
                // GetResponse sizes its overall timeout from result.Length, so a long block also
                // gets more time as it arrives.
                if (!GetResponse(ref result))
                {
                    return false;
                }
            }
            catch (Exception er)
            {
                modbusStatus = "Ошибка чтения: " + er.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends a 4-byte frame of address, 0x57 and CRC, then reads up to 5 reply bytes without
        /// looking at them. The result is true unless the write or the read throws. error is never
        /// changed, so the failure text always ends in 1.
        /// </summary>
        public bool close_arhc(byte adress)
        {
            byte[] message = new byte[4];
            byte[] CRC = new byte[2];
            short error = 1;
            message[0] = adress;
            message[1] = 0x57;
            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];

            try
            {
                sp.Write(message, 0, message.Length);
                byte[] response = new byte[5];
                // SerialPort.Read returns as soon as some bytes are there, so it may take fewer
                // than five. Anything left stays buffered until a later DiscardInBuffer.
                sp.Read(response, 0, 5);
            }
            catch
            {
                modbusStatus = "Ошибка закрытия файла" + error.ToString();
                return false;
            }
            return true;

        }
        /// <summary>
        /// Sends function 0x2B as a 7-byte request: address, 0x2B, type_interface, id_category,
        /// id_string, CRC. It first reads a 9-byte header through GetResponse; header byte 7 gives
        /// how many strings follow. Each string is then read directly from sp as a length byte,
        /// that many bytes and one more skipped byte. Value must have room for that many entries.
        /// </summary>
        public bool read_id_device(byte adress, byte type_interface, byte id_category, byte id_string, ref string[] Value)
        {
            byte[] CRC = new byte[2];
            byte[] message = new byte[7];
            byte[] response = new byte[9];

            sp.DiscardInBuffer();
            sp.DiscardOutBuffer();
            message[0] = adress;
            message[1] = 0x2B;
            message[2] = type_interface;
            message[3] = id_category;
            message[4] = id_string;

            GetCRC(message, ref CRC);

            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];

            try
            {
                sp.Write(message, 0, message.Length);
                if (!GetResponse(ref response))
                {
                    return false;
                }

                byte length = 0;

                for (int i = 0; i < response[7]; i++)
                {
                    // These reads bypass GetResponse, so each byte waits only up to ReadTimeout. A
                    // timeout or closed port lands in the general catch with one fixed status
                    // message.
                    length = (byte)sp.ReadByte();
                    byte[] temp_bytes = new byte[length];
                    for (int k = 0; k < length; k++) temp_bytes[k] = (byte)sp.ReadByte();
                    // Encoding.ASCII turns bytes above 127 into '?'.
                    Value[i] = System.Text.Encoding.ASCII.GetString(temp_bytes, 0, length);
                    sp.ReadByte();//crc
                }

            }
            catch
            {
                modbusStatus = "Ошибка чтения идентификатора";
                return false;
            }
            modbusStatus = "Идентификатор успешно считан";
            return true;

        }
        /// <summary>
        /// Sends a 5-byte function 8 request: adr, 8, 170 and CRC. It expects a 5-byte reply and
        /// succeeds when the reply's last two bytes equal the request's CRC bytes. That only
        /// happens when the reply echoes the request. The reply CRC is not checked separately, and
        /// a failed GetResponse leaves its own status text.
        /// </summary>
        public bool TestSGM130(byte adr)
        {

            if (sp.IsOpen)
            {
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] CRC = new byte[2];
                byte[] message = new byte[5];
                byte[] response = new byte[5];
                message[0] = adr;
                message[1] = 8;
                message[2] = 170;
                GetCRC(message, ref CRC);
                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
                try
                {
                    sp.Write(message, 0, message.Length);
                    if (!GetResponse(ref response))
                    {
                        return false;
                    }
                    else
                       if (message[3] == response[3] && message[4] == response[4])
                    {
                        return true;
                    }
                    else return false;
                }
                catch (Exception ex)
                {
                    modbusStatus = (ex.Message);
                    return false;
                }
            }
            modbusStatus = "Порт не открыт";
            return false;
        }
        /// <summary>
        /// With udp false, nothing is sent and the result is true. With udp true, a 12-byte Modbus
        /// TCP-style request is sent: transaction id, protocol 0, length 6, unit adres, function
        /// holdin, start and count, all big-endian. One datagram is then received. A receive
        /// timeout raises SocketException, which the catch turns into false with the address in
        /// modbusStatus.
        /// </summary>
        public bool ReadReg(string IPaddress, int ports, byte adres, ushort start, ushort registers, ref short[] values, int holdin, string name, bool udp)
        {
            try
            {
                // Replaced by whatever Receive returns, so its starting size has no effect on
                // parsing.
                byte[] response = new byte[10 + registers * 2];
                if (udp)
                {
                    UDPServer = new UdpClient("192.168.0.5", 5002);
                    endp = new IPEndPoint(IPAddress.Parse(IPaddress), ports);
                    byte[] red = new byte[12];
                    red[0] = (byte)(id_transaction >> 8);
                    red[1] = (byte)id_transaction;
                    red[2] = (0);
                    red[3] = (0);
                    red[4] = (0);
                    red[5] = (6);
                    red[6] = (adres);
                    red[7] = (byte)holdin;
                    red[8] = (byte)(start >> 8);
                    red[9] = (byte)start;
                    red[10] = (byte)(registers >> 8);
                    red[11] = (byte)(registers);
                    id_transaction++;

                    UDPServer.Connect(endp);
                    // Uses ReplyTimeout so the UDP wait matches the serial per-byte limit; a port
                    // ReadTimeout of -1 still gives 1000 ms.
                    UDPServer.Client.ReceiveTimeout = ReplyTimeout;
                    UDPServer.Send(red, 12);

                    byte l = 0;
                    // Receive also rewrites endp with the sender's endpoint.
                    response = UDPServer.Receive(ref endp);

                    // Values are taken from every two bytes starting at offset 9, high byte
                    // first as Modbus sends them. values must hold at least (reply length - 9) / 2
                    // items.
                    for (int h = 9; h < response.Length; h += 2)
                    {
                        // For example, reply bytes 00 05 FF FE from offset 9 give values 5 and -2.
                        values[l] = (short)((response[h] << 8) | response[h + 1]);

                        l++;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                modbusStatus = "Ошибка при чтении по ip:" + IPaddress + "  " + ex.Message;
                return false;

            }

        }
        /// <summary>
        /// UDP write (function 16) with header length 7 + 2*registers, counting the unit byte,
        /// function, start, count, byte count and data. The reply is received but not checked; with
        /// none within the port's read timeout (1000 ms when it has none) the write fails.
        /// </summary>
        public bool WriteReg(string IPaddress, int ports, byte adres, ushort start, ushort registers, short[] values, bool udp)
        {
            try
            {
                // The 6-byte header plus the 7 + 2n byte body gives 13 + 2n; registers 2 makes a
                // 17-byte frame with length field 11. With udp false the method returns true
                // without sending anything.
                byte[] message = new byte[13 + 2 * registers];
                if (udp)
                {
                    // This UdpClient constructor sets IPaddress:ports as the default remote host,
                    // which is why Send can be called without an endpoint.
                    UDPServer = new UdpClient(IPaddress, ports);
                    endp = new IPEndPoint(IPAddress.Parse(IPaddress), ports);
                    message[0] = (byte)(id_transaction >> 8);
                    message[1] = (byte)id_transaction;
                    message[2] = (0);
                    message[3] = (0);
                    // The length field counts every byte after byte 5: 13 + 2n - 6 = 7 + 2n.
                    message[4] = (byte)((7 + 2 * registers) >> 8);
                    message[5] = (byte)(7 + 2 * registers);// длина пакета пошла
                    message[6] = (adres);
                    message[7] = 0x10;
                    message[8] = (byte)(start >> 8);
                    message[9] = (byte)start;
                    message[10] = (byte)(registers >> 8);
                    message[11] = (byte)(registers);
                    message[12] = (byte)((registers) * 2);
                    for (int k = 0; k < registers; k++)
                    {
                        // Register values go high byte first.
                        message[13 + 2 * k] = (byte)(values[k] >> 8);
                        message[14 + 2 * k] = (byte)values[k];
                    }


                    id_transaction++;


                    UDPServer.Client.ReceiveTimeout = ReplyTimeout;
                    UDPServer.Send(message, 13 + 2 * registers);


                    byte[] res = new byte[12];
                    // The reply is only waited for; its content is not checked. A missing reply
                    // leads to the catch once ReceiveTimeout passes.
                    res = UDPServer.Receive(ref endp);

                }

                return true;
            }
            catch (Exception ex)
            {
                modbusStatus = "Ошибка при записи по ip:" + IPaddress + "  " + ex.Message;
                return false;

            }

        }
        /// <summary>
        /// Builds, sends and awaits exactly the same function 16 UDP frame as WriteReg, with the
        /// same length field, transaction id handling and receive timeout. As there, the reply
        /// content is not checked, and udp false returns true without sending.
        /// </summary>
        public bool WriteGroupReg(string IPaddress, int ports, byte adres, ushort start, ushort registers, short[] values, bool udp)
        {
            try
            {
                byte[] message = new byte[13 + 2 * registers];
                if (udp)
                {
                    UDPServer = new UdpClient(IPaddress, ports);
                    endp = new IPEndPoint(IPAddress.Parse(IPaddress), ports);
                    message[0] = (byte)(id_transaction >> 8);
                    message[1] = (byte)id_transaction;
                    message[2] = (0);
                    message[3] = (0);
                    message[4] = (byte)((7 + 2 * registers) >> 8);
                    message[5] = (byte)(7 + 2 * registers);// длина пакета пошла
                    message[6] = (adres);
                    message[7] = 0x10;
                    message[8] = (byte)(start >> 8);
                    message[9] = (byte)start;
                    message[10] = (byte)(registers >> 8);
                    message[11] = (byte)(registers);
                    message[12] = (byte)((registers) * 2);
                    for (int k = 0; k < registers; k++)
                    {
                        message[13 + 2 * k] = (byte)(values[k] >> 8);
                        message[14 + 2 * k] = (byte)values[k];
                    }


                    id_transaction++;


                    // A missing reply throws after ReplyTimeout milliseconds, which the catch
                    // turns into false.
                    UDPServer.Client.ReceiveTimeout = ReplyTimeout;
                    UDPServer.Send(message, 13 + 2 * registers);


                    byte[] res = new byte[12];
                    res = UDPServer.Receive(ref endp);

                }

                return true;
            }
            catch (Exception ex)
            {
                modbusStatus = "Ошибка при записи по ip:" + IPaddress + "  " + ex.Message;
                return false;

            }

        }
        /// <summary>
        /// Unpacks a packed time value. From the low end, the fields are 6, 6, 5, 5, 4 and 6 bits
        /// wide, each printed as two digits in the order field2:field1:field0 field3.field4.field5.
        /// The shifts are arithmetic, but the final mask still takes exactly bits 26-31. When that
        /// top field is below 9, the text is replaced by "error"; time 0 gives all zeros and
        /// therefore "error".
        /// </summary>
        public string Time_toStringSGM(int time)
        {
            string kri;
            string[] s = new string[6];
            // s starts with null entries, and += on null simply yields the number text.
            s[0] += (time & 63).ToString("D2");
            time >>= 6;
            s[1] += (time & 63).ToString("D2");
            time >>= 6;
            s[2] += (time & 31).ToString("D2");
            time >>= 5;
            s[3] += (time & 31).ToString("D2");
            time >>= 5;
            s[4] += (time & 15).ToString("D2");
            time >>= 4;
            s[5] += (time & 63).ToString("D2");


            kri = s[2] + ":" + s[1] + ":" + s[0] + " " + s[3] + "." + s[4] + "." + s[5];
            // Parsing the two-digit text back recovers the top field's value for this range check.
            if (int.Parse(s[5]) < 9) { kri = "error"; }

            return kri;
        }
        /// <summary>
        /// Tests bits 1 to 8 of value, ignoring bit 0, and adds arrEventMAP[i] for each set bit i +
        /// 1, each preceded by a space. For example, value 6 sets bits 1 and 2 and gives entries 0
        /// and 1.
        /// </summary>
        public string State_text(short value)
        {
            string strg = "";
            for (int i = 0; i < 8; i++)
            {
                if (((value >> (i + 1) & 1) == 1))
                {
                    strg = strg + " " + arrEventMAP[i];
                }
            }
            return strg;
        }
        /// <summary>
        /// Uses the same bit test as State_text but lists the indices, each followed by a space, so
        /// value 6 gives "0 1 ".
        /// </summary>
        public string State_MAP_digit(short value)
        {
            string strg = "";
            for (int i = 0; i < 8; i++)
            {
                if (((value >> (i + 1) & 1) == 1))
                {
                    strg = strg + i.ToString() + " ";
                }
            }
            return strg;
        }
    }
}
