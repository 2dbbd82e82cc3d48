namespace DORTEVO.Core.ViewModels;

/// <summary>One step's ring.</summary>
public enum StepState { Pending, Active, Done }
