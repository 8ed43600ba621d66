/*
 * Loads parameter definitions from params.json into two observable lists and turns each device
 * request into PumpService calls. The requests cover parameter reads and writes, adjustment
 * coefficients, the clock, broadcast switches, the total counter, IDs and channel configuration.
 * Every device method creates its own PumpService for the given port name and runs inside
 * try/catch. Each reports through a tuple whose Success flag and Error text stand in for
 * exceptions, so callers check Success instead of catching. Password-protected writes first pass
 * CheckPassword. WriteParameters, ApplyNewAdjustRatio and WriteConfiguration end by writing 123456
 * to parameter 999 at the device address, after their own writes succeed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telrovik.Models.Parameters;

namespace Telrovik.Models
{
    public class ParametersModel
    {
        /// <summary>
        /// Thrown inside each method's try block when the port name is null or empty, so it reaches
        /// the caller as the Error text rather than as an exception.
        /// </summary>
        private const string ComPortNotSelected = "COM порт не выбран.";

        /// <summary>
        /// Holds the parameters whose Tab is null. AdjustParamList holds those that have a Tab.
        /// Hidden parameters are in neither.
        /// </summary>
        public ObservableCollection<Parameter> ParamList { get; set; }
        public ObservableCollection<Parameter> AdjustParamList { get; set; }

        /// <summary>
        /// Both lists are created before the reloads fill them. A missing or unreadable params.json
        /// makes File.ReadAllText throw out of the constructor, since nothing here catches it.
        /// </summary>
        public ParametersModel()
        {
            ParamList = new ObservableCollection<Parameter>();
            AdjustParamList = new ObservableCollection<Parameter>();
            ReloadParameters();
            ReloadAdjustParameters();
        }

        public void ReloadParameters()
        {
            // The collection is cleared and refilled in place rather than replaced, so anything
            // holding or bound to ParamList keeps the same instance and sees the new items. The
            // file is read relative to the current working directory and deserialized again on
            // every call, so values changed in memory are replaced by fresh objects.
            ParamList.Clear();
            Parameter.DeserializeParameters(File.ReadAllText("params.json")).Where(a => a.Tab == null && !a.IsHidden).ToList().ForEach(a => ParamList.Add(a));
        }

        public void ReloadAdjustParameters()
        {
            // Same file and hidden filter as ReloadParameters with the Tab test inverted. Each
            // reload deserializes the file on its own.
            AdjustParamList.Clear();
            Parameter.DeserializeParameters(File.ReadAllText("params.json")).Where(a => a.Tab != null && !a.IsHidden).ToList().ForEach(a => AdjustParamList.Add(a));
        }

        /// <summary>
        /// Reads parameter 0, whose value modulo 100 sets extended_access, then every parameter
        /// number in list in one request, then the last dose. Each valid reply is written into the
        /// matching list entry. Entries the device reports as invalid or without a value are
        /// removed from list, so the caller's collection shrinks. DeliveredQuantity is ReadDose's
        /// value, or 0 when it returns null.
        /// </summary>
        public async Task<(bool Success, string Error, int DeliveredQuantity)> ReadParameters(ObservableCollection<Parameter> list, string port, int address)
        {
            // Divisor applied to Mul only for the numbers in adjustment_coefficient_param_numbers,
            // and only when extended_access is set.
            var coef = 10;
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                var service = new PumpService(port);
                var result = await service.GetParameters(address, 0);
                if (string.IsNullOrEmpty(result.Error))
                {
                    // Example: a value of 134 gives 134 % 100 = 34, which is at least 32, so
                    // extended_access is true; 131 gives 31 and false.
                    var extended_access = result.Params.FirstOrDefault().Value.Value % 100 >= 32;
                    var adjustment_coefficient_param_numbers = new[] { 101, 162, 186, 187, 194, 195 };

                    // A fresh PumpService makes the second request. list is read here, before any
                    // removals, so every entry is asked for.
                    result = await new PumpService(port).GetParameters(address, list.Select(a => a.DeviceParameterNumber).ToArray());
                    if (string.IsNullOrEmpty(result.Error))
                    {
                        foreach (var res in result.Params)
                        {
                            if (res.Value != null && res.Valid)
                            {
                                // With extended_access, the value is stored through a Mul ten
                                // times smaller; for example, a Mul of 100 becomes 10 for this
                                // Set.
                                if (extended_access && adjustment_coefficient_param_numbers.Contains(res.Number))
                                {
                                    var wv = (StringValue)list.FirstOrDefault(a => a.DeviceParameterNumber == res.Number)?.Value;
                                    // Mul is divided for this Set only and then restored, so a
                                    // second read on the same list shows the same value.
                                    var mul = wv.Mul;
                                    wv.Mul = wv.Mul / coef;
                                    wv.Set(res.Value.Value);
                                    wv.Mul = mul;
                                }
                                else
                                    list.FirstOrDefault(a => a.DeviceParameterNumber == res.Number)?.Value.Set(res.Value.Value);
                            }    
                            else
                                list.Remove(list.FirstOrDefault(a => a.DeviceParameterNumber == res.Number));
                        }

                        int? volume = await new PumpService(port).ReadDose(address);

                        return (true, null, volume.GetValueOrDefault());
                    }
                    else
                        return (false, result.Error, 0);
                }
                else
                    return (false, result.Error, 0);
            }
            catch (Exception e)
            {
                // Any exception, including the port-name check, comes back as Error with
                // DeliveredQuantity 0.
                return (false, e.Message, 0);
            }
        }

        public bool CheckPassword(string password)
        {
            // Accepts exactly six characters, each passing char.IsDigit: "123456" passes, while
            // "12345a" and "1234567" fail. password must not be null, because its Length is read
            // without a check and callers call this outside their try blocks.
            return password.Length == 6 && password.Length == password.Count(c => char.IsDigit(c));
        }

        public List<string> CheckForWarning(ObservableCollection<Parameter> list)
        {
            // WarningPresent is evaluated twice per modified entry: once to filter out nulls, once
            // to collect the text. Unmodified entries are skipped even if they carry a warning.
            return list.Where(b => b.Value.IsModified && b.Value.WarningPresent() != null).Select(a => a.Value.WarningPresent()).ToList();
        }

        /// <summary>
        /// Writes only entries whose Value.IsModified is set, one at a time in list order. Each
        /// successful write is followed by a read-back of the same parameter, and the device's
        /// value is Set into the entry. The first failed write or read-back returns at once, and
        /// parameters already written stay written on the device.
        /// </summary>
        public async Task<(bool Success, string Error)> WriteParameters(ObservableCollection<Parameter> list, string port, int address, string password)
        {
            // The password and modified-entry checks run before the port check and outside the
            // try, so these two errors come back without touching the port.
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            if (!list.Any(b => b.Value.IsModified))
                return (false, "Нет измененных параметров!");
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                foreach (var p in list.Where(b => b.Value.IsModified))
                {
                    var result = await new PumpService(port).WriteParameter(address, p.DeviceParameterNumber, p.Value.Get(), password);
                    if (result)
                    {
                        // The entry to update is found by the reply's first parameter number, not
                        // by p's.
                        var response = await new PumpService(port).GetParameters(address, p.DeviceParameterNumber);
                        if (string.IsNullOrEmpty(response.Error))
                            list.FirstOrDefault(c => c.DeviceParameterNumber == response.Params.First().Number)?.Value.Set(response.Params.First().Value.Value);
                        else
                            return (false, response.Error);
                    }
                    else
                        return (false, string.Format("Ошибка установки параметра №{0} значением {1}", p.DeviceParameterNumber, p.Value.Get()));
                }
                // Runs after every modified parameter was written and read back. Its boolean
                // result is not checked, so (true, null) follows whatever it returns.
                await new PumpService(port).WriteParameter(address, 999, 123456, password);

                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }


        /// <summary>
        /// Computes a new adjustment coefficient from the last dose and a reference volume, then
        /// writes it. pipe_index picks the parameter numbers for weight, imp_for_litr and the
        /// written coefficient. null uses 101, 150 and 162; 0 uses 194, 196 and 186; any other
        /// value uses 195, 197 and 187.
        /// </summary>
        public async Task<(bool Success, string Error)> ApplyNewAdjustRatio(string port, int address, string password, int volume, int? pipe_index)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");

            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                var service = new PumpService(port);
                var last = await service.ReadDose(address);
                var version = await service.GetParameters(address, 0);

                // extended_access stays false when parameter 0 comes back invalid. Otherwise it
                // follows the same % 100 >= 32 rule as ReadParameters.
                var extended_access = false;
                if (version.Params.FirstOrDefault().Valid) {
                    extended_access = version.Params.FirstOrDefault().Value.Value % 100 >= 32;
                }
                if (last.HasValue)
                {
                    var weight = await service.GetParameters(address, pipe_index.HasValue ? (pipe_index == 0 ? 194 : 195) : 101);
                    var imp_for_litr = await service.GetParameters(address, pipe_index.HasValue ? (pipe_index == 0 ? 196 : 197) : 150);
                    if (weight.Params.FirstOrDefault().Valid && imp_for_litr.Params.FirstOrDefault().Valid)
                    {
                        // The raw weight is divided by 1000 with extended_access and by 100
                        // without, so a raw 10000 gives w = 10.0 or 100.0.
                        var w = (float)weight.Params.FirstOrDefault().Value.Value / (extended_access ? 1000 : 100);
                        var imp = imp_for_litr.Params.FirstOrDefault().Value.Value;

                        // Example: volume 1000, last 100 and w 10.0 give 1000 / 1000.0 * 10.0 =
                        // 10.0. With imp 100, 1000.0 / 100 = 10.0, so expected_ratio is 1.0. A
                        // last dose of 0 divides by 0.0 and yields infinity or NaN, and an imp of
                        // 0 drives the ratio to 0. Both then fail the range check instead of
                        // throwing.
                        var expected_weight = (volume / (last.Value*10.0)) * w;
                        var expected_ratio = expected_weight / (1000.0 / imp);
                        // Both bounds are inclusive, so 0.9 and 1.1 themselves pass.
                        if (expected_ratio >= 0.9 && expected_ratio <= 1.1) 
                        {
                            var param_no = pipe_index.HasValue ? (pipe_index == 0 ? 186 : 187) : 162;
                            // The ratio is sent as an integer scaled by 10000 and truncated by the
                            // cast, so 1.02347 becomes 10234 and 1.0 becomes 10000.
                            var res = await new PumpService(port).WriteParameter(address, param_no, (int)(expected_ratio * 10000.0), password);
                            if (res)
                            {
                                // This closing write goes through the first service instance,
                                // while the coefficient write above used a new one.
                                await service.WriteParameter(address, 999, 123456, password);
                                return (true, "Юстировочный коэффициент успешно изменен");
                            }
                            else
                                return (false, "Ошибка при изменении юстировочного коэффициента");
                        } 
                        else
                            return (false, "Расчётный коэффициент не в границах допустимых значений (0.9<x<1.1)");
                    }
                    else
                        return (false, "Ошибка в определении текущего коэффициента и кол-ва импульсов на литр");
                }
                else
                    return (false, "Ошибка в определении последней отпущенной дозы");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
        public async Task<(bool success, string error, DateTime dt)> GetDateTime(string port, int address)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                var service = new PumpService(port);
                var result = await service.GetParameters(address, 98, 99);
                // An invalid reply for either parameter is turned into an exception, so it joins
                // the catch path below and returns DateTime.MinValue.
                if (result.Params[0].Valid && result.Params[1].Valid)
                {
                    var cdate = result.Params[0].Value.Value;
                    var ctime = result.Params[1].Value.Value;
                    // The date value splits by / 10000, / 100 % 100 and % 100 into years since
                    // 2000, month and day. The time value splits by / 100 and % 100 into hours and
                    // minutes, so 1430 becomes 14:30 and seconds are always 0. Fields out of range
                    // make the DateTime constructor throw, which is caught below.
                    var datetime = new DateTime(cdate / 10000 + 2000, (cdate / 100) % 100, cdate % 100,
                                                                 ctime / 100, ctime % 100, 0);
                    return (true, null, datetime);
                }
                else
                    throw new Exception("Команда не поддерживается.");
            }
            catch (Exception e)
            {
                return (false, e.Message, DateTime.MinValue);
            }
        }

        public async Task<(bool Success, string Error)> CorrectDateTime(string port, int address, string password)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                // Local time is encoded, not UTC.
                var now = DateTime.Now;
                // This is the reverse of GetDateTime's encoding; seconds are dropped, and a refused
                // write is reported as WriteParameters reports it.
                var date = (now.Year - 2000) * 10000 + now.Month * 100 + now.Day;
                var time = now.Hour * 100 + now.Minute;

                // The date is written before the time, so if the time write fails the new date
                // stays on the device.
                if (!await new PumpService(port).WriteParameter(address, 98, date, password))
                    return (false, string.Format("Ошибка установки параметра №{0} значением {1}", 98, date));
                if (!await new PumpService(port).WriteParameter(address, 99, time, password))
                    return (false, string.Format("Ошибка установки параметра №{0} значением {1}", 99, time));
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// WriteCommonParameter takes no device address. state true sends 49 and false sends 48,
        /// the same pair in all five Broadcast methods, which differ only in the parameter number.
        /// Success means only that the awaited call did not throw.
        /// </summary>
        public async Task<(bool Success, string Error)> BroadcastShowID(string port, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                await new PumpService(port).WriteCommonParameter(49, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as BroadcastShowID, with parameter 50.
        /// </summary>
        public async Task<(bool Success, string Error)> BroadcastTestDisplay(string port, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                await new PumpService(port).WriteCommonParameter(50, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern, with parameter 51.
        /// </summary>
        public async Task<(bool Success, string Error)> BroadcastShowTotals(string port, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                await new PumpService(port).WriteCommonParameter(51, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern, with parameter 48.
        /// </summary>
        public async Task<(bool Success, string Error)> BroadcastBacklLight(string port, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                await new PumpService(port).WriteCommonParameter(48, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Same pattern, with parameter 54.
        /// </summary>
        public async Task<(bool Success, string Error)> BroadcastEnableBMU(string port, bool state)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                await new PumpService(port).WriteCommonParameter(54, state ? 49 : 48);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Turns commas into dots and parses with the invariant culture, so both separators work.
        /// NumberStyles.Float allows surrounding whitespace, a sign and an exponent but no
        /// thousands separators. A whitespace-only string passes the empty check, trims to nothing
        /// and fails as not a number.
        /// </summary>
        public (bool success, string error, decimal total) ValidateTotal(string newtotal)
        {
            if (string.IsNullOrEmpty(newtotal))
                return (false, "Новое значение счётчика не указано.", 0);
            else
            {
                decimal value;
                if (!decimal.TryParse(newtotal.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return (false, "Значение \"" + newtotal + "\" не является числом.", 0);
                // Rounding comes before the range check, so 0.001 rounds to 0 and is refused.
                value = Math.Round(value, 2);
                // Math.Round on decimal rounds halves to even, so "12,345" becomes 12.34. After
                // rounding, the accepted range is 0.01 to 999999.99, and negatives are refused by
                // the lower bound.
                if (value > 999999.99m || value <= 0)
                    return (false, "Значение \"" + newtotal + "\" должно быть в диапазоне от 0.01 до 999999.99", 0);
                return (true, null, value);
            }
        }
        public async Task<(bool Success, string Error)> WriteTotal(string port, int address, decimal value)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                // The total is sent in hundredths, so 123.45 becomes 12345. For values
                // ValidateTotal accepts, this is at most 99999999, which fits in an int.
                var result = await new PumpService(port).WriteTotal(address, (int)(value * 100));
                if (result)
                    return (true, null);
                else
                    return (false, "Ошибка установки нового значения счётчика");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Success is true whenever GetChipID does not throw, whatever ID text it returns.
        /// </summary>
        public async Task<(bool Success, string Error, string ChipID)> GetChipID(string port, int address)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                var id = await new PumpService(port).GetChipID(address);
                return (true, null, id);
            }
            catch (Exception e)
            {
                return (false, e.Message, null);
            }
        }
        /// <summary>
        /// ReadID takes no address. A null result becomes an error tuple rather than an exception.
        /// </summary>
        public async Task<(bool Success, string Error, int ID)> UnicastReadID(string port)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                var res = await new PumpService(port).ReadID();
                if (res.HasValue)
                    return (true, null, res.Value);
                else
                    return (false, "ID номер не считан", 0);
            }
            catch (Exception e)
            {
                return (false, e.Message, 0);
            }
        }

        /// <summary>
        /// channel_idx uses the numbering of ReadConfiguration: 0 to 5 for side A and 6 to 11 for
        /// side B. Only the address part of the reply is returned; its mode is dropped.
        /// </summary>
        public async Task<(bool Success, string Error, int Value)> UnicastReadAddressByID(string port, int device_id, int channel_idx)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                var res = await new PumpService(port).ReadAddressByID(device_id, channel_idx);
                if (res.address.HasValue)
                    return (true, null, res.address.Value);
                else
                    return (false, "Адрес канала не считан", 0);
            }
            catch (Exception e)
            {
                return (false, e.Message, 0);
            }
        }

        /// <summary>
        /// mode is passed through as an int, and WriteConfiguration sends the EuMode value cast to
        /// int.
        /// </summary>
        public async Task<(bool Success, string Error)> UnicastWriteAddressByID(string port, int device_id, int channel_idx, int address, int mode)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                var result = await new PumpService(port).WriteAddressByID(device_id, channel_idx, address, mode);
                if (result)
                    return (true, null);
                else
                    return (false, "Ошибка установки адреса");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Checks a configuration without touching the device: password format, unique nonzero
        /// addresses across both sides, Off modules only at the end, and the addresses each mode
        /// needs. Zero means no address, so zeros may repeat. All three arrays are read at indices
        /// 0 to 5 and must hold at least six items.
        /// </summary>
        public (bool success, string error) ValidateConfiguration(DeviceConfiguration configuration, string password)
        {
            if (!CheckPassword(password))
                return (false, "Пароль должен состоять из 6 цифр");
            var adrs = configuration.AddressA.Where(a => a != 0).Concat(configuration.AddressB.Where(a => a != 0)).ToArray();
            if (adrs.Count() != adrs.Distinct().Count())
                return (false, "Адреса должны быть уникальными");

            var has_empty_mp = false;
            // Once an Off module is seen, any later non-Off module fails. Separated, Off, CombineA
            // fails at index 2, while Separated, CombineA, Off, Off, Off, Off passes. If index 0
            // is Off, all six must be Off.
            for (int i = 0; i < 6; i++)
            {
                if (configuration.EuModes[i] == EuMode.Off)
                    has_empty_mp = true;
                else
                if (has_empty_mp)
                    return (false, "Неспользуемые модули МР должны быть в конце");
            }
            for (int i = 0; i < 6; i++)
            {
                var eu_name = i == 0 ? "МЦ" : $"МР №{i}";
                switch (configuration.EuModes[i])
                {
                    case EuMode.Separated:
                        if (configuration.AddressA[i] == 0)
                            return (false, $"Необходимо задать адрес стороны А для {eu_name}.");
                        // In Separated mode, side B is optional for index 0 and required for the
                        // other modules.
                        if (configuration.AddressB[i] == 0 && i > 0)
                            return (false, $"Необходимо задать адрес стороны B для {eu_name}.");
                        break;
                    case EuMode.CombineA:
                        if (configuration.AddressA[i] == 0)
                            return (false, $"Необходимо задать адрес стороны А для {eu_name}.");
                        break;
                    case EuMode.CombineB:
                        if (configuration.AddressB[i] == 0)
                            return (false, $"Необходимо задать адрес стороны B для {eu_name}.");
                        break;
                    case EuMode.Off:
                        break;
                    default:
                        break;
                }
            }
            return (true, null);
        }

        /// <summary>
        /// Reads the device ID, then the address and mode of channels 0 to 5 as side A and the
        /// addresses of channels 6 to 11 as side B. The mode read with each side-A channel becomes
        /// that module's EuMode, and side-B modes are not used. An address of 127 is stored as 0,
        /// the reverse of WriteConfiguration's 0-to-127 mapping.
        /// </summary>
        public async Task<(bool success, string error, DeviceConfiguration conf)> ReadConfiguration(string port)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);
                var isVersionChecked = false;

                var pump = new PumpService(port);
                var id = await pump.ReadID();
                if (!id.HasValue)
                    return (false, "ID номер не считан", null);
                var configuration = new DeviceConfiguration();
                for (int i = 0; i < 6; i++)
                {
                    var result = await pump.ReadAddressByID(id.Value, i);
                    if (!result.address.HasValue)
                        return (false, $"Ошибка считывания адреса для стороны А (канала {i})", null);

                    // The controller version is checked once, through parameter 0 at the first
                    // nonzero address read. A value % 100 below 29 throws, which the catch below
                    // turns into the error text. If every channel reports 0, the check never runs.
                    if (!isVersionChecked && result.address.Value > 0)
                    {
                        var version = await pump.GetParameters(result.address.Value, 0);
                        if (version.Params.First().Value.Value % 100 < 29)
                            throw new Exception($"Данный функция недоступна в текущей версией ПО контроллера ({version.Params.First().Value.Value % 100}). Обновите прошивку контроллера до версии не ниже 29.");
                        isVersionChecked = true;
                    }

                    if (!result.mode.HasValue)
                        return (false, $"Ошибка считывания режима работы для стороны А (канала {i})", null);
                    configuration.AddressA[i] = result.address.Value == 127 ? 0 : result.address.Value;
                    // The int mode is cast to EuMode without a range check, so an unknown code is
                    // kept as an unnamed EuMode value.
                    configuration.EuModes[i] = (EuMode)result.mode.Value;
                }
                for (int i = 0; i < 6; i++)
                {
                    var result = await pump.ReadAddressByID(id.Value, i + 6);
                    if (!result.address.HasValue)
                        return (false, $"Ошибка считывания адреса для стороны B (канала {i})", null);
                    configuration.AddressB[i] = result.address.Value == 127 ? 0 : result.address.Value;
                }
                return (true, null, configuration);
            }
            catch (Exception e)
            {
                return (false, e.Message, null);
            }
        }

        /// <summary>
        /// Checks neither the password nor the layout; ValidateConfiguration does both. The first
        /// nonzero side-A address, or failing that the first nonzero side-B address, receives a
        /// parameter write before and after the channel writes. With no such address, both are
        /// skipped.
        /// </summary>
        public async Task<(bool success, string error)> WriteConfiguration(string port, DeviceConfiguration configuration, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                    throw new Exception(ComPortNotSelected);

                var pump = new PumpService(port);
                var id = await pump.ReadID();
                if (!id.HasValue)
                    return (false, "ID номер не считан");

                var adr = configuration.AddressA.FirstOrDefault(a => a > 0);
                if (adr == 0)
                    adr = configuration.AddressB.FirstOrDefault(a => a > 0);
                if (adr > 0)
                {
                    // Counts modes whose underlying value is above 0, minus one, so two such modes
                    // give eu_cnt 1. The result of this write is not checked.
                    int eu_cnt = configuration.EuModes.Count(a => a > 0) - 1;
                    await new PumpService(port).WriteParameter(adr, 4, eu_cnt, password);
                }
                for (int i = 0; i < 6; i++)
                {
                    // Side A goes first as channels 0 to 5, then side B as channels 6 to 11 with
                    // the same mode per index, and 0 is sent as 127. The first refused channel
                    // returns at once, leaving earlier channels written.
                    var result = await pump.WriteAddressByID(id.Value, i, configuration.AddressA[i] == 0 ? 127 : configuration.AddressA[i], (int)configuration.EuModes[i]);
                    if (!result)
                        return (false, $"Ошибка установки адреса для стороны А (канала {i})");
                }
                for (int i = 0; i < 6; i++)
                {
                    var result = await pump.WriteAddressByID(id.Value, i + 6, configuration.AddressB[i] == 0 ? 127 : configuration.AddressB[i], (int)configuration.EuModes[i]);
                    if (!result)
                        return (false, $"Ошибка установки адреса для стороны B (канала {i})");
                }
                // Sent only when an address was found above.
                if (adr > 0)
                    await new PumpService(port).WriteParameter(adr, 999, 123456, password);
                return (true, null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
    }
}
