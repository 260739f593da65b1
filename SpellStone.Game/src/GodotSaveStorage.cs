using System;
using Godot;
using FileAccess = Godot.FileAccess;
using SpellStone.Meta;

namespace SpellStone.Game;

/// Keeps the save where the platform wants it. `user://` means the app's private
/// data directory inside the Android sandbox and a per-user folder elsewhere, so no
/// export preset has to grant any storage permission.
public sealed class GodotSaveStorage : ISaveStorage
{
    private readonly string dir;

    public GodotSaveStorage(string dir) => this.dir = dir;

    private string PathOf(string name) => dir.EndsWith('/') ? dir + name : dir + "/" + name;

    public string? Read(string name)
        => FileAccess.FileExists(PathOf(name)) ? FileAccess.GetFileAsString(PathOf(name)) : null;

    public bool Write(string name, string contents)
    {
        var made = DirAccess.MakeDirRecursiveAbsolute(dir);
        // An existing directory counts as success; any other failure means no save is attempted.
        if (made != Error.Ok && made != Error.AlreadyExists) return false;
        // Write-then-rename, so a crash mid-write leaves the last good save intact.
        var tmp = PathOf(name) + ".tmp";
        using (var f = FileAccess.Open(tmp, FileAccess.ModeFlags.Write))
        {
            if (f == null || !f.StoreString(contents)) return false;
            f.Flush();
            if (f.GetError() != Error.Ok) return false;
        }
        // The rename replaces the old save in one step; on failure the temp file is removed so it
        // cannot be mistaken for a save later.
        if (DirAccess.RenameAbsolute(tmp, PathOf(name)) == Error.Ok) return true;
        DirAccess.RemoveAbsolute(tmp);
        return false;
    }

    public void Delete(string name)
    {
        // Deleting a missing save is a no-op rather than an error.
        if (FileAccess.FileExists(PathOf(name)))
            DirAccess.RemoveAbsolute(PathOf(name));
    }
}
