using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels
{
    public partial class StudioViewModel : ObservableObject, IDisposable
    {
        public sealed record EndChoice(string Key, string Label);

        /// <summary>
        /// SelectedLayer is computed from SelectedItemId, so bindings are told it changed too.
        /// </summary>
        partial void OnSelectedItemIdChanged(string value) => OnPropertyChanged(nameof(SelectedLayer));

        partial void OnIsFadeChanged(bool value)
        {
            if (_loading) return;
            // While _loading is set, IsFade is only mirroring stored settings, so nothing is
            // written back to Host.
            Host.Update(c => c.Transition.Kind = value ? TransitionKind.Fade : TransitionKind.Cut);
        }

        /// <summary>Camera namechange -> its resolutions into the second combo (and the chain onward).</summary>
        partial void OnWebcamCameraChanged(string value)
        {
            // The _filling guard stops this refill from cascading again while a Fill method is
            // already setting the camera, resolution or rate values.
            if (!_filling) FillResolutions();
        }

        /// <summary>Resolution namechange -> refill framerate (and format).</summary>
        partial void OnWebcamResolutionChanged(string value)
        {
            if (!_filling) FillRates();
        }

        /// <summary>Framerate namechange -> refill output format.</summary>
        partial void OnWebcamFpsChanged(string value)
        {
            if (!_filling) FillFormats();
        }

        /// <summary>
        /// IsEditingAlerts is derived from AlertsEditor and must be re-raised with it.
        /// </summary>
        partial void OnAlertsEditorChanged(AlertsEditor value) => OnPropertyChanged(nameof(IsEditingAlerts));

        partial void OnChatEditorChanged(ChatEditor value) => OnPropertyChanged(nameof(IsEditingChat));

        partial void OnLayerEditorChanged(LayerEditor value) => OnPropertyChanged(nameof(IsEditingLayer));

        partial void OnEffectsChanged(EffectsEditor value) => OnPropertyChanged(nameof(IsEditingEffects));
    }
}
