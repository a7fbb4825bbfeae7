/*
 * Init-only data passed to handlers when a slot's play button is pressed.
 */
namespace KickStreamHub.ViewModels;

/// <summary>
/// 複数配信時に各スロットで「▶再生」が押された際に発火するイベント引数。
/// </summary>
public class MultiSlotPlayEventArgs : EventArgs
{
    /// <summary>押された再生ボタンが属するスロットのインデックス。</summary>
    public int SlotIndex { get; init; }

    public bool IsMuted { get; init; }

    /// <summary>当該スロットのチャンネル名。</summary>
    public string ChannelName { get; init; } = string.Empty;
}
