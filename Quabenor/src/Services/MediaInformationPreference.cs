/*
 * Holds one on/off display preference, raising change notifications and passing user changes to a
 * save callback supplied by Initialize.
 */
using System.ComponentModel;

namespace FusePlayer.Services;

internal sealed class MediaInformationPreference : INotifyPropertyChanged
{
    private bool _showAdditionalInformation;
    private Action<bool>? _save;

    public bool ShowAdditionalInformation
    {
        get => _showAdditionalInformation;
        set
        {
            if (_showAdditionalInformation == value)
            {
                return;
            }
            Restore(value);
            // Saving follows the notification, and happens only once Initialize has supplied the
            // callback.
            _save?.Invoke(value);
        }
    }

    internal void Initialize(bool savedValue, Action<bool> save)
    {
        Restore(savedValue);
        _save = save;
    }

    /// <summary>
    /// Updates and notifies without calling the save callback, so loaded values aren't written
    /// back; an unchanged value raises nothing.
    /// </summary>
    internal void Restore(bool value)
    {
        if (_showAdditionalInformation == value)
        {
            return;
        }
        _showAdditionalInformation = value;
        PropertyChanged?.Invoke(
            this, new PropertyChangedEventArgs(nameof(ShowAdditionalInformation)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
