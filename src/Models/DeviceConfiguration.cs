namespace Telrovik.Models
{
    /// <summary>
    /// Addresses of sides A and B and the mode of each of the six modules; 0 means no address.
    /// </summary>
    public class DeviceConfiguration
    {
        public int[] AddressA { get; set; } = new int[6];
        public int[] AddressB { get; set; } = new int[6];
        public EuMode[] EuModes { get; set; } = new EuMode[6];
    }
}
