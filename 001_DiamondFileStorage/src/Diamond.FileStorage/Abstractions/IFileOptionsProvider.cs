/*
 * Declares one lookup that returns the FileOption kept for an ID.
 */
namespace Diamond.FileStorage
{
    public interface IFileOptionsProvider
    {
        FileOption GetFileOption(long ID);
    }
}
