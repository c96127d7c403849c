namespace FenroNor.PlantToolsLogWatcher.Core.Tailing;

/// <summary>What happened to a watched log file between two polls.</summary>
public enum TailChange
{
    /// <summary>The file shrank: a module restart cleared it and writes it afresh.</summary>
    Truncation,

    /// <summary>log4net rolled the file to <c>.log.1</c> and goes on in a new one.</summary>
    Rotation,
}
