/*
 * Drives one gas detector over Modbus at slave address Adress, using the caller's modbus object
 * for every request. A table of parameter descriptors is filled through lParamsAdd. readGroup
 * reads the descriptors into raw and display values, and writeGroup writes them back group by
 * group. readGazes, readConcState and readState poll sensor descriptions, concentrations and
 * status bits, and turn the status bits into text. readGazes stores decimal counts and unit flags
 * in diskret and unit_mg, and readConcState and readGroup scale by those values. The calibration
 * methods write fixed sequences to HOLD 0x000D, 0x000E and 0x000F with pauses between writes, then
 * record the outcome in CalibrationSaveAcknowledged and LastCalibTrace.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Modbus;
using System.Xml.Serialization;

namespace BrasaVia.library
{
    /// <summary>
    /// Holds the device's cached state between calls, so a single instance should be driven by one
    /// thread at a time.
    /// </summary>
    public class Tallalin
    {
        /// <summary>
        /// Number of filled slots at the start of lParams; every loop over parameters stops here.
        /// </summary>
        public byte tParam;

        /// <summary>
        /// Set by readState from bit 7 of the low main-state word.
        /// </summary>
        public bool ServiceMode;
        /// <summary>
        /// Set by readBle: true when bit 15 of HOLD 0x0006 is clear.
        /// </summary>
        public bool BLEMode;
        /// <summary>
        /// Set by readState when any of bits 3, 5, 8 or 9 (mask 0x328) of the low main-state word
        /// is set.
        /// </summary>
        public bool AlertMode;
        /// <summary>
        /// Set by readState when bit 1 or bit 2 (mask 6) of the low main-state word is set.
        /// </summary>
        public bool AlarmMode;
        /// <summary>
        /// Set by readState from bit 6 of the low main-state word.
        /// </summary>
        public bool InitMode;
        /// <summary>
        /// True after readGazes has read at least one sensor description block.
        /// </summary>
        public bool wasReadBase;
        public bool errConnect;
        /// <summary>Признак записи сетевого регистра 0x0003 при последней записи группы.</summary>
        [XmlIgnore]
        public bool NetworkRegisterChanged { get; private set; }
        /// <summary>Последний факт признанного сохранения калибровки в сенсоре.</summary>
        [XmlIgnore]
        public bool CalibrationSaveAcknowledged { get; private set; }
        /// <summary>Пошаговый журнал последней корректировки (не сохраняется в XML).</summary>
        [XmlIgnore]
        public string LastCalibTrace { get; private set; } = string.Empty;
        /// <summary>
        /// Fixed capacity of 110 descriptors; lParamsAdd fills them in order and tParam counts
        /// them.
        /// </summary>
        public Params[] lParams =new Params[110];

        /// <summary>
        /// Gas names per sensor, built by readGazes; only indices 0 to 3 are filled by the reads in
        /// this class.
        /// </summary>
        public string[] gazes = new string[5];
        /// <summary>
        /// Unit text per sensor, picked from gazUnit by readGazes.
        /// </summary>
        public string[] units = new string[5];
        /// <summary>
        /// 1 when the sensor reports in mg/m3 (bit 8 of its settings word), otherwise 0; it also
        /// selects the column of diskret used for scaling.
        /// </summary>
        public int[] unit_mg = new int[5];
        public string[] states = new string[5];
        /// <summary>
        /// Concentration shown to the user: the mg/m3 value when unit_mg is 1, otherwise the same
        /// as concs_sens.
        /// </summary>
        public double[] concs = new double[5];
        /// <summary>
        /// Concentration in the sensor's own unit, scaled by diskret[i, 0].
        /// </summary>
        public double[] concs_sens = new double[5];
        /// <summary>
        /// Comma-joined texts of the set bits in the 32-bit main state word, or "OK".
        /// </summary>
        public string mainState = string.Empty;
        /// <summary>
        /// Comma-joined error texts from the 32-bit error word, or "OK".
        /// </summary>
        public string errState = string.Empty;
        /// <summary>
        /// Modbus slave address used in every request; it stays 1 unless the second constructor
        /// sets it.
        /// </summary>
        public byte Adress = 1;

        /// <summary>Команда сохранения калибровки в сенсоре (записывается в HOLD 0x000D).</summary>
        private const short CALIB_SAVE = 0x7294;
        /// <summary>
        /// setRange and setSpan write this to HOLD 0x000D before the sensor number; nothing else in
        /// the sequence is written if this write fails.
        /// </summary>
        private const short CALIB_UNLOCK = unchecked((short)0xFACD); // = -1331, ключ доступа к сенсору

        /// <summary>
        /// Верхнее отображаемое значение диапазона сенсора — HOLD 0x3013.
        /// </summary>
        private const ushort REG_SENS_UP_DISP = 0x3013;
        /// <summary>Регистр состояния — HOLD 0x0005.</summary>
        internal const ushort REG_STATE = 0x0005;
        /// <summary>Режим калибровки — HOLD 0x0D = 13.</summary>
        private const ushort REG_CALIB_MODE = 0x000D;
        /// <summary>Номер калибруемого сенсора (0..3) — HOLD 0x0F = 15.</summary>
        private const ushort REG_SENSOR_NUM = 0x000F;

        /// <summary>
        /// Верхнее измеряемое значение диапазона сенсора — HOLD 0x3014.
        /// </summary>
        private const ushort REG_SENS_UP_MEAS = 0x3014;

        /// <summary>
        /// Indexed by the low byte of word 0 of a sensor block in readGazes; indices past the end
        /// leave units unchanged.
        /// </summary>
        private string[] gazUnit = { "%об.д", "ppm","ppb","%НКПР","G_CM3","uG_M3","мкг/м3","млн-1","%VOL", "мг/м3"};//unit_gazes,ppm,ppb
        /// <summary>
        /// Bit i of the 32-bit main state word selects entry i in setChannelState; blank entries
        /// are never reported.
        /// </summary>
        private string[] arrMainState = {
                                            //0,1,2                                                     
                                            "                                                      ",//0
                                            "порог 1                                               ",//1
                                            "порог 2                                               ",//2
                                            "отсутствует сенсор либо он повреждён                  ",//3
                                            //4,5,6,7
                                            "режим Обслуживание                                    ",//4
                                            "превышение сигнала                                    ",//5
                                            "идёт инициализация модуля                             ",//6
                                            "сервисный режим                                       ",//7
                                            //8,9,10,11
                                            "нет связи с сенсором                                  ",//8
                                            "авария                                                ",//9
                                            "DAC. Нет связи                                        ",//10
                                            "DAC. Не устанавливается ток. Возможно обрыв линии     ",//11
                                            //12,13,14,15
                                            "зарезервировано                                       ",//12
                                            "Токовый выход. Вероятность КЗ                         ",//13
                                            "Токовый выход. Обрыв линии                            ",//14
                                            "Признак наличия магнита                               ",//15
                                            //16,17,18,19
                                            "AT25. Проблемы с памятью                              ",//16
                                            "AT45. Проблемы с памятью                              ",//17
                                            "зарезервировано                                       ",//18
                                            "CRC прошивки не соответствует                         ",//19
                                            //20,21,22,23
                                            "Слишком низкая температура датчика                    ",//20
                                            "Слишком высокая температура датчика                   ",//21
                                            "Токи формируемый и измеряемый отличаются на 2-5%      ",//22
                                            "Токи формируемый и измеряемый отличаются более 5%     ",//23
                                            //24,25,26,27
                                            "Питание подогрева не доходит до сенсора               ",//24
                                            "зарезервировано                                       ",//25
                                            "зарезервировано                                       ",//26
                                            "зарезервировано                                       ",//27
                                            //28,29,30,31
                                            "зарезервировано                                       ",//28
                                             "зарезервировано                                       ",//29
                                             "зарезервировано                                       ",//30
                                             "зарезервировано                                       "//31
                                     };
        /// <summary>
        /// Bit i of the 32-bit error word read in readState selects entry i.
        /// </summary>
        private string[] arrErrors =
    { 
        //0                                                             
        "Неисправен кварц                                                                         ",//0
        //1
        "Неисправна EEPROM                                                                        ",//1
        //2
        "Неисправна FLASH                                                                         ",//2
        //3
        "Неисправен датчик температуры                                                            ",//3
        //4,5
        "Неисправно питание 3,2 В                                                                 ",//4
        "Неисправно питание 3,2 В                                                                 ",//5
        //6,7
        "Неисправно питание 5,0 В                                                                 ",//6
        "Неисправно питание 5,0 В                                                                 ",//7
        //8
        "Неисправен ЦАП AD5410_1                                                                  ",//8
        //9
        "Неисправен ЦАП AD5410_2                                                                  ",//9
        //10
        "Неисправен АЦП INA226_1                                                                  ",//10
        //11
        "Неисправен АЦП INA226_2                                                                  ",//11
        //12
        "Не работает внешний обогрев (сенсора)                                                    ",//12  
        //13
        "В каком-то сенсоре отстствует плёнка подогрева                                           ",//13
        //14
        "Ошибка CRC в центральном CPU                                                             ",//14
        //15
        "Плата РЕЛЕ. Нет связи с платой                                                           ",//15
        //16
        "Плата РЕЛЕ. Плохая связь с платой                                                        ",//16
        //17
        "Плата РЕЛЕ. Ошибка коммутации реле K1                                                    ",//17
        //18
        "Плата РЕЛЕ. Ошибка коммутации реле K2                                                    ",//18
        //19
        "Плата РЕЛЕ. Ошибка коммутации реле K3                                                    ",//19
        //20
        "Произошёл сброс настроек датчика, либо датчик не настроен (необходима настройка по RS485)"//20
    };

        /// <summary>
        /// Per-channel state texts for the first word of each channel in readConcState; bits 14 and
        /// above have no entry and are ignored.
        /// </summary>
        private string[] arrChanel = 
    {         //0,1,2                                                     
        "                                                                            ",//0
        "порог 1                                                                     ",//1
        "порог 2                                                                     ",//2
        "отсутствует сенсор либо он повреждён                                        ",//3
        //4,5,6,7
        "режим Обслуживание                                                          ",//4
        "превышение сигнала                                                          ",//5
        "идёт инициализация модуля                                                   ",//6
        "сервисный режим                                                             ",//7
        //8,9,10,11
        "нет связи с сенсором                                                        ",//8
        "авария (какие либо проблемы с сенсором)                                     ",//9
        "DAC. Нет связи                                                              ",//10
        "DAC. Не устанавливается ток. Возможно обрыв линии                           ",//11
        //12,13,14,15
        "Токовый выход. ЦАП. Перегрев                                                ",//12
        "Токовый выход. Очень большое сопротивление, возможно обрыв или длинная линия",//13
    };
        /// <summary>
        /// Indexed by the high byte passed to getTypeSens.
        /// </summary>
        private string[] arrSensors = { "off", "EC", "EC O2", "TC", "IR", "PID", "Dynament", "Хладон", "SGX = 8" };

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; this one leaves Adress at 1.
        /// </summary>
        public Tallalin()
        {
            gazes[0] = "";
            gazes[1] = "";
            gazes[2] = "";
            gazes[3] = "";
            gazes[4] = "";
            units[0] = "%НКПР";
            units[1] = "%НКПР";
            units[2] = "%НКПР";
            units[3] = "%НКПР";
            units[4] = "%НКПР";
        }

        /// <summary>
        /// Same defaults as the parameterless constructor, plus the slave address.
        /// </summary>
        public Tallalin(byte adr)
        {
            gazes[0] = "";
            gazes[1] = "";
            gazes[2] = "";
            gazes[3] = "";
            gazes[4] = "";
            units[0] = "%НКПР";
            units[1] = "%НКПР";
            units[2] = "%НКПР";
            units[3] = "%НКПР";
            units[4] = "%НКПР";
            Adress = adr;
        }

        /// <summary>
        /// Reads every descriptor of one group with a single request, then decodes each descriptor
        /// from its word offset pos. It returns false only when the read fails; per-descriptor
        /// formatting errors do not change the result.
        /// </summary>
        public bool readGroup(ushort group, modbus mb, int[,] diskret)
        {
            // Short gap before the request; every exchange in this class is spaced with sleeps.
            Thread.Sleep(30);
            int ncanal = 0;
            ushort cmd = 3;
            // Finds the highest word offset used by the group and the read function code to use.
            for (int i = 0; i < tParam; i++)
            {
                // A 32-bit parameter (tInt, tVers) also takes the word after its pos. With ">=",
                // ties on the last word go to the later parameter, so its cmdRead decides the
                // function code for the whole group.
                int last = lParams[i].pos + (lParams[i].type == TypesVal.tInt || lParams[i].type == TypesVal.tVers ? 1 : 0);
                if (lParams[i].group == group && last >= ncanal)
                {
                    cmd = (ushort)lParams[i].cmdRead;
                    ncanal = last;
                }
            }
            // Example: if the last word is at pos 5, six registers are read starting at address
            // "group".
            short[] val = new short[ncanal + 1];
            // The group number doubles as the start register address of the read.
            if (!mb.SendFc3(Adress, group, (ushort)(ncanal + 1), ref val, cmd, "Группа: " + group))
                return false;
            uint tmp;
            for (int i = 0; i < tParam; i++)
            {
                if (lParams[i].group == group)
                {
                    // Casting the short to uint sign-extends, so 0x8000 becomes 0xFFFF8000; the
                    // bitfield path below truncates through ushort, and tInt shifts the high bits
                    // out.
                    tmp = (uint)val[lParams[i].pos];
                    // Extracts BMlen bits starting at bit BMstart. For example, with BMstart 4 and
                    // BMlen 3 the word is shifted left by 9, cut to 16 bits and shifted right by
                    // 13, which leaves bits 4 to 6.
                    if (lParams[i].BMlen > 0)
                    {
                        tmp = (ushort)(tmp << (16 - lParams[i].BMstart - lParams[i].BMlen));
                        tmp = tmp >> (16 - lParams[i].BMlen);
                    }
                    // A 32-bit value takes its high half from the word at pos and its low half
                    // from the word at pos + 1.
                    if (lParams[i].type == TypesVal.tInt || lParams[i].type == TypesVal.tVers)
                    {
                        tmp <<= 16;
                        tmp |= SignToUnsign(val[lParams[i].pos + 1]);
                    }
                    lParams[i].intval = (int)tmp;
                    // Builds strval from intval, using diskret and unit_mg for the descriptor's
                    // sensor.
                    setStringParamVal(i, diskret);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every writable descriptor of a group using its cached intval. It returns false at
        /// the first failed write, so descriptors later in that group are not written.
        /// NetworkRegisterChanged ends up true only if the deferred write to register 0x0003
        /// actually happened.
        /// </summary>
        public bool writeGroup(ushort group, modbus mb)
        {
            NetworkRegisterChanged = false;
            // tTwin descriptors share one register; this set makes sure each shared address is
            // read and written only once per call.
            var writtenTwinRegisters = new HashSet<int>();
            // Does a read-modify-write on the register shared by tTwin fields. It merges every
            // tTwin field of this group at that address into the live value, so bits outside those
            // fields keep what the device reported. Failures are signalled by throwing, and the
            // callers turn that into false.
            void WriteTwinRegister(int index)
            {
                if (!writtenTwinRegisters.Add(lParams[index].adress)) return;

                short[] register = new short[1];
                if (!mb.SendFc3(Adress, (ushort)lParams[index].adress, 1, ref register, 3,
                    "Чтение составного регистра"))
                    throw new InvalidOperationException(mb.modbusStatus);

                ushort original = (ushort)register[0];
                ushort updated = original;
                for (int item = 0; item < tParam; item++)
                {
                    if (lParams[item].group != group ||
                        lParams[item].type != TypesVal.tTwin ||
                        lParams[item].adress != lParams[index].adress)
                        continue;

                    // For example, with BMlen 4 and BMstart 8 the mask is 0xF, the shifted mask is
                    // 0x0F00, and the field's intval replaces bits 8 to 11.
                    int fieldMask = lParams[item].BMlen >= 16
                        ? 0xFFFF
                        : ((1 << lParams[item].BMlen) - 1);
                    int shiftedMask = fieldMask << lParams[item].BMstart;
                    updated = (ushort)((updated & ~shiftedMask) |
                                       ((lParams[item].intval & fieldMask) << lParams[item].BMstart));
                }

                // Leaves the device alone when no field changed, and NetworkRegisterChanged stays
                // false.
                if (updated == original) return;

                bool networkRegister =
                    group == 0 &&
                    lParams[index].adress == 3;
                // Регистр 0x0003 группы 0 записывается одним словом через FC16.
                if (networkRegister)
                {
                    short[] networkValue = { (short)updated };
                    if (!mb.SendFc16(Adress, (ushort)lParams[index].adress, 1, networkValue,
                        lParams[index].title))
                        throw new InvalidOperationException(mb.modbusStatus);
                }
                else if (!mb.write1reg(Adress, (ushort)lParams[index].adress, (short)updated,
                             lParams[index].title))
                {
                    throw new InvalidOperationException(mb.modbusStatus);
                }

                if (networkRegister)
                    NetworkRegisterChanged = true;
            }

            // Index of the group-0 register-0x0003 descriptor, or -1 when the group has none.
            int deferredCh3Index = -1;
            for (int index = 0; index < tParam; index++)
            {
                // Read-only descriptors are never written, though a tTwin merge can still include
                // their cached bits.
                if (lParams[index].group != group || lParams[index].readOnly) continue;

                Thread.Sleep(100);
                // 32-bit values go as two registers with FC16, high word first, which matches how
                // readGroup reads them back.
                if (lParams[index].type == TypesVal.tInt)
                {
                    short[] tmpval = new short[2];
                    tmpval[0] = (short)(lParams[index].intval >> 16);
                    tmpval[1] = (short)(lParams[index].intval & 0xffff);
                    if (!mb.SendFc16(Adress, (ushort)lParams[index].adress, 2, tmpval, lParams[index].title)) return false;
                }
                else if (lParams[index].type == TypesVal.tTwin)
                {
                    // Регистр 0x0003 записывается в самом конце, после паузы,
                    // когда остальные параметры группы уже записаны.
                    if (group == 0 &&
                        lParams[index].adress == 3)
                        deferredCh3Index = index;
                    else
                    {
                        try
                        {
                            WriteTwinRegister(index);
                        }
                        catch (InvalidOperationException)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Any other type is truncated to one 16-bit register.
                    if (!mb.write1reg(Adress, (ushort)lParams[index].adress, (short)lParams[index].intval, lParams[index].title)) return false;
                }
            }
            if (deferredCh3Index >= 0)
            {
                // Pause so the device has taken the other writes before register 0x0003 changes.
                Thread.Sleep(500);
                try
                {
                    WriteTwinRegister(deferredCh3Index);
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Switches sensor pos between its own unit (unit_mg 0) and mg/m3 (unit_mg 1) by editing
        /// bits 8 to 11 of the sensor settings register, then reads the register back to confirm.
        /// The caller sets unit_mg[pos] to the wanted unit first; on any failure it is restored to
        /// the value the device reported or confirmed.
        /// </summary>
        public bool setUnit(int pos, modbus mb, int[,] diskret)
        {
            short[] val = new short[2];
            // One settings register per sensor, 0x100 apart: pos 0 is 0x2028 and pos 2 is 0x2228.
            // This is word 19 of the block readGazes reads.
            ushort adr = (ushort)(0x2028 + (pos << 8));
            int unitTarget = unit_mg[pos] == 1 ? 1 : 0;

            // Прочитать актуальный регистр перед записью: регистр содержит несколько
            // смежных полей настройки сенсора, поэтому нельзя перезаписывать его целиком
            // по кэшированной группе 2 (включая бит единицы мг/м3).
            if (!mb.SendFc3(Adress, adr, 1, ref val, 3, "Настройки мг/м3"))
                return false;

            int unitBefore = (((ushort)val[0]) & 0x0100) >> 8;
            // Clears bits 8 to 11, then sets bit 10 and up to the decimal count for the target
            // unit, and sets bits 8 and 9 to the target unit. For example, target 1 with
            // diskret[pos,1] = 2 sets 0x0800 | 0x0100 | 0x0200 = 0x0B00.
            val[0] = (short)(val[0] & ~0x0F00);
            val[0] = (short)(((ushort)val[0]) | (diskret[pos, unitTarget] << 10) | (unitTarget << 8) | (unitTarget << 9));

            if (!mb.write1reg(Adress, adr, val[0], "Настройки мг/м3"))
            {
                unit_mg[pos] = unitBefore;
                return false;
            }

            // Gives the device time to apply the change before the read-back.
            Thread.Sleep(400);

            // Сверить результат.
            short[] check = new short[1];
            if (!mb.SendFc3(Adress, adr, 1, ref check, 3, "Проверка единицы измерения"))
            {
                unit_mg[pos] = unitBefore;
                return false;
            }

            int unitAfter = (((ushort)check[0]) & 0x0100) >> 8;
            unit_mg[pos] = unitAfter;
            // Stores the device's current mg/m3 decimal count (bits 10 and 11) so later scaling
            // uses the confirmed value.
            diskret[pos, 1] = (((ushort)check[0]) & 0x0C00) >> 10;

            if (unitAfter != unitTarget)
            {
                mb.modbusStatus = unitTarget == 1
                    ? "Прибор не подтвердил переход на мг/м3"
                    : "Прибор не подтвердил возврат к единице сенсора";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one register and reports the attempt and its result through logStep when a
        /// callback is given. mb.modbusStatus holds the error text after a failure.
        /// </summary>
        private bool WriteCalibrationStep(modbus mb, ushort register, short value, string description,
                                         Action<string>? logStep)
        {
            string tag = $"HOLD 0x{register:X4} = {(ushort)value} (0x{(ushort)value:X4}) — {description}";
            logStep?.Invoke("Запись: " + tag);
            bool ok = mb.write1reg(Adress, register, value, description);
            logStep?.Invoke(ok ? "Ответ получен: " + tag : "Ошибка записи " + tag + ": " + mb.modbusStatus);
            return ok;
        }

        /// <summary>
        /// Запустить корректировку.
        /// type: 6237 = калибровка нуля, иначе — калибровка по газу.
        /// calib_val — значение эталонного воздуха.
        /// nsens — номер сенсора (0,1,2,3).
        /// leaveModeActive=true — после сохранения не выходить из режима калибровки.
        /// </summary>
        public bool setCalib(ushort type, ushort calib_val, int nsens, modbus mb, bool leaveModeActive = false,
                             Action<string>? logStep = null)
        {
            // Reset at the start, so a failed run leaves no stale success or trace from an earlier
            // one.
            CalibrationSaveAcknowledged = false;
            LastCalibTrace = string.Empty;
            // CALIB_GAS_ZERO (6237) selects zero calibration. Here it only changes the log texts;
            // the value itself is written to 0x000D like any other type.
            bool isZeroCalibration = type == (ushort)MainWindow.Code.CALIB_GAS_ZERO;
            // HOLD 0x000F: выбранный датчик, нумерация с 0 (0..3).
            if (!WriteCalibrationStep(mb, REG_SENSOR_NUM, (short)nsens,
                    $"номер канала {nsens + 1} (нумерация с 0)", logStep)) return false;
            // Each step waits 300 ms so the device processes one write before the next.
            Thread.Sleep(300);
            // HOLD 0x000E: значение калибровочного воздуха.
            if (!WriteCalibrationStep(mb, 0x000E, (short)calib_val, isZeroCalibration
                    ? "значение калибровки нуля"
                    : "значение калибровочное", logStep)) return false;
            Thread.Sleep(300);
            // HOLD 0x000D: тип калибровки.
            if (!WriteCalibrationStep(mb, REG_CALIB_MODE, (short)type,
                    isZeroCalibration ? "режим калибровки нуля" : "тип калибровки", logStep)) return false;
            Thread.Sleep(300);
            if (!WriteCalibrationStep(mb, REG_CALIB_MODE, CALIB_SAVE, "применить калибровку", logStep)) return false;
            Thread.Sleep(300);
            // Set as soon as the SAVE write is answered, even if the later exit write fails.
            CalibrationSaveAcknowledged = true;

            // The caller must later leave the mode itself, for example with exitCalib.
            if (leaveModeActive)
            {
                return true;
            }

            if (!WriteCalibrationStep(mb, REG_CALIB_MODE, 0, "выйти из режима калибровки", logStep)) return false;
            return true;
        }


        /// <summary>
        /// First half of a gas calibration: selects the sensor, writes the gas concentration, then
        /// enters the mode given by type. confirmGasCalibration must follow to save and leave;
        /// until then the sensor stays in that mode.
        /// </summary>
        public bool startGasCalibration(ushort type, ushort calib_val, int nsens, modbus mb,
                                        Action<string>? logStep = null)
        {
            CalibrationSaveAcknowledged = false;
            // Only sensors 0 to 3 have a register map here; other numbers fail before anything is
            // written.
            if (nsens is < 0 or >= 4)
            {
                mb.modbusStatus = "Некорректный номер сенсора для калибровки диапазона";
                return false;
            }

            // Per-sensor copy of the concentration register, 0x100 apart: nsens 2 gives 0x220E.
            ushort sensorCalibHold = (ushort)(0x200E + (nsens << 8));

            if (!WriteCalibrationStep(mb, REG_SENSOR_NUM, (short)nsens,
                    $"номер канала {nsens + 1} (нумерация с 0)", logStep)) return false;
            Thread.Sleep(300);
            // Both concentration writes are tried; the run goes on if at least one is answered.
            bool baseOk = WriteCalibrationStep(mb, 0x000E, (short)calib_val,
                "HOLD Base: концентрация ПГС в целых отсчётах", logStep);
            // Kept now because the next write replaces mb.modbusStatus.
            string baseError = baseOk ? string.Empty : mb.modbusStatus;
            Thread.Sleep(300);
            bool sensorOk = WriteCalibrationStep(mb, sensorCalibHold, (short)calib_val,
                $"HOLD Сенсор {nsens + 1}: концентрация ПГС в целых отсчётах", logStep);
            string sensorError = sensorOk ? string.Empty : mb.modbusStatus;
            Thread.Sleep(300);
            if (!baseOk && !sensorOk)
            {
                mb.modbusStatus = $"Не удалось записать ПГС ни в HOLD Base 0x000E: {baseError}; " +
                                  $"ни в HOLD Сенсор {nsens + 1} 0x{sensorCalibHold:X4}: {sensorError}";
                return false;
            }
            logStep?.Invoke(baseOk && sensorOk
                ? "ПГС записана в обе карты; запуск и подтверждение корректировки выполняются один раз"
                : baseOk
                    ? "ПГС записана в HOLD Base 0x000E; продолжаю корректировку по основной карте"
                    : $"ПГС записана в HOLD Сенсор {nsens + 1} 0x{sensorCalibHold:X4}; продолжаю корректировку по карте сенсора");

            // Входим в режим калибровки только после записи концентрации.
            if (!WriteCalibrationStep(mb, REG_CALIB_MODE, (short)type, "войти в режим калибровки диапазона", logStep)) return false;
            Thread.Sleep(300);
            return true;
        }

        /// <summary>
        /// Second half of a gas calibration: SAVE, a pause, then write 0 to leave the mode.
        /// </summary>
        public bool confirmGasCalibration(modbus mb, Action<string>? logStep = null)
        {
            // SAVE подтверждает калибровку, затем выход из режима.
            if (!WriteCalibrationStep(mb, REG_CALIB_MODE, CALIB_SAVE, "применить калибровку по газу", logStep)) return false;
            Thread.Sleep(300);
            CalibrationSaveAcknowledged = true;
            if (!WriteCalibrationStep(mb, REG_CALIB_MODE, 0, "выйти из калибровки по газу", logStep)) return false;
            return true;
        }

        /// <summary>
        /// The &amp;&amp; makes sure confirm runs only when start succeeded.
        /// </summary>
        public bool applyGasCalibration(ushort type, ushort calib_val, int nsens, modbus mb,
                                        Action<string>? logStep = null)
            => startGasCalibration(type, calib_val, nsens, mb, logStep) &&
               confirmGasCalibration(mb, logStep);

        /// <summary>
        /// Writing 0 to HOLD 0x000D leaves any calibration mode; setCalib with leaveModeActive
        /// relies on this.
        /// </summary>
        public bool exitCalib(modbus mb)
        {
            return mb.write1reg(Adress, REG_CALIB_MODE, 0, "Выйти из режима калибровки");
        }

        /// <summary>
        /// Корректировка диапазона — пишет в два отдельных регистра:
        ///   HOLD 0x3013 — верхнее отображаемое значение (показания на экране),
        ///   HOLD 0x3014 — верхнее измеряемое значение.
        /// Номер сенсора — HOLD 0x0F = 15.
        /// saveSettleMs — пауза после SAVE; прошивка
        ///   может не сразу применить сохранённый масштаб.
        /// </summary>
        public bool setRange(ushort range_val, int nsens, modbus mb, int saveSettleMs = 1500)
        {
            // Elapsed time and trace text are kept for LastCalibTrace.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var trace = new System.Text.StringBuilder();
            void Step(string s) => trace.AppendLine($"[+{sw.ElapsedMilliseconds}мс] {s}");
            // Checked before every write, so a port closed while the thread sleeps stops the
            // sequence with a logged reason.
            bool PortOpen()
            {
                if (!mb.sp.IsOpen)
                {
                    mb.modbusStatus = "COM-порт закрыт, корректировка прервана";
                    Step("ПРЕРВАНО: " + mb.modbusStatus);
                    LastCalibTrace = trace.ToString();
                    return false;
                }
                return true;
            }

            CalibrationSaveAcknowledged = false;
            LastCalibTrace = string.Empty;
            if (!PortOpen()) return false;
            // Протокол: сначала открыть доступ (0x000D = -1331), затем задать номер
            // сенсора (0x000F = 0..3) и только после этого записать пороги.
            if (!mb.write1reg(Adress, REG_CALIB_MODE, CALIB_UNLOCK, "Доступ к регистрам сенсора"))
            {
                // Every failure path stores the trace so far before returning.
                Step("0x000D=64205 ДОСТУП ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000D=64205 ДОСТУП OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_SENSOR_NUM, (short)nsens, "Номер сенсора"))
            {
                Step("0x000F=" + nsens + " ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000F=" + nsens + " OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            // The same value goes to both the displayed and the measured upper limit.
            if (!mb.write1reg(Adress, REG_SENS_UP_DISP, (short)range_val, "Верхнее отображаемое"))
            {
                Step("0x3013=" + range_val + " ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x3013=" + range_val + " OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_SENS_UP_MEAS, (short)range_val, "Верхнее измеряемое"))
            {
                Step("0x3014=" + range_val + " ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x3014=" + range_val + " OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_CALIB_MODE, CALIB_SAVE, "Сохранение регистров в сенсоре"))
            {
                Step("0x000D=0x7294 SAVE ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000D=0x7294 SAVE OK: " + mb.modbusStatus + " — пауза " + saveSettleMs + "мс");
            // The pause happens before the success flag is set, so a caller reading the flag
            // afterwards sees it only after the device had time to apply the scale.
            Thread.Sleep(saveSettleMs);
            CalibrationSaveAcknowledged = true;
            // Выйти из режима сбросом доступа.
            if (!PortOpen()) return false;
            // Even if this reset fails, CalibrationSaveAcknowledged stays true because the save
            // was answered.
            if (!mb.write1reg(Adress, REG_CALIB_MODE, 0, "Сброс доступа"))
            {
                Step("0x000D=0 СБРОС ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000D=0 СБРОС OK: " + mb.modbusStatus);
            LastCalibTrace = trace.ToString();
            return true;
        }

        /// <summary>
        /// Чтение регистров диапазона: HOLD 0x3013 — верхнее отображаемое, HOLD 0x3014 — верхнее измеряемое.
        /// </summary>
        public bool readRangeRegs(modbus mb, out short displayed, out short measured)
        {
            displayed = 0;
            measured = 0;
            short[] reg = new short[2];
            // Tries function 3 first and falls back to function 4; both outputs stay 0 when both
            // reads fail.
            if (mb.SendFc3(Adress, REG_SENS_UP_DISP, 2, ref reg, 3, "Проверка верхнего значения"))
            {
                displayed = reg[0];
                measured = reg[1];
                return true;
            }
            if (mb.SendFc3(Adress, REG_SENS_UP_DISP, 2, ref reg, 4, "Проверка верхнего значения"))
            {
                displayed = reg[0];
                measured = reg[1];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Корректировка по эталонной смеси.
        /// type — тип корректировки, записывается в HOLD 0x000D.
        /// ref_val — значение эталона.
        /// nsens — номер сенсора (0..3).
        /// typeSettleMs — пауза после записи типа, saveSettleMs — пауза после SAVE.
        /// </summary>
        public bool setSpan(ushort type, ushort ref_val, int nsens, modbus mb,
                            int typeSettleMs = 3000, int saveSettleMs = 5000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var trace = new System.Text.StringBuilder();
            void Step(string s) => trace.AppendLine($"[+{sw.ElapsedMilliseconds}мс] {s}");
            bool PortOpen()
            {
                if (!mb.sp.IsOpen)
                {
                    mb.modbusStatus = "COM-порт закрыт, корректировка прервана";
                    Step("ПРЕРВАНО: " + mb.modbusStatus);
                    LastCalibTrace = trace.ToString();
                    return false;
                }
                return true;
            }

            CalibrationSaveAcknowledged = false;
            LastCalibTrace = string.Empty;
            if (!PortOpen()) return false;
            // Протокол: доступ (0x000D = -1331) → номер сенсора (0x000F) → эталон
            // (0x000E) → тип (0x000D) → SAVE → выход.
            if (!mb.write1reg(Adress, REG_CALIB_MODE, CALIB_UNLOCK, "Доступ к регистрам сенсора"))
            {
                Step("0x000D=64205 ДОСТУП ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000D=64205 ДОСТУП OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_SENSOR_NUM, (short)nsens, "Номер сенсора"))
            {
                Step("0x000F=" + nsens + " ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000F=" + nsens + " OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, 0x000E, (short)ref_val, "Значение эталона"))
            {
                Step("0x000E=" + ref_val + " ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000E=" + ref_val + " OK: " + mb.modbusStatus);
            Thread.Sleep(300);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_CALIB_MODE, (short)type, "Тип"))
            {
                Step($"0x000D=0x{type:X4} ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step($"0x000D=0x{type:X4} OK: " + mb.modbusStatus + $" — ждём замер {typeSettleMs}мс");
            // The device needs this much time to measure the gas before SAVE.
            Thread.Sleep(typeSettleMs);
            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_CALIB_MODE, CALIB_SAVE, "Применить калибровку"))
            {
                Step("0x000D=0x7294 SAVE ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000D=0x7294 SAVE OK: " + mb.modbusStatus + $" — ждём расчёт {saveSettleMs}мс");
            Thread.Sleep(saveSettleMs);
            CalibrationSaveAcknowledged = true;

            if (!PortOpen()) return false;
            if (!mb.write1reg(Adress, REG_CALIB_MODE, 0, "Выйти из этого режима"))
            {
                Step("0x000D=0 EXIT ОШИБКА: " + mb.modbusStatus);
                LastCalibTrace = trace.ToString();
                return false;
            }
            Step("0x000D=0 EXIT OK: " + mb.modbusStatus);
            LastCalibTrace = trace.ToString();
            return true;
        }

        /// <summary>
        /// Reads the description block of each of the four sensors. A sensor whose read fails is
        /// skipped, and its gas name is left empty.
        /// </summary>
        public bool readGazes(modbus mb, ref int[,] diskret)
        {
            Thread.Sleep(100);
            short[] val = new short[20];
            bool result = false;

            for (int i = 0; i < 4; i++)
            {
                gazes[i] = "";
                // Blocks are 0x100 apart: sensor 1 starts at 0x2115 and is 20 registers long.
                if (!mb.SendFc3(Adress, (ushort)(0x2015 + (0x100 * i)), 20, ref val, 3, "Измеряемый газ")) continue;

                result = true;
                // The high byte of the first word is the number of decimal places of the sensor
                // unit; one that reads as negative (0x80 and up) is taken as 0, so Math.Pow and the
                // "F" format stay valid. The low byte indexes gazUnit.
                diskret[i, 0] = Math.Max(0, val[0] >> 8);
                // Word 19 is the sensor settings register also used by setUnit: bits 10 and 11
                // give the mg/m3 decimal count, and bit 8 gives the unit flag.
                diskret[i, 1] = (val[19] & 0x0C00) >> 10;
                if ((val[0] & 0xff) < gazUnit.Length) units[i] = gazUnit[val[0] & 0xff];

                // Words 11 to 17 hold 14 name characters, low byte first; Code_to_char maps the
                // special codes.
                for (int j = 11; j < 18; j++)
                {
                    gazes[i] = gazes[i] + ((Code_to_char((byte)val[j]))) + ((Code_to_char((byte)(val[j] >> 8))));
                }
                // Removes NUL padding and spaces from both ends of the name.
                gazes[i] = gazes[i].Trim('\0', ' ');
                unit_mg[i] = (val[19] & 0x0100) >> 8;
                Thread.Sleep(100);
            }
            // The return value is true if any sensor answered, and wasReadBase mirrors it.
            wasReadBase = result;
            return result;
        }

        /// <summary>
        /// Reads the state and concentration of four channels with one request. If the unit is
        /// mg/m3, it makes one more request per channel for that value.
        /// </summary>
        public bool readConcState(modbus mb, int[,] diskret)
        {
            Thread.Sleep(100);
            short[] val = new short[20];
            // Input registers: 15 words from 0x0120, four per channel, with the state word first
            // and then the 32-bit concentration high word first.
            if (!mb.SendFc3(Adress, 0x0120, 15, ref val, 0x04, "Состояние каналов:")) return false;

            // Results go into locals first, so if a read fails partway, states, concs and
            // concs_sens keep their previous values.
            string[] state = new string[4];
            double[] concSensor = new double[4];
            double[] concMain = new double[4];

            for (int i = 0; i < 4; i++)
            {
                state[i] = setChannelState(val[4 * i], arrChanel);
                // For example, a raw value of 12345 with diskret[i,0] = 2 becomes 123.45.
                double scale = Math.Pow(10, diskret[i, 0]);
                concSensor[i] = (uint)(((ushort)val[1 + 4 * i]) << 16 | (ushort)val[2 + 4 * i]) / scale;

                if (unit_mg[i] == 1)
                {
                    short[] mg = new short[2];
                    // The mg/m3 value sits at 0x0141 plus 0x10 per channel, so channel 2 is
                    // 0x0161; it is scaled by the mg decimal count in diskret[i,1].
                    if (!mb.SendFc3(Adress, (ushort)(0x0141 + (i * 0x10)), 2, ref mg, 0x04, "Концентрация мг/м3"))
                        return false;
                    concMain[i] = (uint)(((ushort)mg[0]) << 16 | (ushort)mg[1]) / Math.Pow(10, diskret[i, 1]);
                }
                else
                {
                    concMain[i] = concSensor[i];
                }
            }

            for (int i = 0; i < 4; i++)
            {
                states[i] = state[i];
                concs_sens[i] = concSensor[i];
                concs[i] = concMain[i];
            }
            return true;
        }

        /// <summary>
        /// Reads registers 0x0001 to 0x0006; val[5] is register 0x0006, whose bit 15 set means BLE
        /// off.
        /// </summary>
        public bool readBle(modbus mb)
        {
            short[] val = new short[6];
            if (!mb.SendFc3(Adress, 0x1, 6, ref val, 3, "BLE разрешение")) return false;
            BLEMode = ((ushort)val[5] & 0x8000) == 0;
            Console.Out.WriteLine(BLEMode + " ble status");
            foreach (short element in val)
            {
                Console.Out.Write(element + " ");
            }
            Console.Out.WriteLine("BLE");
            return true;
        }

        /// <summary>
        /// Read-modify-write that sets bit 7 of HOLD 0x0006 and keeps the other flag bits. The
        /// console line is printed before the write and whatever its result.
        /// </summary>
        public bool writePassword(modbus mb)
        {
            short[] cfg = new short[1];
            if (!mb.SendFc3(Adress, 0x0006, 1, ref cfg, 3, "Чтение регистра флагов")) return false;
            ushort flags = (ushort)((ushort)cfg[0] | 0x0080);
            Console.Out.WriteLine("Password Writed");
            return mb.write1reg(Adress, 0x0006, (short)flags, "Write Password");
        }

        /// <summary>
        /// Разрешение BLE — бит 15 регистра HOLD 0x0006 (1 — выключено).
        /// </summary>
        public bool writeBle(modbus mb, bool enabled)
        {
            // Reads the same six registers as readBle so the current flags in 0x0006 are kept.
            short[] cfg = new short[6];
            if (!mb.SendFc3(Adress, 0x0001, 6, ref cfg, 3, "BLE разрешение")) return false;
            ushort flags = (ushort)cfg[5];
            // «Выключить BLE» — bit 15 = 1.
            ushort value = enabled ? (ushort)(flags & 0x7FFF) : (ushort)(flags | 0x8000);
            return mb.write1reg(Adress, 0x0006, (short)value, "Bluetooth Low Energy");
        }

        /// <summary>
        /// Reads 11 input registers from 0x0105. Words 0 and 1 form the 32-bit main state (word 0
        /// high), and words 9 and 10 form the error word at 0x010E and 0x010F.
        /// </summary>
        public bool readState(modbus mb)
        {
            short[] val = new short[15];
            if (!mb.SendFc3(Adress, 0x0105, 11, ref val, 0x04, "Состояние")) return false;

            mainState = setChannelState(((ushort)val[0] << 16) | (ushort)val[1], arrMainState);
            // The mode flags are taken from the low main-state word only.
            if ((val[1] & 0x80) > 0) ServiceMode = true; else ServiceMode = false;
            if ((val[1] & 6) > 0) AlarmMode = true; else AlarmMode = false;
            if ((val[1] & 0x40) > 0) InitMode = true; else InitMode = false;
            if ((val[1] & 0x328) > 0) AlertMode = true; else AlertMode = false;
            errState = setChannelState(((ushort)val[9] << 16) | (ushort)val[10], arrErrors);
            return true;
        }

        /// <summary>
        /// Joins the text of every set bit that has a non-blank entry, separated by commas. Bit i
        /// maps to arrVal[i], so bit 0 with its blank text is never shown.
        /// </summary>
        private string setChannelState(int val, string[] arrVal)
        {
            string tmpStr = "";
            for (int i = 0; i < arrVal.Length; i++)
            {
                if (arrVal[i].Trim().Length > 0 && (val & (1 << i)) > 0) tmpStr = tmpStr + arrVal[i].Trim() + ", ";
            }
            // Any reported text is at least 7 characters plus the separator, so a shorter result
            // means no bit matched and "OK" is returned; otherwise the trailing ", " is removed.
            if (tmpStr.Length < 5) tmpStr = "OK"; else tmpStr = tmpStr.Substring(0, tmpStr.Length - 2);
            return tmpStr;
        }

        /// <summary>
        /// Appends a descriptor at index tParam. The array holds 110, so adding more than that
        /// throws.
        /// </summary>
        public void lParamsAdd(string xtitle, string xeditname, int xadress, int xgroup, int xpos, int xcmdRead, TypesVal xtype, byte xBMstart, byte xBMlen, byte xdiscret, bool xtotal_diskret, byte xnSens, bool ReadOnly)
        {
            lParams[tParam++] = new Params(xtitle, xeditname, xadress, xgroup, xpos, xcmdRead, xtype, xBMstart, xBMlen, xdiscret, xtotal_diskret, xnSens, ReadOnly);
        }

        /// <summary>
        /// Formats intval into strval according to the descriptor type. If total_diskret is set,
        /// the decimal count comes from diskret for the sensor nSens in its current unit; otherwise
        /// it comes from the descriptor's own discret. Any exception, such as an index out of
        /// range, returns false and leaves strval unchanged.
        /// </summary>
        private bool setStringParamVal(int nParam, int[,] diskret)
        {
            try
            {
                switch (lParams[nParam].type)
                {
                    case TypesVal.tInt:
                        {
                            if (lParams[nParam].total_diskret)
                                lParams[nParam].strval = ((lParams[nParam].intval) / Math.Pow(10, diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]])).ToString("F" + diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]]);
                            else lParams[nParam].strval = ((lParams[nParam].intval) / Math.Pow(10, lParams[nParam].discret)).ToString("F" + lParams[nParam].discret);
                        }
                        break;
                    case TypesVal.tUshort:
                        {
                            // The value is shown unsigned: a raw value of -1 displays as 65535
                            // before scaling.
                            if (lParams[nParam].total_diskret)
                                lParams[nParam].strval = ((SignToUnsign((short)lParams[nParam].intval)) / Math.Pow(10, diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]])).ToString("F" + diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]]);
                            else lParams[nParam].strval = ((SignToUnsign((short)lParams[nParam].intval)) / Math.Pow(10, lParams[nParam].discret)).ToString("F" + lParams[nParam].discret);
                        }
                        break;
                    case TypesVal.tVers:
                        {
                            // Major version is the top byte, minor the next byte, build the low 16
                            // bits: 0x01020003 shows as "v.1.2.3".
                            lParams[nParam].strval = "v." + (lParams[nParam].intval >> 24).ToString() + "." + ((lParams[nParam].intval & 0xff0000) >> 16) + "." + (lParams[nParam].intval & 0xffff);
                        }
                        break;
                    case TypesVal.tLim:
                        {
                            // Bit 15 is masked off before scaling, and the sensor's decimal count
                            // is always used.
                            lParams[nParam].strval = ((lParams[nParam].intval & 0x7fff) / Math.Pow(10, diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]])).ToString("F" + diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]]);
                        }
                        break;
                    default:
                        {
                            if (lParams[nParam].total_diskret)
                            {
                                lParams[nParam].strval = ((lParams[nParam].intval) / Math.Pow(10, diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]])).ToString("F" + diskret[lParams[nParam].nSens, unit_mg[lParams[nParam].nSens]]);
                            }
                            else lParams[nParam].strval = ((lParams[nParam].intval) / Math.Pow(10, lParams[nParam].discret)).ToString("F" + lParams[nParam].discret);
                        }
                        break;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reinterprets the 16 bits unchanged: -1 gives 65535 and -32768 gives 32768.
        /// </summary>
        private ushort SignToUnsign(short val) //преобразование знакового в беззнаковое
        {
            return BitConverter.ToUInt16(BitConverter.GetBytes(val), 0);
        }

        /// <summary>
        /// Replacement characters returned by Code_to_char for its listed codes.
        /// </summary>
        public static char[] sub_symbols = new char[] { 'x', 'y', '₀', '₁', '₂', '₃', '₄', '₅', '₆', '₇', '₈', '₉' };
        /// <summary>
        /// Each listed byte code maps to one sub_symbols entry; any other byte, including 0, is
        /// returned as that character code.
        /// </summary>
        public char Code_to_char(byte x)
        {
            switch (x)
            {
                case 7: return sub_symbols[0];
                case 8: return sub_symbols[1];
                case 0x1d: return sub_symbols[2];
                case 0x1c: return sub_symbols[3];
                case 12: return sub_symbols[4];
                case 14: return sub_symbols[5];
                case 9: return sub_symbols[6];
                case 16: return sub_symbols[7];
                case 20: return sub_symbols[8];
                case 21: return sub_symbols[9];
                case 23: return sub_symbols[10];
                case 26: return sub_symbols[11];
                default:
                    return (char)x;
            }
        }

        /// <summary>
        /// Uses the high byte of val as the sensor type: 0x0401 gives "IR". Types past the table
        /// give "-".
        /// </summary>
        public string getTypeSens(int val)
        {
            int type = (val & 0xff00) >> 8;
            if (type < arrSensors.Length) return arrSensors[type];
            return "-";
        }

        /// <summary>
        /// Returns the index of the first descriptor whose title contains name. It returns 0 when
        /// none matches, which is also the index of the first descriptor.
        /// </summary>
        public int findName(string name)
        {
            for (int i = 0; i < lParams.Length; i++)
                if (lParams[i] != null && lParams[i].title.Contains(name)) return i;
            return 0;
        }
    }
}
