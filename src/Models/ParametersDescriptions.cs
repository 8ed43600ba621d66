using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telrovik.Models.Parameters;

namespace Telrovik.Models
{
    /// <summary>
    /// Descriptions of the controller's parameters by number, read from params.json.
    /// </summary>
    public static class ParametersDescriptions
    {
        public static Dictionary<int, string> Descr { get; private set; } = new Dictionary<int, string>();

        public static void Initialize()
        {
            Descr = Parameter.DeserializeParameters(File.ReadAllText("params.json")).ToDictionary(a => a.DeviceParameterNumber, a => a.Descr);
        }
    }
}
