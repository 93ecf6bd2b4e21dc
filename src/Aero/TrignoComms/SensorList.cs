/*
 * Keeps its own copy of a label-to-sensor map and applies or reads sample modes by position in
 * that copy's enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolmeLix.Components.TrignoRf;

namespace Aero.TrignoComms
{
    public class SensorList
    {

        /// <summary>
        /// Null until AddSensor runs; the getters dereference it.
        /// </summary>
        private Dictionary<String, SensorTrignoRf> ComponentDict;

        public SensorList()
        {
        }

        public void AddSensor(Dictionary<String,SensorTrignoRf> sensorList)
        { 
          // Copies the map so later rebuilds of the source dictionary do not change this list.
          ComponentDict = new Dictionary<string, SensorTrignoRf>(sensorList);
        }

        public String[] getKeys()
        {
            return ComponentDict.Keys.ToArray();
        }

        public SensorTrignoRf[] getValues()
        {
            return ComponentDict.Values.ToArray();
        }

        public void setSampleMode(int componentNum, string sampleMode)
        {
            // An out-of-range position throws IndexOutOfRangeException from the array.
            getValues()[componentNum].SelectSampleMode(sampleMode);
        }

        public List<string> getSampleMode()
        {
            var temp = getValues();


            List<string> sampleModes = new List<string>();
            foreach (var sensor in temp)
            {
                sampleModes.Add(sensor.Configuration.ModeString);
            }
            return sampleModes;
        }

    }
}
