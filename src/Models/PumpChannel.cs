/*
 * Provides a fixed, in-code table of twelve channels through Configure. Each entry pairs a label
 * with a channel index and a parameter number. Nothing here talks to the device, and each call
 * builds a new list.
 */
using System.Collections.Generic;

namespace Telrovik.Models
{
    public class PumpChannel
    {
        /// <summary>
        /// Holds the Russian label text set in Configure.
        /// </summary>
        public string Descr { get; set; }
        public int Idx { get; set; }
        /// <summary>
        /// An int holding a parameter number, 101 to 112 in the Configure table.
        /// </summary>
        public int HasValidParamNo { get; set; }
        /// <summary>
        /// Builds the 12 channels: indices 0 to 5 are side A and 6 to 11 are side B, which matches
        /// the +6 offset for side B in ParametersModel. Each HasValidParamNo is 101 plus the index.
        /// </summary>
        public static List<PumpChannel> Configure()
        {
            return new List<PumpChannel>()
            {
                new PumpChannel() { Descr = "Сторона A, РК 1", Idx = 0, HasValidParamNo = 101 },
                new PumpChannel() { Descr = "Сторона A, РК 2", Idx = 1, HasValidParamNo = 102 },
                new PumpChannel() { Descr = "Сторона A, РК 3", Idx = 2, HasValidParamNo = 103 },
                new PumpChannel() { Descr = "Сторона A, РК 4", Idx = 3, HasValidParamNo = 104 },
                new PumpChannel() { Descr = "Сторона A, РК 5", Idx = 4, HasValidParamNo = 105 },
                new PumpChannel() { Descr = "Сторона A, РК 6", Idx = 5, HasValidParamNo = 106 },
                new PumpChannel() { Descr = "Сторона B, РК 1", Idx = 6, HasValidParamNo = 107 },
                new PumpChannel() { Descr = "Сторона B, РК 2", Idx = 7, HasValidParamNo = 108 },
                new PumpChannel() { Descr = "Сторона B, РК 3", Idx = 8, HasValidParamNo = 109 },
                new PumpChannel() { Descr = "Сторона B, РК 4", Idx = 9, HasValidParamNo = 110 },
                new PumpChannel() { Descr = "Сторона B, РК 5", Idx = 10, HasValidParamNo = 111 },
                new PumpChannel() { Descr = "Сторона B, РК 6", Idx = 11, HasValidParamNo = 112 },
            };
        }
    }
}
