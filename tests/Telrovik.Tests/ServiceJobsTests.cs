using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Telrovik.Models;
using Telrovik.Models.Parameters;
using Telrovik.Stubs;
using Telrovik.ViewModels;
using Xunit;

namespace Telrovik.Tests
{
    /// <summary>
    /// Each job of the service window, through ParametersModel as MainMenuViewModel calls it, on
    /// the controller's stand-in.
    /// </summary>
    public class ServiceJobsTests : System.IDisposable
    {
        readonly PumpDevice device = new PumpDevice();
        readonly ParametersModel model = RulesTests.Model();

        public ServiceJobsTests()
        {
            device.Addresses[0] = 1;
            device.Modes[0] = 1;
            device.Parameters[0] = 1433;
        }

        public void Dispose() => device.Dispose();

        static Parameter Param(int number, ValueTemplate value) => new Parameter { DeviceParameterNumber = number, Value = value };

        [Fact]
        public async Task ReadParameters_SetsValuesDropsRefusedOnesAndReturnsTheDose()
        {
            device.Parameters[34] = 7;
            device.Parameters[101] = 1234;
            device.Parameters[36] = 9;
            device.LastDose = 250;
            var ratio = new StringValue { Mul = 0.01m, Format = "0.000" };
            var select = new SelectValue { Options = new List<SelectValue.Option> { new SelectValue.Option { Value = 4, Warning = "!" } } };
            var list = new ObservableCollection<Parameter> { Param(34, new IntValue()), Param(101, ratio), Param(35, new IntValue()), Param(36, select) };

            var result = await model.ReadParameters(list, device.PortName, 1);

            Assert.Equal((true, null, 250), result);
            Assert.Equal(new[] { 34, 101, 36 }, list.Select(p => p.DeviceParameterNumber));
            Assert.Equal(7, list[0].Value.Get());
            Assert.Equal(1.234m.ToString("0.000"), ratio.Value);
            // An unlisted device value reads back as it came, with no warning.
            Assert.Equal((9, null), (select.Get(), select.WarningPresent()));

            await model.ReadParameters(list, device.PortName, 1);
            Assert.Equal(1.234m.ToString("0.000"), ratio.Value);
        }

        [Fact]
        public async Task WriteParameters_WritesOnlyTheModifiedOnesReadsThemBackThenWrites999()
        {
            var dose = new IntValue();
            dose.Set(5);
            var money = new IntValue();
            money.Set(7);
            money.Value = 8;
            var list = new ObservableCollection<Parameter> { Param(35, dose), Param(34, money) };
            device.Parameters[35] = 6;
            device.Parameters[34] = 7;

            device.Password = "654321";
            Assert.Equal((false, "Ошибка установки параметра №34 значением 8"), await model.WriteParameters(list, device.PortName, 1, "123456"));
            Assert.Equal(7, device.Parameters[34]);

            device.Password = "123456";
            Assert.Equal((true, null), await model.WriteParameters(list, device.PortName, 1, "123456"));
            Assert.Equal(8, device.Parameters[34]);
            Assert.Equal(6, device.Parameters[35]);
            Assert.Equal(123456, device.Parameters[999]);
            Assert.False(money.IsModified);
            Assert.Equal((false, "Нет измененных параметров!"), await model.WriteParameters(list, device.PortName, 1, "123456"));
        }

        [Fact]
        public async Task ApplyNewAdjustRatio_WritesTheRatioOfThePipeOrRefusesOneOutOfRange()
        {
            device.LastDose = 100;
            device.Parameters[101] = device.Parameters[194] = 1000;
            device.Parameters[150] = device.Parameters[196] = 1000;

            Assert.True((await model.ApplyNewAdjustRatio(device.PortName, 1, "123456", 1020, null)).Success);
            Assert.Equal(10200, device.Parameters[162]);
            Assert.Equal(123456, device.Parameters[999]);
            Assert.True((await model.ApplyNewAdjustRatio(device.PortName, 1, "123456", 980, 0)).Success);
            Assert.Equal(9800, device.Parameters[186]);

            device.Parameters.Remove(162);
            var result = await model.ApplyNewAdjustRatio(device.PortName, 1, "123456", 1200, null);
            Assert.Equal((false, "Расчётный коэффициент не в границах допустимых значений (0.9<x<1.1)"), result);
            Assert.False(device.Parameters.ContainsKey(162));

            device.Refuses = 'X';
            Assert.Equal((false, "Ошибка в определении последней отпущенной дозы"), await model.ApplyNewAdjustRatio(device.PortName, 1, "123456", 1020, null));
        }

        [Fact]
        public async Task Configuration_ReadsAndWritesTheModulesByTheControllerID()
        {
            device.Addresses[6] = 2;
            var read = await model.ReadConfiguration(device.PortName);
            Assert.True(read.success, read.error);
            Assert.Equal(new[] { 1, 0, 0, 0, 0, 0 }, read.conf.AddressA);
            Assert.Equal(new[] { 2, 0, 0, 0, 0, 0 }, read.conf.AddressB);
            Assert.Equal(EuMode.Separated, read.conf.EuModes[0]);

            read.conf.AddressA[1] = 3;
            read.conf.EuModes[1] = EuMode.CombineA;
            Assert.Equal((true, null), await model.WriteConfiguration(device.PortName, read.conf, "123456"));
            Assert.Equal(new[] { 1, 3, 127 }, device.Addresses.Take(3));
            Assert.Equal(127, device.Addresses[7]);
            Assert.Equal(new[] { 1, 2, 0 }, device.Modes.Take(3));
            Assert.Equal(1, device.Parameters[4]);
            Assert.Equal(123456, device.Parameters[999]);

            device.Parameters[0] = 1428;
            Assert.Contains("не ниже 29", (await model.ReadConfiguration(device.PortName)).error);

            // A module's row in the window tells its view when the module is turned Off.
            var row = new EuConfigurationItemVM { Mode = new EuModeItemVM { EuMode = read.conf.EuModes[0] } };
            var raised = new List<string>();
            row.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            row.Mode = new EuModeItemVM { EuMode = EuMode.Off };
            Assert.Contains("Enable", raised);
        }

        [Fact]
        public async Task BroadcastShowTotals_SwitchesTheDisplaySetting()
        {
            Assert.Equal((true, null), await model.BroadcastShowTotals(device.PortName, true));
            for (var i = 0; i < 100 && !device.Switched.ContainsKey(51); i++)
                await Task.Delay(20);
            Assert.Equal(49, device.Switched[51]);
        }

        [Fact]
        public async Task WriteTotal_SendsTheValueInHundredths()
        {
            Assert.Equal((true, null), await model.WriteTotal(device.PortName, 1, 123.45m));
            Assert.Equal(12345, device.Total);
        }

        [Fact]
        public async Task Clock_IsReadFrom98And99AndCorrectedUnlessAWriteIsRefused()
        {
            device.Parameters[98] = 240315;
            device.Parameters[99] = 1405;
            Assert.Equal((true, null, new System.DateTime(2024, 3, 15, 14, 5, 0)), await model.GetDateTime(device.PortName, 1));

            Assert.Equal((true, null), await model.CorrectDateTime(device.PortName, 1, "123456"));
            var now = System.DateTime.Now;
            Assert.Equal((now.Year - 2000) * 10000 + now.Month * 100 + now.Day, device.Parameters[98]);
            Assert.InRange(now.Hour * 100 + now.Minute - device.Parameters[99], 0, 1);

            device.Password = "654321";
            Assert.StartsWith("Ошибка установки параметра №98", (await model.CorrectDateTime(device.PortName, 1, "123456")).Error);
        }

        [Fact]
        public async Task IDs_ChipAndControllerAreReadAndAChannelAddressIsReadAndWrittenByID()
        {
            device.ChipUID = "0123456789ABCDEF01234567";
            device.Addresses[6] = 2;
            Assert.Equal((true, null, "0123456789ABCDEF01234567"), await model.GetChipID(device.PortName, 1));
            Assert.Equal((true, null, 1234), await model.UnicastReadID(device.PortName));
            Assert.Equal((true, null, 2), await model.UnicastReadAddressByID(device.PortName, 1234, 6));
            Assert.Equal((true, null), await model.UnicastWriteAddressByID(device.PortName, 1234, 6, 5, 0));
            Assert.Equal(5, device.Addresses[6]);
            Assert.Equal((false, "Адрес канала не считан", 0), await model.UnicastReadAddressByID(device.PortName, 4321, 6));
        }

        [Fact]
        public async Task AnEmptyPortIsRefused()
        {
            Assert.Equal((false, "COM порт не выбран.", 0), await model.ReadParameters(new ObservableCollection<Parameter>(), "", 1));
        }
    }
}
