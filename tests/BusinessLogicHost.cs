using Xunit;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BusinessLogic.DependencyInjection;
using BusinessLogic.Features.Initialize;
using BusinessLogic.Features.Items;
using BusinessLogic.Features.Storages;
using BusinessLogic.Jobs;
using DataAccess.DependencyInjection;
using Domain.Behaviours;
using Domain.Constants;
using Domain.Models;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Settings;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Settings;
using Settings.DependencyInjection;
using UI.DependencyInjection;
using VectorStore.DependencyInjection;

namespace Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class BusinessLogicCollection : ICollectionFixture<BusinessLogicHost>
{
    public const string Name = "BusinessLogic";
}

/// <summary>
/// The program's host as App.axaml.cs builds it (settings, data access, vector store, business logic, the settings
/// provider and AddHermesController), over an app-data folder of its own, initialised with InitializeCommand:
/// the tests begin where the licence gate lets the program through.
/// </summary>
public sealed class BusinessLogicHost : IAsyncLifetime
{
    /// <summary>
    /// Environment.SpecialFolder.ApplicationData is $XDG_CONFIG_HOME on Linux, and empty while that folder is missing;
    /// AppInfo reads it once. App.Main creates the program's folder in it (single-instance lock) before anything else.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"catalogue-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void IsolateAppData()
    {
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")?.StartsWith(Path.GetTempPath()) != true)
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, AppInfo.FOLDER_NAME));
    }

    public IHost Host { get; private set; } = null!;
    public IServiceProvider Services => Host.Services;
    public IJobManager Jobs => Services.GetRequiredService<IJobManager>();
    public ISettings Settings => Services.GetRequiredService<ISettings>();

    public async Task InitializeAsync()
    {
        Exec(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3", "-c", ModelScript, SigLip2.ModelDirectoryPath);
        Host = Build();
        // What App.InitializeHermes does for the command-line mode when the host has started.
        Host.Services.GetRequiredService<HermesController>().InitializeHermesController(Host.Services.GetRequiredService<ISettings>());
        await Host.StartAsync();
        await Run(new InitializeCommand());
    }

    /// <summary>
    /// A tiny SigLIP2-shaped model: the vision model maps a picture to its mean red, green and blue, the text model
    /// sums one vector per token, with "red", "green" and "blue" (one piece each) pointing the way those colours do; both give a
    /// 768-wide pooler_output. The SentencePiece tokenizer has pad 0 and end-of-sentence 1, as SigLIP2's.
    /// </summary>
    private const string ModelScript = """
        import sys, os, io, numpy as np, onnx, sentencepiece as spm
        from onnx import helper, TensorProto, numpy_helper
        out = sys.argv[1]; os.makedirs(out, exist_ok=True); words = ["red", "green", "blue"]; D = 768
        buf = io.BytesIO()
        spm.SentencePieceTrainer.train(sentence_iterator=iter(["red green blue"] * 20), model_writer=buf,
            vocab_size=24, model_type="bpe", pad_id=0, eos_id=1, bos_id=2, unk_id=3,
            normalization_rule_name="identity", minloglevel=2)
        open(os.path.join(out, "tokenizer.model"), "wb").write(buf.getvalue())
        sp = spm.SentencePieceProcessor(model_proto=buf.getvalue())
        def save(nodes, inp, inits, name):
            g = helper.make_graph(nodes, "g", [inp], [helper.make_tensor_value_info("pooler_output", TensorProto.FLOAT, [1, D])], inits)
            m = helper.make_model(g, opset_imports=[helper.make_opsetid("", 13)]); m.ir_version = 8
            onnx.save(m, os.path.join(out, name))
        w = np.zeros((3, D), np.float32); w[:, :3] = np.eye(3)
        save([helper.make_node("ReduceMean", ["pixel_values"], ["m"], axes=[2, 3], keepdims=0), helper.make_node("MatMul", ["m", "w"], ["pooler_output"])],
            helper.make_tensor_value_info("pixel_values", TensorProto.FLOAT, [1, 3, 384, 384]), [numpy_helper.from_array(w, "w")], "vision_model.onnx")
        e = np.zeros((sp.get_piece_size(), D), np.float32)
        for i, word in enumerate(words): e[sp.piece_to_id("\u2581" + word), :3] = -1; e[sp.piece_to_id("\u2581" + word), i] = 1
        save([helper.make_node("Gather", ["e", "input_ids"], ["t"]), helper.make_node("ReduceSum", ["t", "axes"], ["pooler_output"], keepdims=0)],
            helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, 64]), [numpy_helper.from_array(e, "e"), numpy_helper.from_array(np.array([1], np.int64), "axes")], "text_model.onnx")
        """;

    public static IHost Build(Action<IServiceCollection>? configure = null) =>
        Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddLogging();
                services.AddSettings();
                services.AddDataAccess();
                services.AddVectorStore();
                services.AddBusinessLogic(new Settings.Settings(CreateSettingsProvider()));
                services.AddSingleton<ISettingsProvider>(_ => CreateSettingsProvider());
                services.AddHermesController();
                configure?.Invoke(services);
            })
            .Build();

    /// <summary>The file-backed settings provider, initialised as the program does (UI's InitializeSettingsProvider).</summary>
    private static ISettingsProvider CreateSettingsProvider()
    {
        var provider = new RegistrySettings();
        provider.InitializeSettingsProvider();
        return provider;
    }

    public Task Run<TCommand>(TCommand command) where TCommand : ICommand =>
        Services.GetRequiredService<ICommandHandler<TCommand>>().Handle(command);

    public Task<TResult> Run<TCommand, TResult>(TCommand command) where TCommand : ICommand<TResult> =>
        Services.GetRequiredService<ICommandHandler<TCommand, TResult>>().Handle(command);

    public Task<TResult> Ask<TQuery, TResult>(TQuery query) where TQuery : IQuery<TResult> =>
        Services.GetRequiredService<IQueryHandler<TQuery, TResult>>().Handle(query);

    /// <summary>Waits until no job has been active for a while (job notifications add follow-up jobs a moment later).</summary>
    public async Task WaitIdle(int timeoutSeconds = 120)
    {
        var watch = Stopwatch.StartNew();
        var idleSince = TimeSpan.MaxValue;
        while (watch.Elapsed < TimeSpan.FromSeconds(timeoutSeconds))
        {
            if (Jobs.GetAllJobs().GetActiveJobs().Any()) idleSince = TimeSpan.MaxValue;
            else if (idleSince == TimeSpan.MaxValue) idleSince = watch.Elapsed;
            else if (watch.Elapsed - idleSince > TimeSpan.FromSeconds(1)) return;
            await Task.Delay(100);
        }
        throw new TimeoutException("Jobs still active: " + string.Join(", ", Jobs.GetAllJobs().GetActiveJobs().Select(j => j.JobType.Name)));
    }

    private static int _clips;

    /// <summary>
    /// A new folder with short solid-colour clips made by ffmpeg, named after their colour. Each clip gets a comment of
    /// its own length, so no two share name and size, which the program takes for one clip in two places.
    /// </summary>
    public static string MakeClips(string name, params string[] colours)
    {
        var folder = Path.Combine(Root, "clips", name);
        Directory.CreateDirectory(folder);
        foreach (var colour in colours) MakeClip(Path.Combine(folder, $"{colour}.mp4"), colour);
        return folder;
    }

    public static void MakeClip(string path, string colour, int seconds = 2) =>
        Exec("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", $"color=c={colour}:s=160x120:d={seconds}:r=10",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-metadata", "comment=" + new string('c', Interlocked.Increment(ref _clips)), path);

    /// <summary>A file the scan takes for a clip (by its extension) that ffprobe cannot read.</summary>
    public static void MakeBroken(string folder) =>
        File.WriteAllText(Path.Combine(folder, "broken.mp4"), "not a clip" + new string('!', Interlocked.Increment(ref _clips)));

    public static void Exec(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error.Result}");
    }

    /// <summary>Adds the folder as a storage location, the way the sidebar's "+" does, and waits for its jobs.</summary>
    public async Task<(StorageModel Storage, ItemModel[] Items)> AddFolder(string folder)
    {
        var storage = await Run<AddOrUpdateStorageCommand, StorageModel>(new AddOrUpdateStorageCommand(folder));
        await WaitIdle();
        return (storage, await ItemsIn(storage, folder));
    }

    /// <summary>The storage's items whose file lies in the folder, by name.</summary>
    public async Task<ItemModel[]> ItemsIn(StorageModel storage, string folder)
    {
        var relative = Path.GetRelativePath("/", folder);
        return (await Ask<GetItemsForStoragesQuery, IEnumerable<ItemModel>>(new GetItemsForStoragesQuery([storage])))
            .Where(item => item.StorageItems.Any(si => si.NormalizedItemPath.Value == relative))
            .OrderBy(item => item.Name)
            .ToArray();
    }

    public async Task<ItemModel> Reload(StorageModel storage, ItemModel item) =>
        (await Ask<GetItemsForStoragesQuery, IEnumerable<ItemModel>>(new GetItemsForStoragesQuery([storage]))).Single(i => i.Id == item.Id);

    public static string ThumbnailFolder(ItemModel item) => item.Identifier.GetThumbnailFolderPath(AppInfo.ThumbnailsFolderPath);

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        Directory.Delete(Path.Combine(Root, "clips"), true);
    }
}
