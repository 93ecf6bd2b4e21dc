/*
 * Request codes used for sensorInformationReq, implicitly numbered from zero in declaration order.
 */
namespace TorlaRo
{
    internal enum InformationRequest
    {
        FriendlyName,
        Type,
        Unit,
        ReorderInformation,
        Trigno_ID,
        Firmware_Version,
        SensorModeList
    };
}
