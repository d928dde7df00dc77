/*
 * Wraps one guide step for display and opens its link when the button is pressed. Only links that
 * CleanInstallGuide.IsAllowedLink accepts are opened; a special tool token starts the system
 * protection dialog, and other links go to the shell. Any launch failure is shown through Error.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Checkup;

namespace SynoNia.ViewModels;

public partial class GuideStepViewModel : ObservableObject
{
    private readonly GuideStep _s;

    [ObservableProperty] private bool done;
    [ObservableProperty] private string error;

    public string Title => _s.Title;
    public string Text => _s.Text;
    public bool IsWarning => _s.Warning;
    /// <summary>
    /// The button appears only when the step has both a link and a label.
    /// </summary>
    public bool HasButton => _s.Link != null && _s.ButtonLabel != null;
    public string ButtonLabel => _s.ButtonLabel ?? "";

    public GuideStepViewModel(GuideStep step)
    {
        _s = step;
        error = "";
    }

    // Only links that CleanInstallGuide allows are opened.
    [RelayCommand]
    private void Open()
    {
        // Clears the previous failure before each attempt.
        Error = "";
        var link = _s.Link;
        // Null or disallowed links return without any message.
        if (link == null || !CleanInstallGuide.IsAllowedLink(link)) return;
        try
        {
            ProcessStartInfo psi;
            // This token names no file itself; it maps to SystemPropertiesProtection.exe in the
            // Windows system directory.
            if (link == "tool:systemprotection")
            {
                psi = new ProcessStartInfo(Path.Combine(
                    Environment.SystemDirectory, "SystemPropertiesProtection.exe"));
                psi.UseShellExecute = true;
            }
            else
            {
                psi = new ProcessStartInfo(link);
                // Shell execution lets a URL open in the default handler instead of being run as a
                // file.
                psi.UseShellExecute = true;
            }
            Process.Start(psi);
        }
        catch (Exception e)
        {
            // The exception message becomes the text shown under the step.
            Error = e.Message;
        }
    }
}
