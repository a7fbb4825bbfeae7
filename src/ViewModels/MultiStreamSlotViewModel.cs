/*
 * Holds the bindable state of one multi-stream slot. The toolkit generates the public properties
 * and their change notifications from the private fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace KickStreamHub.ViewModels;

public partial class MultiStreamSlotViewModel : ObservableObject
{
    [ObservableProperty] private int _slotIndex;
    [ObservableProperty] private string _channelName = string.Empty;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isMuted;
}
