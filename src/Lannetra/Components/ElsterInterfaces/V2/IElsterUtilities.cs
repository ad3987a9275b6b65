namespace Lannetra.Components.ElsterInterfaces.V2
{
    /// <summary>
    /// Contract of the ELSTER utility class (TaxTypeIdent) that the host loads.
    /// </summary>
    public interface IElsterUtilities
    {
    }
}
