/*
 * EnvironmentType starts at Default (0), while JasperLocation is numbered from 1, so a zero
 * JasperLocation names no member.
 */
using Microsoft.Azure.Devices.Provisioning.Service;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.EventHubs;


namespace Gardanix.Galileo.Azure.Library
{
    public enum EnvironmentType
    {
        Default,

        Primary,
        Secondary,
        Staging,
        Dev,
        DevPrimary,
        DevSecondary

    }

    public enum JasperLocation
    {
        Holland = 1,
        Minneapolis = 2,
        China = 3,
        Brazil = 4,
        Netherlands = 5

    }
}
