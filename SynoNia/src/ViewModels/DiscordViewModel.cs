/*
 * Declares a hertz-and-label choice record and a constructor-only view model.
 */
namespace SynoNia.ViewModels;

public sealed record LowCutChoice(int Hz, string Label);

public sealed class DiscordViewModel
{
    public DiscordViewModel()
    {
    }
}
