/*
 * Lists the downloader's progress states and the two framings for its first command.
 */
namespace Telrovik.Models.Downloader
{
    public enum DOWNLOADER_STATE
    {
        IDLE,
        WRITE,
        VERIFY,
        SUCCESS,
        ERROR
    }


    public enum PROT_TYPE
    {
        PROT_AZT,
        SANKI_PROT
    }
}
