/*
 * One Nutzdaten header error, given as a code and a message.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public interface INutzdatenHeaderError
    {
        string ErrorCode { get; }
        string ErrorMessage { get; }
    }
}
