namespace BackupManager.WPF.Common;

/// <summary>Busy flag, message and kind ("Info", "Success", "Warning", "Error" or "") of one connection test.</summary>
public sealed class ConnectionTestState
{
    public bool IsBusy { get; set; }
    public string Message { get; set; } = "";
    public string Kind { get; set; } = "";

    public void Warn(string message)
    {
        IsBusy = false;
        Message = message;
        Kind = "Warning";
    }

    public void Clear()
    {
        IsBusy = false;
        Message = "";
        Kind = "";
    }
}

/// <summary>Which runs the operations page lists.</summary>
public enum OperationsFilter
{
    All,
    Vm,
    Regular
}
