namespace Lannetra.Components.GlobalInterfaces
{
    /// <summary>
    /// The serial-number contract the host imports through MEF (exported by Update2X's SerialNumber).
    /// </summary>
    public interface ISerialNumber
    {
        string GetInstallDate(string serialNumber, string productRegName);

        bool IsDeinstalled(string serialNumber, string productRegName);

        void InstallNewSerial(string serialNumber, string productRegName, string optionsXml);

        void InstallNewSerial(string serialNumber, string productRegName, string optionsXml, string oldSerialNumber);

        void InstallNewExtensionSerial(string serialNumber, string productRegName, string optionsXml);
    }
}
