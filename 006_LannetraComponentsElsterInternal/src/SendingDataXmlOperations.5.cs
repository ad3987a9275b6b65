namespace Lannetra.Components.ElsterInternals
{
    public static partial class SendingDataXmlOperations
    {
    }
}
