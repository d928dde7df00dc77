namespace SynoNia.Core.Talkie;

/// <summary>A Talkie user: id, login name and display name.</summary>
public sealed record TalkieUser(int Id, string Username, string DisplayName);
