/*
 * Describes a downloadable image–text model. It gives the folder under user app data where its
 * files live and the list of files to fetch.
 */
using Domain.Models;

using System.Collections.Generic;
using System.IO;

namespace Domain.Constants;
public static class SigLip2
{
    // Configuration

    public const string HUGGING_FACE_BASE = "https://huggingface.co";
    public const string HUGGINGFACE_REPO = "onnx-community/siglip2-base-patch16-384-ONNX";
    /// <summary>
    /// Every download URL embeds this commit, so each URL names one fixed revision of the
    /// repository rather than whatever is latest.
    /// </summary>
    public const string PINNED_COMMIT_SHA = "99f5d40afb5331b81eecee4bb02c360fbb9cdf8a";
    public const string MODEL_FAMILY_FOLDER_NAME = "siglip2";
    public const string MODEL_FOLDER_NAME = "siglip2-base-patch16-384";
    public const string VISION_FILE_NAME = "vision_model.onnx";
    public const string TEXT_FILE_NAME = "text_model.onnx";
    public const string TOKENIZER_FILE_NAME = "tokenizer.model";

    // Computed Properties

    public static string ModelDirectoryPath => Path.Combine([AppInfo.AppDataFolder, AppInfo.MODELS_FOLDER_NAME, MODEL_FAMILY_FOLDER_NAME, MODEL_FOLDER_NAME]);
    public static string VisionFilePath => Path.Combine(ModelDirectoryPath, VISION_FILE_NAME);
    public static string TextFilePath => Path.Combine(ModelDirectoryPath, TEXT_FILE_NAME);
    public static string TokenizerFilePath => Path.Combine(ModelDirectoryPath, TOKENIZER_FILE_NAME);
    /// <summary>
    /// Each entry pairs a source URL with its target path, an expected SHA-256 hex digest and an
    /// expected byte size, so a download can be checked after fetching. The three files total about
    /// 1.5 GB, most of it the text model.
    /// </summary>
    public static IReadOnlyList<RequiredDownloadFile> Files => [new(Url: new($"{HUGGING_FACE_BASE}/{HUGGINGFACE_REPO}/resolve/{PINNED_COMMIT_SHA}/onnx/vision_model.onnx"), ExpectedSha256: "49ae4958b1098ca995e929d646f7be05a69c65e6344beae07d58c6598ffc5210", TargetPath: VisionFilePath, ExpectedSizeBytes: 372975112),
                                                                new(Url: new($"{HUGGING_FACE_BASE}/{HUGGINGFACE_REPO}/resolve/{PINNED_COMMIT_SHA}/onnx/text_model.onnx"), ExpectedSha256: "d28c21c7f12c38b0ec43aacb7ce2228fba6bd6b20641802ef2b29809ece46af8", TargetPath: TextFilePath, ExpectedSizeBytes: 1129469657),
                                                                new(Url: new($"{HUGGING_FACE_BASE}/{HUGGINGFACE_REPO}/resolve/{PINNED_COMMIT_SHA}/tokenizer.model"), ExpectedSha256: "61a7b147390c64585d6c3543dd6fc636906c9af3865a5548f27f31aee1d4c8e2", TargetPath: TokenizerFilePath, ExpectedSizeBytes: 4241003)];
}
