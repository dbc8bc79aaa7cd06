/*
 * Contract returning the free disk space for a given path as ulong.
 */
namespace AlviRel.Data.Interface;

public interface IStorage {
    ulong GetFreeDiskspace(string path);
}
