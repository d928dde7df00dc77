/*
 * Lists three side column kinds; None is zero, so it is the default value.
 */
namespace SynoNia.ViewModels;

public enum SideColumnKind
{
    None = 0,
    Talkie = 1,
    Discord = 2,
}
