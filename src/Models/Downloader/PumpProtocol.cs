/*
 * Pairs a description string with a PROT_TYPE value for one protocol.
 */
namespace Telrovik.Models.Downloader
{
    public class PumpProtocol
    {
        public string Descr { get; set; }
        public PROT_TYPE ProtocolType { get; set; }
    }
}
