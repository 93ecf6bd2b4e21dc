using System;
using System.Collections.Generic;

namespace SolmeLix.Utils.Simulated
{
    /// <summary>
    /// One unit's samples for one frame, all its channels back to back.
    /// </summary>
    internal class SimulatedDataFrame
    {
        public readonly Guid ID;
        public readonly List<double> Data;
        public readonly ushort Offset;

        public SimulatedDataFrame(Guid id, List<double> data, ushort offset)
        {
            ID = id;
            Data = data;
            Offset = offset;
        }
    }
}
