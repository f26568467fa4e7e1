/*
 * Enumerates three command record kinds: None, File and Memory.
 */
namespace BelviFen
{
    public enum CommandRecordType
    {
        None,
        File,
        Memory
    }
}
