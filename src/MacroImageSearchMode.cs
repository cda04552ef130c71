/*
 * How an image-search macro step acts: click relative or only wait.
 */
namespace FoeHelper2
{
    public enum MacroImageSearchMode
    {
        ClickRelative,
        WaitOnly,
    }

}
