namespace Domain.Interfaces.BlackWhiteList;

/// <summary>
/// A black list entry: what matches it is left out.
/// </summary>
public interface IBlackList : IBlackWhiteList;
