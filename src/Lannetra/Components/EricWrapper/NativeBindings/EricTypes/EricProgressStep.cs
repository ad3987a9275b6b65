namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Steps reported to the progress callback, in the order they run.
    /// </summary>
    public enum EricProgressStep
    {
        EricSchritteStarten = 0,
        PreProcessing = 1,
        EricSendeDaten = 2,
        EricVerarbeiteAntwort = 3,
        PostProcessing = 4,
        Completed = 5,
    }
}
