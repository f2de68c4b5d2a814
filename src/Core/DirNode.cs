using System.Collections.Generic;
using System.IO;

namespace Diskat.Core;

/// <summary>
/// Size, FileCount and DirCount cover the whole subtree. OwnSize and OwnFiles cover only files
/// directly in this folder.
/// </summary>
public sealed class DirNode
{
    public static readonly DirNode[] NoChildren = [];

    public string Name;
    public DirNode? Parent;
    public long Size;
    public long FileCount;
    public long DirCount;         // number of descendant directories
    public long OwnSize;          // files directly in this dir
    public int OwnFiles;
    public System.DateTime LastWriteUtc;
    public volatile DirNode[] Children = NoChildren;
    public volatile bool Scanned;
    public bool AccessDenied;
    public bool IsLink;           // symlink/mount/block device: not descended
    public bool BadName;          // surrogate-damaged name: skipped by delete
    public bool IsExpanded;

    public DirNode(string name, DirNode? parent) { Name = name; Parent = parent; }

    /// <summary>
    /// Rebuilt by walking to the root on every call, so the root's Name must hold the complete root
    /// path.
    /// </summary>
    public string FullPath => Parent is null ? Name : Path.Join(Parent.FullPath, Name);

    public int Depth
    {
        get { var d = 0; for (var p = Parent; p != null; p = p.Parent) d++; return d; }
    }

    public bool IsAncestorOf(DirNode other)
    {
        for (var p = other.Parent; p != null; p = p.Parent)
            if (ReferenceEquals(p, this)) return true;
        return false;
    }

    // Removes this node from its parent's children. The tree above is
    // adjusted too (with atomic ops: the scan may still be adding siblings),
    // readers keep the snapshot they already took.
    public void Detach()
    {
        var parent = Parent;
        // Cleared first so that IsAttachedTo returns false for this node and everything below it.
        Parent = null;
        if (parent is null) return;

        var arr = parent.Children;
        var i = System.Array.IndexOf(arr, this);
        // Not found means it was already removed, so the ancestor totals are left untouched.
        if (i < 0) return;
        // The new array is published through the volatile field, so a reader still enumerating the
        // old array is unaffected.
        var copy = new DirNode[arr.Length - 1];
        System.Array.Copy(arr, 0, copy, 0, i);
        System.Array.Copy(arr, i + 1, copy, i, arr.Length - i - 1);
        parent.Children = copy;

        var size = Size;
        var files = FileCount;
        // The +1 counts this node itself. For example, detaching a node with DirCount 3 subtracts
        // 4 from every ancestor.
        var dirs = DirCount + 1;
        for (var p = parent; p != null; p = p.Parent)
        {
            System.Threading.Interlocked.Add(ref p.Size, -size);
            System.Threading.Interlocked.Add(ref p.FileCount, -files);
            System.Threading.Interlocked.Add(ref p.DirCount, -dirs);
        }
    }

    // True if this node is still attached to the given root, i.e. it has not
    // been detached.
    public bool IsAttachedTo(DirNode root)
    {
        var n = this;
        while (n.Parent != null) n = n.Parent;
        return ReferenceEquals(n, root);
    }

    // True if every directory under this node has been scanned - the numbers
    // are complete. Link directories (symlinks, mounts) are not entered and
    // count as finished.
    public bool IsFullyScanned()
    {
        var stack = new Stack<DirNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            // A denied folder counts as incomplete even when Scanned is set.
            if (!n.Scanned || n.AccessDenied) return false;
            foreach (var c in n.Children)
                if (!c.IsLink) stack.Push(c);
        }
        return true;
    }

    public void RemoveFile(long length)
    {
        OwnSize -= length;
        OwnFiles--;
        // Starts at this node, not its parent, so its own Size and FileCount drop as well.
        for (var p = this; p != null; p = p.Parent)
        {
            System.Threading.Interlocked.Add(ref p.Size, -length);
            System.Threading.Interlocked.Add(ref p.FileCount, -1);
        }
    }

    public override string ToString() => Name;
}
