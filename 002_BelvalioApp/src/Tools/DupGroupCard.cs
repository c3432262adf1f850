using System.Collections.ObjectModel;
using System.ComponentModel;
using Belvalio.Core.Files;

namespace Belvalio.App.Tools;

/// <summary>一组内容相同的文件，一张可展开的卡片。</summary>
public sealed class DupGroupCard : INotifyPropertyChanged
{
    private readonly string _subtitle = "";
    private int _moving;

    public int Index { get; init; }
    public string Title { get; init; } = "";
    public bool IsExpanded { get; set; }
    public ObservableCollection<DupFileRow> Files { get; } = new();

    /// <summary>说明，后面跟着这一组现在勾了几份移走。</summary>
    public string Subtitle
    {
        get => $"{_subtitle}当前移走 {_moving} / {Files.Count} 份。";
        init => _subtitle = value;
    }

    /// <summary>勾选变了以后调用，卡片上的说明跟着更新。</summary>
    public void RefreshSummary()
    {
        _moving = Files.Count(f => f.MoveAway);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Subtitle)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>卡片里的一个文件：勾「移走」就挪到指定文件夹。</summary>
public sealed class DupFileRow : INotifyPropertyChanged
{
    private bool _moveAway;

    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public FileEntry? File { get; init; }

    public bool MoveAway
    {
        get => _moveAway;
        set
        {
            if (_moveAway == value) return;
            _moveAway = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MoveAway)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
