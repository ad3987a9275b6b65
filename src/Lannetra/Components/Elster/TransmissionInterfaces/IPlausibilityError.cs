/*
 * One plausibility error: the Nutzdaten ticket, code, message and violated rule, all as strings.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public interface IPlausibilityError
    {
        string NutzdatenTicket { get; }
        string ErrorCode { get; }
        string ErrorMessage { get; }
        string ViolatedRule { get; }
    }
}
