/*
 * Declares a sealed view model with no state and no members beyond a parameterless constructor
 * that does nothing.
 */
namespace SynoNia.ViewModels;

public sealed class TalkieViewModel
{
    public TalkieViewModel()
    {
    }
}
