/*
 * Kinds of macro event: key, mouse button, move, wheel or image-search click.
 */
namespace FoeHelper2
{
    public enum MacroEventType
    {
        KeyDown,
        KeyUp,
        MouseDown,
        MouseUp,
        MouseMove,
        ImageSearchClick,
        MouseWheel,
    }

}
