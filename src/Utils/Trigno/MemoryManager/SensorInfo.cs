namespace SolmeLix.Utils.Trigno.MemoryManager
{
    /// <summary>
    /// Basic sensor information as relates to the memory struct. 
    /// </summary>
    public class SensorInfo
    {
        /// <summary>
        /// SID found in the MemStruct.
        /// </summary>
        public int SID; 

        /// <summary>
        /// The sticker number of the Sensor. Unique TRIGNO SENSORS only provided.
        /// </summary>
        public int StickerNumber;

        /// <summary>
        /// The slot in which the STICKER is placed in the MemStruct
        /// </summary>
        public int SlotNumber;

        /// <summary>
        /// The Mode of the sensor
        /// </summary>
        public int Mode;

        /// <summary>
        /// DIO 0
        /// </summary>
        public bool Dio_0;

        /// <summary>
        /// DIO 1
        /// </summary>
        public bool Dio_1;

        /// <summary>
        /// DIO 6
        /// </summary>
        public bool Dio_6;

        /// <summary>
        /// The Quarantine flag of SID being marked for future use
        /// </summary>
        public bool qFlag;

        /// <summary>
        /// Lets the trial recorder know which segment the SID has attached to
        /// This value changes with each Segment (trial) recorded.
        /// </summary>
        public int SegmentNumber = -1;

        /// <summary>
        /// The data reporting index (sequentially)
        /// </summary>
        public int IndexNumber = -1;

        /// <summary>
        /// Constructor for easy sensor information carrier.
        /// </summary>
        public SensorInfo(int sid, int stickerNumber, int slotNumber, int mode, bool dio_0, bool dio_1, bool dio_6, bool quarantineFlag, int segmentNumber = -1, int indexNumber = -1 )
        {
            // SegmentNumber and IndexNumber stay -1 unless given, which marks them as not yet
            // assigned to a segment or reporting position.
            SID = sid;
            StickerNumber = stickerNumber;
            SlotNumber = slotNumber;
            Mode = mode;
            Dio_0 = dio_0;
            Dio_1 = dio_1;
            Dio_6 = dio_6;
            qFlag = quarantineFlag;
            SegmentNumber = segmentNumber;
            IndexNumber = indexNumber;
        }
    }
}
