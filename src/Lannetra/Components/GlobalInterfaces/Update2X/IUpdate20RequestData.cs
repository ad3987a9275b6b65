namespace Lannetra.Components.GlobalInterfaces.Update2X
{
    /// <summary>One stored update-information entry of an update plug-in.</summary>
    public interface IUpdate20RequestData
    {
        string ProductRegName { get; }

        string Jev { get; }

        bool IsZu { get; }
    }
}
