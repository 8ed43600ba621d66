/*
 * Pump status codes as characters '0' to '5', then ALTERNATIVE '8'.
 */
namespace Telrovik.Models.Pump
{
	public enum AztStatus
	{
		NOZZLE_DOWN = '0',
		NOZZLE_UP,
		SANCTION,
		ISSUE,
		ISSUE_COMPLITE_NORM,
		ISSUE_COMPLITE_OVF,
		ALTERNATIVE = '8'
	}
}
