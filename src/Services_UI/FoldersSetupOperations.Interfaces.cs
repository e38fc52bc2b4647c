/*
 * UI service for choosing a folder from a starting directory and reporting duplicated folders.
 */
namespace VM.Services_UI
{
    public interface ISelectFolder
    {
        string GetFolderPath(string _initial_directory);
        void FoldersAreDuplicated();
    }
}
