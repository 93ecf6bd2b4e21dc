/*
 * Link transmission modes numbered from 1, so 0 has no named member.
 */
namespace SolmeLix.Utils.TrignoConfiguration
{
    public enum LINK_TRANSMISSION_MODE
    {
        ANT = 1,
        BLE_Low_Data_Rate,
        BLE_High_Data_Rate
    };
}
