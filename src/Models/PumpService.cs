/*
 * Offers one-shot async device operations on one port. Each method opens its own AztAsync proxy,
 * runs the blocking proxy call on a thread-pool thread through Task.Run, and disposes the proxy
 * when the method finishes after the await. Nothing is kept between calls, so ReadLastDose repeats
 * the size configuration every time. Proxy exceptions pass through the returned task, except in
 * GetParameters and WriteParameter, which catch them.
 */
using Telrovik.Models.Pump;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Telrovik.Models
{
    public class ParameterValue
    {
        public int Number { get; set; }
        public int? Value { get; set; }
        /// <summary>
        /// False when the proxy returned null for that parameter without throwing.
        /// </summary>
        public bool Valid => Value.HasValue;
    }

    public class GetParametersResult
    {
        public List<ParameterValue> Params { get; set; }
        public string Error { get; set; }
    }

    public class EventRecordBase
    {
        /// <summary>
        /// Each member's value is the character code of a digit, so casting a char such as '3' to
        /// EventType gives OccuredError.
        /// </summary>
        public enum EventType
        {
            ParameterModified = '0',
            AdjustmentRationModified = '1',
            DatetimeCorrection = '2',
            OccuredError = '3',
            OccuredFatalError = '4',
            ResettedError = '5',
            Overflow = '6',
            UnexpectedIssueStart = '7',
            UnexpectedIssueConfirm = '8'
        };

        public int RecordCount { get; set; }
        public DateTime DateTime { get; set; }
        public EventType Type { get; set; }
        public int ParamNumber { get; set; }
        public int ParamPreviousValue { get; set; }
        public int ParamNewValue { get; set; }
    }

    public class PumpService
    {
        private readonly string ComString;
        public PumpService(string comPort) => ComString = comPort;

        public async Task<int?> ReadDose(int address)
        {
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() => proxy.ReadDose(address));
        }

        public async Task<string> GetChipID(int address)
        {
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() => proxy.GetChipUID(address));
        }

        /// <summary>
        /// Reads parameters in the given order. An empty list returns an empty Params with a null
        /// Error.
        /// </summary>
        public async Task<GetParametersResult> GetParameters(int address, params int[] numbers)
        {
            using var proxy = new AztAsync(ComString, "");
            // Built outside the task and filled inside it. After a failure it still holds the
            // values read before the exception.
            GetParametersResult result = new GetParametersResult { Params = new List<ParameterValue>() };
            return await Task.Run(() =>
            {
                foreach (var num in numbers)
                {
                    try
                    {
                        result.Params.Add(new ParameterValue
                        {
                            Number = num,
                            Value = proxy.ReadParamRequest(address, num)
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex.Message;
                        // Stops at the first exception, so later numbers are not read and Error
                        // holds only that message.
                        return result;
                    }
                }
                return result;
            });
        }

        public async Task<bool> WriteParameter(int address, int number, int value, string password)
        {
            // The password reaches the proxy as its UTF-8 bytes.
            var bytes = System.Text.Encoding.UTF8.GetBytes(password);
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() =>
            {
                try
                {
                    return proxy.WriteParamRequest(address, number, value, bytes);
                }
                catch
                {
                    // Any exception is reported as false, so a failed write and a refused write
                    // look the same to the caller.
                    return false;
                }
            });
        }

        public async Task<bool> WriteTotal(int address, int value)
        {
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() => proxy.WriteTotal(address, value));
        }

        public async Task WriteCommonParameter(int paramNumber, int paramValue)
        {
            using var proxy = new AztAsync(ComString, "");
            await Task.Run(() => proxy.WriteCommonParam(paramNumber, paramValue));
        }

        public async Task<int?> ReadID()
        {
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() => proxy.ReadID());
        }

        public async Task<(int? address, int? mode)> ReadAddressByID(int id, int idx)
        {
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() => proxy.ReadAddressByID(id , idx));
        }

        public async Task<bool> WriteAddressByID(int id, int idx, int address, int mode)
        {
            using var proxy = new AztAsync(ComString, "");
            return await Task.Run(() => proxy.WriteAddressByID(id, idx, address, mode));
        }

        public async Task<AztAsync.AztTransactionInfo> ReadLastDose(int address)
        {
            using var aztasync = new AztAsync(ComString, "");
            return await Task.Run(() =>
            {

                // Uses the same three size reads as the polling loop's configuration step.
                var size = aztasync.ReadParamRequest(address, 35);
                var sizeCalc = aztasync.ReadParamRequest(address, 34);
                var tail = aztasync.ReadParamRequest(address, 36);

                if (size != null && sizeCalc != null && tail != null)
                {
                    aztasync.SetValuesSize(size.Value, sizeCalc.Value, tail.Value);
                    // Waits one second after configuring before reading. If any read was null,
                    // SetValuesSize is skipped and the transaction is still requested.
                    Thread.Sleep(1000);
                }

                return aztasync.FullTransactionReq(address);
            });
        }

        public async Task<int?> GetEventsCount(int address)
        {
            using var aztasync = new AztAsync(ComString, "");
            // Reads event index 0 and keeps only its Quantity.
            return await Task.Run(() => aztasync.GetEvent(address, 0).Quantity);
        }

        public async Task<AztAsync.AztEvent> GetEvent(int address, int index)
        {
            using var aztasync = new AztAsync(ComString, "");
            // Returns the whole event record for the given index.
            return await Task.Run(() => aztasync.GetEvent(address, index));
        }
    }
}
