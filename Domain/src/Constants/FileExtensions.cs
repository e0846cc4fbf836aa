/*
 * File extension constants. JPG_EXT names the thumbnail files built in ItemIdentifierExtensions,
 * and the rest are media clip extensions.
 */
namespace Domain.Constants;
public class FileExtensions
{
    /// <summary>
    /// Case differs between entries, so exact string comparisons against these values depend on
    /// case.
    /// </summary>
    public const string R3D_EXT = ".R3D";
    public const string MXF_EXT = ".mxf";
    public const string MOV_EXT = ".mov";
    public const string ARI_EXT = ".ari";
    public const string BRAW_EXT = ".braw";
    public const string ARI_HDE_EXT = ".arx";
    public const string AVI_EXT = ".avi";
    public const string MP4_EXT = ".mp4";
    public const string MTS_EXT = ".mts";
    public const string CINE_EXT = ".cine";
    public const string CRM_EXT = ".crm";
    public const string NEV_EXT = ".nev";
    public const string JPG_EXT = ".jpg";
}
