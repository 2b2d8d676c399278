/*
 * Holds one queue row's display text and maps its Label and Status strings to hex colours for the
 * list; only Status can change after construction.
 */
using System.ComponentModel;

namespace EltaVik;

/// <summary>
/// One row of the main window's publish queue. Status changes raise PropertyChanged so the list
/// updates in place.
/// </summary>
public sealed class QueueEntry : INotifyPropertyChanged
{
    private string _status = "";

    public string FileName { get; init; } = "";
    public string Label { get; init; } = "";
    public string Profile { get; init; } = "";

    public string Status
    {
        get => _status;
        set
        {
            // StatusColor is derived from Status, so both notifications are raised on every set,
            // even when the value is unchanged.
            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusColor)));
        }
    }

    /// <summary>
    /// Any other label, including an empty one, gets the fallback colour.
    /// </summary>
    public string ActionColor => Label switch
    {
        "publish-drawing" => "#6A1B9A",
        "publish-children" => "#EF6C00",
        _ => "#1F4E79",
    };

    public string StatusColor => Status switch
    {
        "Running" => "#1F6FD1",
        "Done" => "#28A745",
        "Failed" => "#C62828",
        _ => "#777777",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}
