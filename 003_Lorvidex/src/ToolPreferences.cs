/*
 * Keeps an ordered list of favorite tool names in a JSON file under a caller-chosen local folder.
 * The constructor fixes the folder and file paths, and ValidateLocation re-checks the folder chain
 * before every read, write and swap, so linked or non-directory components are refused. Change
 * holds an exclusive lock file, reads the current list through Read, edits it, writes a randomly
 * named temporary file and swaps it into place. The shared Empty instance has no folder, so it
 * reads as an empty list and any change fails in ValidateLocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace Lorvidex
{
  internal sealed class ToolPreferences
  {
    private readonly string folder;
    private readonly string file;
    /// <summary>
    /// These limits bound what a tampered file can cost: at most 16 * 1024 characters of JSON and
    /// eight levels of nesting.
    /// </summary>
    private readonly JavaScriptSerializer serializer =
        new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };

    /// <summary>The store before it is set up: it reads as empty and refuses changes.</summary>
    internal static readonly ToolPreferences Empty = new ToolPreferences();
    private ToolPreferences() { }

    internal ToolPreferences(string directory)
    {
      // Refuses blank or relative paths, paths beginning with two backslashes and anything
      // containing "://", so only rooted local-style paths get this far.
      if (string.IsNullOrWhiteSpace(directory) ||
          !Path.IsPathRooted(directory) ||
          directory.StartsWith("\\\\") ||
          directory.Contains("://"))
        throw new IOException("Choose local preference storage.");
      folder = Path.GetFullPath(directory);
      file = Path.Combine(folder, "tools.json");
      ValidateLocation();
    }

    private void ValidateLocation()
    {
      if (folder == null) throw new IOException("Favorite tools are not available.");
      // A root reported as a network drive is refused even when the path looks local, such as a
      // mapped drive letter.
      if (new DriveInfo(Path.GetPathRoot(folder)).DriveType == DriveType.Network)
        throw new IOException("Preferences must stay on a local drive.");
      // Collects the folder and each ancestor, then reverses them so the checks run from the drive
      // root down; for C:\A\B the order is C:\, C:\A, C:\A\B.
      var ordered = new List<string>();
      for (var current = folder; !string.IsNullOrEmpty(current);
           current = Path.GetDirectoryName(current)) ordered.Add(current);
      ordered.Reverse();
      foreach (var path in ordered)
      {
        var attributes = Attributes(path);
        // The first missing component ends the walk, because nothing below it can exist yet.
        if (!attributes.HasValue) break;
        if ((attributes.Value & FileAttributes.ReparsePoint) != 0)
          throw new IOException("Linked preference folders are not supported.");
        if ((attributes.Value & FileAttributes.Directory) == 0)
          throw new IOException("The preference folder is not a directory.");
      }
      // The data file and the lock file may be absent, but if present they must be ordinary files,
      // not directories or links.
      foreach (var path in new[] { file, Path.Combine(folder, "tools.lock") })
      {
        var attributes = Attributes(path);
        if (attributes.HasValue &&
            (attributes.Value &
             (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
          throw new IOException("Linked or invalid preference files are not supported.");
      }
    }

    /// <summary>
    /// Returns null for a missing file or directory instead of throwing; other I/O errors still
    /// propagate.
    /// </summary>
    private static FileAttributes? Attributes(string path)
    {
      try { return File.GetAttributes(path); }
      catch (FileNotFoundException) { return null; }
      catch (DirectoryNotFoundException) { return null; }
    }

    internal string[] Read()
    {
      if (folder == null) return new string[0];
      ValidateLocation();
      if (!File.Exists(file)) return new string[0];
      // Read and delete sharing let other readers, and a rename or delete of the file, proceed
      // while this handle is open.
      var data = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
      using (data)
      {
        if (data.Length > 16 * 1024)
          throw new InvalidDataException("Saved favorites are too large to read safely.");
        // The second encoding argument makes invalid UTF-8 throw instead of being silently
        // replaced.
        using (var reader = new StreamReader(data, new UTF8Encoding(false, true)))
        {
          var value = serializer.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
          // The top object must hold exactly two keys: "version" equal to the integer 1, and
          // "favorites"; any extra key fails.
          if (value == null || value.Count != 2 ||
              !value.ContainsKey("version") || !(value["version"] is int) ||
              (int)value["version"] != 1 || !value.ContainsKey("favorites"))
            throw new InvalidDataException("Saved favorites use an unsupported format.");
          var list = value["favorites"] as object[];
          // At most 128 entries are allowed, and each must be a non-blank string of at most 128
          // characters without control characters.
          if (list == null || list.Length > 128)
            throw new InvalidDataException("Saved favorites use an unsupported format.");
          var result = new List<string>();
          foreach (var item in list)
          {
            var name = item as string;
            if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.Any(char.IsControl))
              throw new InvalidDataException("A saved favorite is invalid.");
            // Duplicates are dropped and the first occurrence is kept, so ["a","b","a"] reads as
            // ["a","b"].
            if (!result.Contains(name)) result.Add(name);
          }
          return result.ToArray();
        }
      }
    }

    internal string[] Change(string tool, string action)
    {
      // Applies the same name rules that Read enforces, so a name accepted here will read back.
      if (string.IsNullOrWhiteSpace(tool) || tool.Length > 128 || tool.Any(char.IsControl))
        throw new ArgumentException("Invalid tool name.");
      if (!new[] { "add", "remove", "earlier", "later" }.Contains(action))
        throw new ArgumentException("Invalid favorite action.");
      // Checking both before and after creating the folder means nothing is created beneath a
      // linked parent, and any newly created components are checked too.
      ValidateLocation();
      Directory.CreateDirectory(folder);
      ValidateLocation();
      // The lock handle is held without sharing for the whole read, edit and write, so a second
      // Change on the same folder cannot open it until this one finishes.
      using (var ownership = new FileStream(Path.Combine(folder, "tools.lock"),
        FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
      {
        var list = Read().ToList();
        var index = list.IndexOf(tool);
        // An action that does not apply leaves the list unchanged, but the list is still written
        // back. This covers adding a name already present, removing an absent one, and moving the
        // first entry earlier or the last entry later. A move swaps the entry with its neighbour:
        // with [a,b,c], "earlier" on c gives [a,c,b], and "later" on a gives [b,a,c].
        if (action == "add" && index < 0)
        {
          if (list.Count >= 128)
            throw new InvalidDataException("Saved favorites have reached their storage limit.");
          list.Add(tool);
        }
        else if (action == "remove" && index >= 0) list.RemoveAt(index);
        else if (action == "earlier" && index > 0) { list.RemoveAt(index); list.Insert(index - 1, tool); }
        else if (action == "later" && index >= 0 && index < list.Count - 1)
        {
          list.RemoveAt(index); list.Insert(index + 1, tool);
        }
        // The temporary name is the first eight hex digits of a new GUID plus ".t", and CreateNew
        // makes sure no existing file is overwritten.
        var replacement = Path.Combine(folder,
          Guid.NewGuid().ToString("N").Substring(0, 8) + ".t");
        // The finally block deletes the temporary file if the swap did not consume it, for example
        // when the serialized list exceeds the size limit or Replace fails.
        try
        {
          var data = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object>
          {
            { "version", 1 }, { "favorites", list.ToArray() }
          }));
          if (data.Length > 16 * 1024)
            throw new InvalidDataException("Saved favorites are too large.");
          using (var output = new FileStream(replacement, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
          {
            output.Write(data, 0, data.Length);
            output.Flush(true);
          }
          // The location is checked once more just before the swap; Replace is used when a file
          // exists and Move otherwise, both without a backup.
          ValidateLocation();
          if (File.Exists(file)) File.Replace(replacement, file, null);
          else File.Move(replacement, file);
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
        // Returns the list exactly as written, so the caller can show it without a second Read.
        return list.ToArray();
      }
    }
  }
}
