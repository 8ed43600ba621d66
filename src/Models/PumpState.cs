/*
 * A plain holder of settable volume, amount, price, total, status, nozzle and link flags and error
 * text, with no logic.
 */
namespace Telrovik.Models
{
    public class PumpState
    {
        public int Volume { get; set; }
        public int Amount { get; set; }
        public int Price { get; set; }
        public int Total { get; set; }
        public PumpStatus Status { get; set; }
        public bool NozzleStatus { get; set; }
        public bool LinkStatus {get;set;}
        public string Error { get; set; }
    }
}
