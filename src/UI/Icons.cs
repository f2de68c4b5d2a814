using System.Windows.Media;

namespace Diskat.UI;

/// <summary>
/// The pictures of the files and folders in the table — folder, page, and the dots that stand for more files.
/// </summary>
public static class Icons
{
    private static Geometry G(string s) { var g = Geometry.Parse(s); g.Freeze(); return g; }

    public static readonly Geometry Folder = G("M1.5,4 a1,1 0 0,1 1,-1 h3.4 l1.6,1.8 H13.5 a1,1 0 0,1 1,1 V12 a1,1 0 0,1 -1,1 H2.5 a1,1 0 0,1 -1,-1 Z");

    public static readonly Geometry FolderOpen = G("M1.5,11 L3.5,6 H13.5 l-2,6 z M1.5,11 V4 a1,1 0 0,1 1,-1 h3.4 l1.6,1.8 H12 a1,1 0 0,1 1,1 v1");

    public static readonly Geometry File = G("M4.5,1.5 H9.5 L12.5,4.5 V13.5 a1,1 0 0,1 -1,1 H4.5 a1,1 0 0,1 -1,-1 V2.5 a1,1 0 0,1 1,-1 Z M9.5,1.5 V4.5 H12.5");

    public static readonly Geometry Dots = G("M4,9 A1,1 0 1 0 4,7 A1,1 0 1 0 4,9 Z M8,9 A1,1 0 1 0 8,7 A1,1 0 1 0 8,9 Z M12,9 A1,1 0 1 0 12,7 A1,1 0 1 0 12,9 Z");
}
