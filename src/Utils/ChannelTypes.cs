namespace SolmeLix.Utils
{
    public enum ChannelTypes
    {
        /// <summary>
        /// Values are numbered in order, so new entries go before UNKNOWN to keep the existing
        /// numbers.
        /// </summary>
        EMG,
        ANALOG,
        RMS,
        ArithmeticMean,
        MedianFrequency,
        ACC,
        GYRO,
        MAG,
        ORIENTATION,
        ACCURACY,
        Debug, //for Wireless Debug Page (developer tool)
        SkinCheck, //part of SkinCheck
        Pressure,//for Sensor Pressure
        //TrignoBT Types!
        HeartRate,//for ECG sensors
        SaturatedHemoglobinPercentage,//for oximetry sensors
        TotalHemoglobinConcentration,
        Count,//for FES Phase Count channels
        Speed,//for FES
        Distance,//for FES
        AverageCadence,//for FES Sprint 
        AverageAngularVelocity,//for FES Sprint
        AverageTorque,//for FES Sprint
        AveragePower,//for FES Sprint
        Coordinate,//for FES Sprint
        Progress, //for Sprint state enumeration
        BreathState,
        RF,//Experimental, disabled for now. used to represent pressure sensor measuring respiratory rate
        Tv,
        Ve,
        VO2,
        FeO2,
        Temperature,
        Humidity,
        Frequency,
        EKG,
        Event,
        FluidLoss,      // Used to represent cumulative fluid loss during the exercise session
        ElectrolyteLoss,    // Used to represent cumulative electrolyte loss during the exercise session
        UNKNOWN
    }
}
