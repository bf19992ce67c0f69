/*
 * Declares the button styles, each pinned to a fixed number from zero to two.
 */
namespace LanmeLio.Kit
{
    internal enum ButtonKind
    {
        Primary = 0,
        Secondary = 1,
        Link = 2,
    }
}
