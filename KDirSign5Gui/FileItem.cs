/*
 * Holds one file's name, hash and inclusion flag.
 */
namespace KDirSign5Gui;

internal class FileItem
{
    public string FileName { get; set; }
    public bool Include { get; set; }
    public string Hash { get; set; }
}
