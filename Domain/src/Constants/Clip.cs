/*
 * Gives absolute paths to the files of a bundled image–text model. They sit under a Models folder
 * beside the entry assembly, so they move with the installation rather than the user data folder.
 */
using System.IO;

namespace Domain.Constants;
public static class Clip
{
    // Configuration

    public const string MODEL_FAMILY_FOLDER_NAME = "clip";
    /// <summary>
    /// Every path below joins these folder names with the entry assembly directory, and GetFullPath
    /// then normalises any relative segments.
    /// </summary>
    public const string MODEL_FOLDER_NAME = "clip-vit-base-patch16";
    public const string VISION_FILE_NAME = "vision_model.onnx";
    public const string TEXT_FILE_NAME = "text_model.onnx";
    public const string MERGES_FILE_NAME = "merges.txt";
    public const string TOKENIZER_FILE_NAME = "tokenizer.json";
    public const string VOCAB_FILE_NAME = "vocab.json";

    // Computed Properties

    public static string ModelVisionFilePath => Path.GetFullPath(Path.Combine([AppInfo.EntryAssemblyDirectoryPath, "Models", MODEL_FAMILY_FOLDER_NAME, MODEL_FOLDER_NAME, VISION_FILE_NAME]));
    /// <summary>
    /// The "Models" segment is written as a literal here, not through AppInfo.MODELS_FOLDER_NAME.
    /// </summary>
    public static string ModelTextFilePath => Path.GetFullPath(Path.Combine([AppInfo.EntryAssemblyDirectoryPath, "Models", MODEL_FAMILY_FOLDER_NAME, MODEL_FOLDER_NAME, TEXT_FILE_NAME]));
    public static string ModelMergesFilePath => Path.GetFullPath(Path.Combine([AppInfo.EntryAssemblyDirectoryPath, "Models", MODEL_FAMILY_FOLDER_NAME, MODEL_FOLDER_NAME, MERGES_FILE_NAME]));
    public static string ModelTokenizerFilePath => Path.GetFullPath(Path.Combine([AppInfo.EntryAssemblyDirectoryPath, "Models", MODEL_FAMILY_FOLDER_NAME, MODEL_FOLDER_NAME, TOKENIZER_FILE_NAME]));
    public static string ModelVocabFilePath => Path.GetFullPath(Path.Combine([AppInfo.EntryAssemblyDirectoryPath, "Models", MODEL_FAMILY_FOLDER_NAME, MODEL_FOLDER_NAME, VOCAB_FILE_NAME]));
}
