/*
 * Declares the pump status values and the EuMode values, each numbered from zero in order.
 */
using Prism.Mvvm;

namespace Telrovik.Models
{
    public enum PumpStatus
    {
        IDLE,
        SANCTION,
        ISSUE,
        COMPLITE,
        ALARM,
    }

    public enum EuMode
    {
        Off,
        Separated,
        CombineA,
        CombineB
    }

}
