using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace ImageTextEmbeddings.SigLip2;

/// <summary>
/// Tokenizer for the SigLIP2 model backed by Microsoft.ML.Tokenizers.SentencePieceTokenizer.
/// </summary>
internal sealed class SigLip2Tokenizer
{
    private const int MaxTokenLength = 64;
    private const int PadToken = 0;
    /// <summary>
    /// EOS is added by hand because the tokenizer is built with automatic BOS and EOS turned off.
    /// </summary>
    private const int EosToken = 1; // </s>

    private readonly Tokenizer _tokenizer;

    public SigLip2Tokenizer(string modelPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Tokenizer model file not found: {modelPath}");
        }

        using var stream = File.OpenRead(modelPath);

        _tokenizer = SentencePieceTokenizer.Create(
            stream,
            addBeginningOfSentence: false,
            addEndOfSentence: false);
    }

    /// <summary>Tokenizes the given text and returns the token IDs followed by the EOS token.</summary>
    public (long[] InputIds, long[] SampleMask) Tokenize(string text)
    {
        var inputIds = new long[MaxTokenLength];
        var sampleMask = new long[MaxTokenLength];

        // Lower-casing happens before encoding, so text embeddings do not depend on letter case.
        var tokenIds = _tokenizer.EncodeToIds(
            text.ToLowerInvariant(),
            considerPreTokenization: true,
            considerNormalization: true);

        // Reserve one position for EOS. Cap content to MaxTokenLength - 1.
        var contentCount = Math.Min(tokenIds.Count, MaxTokenLength - 1);

        for (int i = 0; i < contentCount; i++)
        {
            inputIds[i] = tokenIds[i];  // direct copy, no +1
            sampleMask[i] = 1;
        }

        // EOS goes directly after the content; a 100-token text keeps 63 tokens with EOS at index
        // 63, and an empty text gives EOS at index 0.
        inputIds[contentCount] = EosToken;
        sampleMask[contentCount] = 1;

        return (inputIds, sampleMask);
    }
}
