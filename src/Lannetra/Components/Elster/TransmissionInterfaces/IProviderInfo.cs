namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Contact data of a data provider or data transmitter (see ProviderInfo).
    /// </summary>
    public interface IProviderInfo
    {
        string Name { get; }
        string Street { get; }
        string ZipCode { get; }
        string City { get; }
        string Email { get; }
        string PhoneNumber { get; }
        bool IsEmpty();
    }
}
