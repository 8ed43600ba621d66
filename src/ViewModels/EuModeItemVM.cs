using Telrovik.Models;

namespace Telrovik.ViewModels
{
    /// <summary>
    /// One choice of module mode, with the name shown for it.
    /// </summary>
    public class EuModeItemVM
    {
        public EuMode EuMode { get; set; }
        public string Name { get; set; }
    }
}
