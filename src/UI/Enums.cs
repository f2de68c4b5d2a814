/*
 * Declares the choices for a locked item during deletion and the kinds of rows shown.
 */
namespace Diskat.UI;

public enum LockAction { Cancel, Retry, DeleteOnReboot }
public enum RowKind { Dir, File, Summary }
