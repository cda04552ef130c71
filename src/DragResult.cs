/*
 * Outcome of a drag attempt: skipped, moved or failed.
 */
namespace FoeHelper2
{
    public enum DragResult
    {
        Skipped,
        Moved,
        Failed,
    }

}
