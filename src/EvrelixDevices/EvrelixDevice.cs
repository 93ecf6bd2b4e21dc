/*
 * Device description built from a list of source types. It keeps the pipeline identifier and the
 * licensing strings, and holds a Bluetooth LE adapter only when a Bluetooth type was requested.
 */
using System.Collections.Generic;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace SolmeLix.EvrelixDevices
{
    public class EvrelixDevice : IEvrelixDevice
    {
        public EvrelixDevice(SourceType[] types, string uniquePipelineIdentifier)
        {
            PipelineIdentifier = uniquePipelineIdentifier;
            CurrentSourceTypes = new List<SourceType>();
            // Types are copied in order with no de-duplication, and a null array throws here.
            foreach (var type in types)
            {
                CurrentSourceTypes.Add(type);
                if (type == SourceType.TRIGNO_BT)
                {
                    // Only TRIGNO_BT sets this property; for any other mix of types it stays null.
                    SourceTemplate = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
                }
            }
        }
        
        public string PipelineIdentifier { get; }

        public object SourceTemplate { get; }

        public List<SourceType> CurrentSourceTypes { get; }

        public string License {
            set;
            get;
        }

        public string Key {
            set;
            get;
        }
    }
}
