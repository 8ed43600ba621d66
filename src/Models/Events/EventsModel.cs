/*
 * Reads a pump's event journal through PumpService and reports it as a success flag, error text
 * and event list. The count is read first, then each index from 0 to count-1, with a new
 * PumpService per call; any exception becomes a failure carrying its message.
 */
using Telrovik.Models.Pump;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telrovik.Models.Events
{
    public class EventsModel
    {
        public async Task<(bool Success, string Error, List<AztAsync.AztEvent> Events)> ReadAllEvents(string port, int address)
        {
            try
            {
                var count = await new PumpService(port).GetEventsCount(address);

                // A null count, or one of zero or below, ends in the no-events failure.
                if (count != null && count > 0)
                {
                    var list = new List<AztAsync.AztEvent>();

                    for (var i = 0; i < count; i++)
                    {
                        var e = await new PumpService(port).GetEvent(address, i);

                        if (e != null)
                            list.Add(e);
                    }

                    return (true, null, list);
                }

                return (false, "События отсутвуют", null);
            }
            catch (System.Exception e)
            {
                return (false, e.Message, null);
            }
        }
    }
}
