/*
 * Progress steps, numbered upward in tens from Default at zero.
 */
namespace Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes
{
    public enum OttoProgressStep
    {
        Default = 0,
        Einlesen = 10,
        Vorbereiten = 20,
        Validieren = 30,
        Senden = 40,
        Drucken = 50,
    }
}
