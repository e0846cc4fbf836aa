/*
 * Builds, through a Python script, a small SentencePiece tokenizer and two ONNX graphs in a
 * temporary folder, and gets the script's own token ids for given texts. The text graph only casts
 * its 64 int64 input ids to floats, so a text embedding is the normalised id vector itself and can
 * be compared with a vector the test computes from those ids. Pooling is checked separately on a
 * two-row input with hand-worked mean, max and norm-weighted attention.
 */
using System.Diagnostics;
using System.Text.Json;
using ImageTextEmbeddings.Pooling;
using ImageTextEmbeddings.SigLip2;
using Xunit;

namespace Tests;

/// <summary>
/// SigLIP2 text path and pooling on data the test makes: a tiny SentencePiece model and two ONNX
/// graphs, the text one passing the token ids through as its output, so the embedding shows them.
/// </summary>
public sealed class LowerLayerSigLip2Tests : IDisposable
{
    /// <summary>
    /// The script trains a 60-piece BPE model with pad 0, EOS 1, BOS 2 and UNK 3, saves both
    /// graphs, and prints one JSON array holding the ids of each lower-cased argument text in
    /// order.
    /// </summary>
    private const string MakeModels = """
        import sys, json, onnx, sentencepiece as spm
        from onnx import helper, TensorProto
        d = sys.argv[1]
        words = "sunset over the sea beach wave sand cloud sky red blue green car road night city light tree forest river boat".split()
        with open(f"{d}/corpus.txt", "w") as f:
            for i in range(400):
                f.write(" ".join(words[(i * k) % len(words)] for k in range(1, 8)) + "\n")
        spm.SentencePieceTrainer.train(input=f"{d}/corpus.txt", model_prefix=f"{d}/tokenizer", vocab_size=60, model_type="bpe",
            normalization_rule_name="identity", pad_id=0, eos_id=1, bos_id=2, unk_id=3, minloglevel=2)
        def save(name, node, inp, out):
            g = helper.make_graph([node], name, [inp], [out])
            onnx.save(helper.make_model(g, opset_imports=[helper.make_opsetid("", 13)], ir_version=7), f"{d}/{name}.onnx")
        save("text_model", helper.make_node("Cast", ["input_ids"], ["pooler_output"], to=TensorProto.FLOAT),
            helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, 64]), helper.make_tensor_value_info("pooler_output", TensorProto.FLOAT, [1, 64]))
        save("vision_model", helper.make_node("ReduceMean", ["pixel_values"], ["pooler_output"], axes=[2, 3], keepdims=0),
            helper.make_tensor_value_info("pixel_values", TensorProto.FLOAT, [1, 3, 384, 384]), helper.make_tensor_value_info("pooler_output", TensorProto.FLOAT, [1, 3]))
        sp = spm.SentencePieceProcessor(model_file=f"{d}/tokenizer.model")
        print(json.dumps([sp.encode(t.lower()) for t in sys.argv[2:]]))
        """;

    /// <summary>
    /// One folder per test instance; Dispose deletes it with all generated files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lower-siglip-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private int[][] MakeModelsAndEncode(params string[] texts)
    {
        File.WriteAllText(Path.Combine(_folder, "make.py"), MakeModels);
        // Both streams are redirected so that a non-zero exit can report the script's stderr as
        // the assertion message.
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(_folder, "make.py"), _folder }.Concat(texts))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return JsonSerializer.Deserialize<int[][]>(output)!;
    }

    /// <summary>
    /// The unit vector of the 64 ids the model should see: content, then EOS (1), then padding (0).
    /// </summary>
    private static float[] ExpectedDirection(IEnumerable<int> contentIds)
    {
        var ids = new float[64];
        // At most 63 content ids fit, leaving a slot for EOS: for 70 ids, ids 0 to 62 are kept and
        // ids[63] = 1; with fewer, the slots after EOS stay 0 as padding.
        var content = contentIds.Take(63).ToArray();
        for (var i = 0; i < content.Length; i++)
            ids[i] = content[i];
        ids[content.Length] = 1;
        // Dividing by the Euclidean norm gives unit length; for example ids [3, 1, 0, ...] become
        // [0.949, 0.316, 0, ...].
        var norm = MathF.Sqrt(ids.Sum(id => id * id));
        return [.. ids.Select(id => id / norm)];
    }

    [Fact]
    public void TextEmbedding_IsTheLowerCasedSentencePieceIds_EosThenPadding_CutAt64()
    {
        // 30 repeats of three words give more than 63 pieces, which the later assertion checks, so
        // truncation is exercised.
        var longText = string.Join(" ", Enumerable.Repeat("Forest River Boat", 30));
        var expected = MakeModelsAndEncode("Sunset over the SEA", "zebra", longText);
        using var model = new SigLip2Embeddings(Path.Combine(_folder, "vision_model.onnx"), Path.Combine(_folder, "text_model.onnx"), Path.Combine(_folder, "tokenizer.model"));

        Assert.Equal(ExpectedDirection(expected[0]), model.GetTextEmbedding("Sunset over the SEA"), new FloatComparer());
        // Upper and lower case give equal embeddings because the text is lower-cased before
        // encoding.
        Assert.Equal(model.GetTextEmbedding("sunset over the sea"), model.GetTextEmbedding("SUNSET OVER THE SEA"));
        Assert.Equal(ExpectedDirection(expected[1]), model.GetTextEmbedding("zebra"), new FloatComparer());
        Assert.True(expected[2].Length > 63);
        Assert.Equal(ExpectedDirection(expected[2]), model.GetTextEmbedding(longText), new FloatComparer());
    }

    [Fact]
    public void Pool_GivesMeanMaxAndNormWeightedAttention()
    {
        var pooler = new EmbeddingPooler(new L2NormAttentionWeightStrategy());

        // Rows [3, 4] and [0, -1]: the mean is (1.5, 1.5) and the element-wise max is (3, 4).
        var (mean, max, attention) = pooler.Pool([[3, 4], [0, -1]]);

        Assert.Equal([1.5f, 1.5f], mean);
        Assert.Equal([3f, 4f], max);
        // Norms 5 and 1 give softmax weights 1/(1+e^-4) and the rest.
        var w = 1 / (1 + MathF.Exp(-4));
        // Attention is w·(3, 4) + (1 − w)·(0, −1).
        Assert.Equal([3 * w, 4 * w - (1 - w)], attention, new FloatComparer());
        Assert.Throws<ArgumentException>(() => pooler.Pool([]));
    }

    private sealed class FloatComparer : IEqualityComparer<float>
    {
        /// <summary>
        /// Absolute tolerance of 1e-5; the constant hash keeps hashing consistent with an equality
        /// that is not exact.
        /// </summary>
        public bool Equals(float x, float y) => Math.Abs(x - y) < 1e-5f;
        public int GetHashCode(float value) => 0;
    }
}
