namespace Zallator.Core;

/// <summary>
/// Lifecycle of a pipeline step, as the UI draws it.
/// </summary>
public enum StepState { Pending, Active, Done }
