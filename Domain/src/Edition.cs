namespace Domain;

/// <summary>
/// The product edition this build is.
/// </summary>
public enum Edition
{
    Canopy,
}
