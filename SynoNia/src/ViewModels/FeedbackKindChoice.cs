namespace SynoNia.ViewModels;

/// <summary>One thing the feedback form offers to write about: the id sent and the words shown.</summary>
public sealed record FeedbackKindChoice(string Id, string Label)
{
    public override string ToString() => Label;
}
