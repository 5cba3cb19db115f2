namespace TorviRo.Common.Configuration;

/// <summary>
/// Supplies the persistent per-machine HMAC key (MasterDesign.md §6): a random key generated once on
/// first run and held in DPAPI LocalMachine-protected storage. DB-only reads are not tamper-detectable
/// on their own - this key is what lets verification actually resist an admin editing the SQLite file.
/// </summary>
public interface IMachineKeyProvider
{
    /// <summary>Returns the raw key bytes. Generates and persists a new key on first run.</summary>
    byte[] GetKey();
}
