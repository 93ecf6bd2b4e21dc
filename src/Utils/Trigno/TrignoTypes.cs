/*
 * Builds lookup tables that map each PACKET_TYPE to its wire code and expected payload length for
 * four device families, chosen by TRIGNO_TYPE. CENTRO uses two-byte codes, while BASESTATION, LITE
 * and LINK each use a one-byte code. The static constructor fills the tables through private Add
 * helpers, which write a code entry and its matching length entry together. The public static
 * methods then read the tables in three directions: type to code, code to type, and type to
 * length. Each lookup picks a table by family and checks that the key or value exists, otherwise
 * returning a fallback such as false, 0, 0xff, {0xff, 0xff} or NOT_INITIALIZED_OR_UNDEFINED.
 * Entries are added only by the private helpers, and those are called only from the static
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeLix.Utils.Trigno
{
    /// <summary>
    /// The class declares only static members, so the static constructor fills the tables on the
    /// first use of any member, whether or not Instance is read.
    /// </summary>
    internal sealed class TrignoTypes
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, on the first read of
        /// Instance, and that creation is thread-safe.
        /// </summary>
        private static readonly Lazy<TrignoTypes> lazy = new Lazy<TrignoTypes>(() => new TrignoTypes());
        /// <summary>
        /// Centro codes: each value is a two-element array that GetTypeFromBytes compares at index
        /// 0 and then index 1. Its keys match TorrentPacketLengths because AddCentroEntry writes
        /// both tables together.
        /// </summary>
        private static Dictionary<PACKET_TYPE, byte[]> TorrentPacketTypes = new Dictionary<PACKET_TYPE, byte[]>();
        /// <summary>
        /// Centro payload lengths. Two entries store -1 instead of a byte count.
        /// </summary>
        private static Dictionary<PACKET_TYPE, int> TorrentPacketLengths = new Dictionary<PACKET_TYPE, int>();
        /// <summary>
        /// Base station one-byte codes; the lengths are in the table two lines below. AddEntry and
        /// AddTrignoEntry fill these tables, while the Lite, Link and Lite/Link helpers never touch
        /// them.
        /// </summary>
        private static Dictionary<PACKET_TYPE, byte> TrignoPacketTypes = new Dictionary<PACKET_TYPE, byte>();
        private static Dictionary<PACKET_TYPE, int> TrignoPacketLengths = new Dictionary<PACKET_TYPE, int>();
        /// <summary>
        /// Every AddEntry call also adds here. So a packet that AddEntry gives the base station
        /// always has a Lite entry too, and its Lite length defaults to the base length.
        /// </summary>
        private static Dictionary<PACKET_TYPE, byte> TrignoLitePacketTypes = new Dictionary<PACKET_TYPE, byte>();
        private static Dictionary<PACKET_TYPE, int> TrignoLitePacketLengths = new Dictionary<PACKET_TYPE, int>();
        /// <summary>
        /// Only the seven-parameter AddEntry overload and the Lite/Link and Link helpers fill the
        /// Link tables. The four- and five-argument AddEntry calls add nothing here.
        /// </summary>
        private static Dictionary<PACKET_TYPE, byte> TrignoLinkPacketTypes = new Dictionary<PACKET_TYPE, byte>();
        private static Dictionary<PACKET_TYPE, int> TrignoLinkPacketLengths = new Dictionary<PACKET_TYPE, int>();


        /// <summary>
        /// Returns the single lazily created instance.
        /// </summary>
        public static TrignoTypes Instance => lazy.Value;

        /// <summary>
        /// Checks a received payload length against the table for the chosen family. It returns
        /// false both when the length differs and when the family has no entry for packetType, so
        /// the result cannot tell a wrong length from an unknown packet. Example: (BASESTATION,
        /// BATTERY, 20) gives true, but (LITE, BATTERY, 20) gives false because the Lite length of
        /// BATTERY is 8.
        /// </summary>
        public static bool ConfirmLengthOfType(TRIGNO_TYPE trignoType, PACKET_TYPE packetType, int length)
        {
            // ContainsKey guards each indexer read, which would otherwise throw
            // KeyNotFoundException. A family match with a missing key falls through the later
            // branches, which all fail their family test.
            if (trignoType == TRIGNO_TYPE.CENTRO && TorrentPacketLengths.ContainsKey(packetType))
            {
                return TorrentPacketLengths[packetType] == length;
            }
            if (trignoType == TRIGNO_TYPE.BASESTATION && TrignoPacketLengths.ContainsKey(packetType))
            {
                return TrignoPacketLengths[packetType] == length;
            }
            if (trignoType == TRIGNO_TYPE.LITE && TrignoLitePacketLengths.ContainsKey(packetType))
            {
                return TrignoLitePacketLengths[packetType] == length;
            }
            if (trignoType == TRIGNO_TYPE.LINK && TrignoLinkPacketLengths.ContainsKey(packetType))
            {
                return TrignoLinkPacketLengths[packetType] == length;
            }
            return false;
        }
        /// <summary>
        /// Returns the stored payload length for the family, or 0 when there is none. A 0 result
        /// matches both a missing entry and the many packets stored with length 0, such as PING on
        /// BASESTATION. For CENTRO, GET_CONNECTED_DEVICE_ATTRIBUTES and its ACK return -1.
        /// </summary>
        public static int GetLengthOfType(TRIGNO_TYPE trignoType, PACKET_TYPE packetType)
        {
            if (trignoType == TRIGNO_TYPE.CENTRO && TorrentPacketLengths.ContainsKey(packetType))
            {
                return TorrentPacketLengths[packetType];
            }
            if (trignoType == TRIGNO_TYPE.BASESTATION && TrignoPacketLengths.ContainsKey(packetType))
            {
                return TrignoPacketLengths[packetType];
            }
            if (trignoType == TRIGNO_TYPE.LITE && TrignoLitePacketLengths.ContainsKey(packetType))
            {
                return TrignoLitePacketLengths[packetType];
            }
            if (trignoType == TRIGNO_TYPE.LINK && TrignoLinkPacketLengths.ContainsKey(packetType))
            {
                return TrignoLinkPacketLengths[packetType];
            }
            return 0;
        }
        /// <summary>
        /// Maps a packet type to its one-byte code for BASESTATION, LITE or LINK. There is no
        /// CENTRO branch, so CENTRO always yields 0xff; GetBytesFromType serves that family.
        /// Example: (LITE, PING) gives 0xcc and (BASESTATION, PING) gives 0xfc.
        /// </summary>
        public static byte GetByteFromType(TRIGNO_TYPE trignoType, PACKET_TYPE packetType)
        {
            if(trignoType == TRIGNO_TYPE.BASESTATION && TrignoPacketTypes.ContainsKey(packetType))
            {
                return TrignoPacketTypes[packetType];
            }
            if (trignoType == TRIGNO_TYPE.LITE && TrignoLitePacketTypes.ContainsKey(packetType))
            {
                return TrignoLitePacketTypes[packetType];
            }
            if (trignoType == TRIGNO_TYPE.LINK && TrignoLinkPacketTypes.ContainsKey(packetType))
            {
                return TrignoLinkPacketTypes[packetType];
            }
            // 0xff is also the code stored for ERROR in all three one-byte tables. So (LITE,
            // ERROR) and a missing entry return the same byte.
            return 0xff;
        }
        /// <summary>
        /// Two-byte counterpart of GetByteFromType that answers only for CENTRO; every other family
        /// gets a newly allocated {0xff, 0xff}. Example: (CENTRO, PING) returns {0x20, 0x0c}.
        /// </summary>
        public static byte[] GetBytesFromType(TRIGNO_TYPE trignoType, PACKET_TYPE packetType)
        {
            // The key is checked in the length table but the value is read from the code table.
            // This works because AddCentroEntry always adds a key to both. The array returned is
            // the one held in the table, not a copy.
            if (trignoType == TRIGNO_TYPE.CENTRO && TorrentPacketLengths.ContainsKey(packetType))
            {
                return TorrentPacketTypes[packetType];
            }
            return new byte[] { 0xff, 0xff };
        }

        /// <summary>
        /// Reverse lookup from a received one-byte code to a packet type. It scans the chosen
        /// family's entries one by one and returns NOT_INITIALIZED_OR_UNDEFINED for an unknown
        /// code, and for CENTRO, which has no one-byte table.
        /// </summary>
        public static PACKET_TYPE GetTypeFromByte(TRIGNO_TYPE trignoType, byte packetType)
        {
            if (trignoType == TRIGNO_TYPE.BASESTATION && TrignoPacketTypes.Values.Contains(packetType))
            {
                // Values.Contains scans the values once to confirm a match exists; FirstOrDefault
                // then scans again and returns the first pair the dictionary enumerates with that
                // value.
                return TrignoPacketTypes.FirstOrDefault(x => x.Value == packetType).Key;
            }
            if (trignoType == TRIGNO_TYPE.LITE && TrignoLitePacketTypes.Values.Contains(packetType))
            {
                // A code can belong to several types in one table. Lite and Link store 0xc0 for
                // ENABLE_START_INPUT_TRIGGER, ENABLE_STOP_INPUT_TRIGGER, ENABLE_OUTPUT_TRIGGERS,
                // ENABLE_ALL_TRIGGERS and DISABLE_ALL_TRIGGERS, so decoding 0xc0 yields only one
                // of the five.
                return TrignoLitePacketTypes.FirstOrDefault(x => x.Value == packetType).Key;
            }
            if (trignoType == TRIGNO_TYPE.LINK && TrignoLinkPacketTypes.Values.Contains(packetType))
            {
                return TrignoLinkPacketTypes.FirstOrDefault(x => x.Value == packetType).Key;
            }
            return PACKET_TYPE.NOT_INITIALIZED_OR_UNDEFINED;
        }
        /// <summary>
        /// Reverse lookup for Centro two-byte codes. trignoType is not read: the Centro table is
        /// searched whatever family is passed. packetType needs at least two elements, or reading
        /// index 1 throws IndexOutOfRangeException; any further bytes are ignored. Example: {0x20,
        /// 0x0c} gives PING.
        /// </summary>
        public static PACKET_TYPE GetTypeFromBytes(TRIGNO_TYPE trignoType, byte[] packetType)
        {
            // With no match, FirstOrDefault returns a default KeyValuePair, so the result is
            // default(PACKET_TYPE), the enum's zero value.
            return TorrentPacketTypes.FirstOrDefault(x => x.Value[0] == packetType[0] && x.Value[1] == packetType[1]).Key;
        }

        /// <summary>
        /// Adds a packet to the base station and Lite tables only, with no Link entry. The Lite
        /// length is length unless optionalLiteLength is 0 or more; -1 means "same as base".
        /// Dictionary.Add throws on a repeated key, and because this runs inside the static
        /// constructor, a duplicate would surface as TypeInitializationException on first use of
        /// the type. Example: (BATTERY, 0x18, 0x04, 20, 8) stores base 0x18/20 and Lite 0x04/8.
        /// </summary>
        private static void AddEntry(PACKET_TYPE key, byte trignoValue, byte trignoLiteValue, int length, int optionalLiteLength = -1)
        {
            TrignoPacketTypes.Add(key, trignoValue);
            TrignoLitePacketTypes.Add(key, trignoLiteValue);


            TrignoPacketLengths.Add(key, length);

            if (optionalLiteLength > -1)
            {
                TrignoLitePacketLengths.Add(key, optionalLiteLength);
            }
            else
            {
                TrignoLitePacketLengths.Add(key, length);
            }
        }
        /// <summary>
        /// Overload that also adds a Link code. Any call with six or seven arguments binds here,
        /// because the other overload takes at most five. The fourth argument then goes to the byte
        /// parameter trignoLinkValue, and an int constant such as 163 converts to it. Lite and Link
        /// lengths each fall back to length when left at -1. Example: (GET_FIRMWARE_VERSION_ACK,
        /// 0xc7, 0xa5, 163, 10, 2, 6) stores base 0xc7/10, Lite 0xa5/2 and Link 163/6.
        /// </summary>
        private static void AddEntry(PACKET_TYPE key, byte trignoValue, byte trignoLiteValue, byte trignoLinkValue, int length, int optionalLiteLength = -1, int optionalLinkLength = -1)
        {
            TrignoPacketTypes.Add(key, trignoValue);
            TrignoLitePacketTypes.Add(key, trignoLiteValue);
            TrignoLinkPacketTypes.Add(key, trignoLinkValue);


            TrignoPacketLengths.Add(key, length);

            if (optionalLiteLength > -1)
            {
                TrignoLitePacketLengths.Add(key, optionalLiteLength);
            }
            else
            {
                TrignoLitePacketLengths.Add(key, length);
            }

            // The Link length does not follow the Lite length: a call that sets only
            // optionalLiteLength still gives Link the base length.
            if (optionalLinkLength > -1)
            {
                TrignoLinkPacketLengths.Add(key, optionalLinkLength);
            }
            else
            {
                TrignoLinkPacketLengths.Add(key, length);
            }
        }
        /// <summary>
        /// Adds a packet to Lite and Link only, with a separate code for each; the base station
        /// tables are not touched. The Link length copies liteLength unless optionalLinkLength is 0
        /// or more. Example: (READ_NORDIC_ADDRESS_ACK, 0xB1, 0xad, 6) stores Lite 0xB1/6 and Link
        /// 0xad/6.
        /// </summary>
        private static void AddTrignoLiteLinkEntry(PACKET_TYPE key, byte trignoLitePacketType, byte trignoLinkPacketType, int liteLength, int optionalLinkLength = -1)
        {
            TrignoLitePacketTypes.Add(key, trignoLitePacketType);
            TrignoLinkPacketTypes.Add(key, trignoLinkPacketType);

            TrignoLitePacketLengths.Add(key, liteLength);
            if(optionalLinkLength > -1)
            {
                TrignoLinkPacketLengths.Add(key, optionalLinkLength);
            }
            else
            {
                TrignoLinkPacketLengths.Add(key, liteLength);
            }
        }
        /// <summary>
        /// Lite/Link form that uses one code and one length for both tables. A call with exactly
        /// three arguments binds here, since the other overload needs four. Example:
        /// (READ_FAULT_LOG_ENTRY_ACK, 0x53, 0x38) stores 0x53 with length 56 in both tables.
        /// </summary>
        private static void AddTrignoLiteLinkEntry(PACKET_TYPE key, byte trignoPacketType,int length)
        {
            TrignoLitePacketTypes.Add(key, trignoPacketType);
            TrignoLinkPacketTypes.Add(key, trignoPacketType);

            TrignoLitePacketLengths.Add(key, length);
            TrignoLinkPacketLengths.Add(key, length);
        }
        /// <summary>
        /// Base station only entry; lookups for this key in other families return their fallbacks.
        /// </summary>
        private static void AddTrignoEntry(PACKET_TYPE key, byte value, int length)
        {
            TrignoPacketTypes.Add(key, value);
            TrignoPacketLengths.Add(key, length);
        }
        /// <summary>
        /// Lite-only entry; the base station and Link tables get nothing.
        /// </summary>
        private static void AddTrignoLiteEntry(PACKET_TYPE key, byte value, int length)
        {
            TrignoLitePacketTypes.Add(key, value);
            TrignoLitePacketLengths.Add(key, length);
        }
        /// <summary>
        /// Link-only entry; the base station and Lite tables get nothing.
        /// </summary>
        private static void AddTrignoLinkEntry(PACKET_TYPE key, byte value, int length)
        {
            TrignoLinkPacketTypes.Add(key, value);
            TrignoLinkPacketLengths.Add(key, length);
        }
        /// <summary>
        /// Centro-only entry. The array is stored as given, so each call site passes its own new
        /// two-element array.
        /// </summary>
        private static void AddCentroEntry(PACKET_TYPE key, byte[] value, int length)
        {
            TorrentPacketTypes.Add(key, value);
            TorrentPacketLengths.Add(key, length);
        }

        /// <summary>
        /// Runs once, before first use of any static member. Each key may appear only once per
        /// table, but one PACKET_TYPE can sit in several families' tables, as PING does in all
        /// four. Call order does not matter for forward lookups. For reverse lookups it can decide
        /// which of several types sharing a code is enumerated first.
        /// </summary>
        static TrignoTypes()
        {
            // Avanti/Lite/Link Based DataPacket Types
            AddEntry(PACKET_TYPE.WIRELESS_SENSOR_DATA, 0x15, 0x01, 64);
            AddEntry(PACKET_TYPE.DROPPED_FRAME, 0x0a, 0x02, 6);
            // Both AddEntry overloads could take five arguments. Passing 34 to an int parameter is
            // an identity conversion, which beats converting it to the byte trignoLinkValue, so
            // the first overload wins. Result: base 0x19/34 and Lite 0x03/10, with no Link entry.
            AddEntry(PACKET_TYPE.RF_DIAGNOSTIC_INFO, 0x19, 0x03, 34, 10);
            AddEntry(PACKET_TYPE.BATTERY, 0x18, 0x04, 20, 8);
            // These five packets exist only in the base station tables; Lite and Link lookups for
            // them return the fallbacks.
            AddTrignoEntry(PACKET_TYPE.START_TRIGGER_INFO, 0x05, 4);
            AddTrignoEntry(PACKET_TYPE.STOP_TRIGGER_INFO, 0x06, 4);
            AddTrignoEntry(PACKET_TYPE.DSP_BUFFER_FAILURE, 0x0b, 5);
            AddTrignoEntry(PACKET_TYPE.USB_CONTROLLER_FAILURE, 0x0F, 5);
            AddTrignoEntry(PACKET_TYPE.SENSOR_INFORMATION, 0x17, 64);

            // Centro Based DataPacket Types
            AddCentroEntry(PACKET_TYPE.WIRELESS_SENSOR_DATA, new byte[] { 0x40, 0x01 }, 7);
            // Centro lengths are kept separately from the one-byte families. RF_DIAGNOSTIC_INFO is
            // 34 here, as on base, but WIRELESS_SENSOR_DATA just above is 7, against 64 on base
            // and Lite.
            AddCentroEntry(PACKET_TYPE.RF_DIAGNOSTIC_INFO, new byte[] { 0x40, 0x03 }, 34);
            AddCentroEntry(PACKET_TYPE.BATTERY, new byte[] { 0x40, 0x05 }, 20);
            AddCentroEntry(PACKET_TYPE.WIRED_ANALOG_DATA, new byte[] { 0x40, 0x07 }, 1460);
            AddCentroEntry(PACKET_TYPE.TRIGGER_DATA, new byte[] { 0x40, 0x08 }, 5);
            // OUTSTANDING_QUEUE_PACKETS has no entry in any one-byte table.
            AddCentroEntry(PACKET_TYPE.OUTSTANDING_QUEUE_PACKETS, new byte[] { 0x4f, 0x01 }, 4);


            // Avanti/Lite Based sensor pairing
            AddEntry(PACKET_TYPE.PAIR_SENSOR, 0xA0, 0x20, 1);
            // Four-argument calls: base and Lite codes share one length, and no Link entry is
            // made.
            AddEntry(PACKET_TYPE.PAIR_SENSOR_ACK, 0xA1, 0x21, 1);
            AddEntry(PACKET_TYPE.PAIR_SENSOR_ABORT, 0xA4, 0x22, 0);
            AddEntry(PACKET_TYPE.PAIR_SENSOR_ABORT_ACK, 0xA5, 0x23, 0);
            AddEntry(PACKET_TYPE.SENSOR_PAIRED_RESPONSE, 0xA7, 0x25, 7);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_0_7, 0xa8, 0x30, 24);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_0_7_ACK, 0xa9, 0x31, 24);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_8_15, 0xaa, 0x32, 24);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_8_15_ACK, 0xab, 0x33, 24);
            // From the 16_23 group on, base station codes move to 0x40–0x47 while Lite codes carry
            // on from 0x34.
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_16_23, 0x40, 0x34, 24);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_16_23_ACK, 0x41, 0x35, 24);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_24_31, 0x42, 0x36, 24);
            AddEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_24_31_ACK, 0x43, 0x37, 24);
            // GET requests here carry no payload (length 0), while their ACKs carry the same
            // 24-byte block as the SET packets.
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_0_7, 0xac, 0x38, 0);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_0_7_ACK, 0xad, 0x39, 24);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_8_15, 0xae, 0x3a, 0);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_8_15_ACK, 0xaf, 0x3b, 24);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_16_23, 0x44, 0x3c, 0);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_16_23_ACK, 0x45, 0x3d, 24);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_24_31, 0x46, 0x3e, 0);
            AddEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS_24_31_ACK, 0x47, 0x3f, 24);

            // Centro Based sensor pairing
            AddCentroEntry(PACKET_TYPE.PAIR_SENSOR, new byte[] { 0x30, 0x02 }, 1);
            AddCentroEntry(PACKET_TYPE.PAIR_SENSOR_ACK, new byte[] { 0x30, 0x03 }, 1);
            AddCentroEntry(PACKET_TYPE.PAIR_SENSOR_ABORT, new byte[] { 0x30, 0x04 }, 0);
            AddCentroEntry(PACKET_TYPE.PAIR_SENSOR_ABORT_ACK, new byte[] { 0x30, 0x05 }, 1);
            AddCentroEntry(PACKET_TYPE.SENSOR_PAIRED_RESPONSE, new byte[] { 0x30, 0x07 }, 7);



            // Bootloader
            AddEntry(PACKET_TYPE.READ_DATA_FROM_FLASH, 0x50, 0x40, 0x40, 2, 2);
            // Bootloader calls pass six arguments, so they bind to the seven-parameter overload.
            // The fourth value is the Link code, the fifth the base length and the sixth the Lite
            // length; Link, with no seventh value, copies the base length. Example: this entry
            // stores base 0x51 and Lite and Link 0x41, all with length 34.
            AddEntry(PACKET_TYPE.READ_DATA_FROM_FLASH_ACK, 0x51, 0x41, 0x41, 34, 34);
            AddEntry(PACKET_TYPE.WRITE_DATA_TO_FLASH, 0x52, 0x42, 0x42, 34, 34);
            AddEntry(PACKET_TYPE.WRITE_DATA_TO_FLASH_ACK, 0x53, 0x43, 0x43, 34, 34);
            AddEntry(PACKET_TYPE.ERASE_FLASH, 0x54, 0x44, 0x44, 0, 0);
            AddEntry(PACKET_TYPE.ERASE_FLASH_ACK, 0x55, 0x45, 0x45, 0, 0);
            AddEntry(PACKET_TYPE.OPERATION_COMPLETE, 0x5F, 0x4F, 0x4F, 1, 1);

            // Lite/Link Fault Log

            AddTrignoLiteLinkEntry(PACKET_TYPE.READ_FAULT_LOG_SIZE, 0x50, 0x00);
            // Three-argument calls bind to the single-code AddTrignoLiteLinkEntry, so the second
            // value is a length, not a Link code. Here Lite and Link both get 0x51 with length 1.
            AddTrignoLiteLinkEntry(PACKET_TYPE.READ_FAULT_LOG_SIZE_ACK, 0x51, 0x01);
            AddTrignoLiteLinkEntry(PACKET_TYPE.READ_FAULT_LOG_ENTRY, 0x52, 0x02);
            // 0x38 is a length of 56 bytes.
            AddTrignoLiteLinkEntry(PACKET_TYPE.READ_FAULT_LOG_ENTRY_ACK, 0x53, 0x38);
            AddTrignoLiteLinkEntry(PACKET_TYPE.ERASE_FAULT_LOG, 0x54, 0x00);
            AddTrignoLiteLinkEntry(PACKET_TYPE.ERASE_FAULT_LOG_ACK, 0x55, 0x00);



            // These lengths are written in hex: 0x08 means 8 bytes and 0x02 means 2.
            AddTrignoEntry(PACKET_TYPE.SET_DAC_OUTPUT_CONTROL, 0xBA, 0x08);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_OUTPUT_CONTROL_ACK, 0xBB, 0x08);
            AddTrignoEntry(PACKET_TYPE.SET_DATA_GATHERING_CONFIGURATION, 0xBE, 0x02);
            AddTrignoEntry(PACKET_TYPE.SET_DATA_GATHERING_CONFIGURATION_ACK, 0xBF, 0x02);

            // These three request/ACK pairs exist only in the Lite table, again with hex lengths.
            AddTrignoLiteEntry(PACKET_TYPE.SET_DONGLE_CONFIGURATION, 0x84, 0x04);
            AddTrignoLiteEntry(PACKET_TYPE.SET_DONGLE_CONFIGURATION_ACK, 0x85, 0x04);
            AddTrignoLiteEntry(PACKET_TYPE.SET_GLOBAL_SENSOR_CONFIGURATION, 0x86, 0x01);
            AddTrignoLiteEntry(PACKET_TYPE.SET_GLOBAL_SENSOR_CONFIGURATION_ACK, 0x87, 0x01);
            AddTrignoLiteEntry(PACKET_TYPE.SET_UNIQUE_SERIAL_NUMBER, 0x80, 0x03);
            AddTrignoLiteEntry(PACKET_TYPE.SET_UNIQUE_SERIAL_NUMBER_ACK, 0x81, 0x03);

            // Base 0xb2 and Lite 0x82, both of length 4, with no Link entry.
            AddEntry(PACKET_TYPE.ASSIGN_FREQUENCY_SET, 0xb2, 0x82, 4);
            AddEntry(PACKET_TYPE.ASSIGN_FREQUENCY_SET_ACK, 0xb3, 0x83, 4);

            AddEntry(PACKET_TYPE.SET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP, 0x60, 0x88, 32);
            AddEntry(PACKET_TYPE.SET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP_ACK, 0x61, 0x89, 32);
            AddEntry(PACKET_TYPE.SET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP, 0x62, 0x8a, 32);
            AddEntry(PACKET_TYPE.SET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP_ACK, 0x63, 0x8b, 32);

            // Each DAC channel group sends a 40-byte configuration, and its ACK has no payload;
            // all of these are base station only.
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A, 0x64, 40);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A_ACK, 0x65, 0);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B, 0x66, 40);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B_ACK, 0x67, 0);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C, 0x68, 40);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C_ACK, 0x69, 0);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D, 0x6A, 40);
            AddTrignoEntry(PACKET_TYPE.SET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D_ACK, 0x6B, 0);
            AddTrignoEntry(PACKET_TYPE.SET_VIDEO_SYNC_OUTPUT, 0x6C, 1);
            AddTrignoEntry(PACKET_TYPE.SET_VIDEO_SYNC_OUTPUT_ACK, 0x6D, 0);

            // In this Centro block, each request has an even second byte and its ACK the next odd
            // one. GET requests have length 0 and SET ACKs length 1.
            AddCentroEntry(PACKET_TYPE.GET_GADGET_CONFIGURATION, new byte[] { 0x10, 0x02 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_GADGET_CONFIGURATION_ACK, new byte[] { 0x10, 0x03 }, 4);
            AddCentroEntry(PACKET_TYPE.SET_GADGET_CONFIGURATION, new byte[] { 0x10, 0x04 }, 4);
            AddCentroEntry(PACKET_TYPE.SET_GADGET_CONFIGURATION_ACK, new byte[] { 0x10, 0x05 }, 1);
            AddCentroEntry(PACKET_TYPE.GET_CURRENT_FREQUENCY_SET, new byte[] { 0x10, 0x06 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_CURRENT_FREQUENCY_SET_ACK, new byte[] { 0x10, 0x07 }, 4);
            AddCentroEntry(PACKET_TYPE.ASSIGN_FREQUENCY_SET, new byte[] { 0x10, 0x08 }, 4);
            AddCentroEntry(PACKET_TYPE.ASSIGN_FREQUENCY_SET_ACK, new byte[] { 0x10, 0x09 }, 1);
            AddCentroEntry(PACKET_TYPE.GET_GLOBAL_SENSOR_CONFIGURATION, new byte[] { 0x10, 0x12 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_GLOBAL_SENSOR_CONFIGURATION_ACK, new byte[] { 0x10, 0x13 }, 1);
            AddCentroEntry(PACKET_TYPE.SET_GLOBAL_SENSOR_CONFIGURATION, new byte[] { 0x10, 0x14 }, 1);
            AddCentroEntry(PACKET_TYPE.SET_GLOBAL_SENSOR_CONFIGURATION_ACK, new byte[] { 0x10, 0x15 }, 1);
            AddCentroEntry(PACKET_TYPE.GET_INDIVIDUAL_SENSOR_CONFIGURATION, new byte[] { 0x10, 0x16 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_INDIVIDUAL_SENSOR_CONFIGURATION_ACK, new byte[] { 0x10, 0x17 }, 64);
            AddCentroEntry(PACKET_TYPE.SET_INDIVIDUAL_SENSOR_CONFIGURATION, new byte[] { 0x10, 0x18 }, 64);
            AddCentroEntry(PACKET_TYPE.SET_INDIVIDUAL_SENSOR_CONFIGURATION_ACK, new byte[] { 0x10, 0x19 }, 1);
            AddCentroEntry(PACKET_TYPE.GET_SENSOR_NUMBER_ASSIGNMENTS, new byte[] { 0x10, 0x1a }, 0);
            AddCentroEntry(PACKET_TYPE.GET_SENSOR_NUMNER_ASSIGNMENTS_ACK, new byte[] { 0x10, 0x1b }, 96);
            AddCentroEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS, new byte[] { 0x10, 0x1c }, 96);
            AddCentroEntry(PACKET_TYPE.SET_SENSOR_NUMBER_ASSIGNMENTS_ACK, new byte[] { 0x10, 0x1d }, 1);
            AddCentroEntry(PACKET_TYPE.GET_WIRED_ANALOG_CHANNEL_CONFIGURATION, new byte[] { 0x10, 0x22 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_WIRED_ANALOG_CHANNEL_CONFIGURATION_ACK, new byte[] { 0x10, 0x23 }, 19);
            AddCentroEntry(PACKET_TYPE.SET_WIRED_ANALOG_CHANNEL_CONFIGURATION, new byte[] { 0x10, 0x24 }, 19);
            AddCentroEntry(PACKET_TYPE.SET_WIRED_ANALOG_CHANNEL_CONFIGURATION_ACK, new byte[] { 0x10, 0x25 }, 1);
            AddCentroEntry(PACKET_TYPE.GET_TRIGGER_CONFIGURATION, new byte[] { 0x10, 0x32 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_TRIGGER_CONFIGURATION_ACK, new byte[] { 0x10, 0x33 }, 22);
            AddCentroEntry(PACKET_TYPE.SET_TRIGGER_CONFIGURATION, new byte[] { 0x10, 0x34 }, 22);
            AddCentroEntry(PACKET_TYPE.SET_TRIGGER_CONFIGURATION_ACK, new byte[] { 0x10, 0x35 }, 1);


            // Six arguments select the seven-parameter overload. 160 is the Link code, the first 0
            // is the base length and the second the Lite length, and Link falls back to the base
            // length of 0.
            AddEntry(PACKET_TYPE.GET_CURRENT_MODE, 0xC0, 0xA0, 160, 0, 0);
            AddEntry(PACKET_TYPE.GET_CURRENT_MODE_ACK, 0xc1, 0xa1, 161, 1, 1);
            // Four arguments again, so GET_CURRENT_FREQUENCY_SET and its ACK get base and Lite
            // codes but no Link entry.
            AddEntry(PACKET_TYPE.GET_CURRENT_FREQUENCY_SET, 0xc4, 0xa2, 0);
            AddEntry(PACKET_TYPE.GET_CURRENT_FREQUENCY_SET_ACK, 0xc5, 0xa3, 4);
            AddEntry(PACKET_TYPE.GET_FIRMWARE_VERSION, 0xc6, 0xa4, 162, 0, 0);
            AddEntry(PACKET_TYPE.GET_FIRMWARE_VERSION_ACK, 0xc7, 0xa5, 163, 10, 2, 6);
            AddEntry(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER, 0xc8, 0xa6, 0);
            AddEntry(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER_ACK, 0xc9, 0xa7, 3);
            AddEntry(PACKET_TYPE.GET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP, 0xd6, 0xac, 0);
            AddEntry(PACKET_TYPE.GET_INDIVIDUAL_SENSOR_CONFIGURATION_FIRST_GROUP_ACK, 0xd7, 0xad, 32);
            AddEntry(PACKET_TYPE.GET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP, 0xd8, 0xae, 0);
            AddEntry(PACKET_TYPE.GET_INDIVIDUAL_SENSOR_CONFIGURATION_SECOND_GROUP_ACK, 0xd9, 0xaf, 32);

            AddTrignoEntry(PACKET_TYPE.GET_DAC_OUTPUT_CONTROL_SETTING, 0xD0, 0);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_OUTPUT_CONTROL_SETTING_ACK, 0xD1, 8);
            AddTrignoEntry(PACKET_TYPE.GET_DATA_GATHERING_CONFIGURATION, 0xd4, 0);
            AddTrignoEntry(PACKET_TYPE.GET_DATA_GATHERING_CONFIGURATION_ACK, 0xd5, 2);

            // Lite-only. The base station uses 0xa8 and 0xa9 for other packets, but each family
            // has its own table, so the codes do not collide.
            AddTrignoLiteEntry(PACKET_TYPE.GET_DONGLE_CONFIGUARION, 0xa8, 0);
            AddTrignoLiteEntry(PACKET_TYPE.GET_DONGLE_CONFIGUARION_ACK, 0xa9, 1);
            AddTrignoLiteEntry(PACKET_TYPE.GET_GLOBAL_SENSOR_CONFIGURATION, 0xaa, 0);
            AddTrignoLiteEntry(PACKET_TYPE.GET_GLOBAL_SENSOR_CONFIGURATION_ACK, 0xab, 1);
            // Four arguments bind to the two-code AddTrignoLiteLinkEntry: Lite gets 0xB0 and Link
            // 0xac, both with length 0.
            AddTrignoLiteLinkEntry(PACKET_TYPE.READ_NORDIC_ADDRESS, 0xB0, 0xac, 0);
            AddTrignoLiteLinkEntry(PACKET_TYPE.READ_NORDIC_ADDRESS_ACK, 0xB1, 0xad, 6);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A, 0xda, 0);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_A_ACK, 0xdb, 40);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B, 0xdc, 0);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_B_ACK, 0xdd, 40);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C, 0xde, 0);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_C_ACK, 0xdf, 40);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D, 0xe0, 0);
            AddTrignoEntry(PACKET_TYPE.GET_DAC_CHANNEL_CONFIGURATION_CONTROL_GROUP_D_ACK, 0xe1, 40);
            AddTrignoEntry(PACKET_TYPE.GET_VIDEO_SYNC_OUTPUT, 0x30, 0);
            AddTrignoEntry(PACKET_TYPE.GET_VIDEO_SYNC_OUTPUT_ACK, 0x31, 1);
            AddTrignoEntry(PACKET_TYPE.SENSOR_IDENTIFICATION, 0x70, 1);
            AddTrignoEntry(PACKET_TYPE.SENSOR_IDENTIFICATION_ACK, 0x71, 0);
            AddTrignoEntry(PACKET_TYPE.STOP_SENSOR_IDENTIFICATION, 0x72, 0);
            AddTrignoEntry(PACKET_TYPE.STOP_SENSOR_IDENTIFICATION_ACK, 0x73, 0);
            // The Centro identification ACK carries one byte, while the base station ACK at 0x71
            // has none.
            AddCentroEntry(PACKET_TYPE.SENSOR_IDENTIFICATION, new byte[] { 0x20, 0x10 }, 1);
            AddCentroEntry(PACKET_TYPE.SENSOR_IDENTIFICATION_ACK, new byte[] { 0x20, 0x11 }, 1);
            AddCentroEntry(PACKET_TYPE.STOP_SENSOR_IDENTIFICATION, new byte[] { 0x20, 0x12 }, 0);
            AddCentroEntry(PACKET_TYPE.STOP_SENSOR_IDENTIFICATION_ACK, new byte[] { 0x20, 0x13 }, 1);

            AddCentroEntry(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER, new byte[] { 0x00, 0x02 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_UNIQUE_SERIAL_NUMBER_ACK, new byte[] { 0x00, 0x03 }, 3);
            AddCentroEntry(PACKET_TYPE.GET_FIRMWARE_VERSION, new byte[] { 0x00, 0x04 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_FIRMWARE_VERSION_ACK, new byte[] { 0x00, 0x05 }, 5);
            AddCentroEntry(PACKET_TYPE.GET_CURRENT_MODE, new byte[] { 0x00, 0x06 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_CURRENT_MODE_ACK, new byte[] { 0x00, 0x07 }, 2);
            AddCentroEntry(PACKET_TYPE.GET_CONNECTED_DEVICE_LIST, new byte[] { 0x00, 0x08 }, 0);
            AddCentroEntry(PACKET_TYPE.GET_CONNECTED_DEVICE_LIST_ACK, new byte[] { 0x00, 0x09 }, 1);
            // -1 is stored as the Centro length for this pair. GetLengthOfType therefore returns
            // -1, and ConfirmLengthOfType is true only when -1 is passed.
            AddCentroEntry(PACKET_TYPE.GET_CONNECTED_DEVICE_ATTRIBUTES, new byte[] { 0x00, 0x0a }, -1);
            AddCentroEntry(PACKET_TYPE.GET_CONNECTED_DEVICE_ATTRIBUTES_ACK, new byte[] { 0x00, 0x0b }, -1);

            // Four-argument entries: base and Lite only.
            AddEntry(PACKET_TYPE.START_SENDING_SENSOR_ASSIGNMENTS, 0xe8, 0xc2, 0);
            AddEntry(PACKET_TYPE.START_SENDING_SENSOR_ASSIGNMENTS_ACK, 0xe9, 0xc3, 2);
            AddEntry(PACKET_TYPE.RESET_ALL, 0xea, 0xc6, 0);
            AddEntry(PACKET_TYPE.RESET_ALL_ACK, 0xeb, 0xc7, 0);
            // STOP_GATHERING_DATA, SOFT_RESET and PING pass a Link code as well, so only they
            // reach the Link table in this block.
            AddEntry(PACKET_TYPE.STOP_GATHERING_DATA, 0xf2, 0xc4, 0xc4, 0, 0);
            // The trailing 0 gives Link a length of 0, while base and Lite keep 2.
            AddEntry(PACKET_TYPE.STOP_GATHERING_DATA_ACK, 0xf3, 0xc5, 0xc5, 2, 2, 0);
            AddEntry(PACKET_TYPE.TURN_OFF_ALL_SENSORS, 0xf8, 0xc8, 0);
            AddEntry(PACKET_TYPE.TURN_OFF_ALL_SENSORS_ACK, 0xf9, 0xc9, 0);
            AddEntry(PACKET_TYPE.SOFT_RESET, 0xfa, 0xca, 0xca, 0, 0);
            AddEntry(PACKET_TYPE.SOFT_RESET_ACK, 0xfb, 0xcb, 0xcb, 0, 0);
            AddEntry(PACKET_TYPE.PING, 0xfc, 0xcc, 0xcc, 0, 0);
            AddEntry(PACKET_TYPE.PING_ACK, 0xfd, 0xcd, 0xcd, 0, 0);

            // Centro PING and SOFT_RESET carry a 4-byte payload, whereas the one-byte families
            // store them with length 0.
            AddCentroEntry(PACKET_TYPE.DISABLE_ALL_TRIGGERS, new byte[] { 0x20, 0x02 }, 0);
            AddCentroEntry(PACKET_TYPE.DISABLE_ALL_TRIGGERS_ACK, new byte[] { 0x20, 0x03 }, 1);
            AddCentroEntry(PACKET_TYPE.STOP_GATHERING_DATA, new byte[] { 0x20, 0x04 }, 0);
            AddCentroEntry(PACKET_TYPE.STOP_GATHERING_DATA_ACK, new byte[] { 0x20, 0x05 }, 1);
            AddCentroEntry(PACKET_TYPE.START_WIRELESS_BEACONS, new byte[] { 0x20, 0x06 }, 1);
            AddCentroEntry(PACKET_TYPE.START_WIRELESS_BEACONS_ACK, new byte[] {0x20, 0x07}, 1);
            AddCentroEntry(PACKET_TYPE.STOP_WIRELESS_BEACONS, new byte[] { 0x20, 0x08 }, 0);
            AddCentroEntry(PACKET_TYPE.STOP_WIRELESS_BEACONS_ACK, new byte[] { 0x20, 0x09 }, 1);
            AddCentroEntry(PACKET_TYPE.SOFT_RESET, new byte[] { 0x20, 0x0a }, 4);
            AddCentroEntry(PACKET_TYPE.SOFT_RESET_ACK, new byte[] { 0x20, 0x0b }, 1);
            AddCentroEntry(PACKET_TYPE.PING, new byte[] { 0x20, 0x0c }, 4);
            AddCentroEntry(PACKET_TYPE.PING_ACK, new byte[] { 0x20, 0x0d }, 4);
            AddCentroEntry(PACKET_TYPE.ENTER_TEST_MODE, new byte[] { 0x20, 0x0e }, 4);
            AddCentroEntry(PACKET_TYPE.ENTER_TEST_MODE_ACK, new byte[] { 0x20, 0x0f }, 1);
            AddCentroEntry(PACKET_TYPE.ENTER_DFU_MODE, new byte[] { 0x20, 0x20 }, 4);
            AddCentroEntry(PACKET_TYPE.ENTER_DFU_MODE_ACK, new byte[] { 0x20, 0x21 }, 1);

            // Two codes with a length override: Lite and Link both get 0xc1, Lite with length 2
            // and Link with length 0. There is no base station entry for this ACK.
            AddTrignoLiteLinkEntry(PACKET_TYPE.START_GATHERING_DATA_ACK, 0xc1, 0xc1, 2,0);
            // All five trigger commands share Lite and Link code 0xc0 with length 0, while the
            // base station keeps distinct codes 0xec–0xf6.
            AddEntry(PACKET_TYPE.ENABLE_START_INPUT_TRIGGER, 0xec, 0xc0, 0xc0, 0, 0);
            // Trigger ACKs exist only on the base station, each with a 2-byte payload.
            AddTrignoEntry(PACKET_TYPE.ENABLE_START_INPUT_TRIGGER_ACK, 0xed, 2);
            AddEntry(PACKET_TYPE.ENABLE_STOP_INPUT_TRIGGER, 0xee, 0xc0, 0xc0, 0, 0);
            AddTrignoEntry(PACKET_TYPE.ENABLE_STOP_INPUT_TRIGGER_ACK, 0xef, 2);
            AddEntry(PACKET_TYPE.ENABLE_OUTPUT_TRIGGERS, 0xf0, 0xc0, 0xc0, 0, 0);
            AddTrignoEntry(PACKET_TYPE.ENABLE_OUTPUT_TRIGGERS_ACK, 0xf1, 2);
            AddEntry(PACKET_TYPE.ENABLE_ALL_TRIGGERS, 0xf4, 0xc0, 0xc0, 0, 0);
            AddTrignoEntry(PACKET_TYPE.ENABLE_ALL_TRIGGERS_ACK, 0xf5, 2);
            AddEntry(PACKET_TYPE.DISABLE_ALL_TRIGGERS, 0xf6, 0xc0, 0xc0, 0, 0);
            AddTrignoEntry(PACKET_TYPE.DISABLE_ALL_TRIGGERS_ACK, 0xf7, 2);
            // The BLE and custom RF mode switches exist only in the Lite table and carry no
            // payload.
            AddTrignoLiteEntry(PACKET_TYPE.ENABLE_BLE_MODE, 0xce, 0);
            AddTrignoLiteEntry(PACKET_TYPE.ENABLE_BLE_MODE_ACK, 0xcf, 0);
            AddTrignoLiteEntry(PACKET_TYPE.ENABLE_CUSTOM_RF_MODE, 0xd0, 0);
            AddTrignoLiteEntry(PACKET_TYPE.ENABLE_CUSTOM_RF_MODE_ACK, 0xd1, 0);

            // Single-code form: 0xd2 for both Lite and Link, length 0. Centro has its own
            // ENTER_DFU_MODE entry with a 4-byte payload.
            AddTrignoLiteLinkEntry(PACKET_TYPE.ENTER_DFU_MODE, 0xd2, 0);
            AddTrignoLiteLinkEntry(PACKET_TYPE.ENTER_DFU_MODE_ACK, 0xd3, 0);

            // Link-only packets from here on, starting with the ANT and BLE sensor data streams;
            // none of them gets a base station or Lite entry.
            AddTrignoLinkEntry(PACKET_TYPE.ANT_SENSOR_DATA, 0x01, 7);
            AddTrignoLinkEntry(PACKET_TYPE.BLE_SENSOR_DATA, 0x03, 11);
            AddTrignoLinkEntry(PACKET_TYPE.CONFIGURE_AVANTI_BOARD, 0x20, 7);
            AddTrignoLinkEntry(PACKET_TYPE.CONFIGURE_AVANTI_BOARD_ACK, 0x21, 7);
            AddTrignoLinkEntry(PACKET_TYPE.GET_AVANTI_BOARD_CONFIGURATION, 0x22, 0);
            AddTrignoLinkEntry(PACKET_TYPE.GET_AVANTI_BOARD_CONFIGURATION_ACK, 0x23, 7);
            AddTrignoLinkEntry(PACKET_TYPE.READ_AVANTI_BOARD_ID, 0x24, 0);
            AddTrignoLinkEntry(PACKET_TYPE.READ_AVANTI_BOARD_ID_ACK, 0x25, 3);
            AddTrignoLinkEntry(PACKET_TYPE.ACTIVATE_AVANTI_BOOTLOADER, 0x26, 0);
            AddTrignoLinkEntry(PACKET_TYPE.ACTIVATE_AVANTI_BOOTLOADER_ACK, 0x27, 0);
            AddTrignoLinkEntry(PACKET_TYPE.ACTIVATE_AVANTI_BLE, 0x28, 0);
            AddTrignoLinkEntry(PACKET_TYPE.ACTIVATE_AVANTI_BLE_ACK, 0x29, 0);
            AddTrignoLinkEntry(PACKET_TYPE.SET_LINK_CONFIGURATION, 0x82, 1);
            AddTrignoLinkEntry(PACKET_TYPE.SET_LINK_CONFIGURATION_ACK, 0x83, 1);
            AddTrignoLinkEntry(PACKET_TYPE.SEARCH_FOR_ANT_SENSORS, 0x84, 2);
            AddTrignoLinkEntry(PACKET_TYPE.SEARCH_FOR_ANT_SENSORS_ACK, 0x85, 2);
            AddTrignoLinkEntry(PACKET_TYPE.STOP_SEARCH_FOR_ANT_SENSORS, 0x86, 0);
            AddTrignoLinkEntry(PACKET_TYPE.STOP_SEARCH_FOR_ANT_SENSORS_ACK, 0x87, 0);
            // FOUND_ANT_SENSOR_RESPONSE, UNEXPECTED_BLE_SENSOR_DISCONNECT, BLE_CONNECTION_RESULT
            // and BLE_COMMAND_RESULT are added without a matching ACK entry.
            AddTrignoLinkEntry(PACKET_TYPE.FOUND_ANT_SENSOR_RESPONSE, 0x89, 4);
            AddTrignoLinkEntry(PACKET_TYPE.CONFIGURE_ANT, 0x8a, 3);
            AddTrignoLinkEntry(PACKET_TYPE.CONFIGURE_ANT_ACK, 0x8b, 3);
            AddTrignoLinkEntry(PACKET_TYPE.REMOVE_ANT_SENSOR, 0x8c, 3);
            AddTrignoLinkEntry(PACKET_TYPE.REMOVE_ANT_SENSOR_ACK, 0x8d, 3);
            AddTrignoLinkEntry(PACKET_TYPE.SEARCH_FOR_BLE_SENSORS, 0x8e, 2);
            AddTrignoLinkEntry(PACKET_TYPE.SEARCH_FOR_BLE_SENSORS_ACK, 0x8f, 2);
            AddTrignoLinkEntry(PACKET_TYPE.STOP_SEARCH_FOR_BLE_SENSORS, 0x90, 0);
            AddTrignoLinkEntry(PACKET_TYPE.STOP_SEARCH_FOR_BLE_SENSORS_ACK, 0x91, 0);
            AddTrignoLinkEntry(PACKET_TYPE.FOUND_BLE_SENSOR_RESPONSE, 0x93, 8);
            AddTrignoLinkEntry(PACKET_TYPE.CONNECT_TO_BLE_SENSOR, 0x94, 8);
            AddTrignoLinkEntry(PACKET_TYPE.CONNECT_TO_BLE_SENSOR_ACK, 0x95, 8);
            AddTrignoLinkEntry(PACKET_TYPE.DISCONNECT_FROM_BLE_SENSOR, 0x96, 6);
            AddTrignoLinkEntry(PACKET_TYPE.DISCONNECT_FROM_BLE_SENSOR_ACK, 0x97, 6);
            AddTrignoLinkEntry(PACKET_TYPE.UNEXPECTED_BLE_SENSOR_DISCONNECT, 0x99, 6);
            AddTrignoLinkEntry(PACKET_TYPE.BLE_CONNECTION_RESULT, 0x9B, 7);
            AddTrignoLinkEntry(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR, 0x9C, 7);
            AddTrignoLinkEntry(PACKET_TYPE.SEND_COMMAND_TO_BLE_SENSOR_ACK, 0x9D, 7);
            AddTrignoLinkEntry(PACKET_TYPE.BLE_COMMAND_RESULT, 0x9F, 7);
            AddTrignoLinkEntry(PACKET_TYPE.GET_LINK_CONFIGURATION, 0xA6, 0);
            AddTrignoLinkEntry(PACKET_TYPE.GET_LINK_CONFIGURATION_ACK, 0xa7, 1);
            AddTrignoLinkEntry(PACKET_TYPE.GET_ANT_CONFIGURATION, 0xa8, 0);
            AddTrignoLinkEntry(PACKET_TYPE.GET_ANT_CONFIGURATION_ACK, 0xa9, 45);
            AddTrignoLinkEntry(PACKET_TYPE.GET_BLE_CONFIGURATION, 0xaa, 0);
            AddTrignoLinkEntry(PACKET_TYPE.GET_BLE_CONFIGURATION_ACK, 0xab, 56);
            AddTrignoLinkEntry(PACKET_TYPE.REQUEST_BLE_CONNECTION_INTERVAL, 0xae, 6);
            AddTrignoLinkEntry(PACKET_TYPE.REQUEST_BLE_CONNECTION_INTERVAL_ACK, 0xaf, 2);
            AddTrignoLinkEntry(PACKET_TYPE.SET_BLE_CHANNEL_MAP, 0x80, 5);
            AddTrignoLinkEntry(PACKET_TYPE.SET_BLE_CHANNEL_MAP_ACK, 0x81, 5);
            AddTrignoLinkEntry(PACKET_TYPE.GET_BLE_CHANNEL_MAP, 0xb0, 0);
            AddTrignoLinkEntry(PACKET_TYPE.GET_BLE_CHANNEL_MAP_ACK, 0xb1, 5);

            // Centro file transfer, fault log, firmware update and BLE packets. Lengths go up to
            // 2007 for GET_FILE_BLOCK_ACK, so a receive buffer sized from GetLengthOfType has to
            // allow for that.
            AddCentroEntry(PACKET_TYPE.GET_FILE_COUNT, new byte[] { 0x50, 0x01 }, 256);
            AddCentroEntry(PACKET_TYPE.GET_FILE_COUNT_ACK, new byte[] { 0x50, 0x02 }, 5);
            AddCentroEntry(PACKET_TYPE.GET_FILE_ATTRIBUTES, new byte[] { 0x50, 0x03 }, 260);
            AddCentroEntry(PACKET_TYPE.GET_FILE_ATTRIBUTES_ACK, new byte[] { 0x50, 0x04 }, 133);
            AddCentroEntry(PACKET_TYPE.INITIALIZE_SEND_FILE, new byte[] { 0x50, 0x05 }, 420);
            AddCentroEntry(PACKET_TYPE.INITIALIZE_SEND_FILE_ACK, new byte[] { 0x50, 0x06 }, 5);
            // SEND_FILE_BLOCK is stored with length 0, so ConfirmLengthOfType accepts it only with
            // a length of 0.
            AddCentroEntry(PACKET_TYPE.SEND_FILE_BLOCK, new byte[] { 0x50, 0x07 }, 0);
            AddCentroEntry(PACKET_TYPE.SEND_FILE_BLOCK_ACK, new byte[] { 0x50, 0x08 }, 1);
            AddCentroEntry(PACKET_TYPE.ABORT_SEND_FILE, new byte[] { 0x50, 0x09 }, 0);
            AddCentroEntry(PACKET_TYPE.ABORT_SEND_FILE_ACK, new byte[] { 0x50, 0x0a }, 1);
            AddCentroEntry(PACKET_TYPE.FINALIZE_SEND_FILE, new byte[] { 0x50, 0x0b }, 420);
            AddCentroEntry(PACKET_TYPE.FINALIZE_SEND_FILE_ACK, new byte[] { 0x50, 0x0c }, 1);
            AddCentroEntry(PACKET_TYPE.INITIALIZE_GET_FILE, new byte[] { 0x51, 0x05 }, 388);
            AddCentroEntry(PACKET_TYPE.INITIALIZE_GET_FILE_ACK, new byte[] { 0x51, 0x06 }, 37);
            AddCentroEntry(PACKET_TYPE.GET_FILE_BLOCK, new byte[] { 0x51, 0x07 }, 4);
            AddCentroEntry(PACKET_TYPE.GET_FILE_BLOCK_ACK, new byte[] { 0x51, 0x08 }, 2007);
            AddCentroEntry(PACKET_TYPE.ABORT_GET_FILE, new byte[] { 0x51, 0x09 }, 0);
            AddCentroEntry(PACKET_TYPE.ABORT_GET_FILE_ACK, new byte[] { 0x51, 0x0a }, 1);
            AddCentroEntry(PACKET_TYPE.FINALIZE_GET_FILE, new byte[] { 0x51, 0x0b }, 420);
            AddCentroEntry(PACKET_TYPE.FINALIZE_GET_FILE_ACK, new byte[] { 0x51, 0x0c }, 1);
            AddCentroEntry(PACKET_TYPE.DELETE_FILE, new byte[] { 0x52, 0x01 }, 384);
            AddCentroEntry(PACKET_TYPE.DELETE_FILE_ACK, new byte[] { 0x52, 0x02 }, 1);
            AddCentroEntry(PACKET_TYPE.READ_MICRO_FAULT_LOG, new byte[] { 0x53, 0x01 }, 16);
            AddCentroEntry(PACKET_TYPE.READ_MICRO_FAULT_LOG_ACK, new byte[] { 0x53, 0x02 }, 1);
            AddCentroEntry(PACKET_TYPE.ERASE_MICRO_FAULT_LOG, new byte[] { 0x53, 0x03 }, 16);
            AddCentroEntry(PACKET_TYPE.ERASE_MICRO_FAULT_LOG_ACK, new byte[] { 0x53, 0x04 }, 1);
            AddCentroEntry(PACKET_TYPE.START_FIRMWARE_UPDATE, new byte[] { 0x60, 0x01 }, 145);
            AddCentroEntry(PACKET_TYPE.START_FIRMWARE_UPDATE_ACK, new byte[] { 0x60, 0x02 }, 1);
            // ASYNC_FW_UPDATE_STATUS and BLE_NOTIFY_CHARACTERISTIC_CHANGE are added without ACK
            // entries.
            AddCentroEntry(PACKET_TYPE.ASYNC_FW_UPDATE_STATUS, new byte[] { 0x60,0x03 }, 18);
            AddCentroEntry(PACKET_TYPE.BLE_SCAN_FOR_AVANTI_DEVICES, new byte[] { 0x60, 0x07 }, 0);
            AddCentroEntry(PACKET_TYPE.BLE_SCAN_FOR_AVANTI_DEVICES_ACK, new byte[] { 0x60, 0x08 }, 2);
            AddCentroEntry(PACKET_TYPE.BLE_CONNECT, new byte[] { 0x60, 0x09 }, 18);
            AddCentroEntry(PACKET_TYPE.BLE_CONNECT_ACK, new byte[] { 0x60, 0x0a }, 1);
            AddCentroEntry(PACKET_TYPE.BLE_REGISTER_NOTIFICATIONS, new byte[] { 0x60, 0x0b }, 18);
            AddCentroEntry(PACKET_TYPE.BLE_REGISTER_NOTIFICATIONS_ACK, new byte[] { 0x60, 0x0c }, 1);
            AddCentroEntry(PACKET_TYPE.BLE_WRITE_CHARACTERISTIC, new byte[] { 0x60, 0x0d }, 39);
            AddCentroEntry(PACKET_TYPE.BLE_WRITE_CHARACTERISTIC_ACK, new byte[] { 0x60, 0x0e }, 2);
            AddCentroEntry(PACKET_TYPE.BLE_READ_CHARACTERISTIC, new byte[] { 0x60, 0x0f }, 36);
            AddCentroEntry(PACKET_TYPE.BLE_READ_CHARACTERISTIC_ACK, new byte[] { 0x60, 0x10 }, 3);
            AddCentroEntry(PACKET_TYPE.BLE_NOTIFY_CHARACTERISTIC_CHANGE, new byte[] { 0x60, 0x12 }, 38);
            // ERROR goes into all three one-byte tables with code 0xff through the seven-parameter
            // overload: base length 0, Lite and Link length 1. Because 0xff is also the fallback
            // of GetByteFromType, GetTypeFromByte with 0xff decodes to ERROR for these families.
            AddEntry(PACKET_TYPE.ERROR, 0xff, 0xff, 0xff,0,1,1);
        }
    }
}
