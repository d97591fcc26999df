/*
 * Declares the operations for reading and setting named properties, querying the connection,
 * managing numbered byte buffers and setting an address. AccessProprietarycylaViaThroughAction
 * implements it by forwarding each call as a telescope driver action.
 */
namespace ASCOM.sollavan
{
    /// <summary>
    /// These members match the public methods of AccessProprietarycylaViaThroughAction one for
    /// one.
    /// </summary>
    public interface Iixbevan_proprietary
    {
        bool HasProperties();

        string[] GetProperty(string property_name);
        string[] GetNextProperty(out string property_name);
        bool ReadProperties();
        void ResetProperties();
        bool SetProperty(string property_name, string property_value);

        string GetConnectedMountName();
        string GetConnectedPortName();
        string GetConnectedVersion();
        ulong GetConnectedVersion64();
        bool HasLANConfig();
        bool HasWLANConfig();

        /// <summary>
        /// Buffers are identified by the integer that AllocateBuffer returns, and the shown
        /// implementation returns -1 when that reply cannot be parsed.
        /// </summary>
        int AllocateBuffer();
        bool DeleteBuffer(int buffer_id);
        bool ReadBuffer(int buffer_id, int start, int size, out byte[] buffer);
        bool WriteBuffer(int buffer_id, int start, byte[] data, int offset, int count);

        bool SetBinaryProperty(string property_name, byte[] data);
        bool GetBinaryProperty(string property_name, out byte[] data);

        bool SetAddress(string address);
    }
}
