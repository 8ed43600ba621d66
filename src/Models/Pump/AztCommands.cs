/*
 * Command codes as character values; members without an initializer take the previous value plus
 * one, so SANCTION is '2' and SET_VOLUME is 'T'.
 */
namespace Telrovik.Models.Pump
{
    public enum AztCommands
    {
        STATUS_REQUEST = '1',
        SANCTION,
        RESET,
        CURRENT_TRANS_REQ,
        FULL_TRANS_REQ,
        TOTAL_REQ,
        TYPE_REQ,
        CONFIRM,
        SET_PRICE = 'Q',
        SET_MONEY = 'S',
        SET_VOLUME,
        LEAVING,
        START,
        READ_DOSE = 'X',
        READ_PARAM_EXT = 'Z',
        WRITE_PARAM_EXT,
        WRITE_DEVICE_ADDR = ']',
        WRITE_TOTAL = 'J',
        GET_LOG_ITEM = '^'
    }
}
