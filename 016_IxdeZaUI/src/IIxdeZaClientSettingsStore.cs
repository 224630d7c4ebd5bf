namespace IxdeZa.UI
{
    /// <summary>
    /// Where the client's serialized settings are read from and written to.
    /// </summary>
    public interface IIxdeZaClientSettingsStore
    {
        /// <summary>
        /// Load and Save trade the whole serialized settings as one string.
        /// </summary>
        string Load();
        void Save(string value);
    }
}
