/*
 * Defines three enum values; Default is zero, so unset fields of this type hold it.
 */
namespace Lannetra.Components.ElsterUtilities
{
    public enum StatisticsVersion
    {
        Default = 0,

        V01 = 1,

        V02 = 2,
    }
}
