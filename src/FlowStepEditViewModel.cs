using System.ComponentModel;

namespace TrayBar;

/// <summary>One editable row in a flow item's ordered step list.</summary>
public sealed class FlowStepEditViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _target = "", _arguments = "", _delay = "0";
    public string Target { get => _target; set { _target = value; Raise(nameof(Target)); } }
    public string Arguments { get => _arguments; set { _arguments = value; Raise(nameof(Arguments)); } }
    public string Delay { get => _delay; set { _delay = value; Raise(nameof(Delay)); } }

    /// <summary>The delay as an int, or 0 if the text is blank/unparseable (validation flags that separately).</summary>
    public int DelayValue => TryParseDelay(out var seconds) ? seconds : 0;

    /// <summary>
    /// A blank delay is valid and counts as 0. Other text must be a whole number from 0 to 600
    /// inclusive. For example, "601" fails, and DelayValue then gives 0.
    /// </summary>
    public bool TryParseDelay(out int seconds)
    {
        var text = Delay.Trim();
        if (text.Length == 0) { seconds = 0; return true; }
        return int.TryParse(text, out seconds) && seconds is >= 0 and <= 600;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
