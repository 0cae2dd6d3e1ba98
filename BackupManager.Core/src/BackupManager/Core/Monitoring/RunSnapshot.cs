using System.Text.Json.Serialization;
using BackupManager.Core.Models;

namespace BackupManager.Core.Monitoring;

public enum RunState
{
    Running,
    Paused,
    Cancelling,
    Succeeded,
    Cancelled,
    Failed
}

/// <summary>A stage of a run; each has the string key <c>monitor.phase_&lt;name in lower case&gt;</c>.</summary>
public enum RunPhase
{
    Preparing,
    Scanning,
    BackingUp,
    Compressing,
    Verifying,
    Copying,
    Cleanup
}

public enum RunCommand
{
    Pause,
    Resume,
    Cancel
}

/// <summary>The live state of one run as its runner last wrote it.</summary>
public class RunSnapshot
{
    public Guid RunId { get; set; } = Guid.NewGuid();
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public JobType JobType { get; set; }
    public bool IsVm { get; set; }
    /// <summary>Where the run writes, as shown to the user.</summary>
    public string Target { get; set; } = "";

    public RunState State { get; set; }
    public bool IsActive => State is RunState.Running or RunState.Paused or RunState.Cancelling;
    /// <summary>Set on reading: the run still claims to be active but its runner stopped writing.</summary>
    [JsonIgnore]
    public bool IsStale { get; set; }
    public bool CanPause { get; set; }

    public RunPhase Phase { get; set; }
    /// <summary>The phases this run goes through, in order.</summary>
    public List<RunPhase>? Plan { get; set; }
    public string? Detail { get; set; }
    /// <summary>Which copy of <see cref="DestinationCount"/> the Copying phase is at (1-based).</summary>
    public int DestinationIndex { get; set; }
    public int DestinationCount { get; set; }

    /// <summary>0..100, or negative while the total is unknown.</summary>
    public double Percent { get; set; } = -1;
    public long BytesDone { get; set; }
    /// <summary>0 while unknown.</summary>
    public long BytesTotal { get; set; }
    public double SpeedBytesPerSec { get; set; }
    public double? EtaSeconds { get; set; }
    public int ItemsDone { get; set; }
    public int ItemsTotal { get; set; }
    /// <summary>The items are the parts of a split archive rather than files.</summary>
    public bool ItemsAreParts { get; set; }

    public DateTime StartedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    /// <summary>The end message of a finished run.</summary>
    public string? Message { get; set; }
}
