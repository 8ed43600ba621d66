/*
 * Polls one device address through an AztAsync proxy on a background thread and turns caller
 * requests into device commands. StartPoll starts the thread. Process first reads three parameters
 * to configure the proxy's value sizes, then on each pass reads the device status, transaction and
 * total, advances a local state machine and publishes the readings into _status under _locker.
 * SetupOrContinue and StopOrReset only set request flags, chosen by the current local state, which
 * the loop later acts on and clears. GetStatus hands out a copy of _status, and StopPoll ends the
 * loop after its current pass.
 */
using Telrovik.Models.Pump;
using System;
using System.Threading;

namespace Telrovik.Models
{
    public class PumpIssueModel
    {
        /// <summary>
        /// Loop condition for Process. StartPoll sets it true before the thread starts, and
        /// StopPoll sets it false.
        /// </summary>
        private bool isRunning;
        private readonly string ComString;
        private Thread? _thread;
        /// <summary>
        /// Created in StartPoll. It guards the reading fields that the finally block writes and
        /// GetStatus copies.
        /// </summary>
        private object _locker;

        private readonly int Address;
        /// <summary>
        /// Volume asked for while IDLE, with null meaning no request. It is cleared only when Start
        /// is sent in the SANCTION state.
        /// </summary>
        private int? _setupVolumeRequest;
        private bool _startRequest;
        private bool _stopRequest;
        private bool _resumeRequest;
        private bool _resetRequest;
        /// <summary>
        /// Stays false, with the three size reads retried every 500 ms, until all three parameters
        /// come back non-null.
        /// </summary>
        private bool _isConfigured;
        private readonly PumpState _status = new PumpState();

        public PumpIssueModel(string comPort, int address)
        {
            this.ComString = comPort;
            this.Address = address;
        }

        /// <summary>
        /// Thread body. The object parameter matches the parameterized thread delegate; Start()
        /// passes null and the value is not read.
        /// </summary>
        private void Process(object dummy)
        {
            int errorCount = 0;
            _status.LinkStatus = true;

            // One proxy serves the whole run and is disposed only after the loop exits.
            AztAsync proxy = new AztAsync(ComString, "");
            // Starting at ALTERNATIVE means NozzleStatus is published as true before any status
            // has been read.
            AztStatus s = AztStatus.ALTERNATIVE;
            AztAsync.AztTransactionInfo info = new AztAsync.AztTransactionInfo();
            double total = 0;

            while (isRunning)
            {
                try
                {
                    if (!_isConfigured)
                    {
                        var size = proxy.ReadParamRequest(Address, 35);
                        var sizeCalc = proxy.ReadParamRequest(Address, 34);
                        var tail = proxy.ReadParamRequest(Address, 36);
                        // If any read returned null, the proxy stays unconfigured and the next
                        // pass tries again.
                        if (size != null && sizeCalc != null && tail != null)
                        {
                            proxy.SetValuesSize(size.Value, sizeCalc.Value, tail.Value);
                            _isConfigured = true;
                        }
                        Thread.Sleep(500);
                    }
                    else
                    {
                        // All three reads happen before any decision, so an exception in any of
                        // them skips the state machine for this pass.
                        s = proxy.GetStatus(Address);
                        info = proxy.FullTransactionReq(Address);
                        total = proxy.TotalRequest(Address);

                        // Switches on the local state, while the freshly read device status s
                        // picks the transition.
                        switch (_status.Status)
                        {
                            case PumpStatus.IDLE:
                                if (s == AztStatus.SANCTION)
                                {
                                    _status.Status = PumpStatus.SANCTION;
                                }
                                else if (_setupVolumeRequest != null || s == AztStatus.ALTERNATIVE)
                                {
                                    // A volume request programs price 100 and volume × 1000 (for
                                    // example, 5 becomes 5000) before authorizing. Without a
                                    // request, the ALTERNATIVE status leads to ReadDose instead.
                                    if (_setupVolumeRequest != null)
                                    {
                                        proxy.SetPrice(Address, 100);
                                        proxy.SetVolume(Address, (int)_setupVolumeRequest * 1000);
                                    }
                                    else
                                    {
                                        proxy.ReadDose(Address);
                                    }
                                    // The local state stays IDLE here and moves to SANCTION only
                                    // on a later pass that reads SANCTION. Until then, this branch
                                    // may send Sanction again on every pass.
                                    proxy.Sanction(Address);
                                }
                                else if (_resumeRequest)
                                {
                                    // A resume set from COMPLITE survives the return to IDLE and
                                    // re-authorizes through Leaving then Sanction.
                                    proxy.Leaving(Address);
                                    proxy.Sanction(Address);
                                }
                                else
                                {
                                    // With no request, leftover device states are cleared: an
                                    // active issue is reset and a finished one is confirmed.
                                    if (s == AztStatus.ISSUE || s == AztStatus.SANCTION)
                                    {
                                        proxy.Reset(Address);
                                    }
                                    else if (s == AztStatus.ISSUE_COMPLITE_NORM || s == AztStatus.ISSUE_COMPLITE_OVF)
                                    {
                                        proxy.Confirm(Address);
                                    }
                                }
                                break;

                            case PumpStatus.SANCTION:
                                // A stop request takes priority over starting while the device is
                                // authorized.
                                if (s == AztStatus.SANCTION && _stopRequest)
                                {
                                    proxy.Reset(Address);
                                }
                                else if (s == AztStatus.SANCTION || _startRequest)
                                {
                                    // An authorized device triggers Start even without a start
                                    // request, so Start repeats each pass until the device leaves
                                    // SANCTION. All setup and start requests are consumed here.
                                    _setupVolumeRequest = null;
                                    _startRequest = _resumeRequest = false;
                                    proxy.Start(Address);
                                }
                                else if (s == AztStatus.ISSUE)
                                {
                                    _status.Status = PumpStatus.ISSUE;
                                    _startRequest = false;
                                }
                                else if (s == AztStatus.ISSUE_COMPLITE_NORM || s == AztStatus.ISSUE_COMPLITE_OVF)
                                {
                                    _stopRequest = false;
                                    _status.Status = PumpStatus.COMPLITE;
                                }
                                else if (s == AztStatus.NOZZLE_DOWN || s == AztStatus.NOZZLE_UP)
                                {
                                    // The authorization is gone, for example after a stop.
                                    _stopRequest = false;
                                    _status.Status = PumpStatus.IDLE;
                                }
                                break;

                            case PumpStatus.ISSUE:
                                if (s == AztStatus.ISSUE_COMPLITE_NORM || s == AztStatus.ISSUE_COMPLITE_OVF)
                                {
                                    _stopRequest = false;
                                    _status.Status = PumpStatus.COMPLITE;
                                }
                                else if (_stopRequest)
                                {
                                    // Reset is resent every pass while the stop flag stays set,
                                    // until the device reports completion.
                                    proxy.Reset(Address);
                                }
                                break;

                            case PumpStatus.COMPLITE:
                            case PumpStatus.ALARM:
                                // A nozzle status means the device is back at rest. Stop and reset
                                // are cleared, but _resumeRequest is kept so that the IDLE branch
                                // can act on it.
                                if (s == AztStatus.NOZZLE_DOWN || s == AztStatus.NOZZLE_UP)
                                {
                                    _stopRequest = false;
                                    _resetRequest = false;
                                    _status.Status = PumpStatus.IDLE;
                                }
                                else if (_resetRequest)
                                {
                                    // Confirm is resent every pass while reset is requested, until
                                    // a nozzle status returns the state to IDLE.
                                    proxy.Confirm(Address);
                                }
                                break;
                        }

                    }
                    // Any pass without an exception restores the link and clears the last error.
                    _status.LinkStatus = true;
                    _status.Error = null;
                    errorCount = 0;
                }
                catch (Exception ex)
                {
                    // After five consecutive failures the link is marked down. A success resets
                    // the count and sets LinkStatus back to true.
                    _status.Error = ex.Message;
                    // The count stops at five, so LinkStatus is set false just once per run of
                    // failures.
                    if (errorCount < 5)
                    {
                        errorCount++;
                        if (errorCount == 5) _status.LinkStatus = false;
                    }
                }
                finally
                {
                    // Runs after failed passes as well and publishes whatever s, info and total
                    // last held, either from the latest successful reads or their initial values.
                    lock (_locker)
                    {
                        _status.Amount = info.Amount;
                        _status.Price = info.Price;
                        // Volume is divided by 10. For the total, the double is truncated to int
                        // before the integer division: 12345.7 becomes 12345, then 1234.
                        _status.Volume = info.Volume / 10;
                        _status.Total = (int)total / 10;
                        // True for every status except NOZZLE_DOWN and SANCTION.
                        _status.NozzleStatus = (s != AztStatus.NOZZLE_DOWN && s != AztStatus.SANCTION);
                    }
                }
            }
            proxy.Dispose();
        }

        /// <summary>
        /// Returns null until StartPoll has run, which also avoids locking a _locker that does not
        /// exist yet. The copy is made under the lock, so later updates by the poll thread do not
        /// reach the caller.
        /// </summary>
        public PumpState? GetStatus()
        {

            if (_thread == null) return null;
            lock(_locker)
            {
                return new PumpState
                {
                    Amount = _status.Amount,
                    Volume = _status.Volume,
                    NozzleStatus = _status.NozzleStatus,
                    Status = _status.Status,
                    Error = _status.Error,
                    Price = _status.Price,
                    Total = _status.Total,
                    LinkStatus = _status.LinkStatus
                };
            }
        }

        /// <summary>
        /// Only the first call starts a thread. _thread is never cleared, so later calls do
        /// nothing, including calls made after StopPoll.
        /// </summary>
        public void StartPoll()
        {
            if (_thread == null)
            {
                _locker = new object();
                // Set before the thread starts, so a StopPoll right after this call is not lost.
                isRunning = true;
                _thread = new Thread(Process);
                // A background thread does not keep the process alive if StopPoll is never called.
                _thread.IsBackground = true;
                _thread.Start();
            }
        }

        /// <summary>
        /// Does not wait for the thread. The current pass, including its device calls, finishes
        /// first.
        /// </summary>
        public void StopPoll()
        {
            if (_thread != null)
            {
                isRunning = false;
            }
        }

        /// <summary>
        /// What the request means depends on the local state. IDLE sets a volume, COMPLITE asks for
        /// confirm and then resume, and SANCTION asks for start. In ISSUE or ALARM the call has no
        /// effect.
        /// </summary>
        public void SetupOrContinue(int volume)
        {
            if (_status.Status == PumpStatus.IDLE) _setupVolumeRequest = volume;
            if (_status.Status == PumpStatus.COMPLITE) _resumeRequest = _resetRequest = true;
            if (_status.Status == PumpStatus.SANCTION) _startRequest = true;
        }

        /// <summary>
        /// ISSUE and SANCTION request a stop, while COMPLITE and ALARM request a confirm. In IDLE
        /// nothing changes.
        /// </summary>
        public void StopOrReset()
        {
            if (_status.Status == PumpStatus.ISSUE) _stopRequest = true;
            if (_status.Status == PumpStatus.COMPLITE || _status.Status == PumpStatus.ALARM) _resetRequest = true;
            if (_status.Status == PumpStatus.SANCTION) _stopRequest = true;
        }
    }
}
