using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Telrovik.Models;
using Telrovik.Models.Downloader;
using Telrovik.Models.Events;
using Telrovik.Models.Pump;
using Telrovik.Stubs;
using Xunit;

namespace Telrovik.Tests
{
    /// <summary>
    /// The test fill, the event log and the firmware update, as the window drives them, on the
    /// controller's stand-in.
    /// </summary>
    public class PumpJobsTests : IDisposable
    {
        readonly PumpDevice device = new PumpDevice();

        public PumpJobsTests()
        {
            device.Addresses[0] = 1;
            device.Parameters[35] = 6;
            device.Parameters[34] = 7;
            device.Parameters[36] = 4;
        }

        public void Dispose() => device.Dispose();

        static async Task Until(Func<bool> condition, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(10))
                Assert.True(DateTime.Now < end, "timed out");
        }

        [Fact]
        public async Task TestFill_AuthorisesFillsCompletesAndResets()
        {
            device.Total = 5000;
            var pump = new PumpIssueModel(device.PortName, 1);
            pump.StartPoll();
            pump.SetupOrContinue(10);
            var seen = new System.Collections.Generic.List<PumpStatus>();
            await Until(() =>
            {
                var status = pump.GetStatus().Status;
                if (seen.LastOrDefault() != status) seen.Add(status);
                return status == PumpStatus.COMPLITE;
            });
            Assert.Equal(new[] { PumpStatus.SANCTION, PumpStatus.ISSUE, PumpStatus.COMPLITE }, seen);
            await Until(() => pump.GetStatus().Volume == 1000);
            var state = pump.GetStatus();
            Assert.Equal((100, 1000, 5000), (state.Price, state.Amount, state.Total));

            pump.StopOrReset();
            await Until(() => pump.GetStatus().Status == PumpStatus.IDLE && pump.GetStatus().Total == 6000);

            // A fill that does not start is cancelled while authorised.
            device.Refuses = 'V';
            pump.SetupOrContinue(10);
            await Until(() => pump.GetStatus().Status == PumpStatus.SANCTION);
            pump.StopOrReset();
            await Until(() => pump.GetStatus().Status == PumpStatus.IDLE);
            pump.StopPoll();
            await Task.Delay(1200);
        }

        [Fact]
        public async Task TestFill_MarksTheLinkDownAfterFiveFailuresEachTimeItIsLost()
        {
            var pump = new PumpIssueModel(device.PortName, 1);
            pump.StartPoll();
            foreach (var silent in new[] { true, false, true })
            {
                device.Silent = silent;
                await Until(() => pump.GetStatus().LinkStatus == !silent);
            }
            // A refused fill or total request is a failure too.
            device.Silent = false;
            foreach (var refused in "56")
            {
                device.Refuses = default;
                await Until(() => pump.GetStatus().LinkStatus);
                device.Refuses = refused;
                await Until(() => !pump.GetStatus().LinkStatus);
            }
            pump.StopPoll();
            await Task.Delay(1200);
        }

        [Fact]
        public async Task ReadAllEvents_DecodesTheRecordsInOrderOrSaysTheJournalIsEmpty()
        {
            Assert.Equal((false, "Журнал событий пуст", null), await new EventsModel().ReadAllEvents(device.PortName, 1));

            device.Journal.Add("240315140500" + "0" + "034" + "0000000006" + "0000000007");
            device.Journal.Add("240316100000" + "2" + "240316095500" + "240316100000");
            device.Journal.Add("240317120000" + "1" + "07" + "0001000000" + "0001020000");
            device.Journal.Add("240318080000" + "6" + "07" + "000150");
            var result = await new EventsModel().ReadAllEvents(device.PortName, 1);

            Assert.True(result.Success, result.Error);
            Assert.Equal(new[] { 1, 2, 3, 4 }, result.Events.Select(e => e.Number));
            Assert.All(result.Events, e => Assert.Equal(4, e.Quantity));
            var (parameter, clock, ratio, overflow) = (result.Events[0], result.Events[1], result.Events[2], result.Events[3]);
            Assert.Equal((AztAsync.AztEventTypes.ET_CHANGED_PARAMETER_VALUE, new DateTime(2024, 3, 15, 14, 5, 0), 34, 6m, 7m),
                (parameter.EventType, parameter.Date, parameter.ParameterNumber, parameter.PreviousValue, parameter.AlteredValue));
            Assert.Equal((new DateTime(2024, 3, 16, 9, 55, 0), new DateTime(2024, 3, 16, 10, 0, 0)), (clock.PreviousDate, clock.AlteredDate));
            Assert.Equal((AztAsync.AztEventTypes.ET_CHANGED_ADJUSTMENT_RATIO, 7, 1m, 1.02m),
                (ratio.EventType, ratio.ChannelNumber, ratio.PreviousValue, ratio.AlteredValue));
            Assert.Equal((AztAsync.AztEventTypes.ET_OVERFLOW, 7, 150), (overflow.EventType, overflow.ChannelNumber, overflow.Volume));
        }

        async Task<Downloader> Download(PROT_TYPE protocol, string password, byte[] file)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, file);
            var downloader = new Downloader(device.PortName, 1, path, protocol, Encoding.UTF8.GetBytes(password));
            await Until(() => downloader.GetStatus() == DOWNLOADER_STATE.SUCCESS || downloader.GetStatus() == DOWNLOADER_STATE.ERROR, 40);
            File.Delete(path);
            return downloader;
        }

        [Theory]
        [InlineData(PROT_TYPE.PROT_AZT, 0x20000)]
        [InlineData(PROT_TYPE.SANKI_PROT, 3 * 512 + 100)]
        public async Task Downloader_WritesAndVerifiesEveryBlock(PROT_TYPE protocol, int size)
        {
            var file = new byte[size];
            new Random(protocol.GetHashCode()).NextBytes(file);

            var downloader = await Download(protocol, "123456", file);

            Assert.Equal(DOWNLOADER_STATE.SUCCESS, downloader.GetStatus());
            Assert.Equal(100, downloader.GetProcess());
            // The last block is filled up to 512 bytes.
            Assert.Equal(file.Concat(new byte[(512 - size % 512) % 512]), device.Firmware);
        }

        [Fact]
        public async Task Downloader_EndsInErrorWhenThePasswordOrTheStartIsRefused()
        {
            var downloader = await Download(PROT_TYPE.PROT_AZT, "654321", new byte[512]);

            Assert.Equal(DOWNLOADER_STATE.ERROR, downloader.GetStatus());
            Assert.False(string.IsNullOrEmpty(downloader.GetError()));
            Assert.Empty(device.Firmware);

            device.Refuses = (char)0x03;
            Assert.Equal(DOWNLOADER_STATE.ERROR, (await Download(PROT_TYPE.PROT_AZT, "123456", new byte[512])).GetStatus());
        }
    }
}
