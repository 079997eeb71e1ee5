namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Applies a downloaded firmware file.
    /// </summary>
    public interface IFirmwareUpdater
    {
        void PerformUpdate();
    }
}
