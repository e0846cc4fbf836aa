namespace Domain.Interfaces.BlackWhiteList;

/// <summary>
/// A white list entry: only what matches it is kept.
/// </summary>
public interface IWhiteList : IBlackWhiteList;
