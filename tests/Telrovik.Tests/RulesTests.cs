using System.Runtime.CompilerServices;
using Telrovik.Models;
using Xunit;

namespace Telrovik.Tests
{
    public class RulesTests
    {
        // The constructor loads params.json into Parameter, whose Background is a WPF brush that
        // does not load here; these methods use no state of the model.
        internal static ParametersModel Model() => (ParametersModel)RuntimeHelpers.GetUninitializedObject(typeof(ParametersModel));

        static DeviceConfiguration Configuration(params (EuMode mode, int a, int b)[] modules)
        {
            var conf = new DeviceConfiguration();
            for (int i = 0; i < modules.Length; i++)
                (conf.EuModes[i], conf.AddressA[i], conf.AddressB[i]) = modules[i];
            return conf;
        }

        [Fact]
        public void ValidateConfiguration_AcceptsAValidOneAndNamesEachFault()
        {
            var model = Model();
            Assert.True(model.ValidateConfiguration(Configuration((EuMode.Separated, 1, 0), (EuMode.CombineB, 0, 2)), "123456").success);
            Assert.Equal("Адреса должны быть уникальными",
                model.ValidateConfiguration(Configuration((EuMode.Separated, 1, 2), (EuMode.CombineA, 2, 0)), "123456").error);
            Assert.Equal("Неспользуемые модули МР должны быть в конце",
                model.ValidateConfiguration(Configuration((EuMode.Separated, 1, 2), (EuMode.Off, 0, 0), (EuMode.CombineA, 3, 0)), "123456").error);
            Assert.Equal("Необходимо задать адрес стороны А для МЦ.",
                model.ValidateConfiguration(Configuration((EuMode.CombineA, 0, 1)), "123456").error);
            Assert.Equal("Необходимо задать адрес стороны B для МР №1.",
                model.ValidateConfiguration(Configuration((EuMode.Separated, 1, 0), (EuMode.Separated, 2, 0)), "123456").error);
            Assert.Equal("Пароль должен состоять из 6 цифр",
                model.ValidateConfiguration(Configuration((EuMode.Separated, 1, 0)), "12a456").error);
        }

        [Fact]
        public void ValidateTotal_ParsesAndRoundsBeforeTheRangeCheck()
        {
            var model = Model();
            Assert.Equal((true, null, 12.35m), model.ValidateTotal(" 12,346 "));
            Assert.Equal("Новое значение счётчика не указано.", model.ValidateTotal("").error);
            Assert.Equal("Значение \"abc\" не является числом.", model.ValidateTotal("abc").error);
            Assert.Equal("Значение \"1000000\" должно быть в диапазоне от 0.01 до 999999.99", model.ValidateTotal("1000000").error);
            Assert.Equal("Значение \"0.001\" должно быть в диапазоне от 0.01 до 999999.99", model.ValidateTotal("0.001").error);
        }
    }
}
