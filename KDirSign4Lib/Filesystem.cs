/*
 * Lazily yields every file path beneath a directory, recursing through all subdirectories.
 */
namespace KDirSign4Lib;

using System.Collections.Generic;
using System.IO;

public static class Filesystem {
  public static IEnumerable<string> filesBelow(string dir) {
    foreach (string f in Directory.EnumerateFiles(dir)) {
      yield return f;
    }

    // A folder's own files come first; each subdirectory is then walked depth-first.
    foreach (string subDir in Directory.EnumerateDirectories(dir)) {
      foreach (string f in Filesystem.filesBelow(subDir)) {
        yield return f;
      }
    }
  }
}
