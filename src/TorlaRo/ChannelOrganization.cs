namespace TorlaRo
{
    /// <summary>
    /// Passed as the int channelOrganizationSelection argument; EvrelixDefault is 0.
    /// </summary>
    internal enum ChannelOrganization
    {
        EvrelixDefault,
        Vicon
    }
}
