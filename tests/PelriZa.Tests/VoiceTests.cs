/*
 * Exercises voice input end to end. A Whisper model is either downloaded from a loopback HTTP
 * listener or written straight to the model path, and a generated two-second WAV is named through
 * PELRIZA_STUB_MIC_WAV as the microphone's source. VoiceInputService then records, transcribes,
 * and hands the text to a clipboard callback and to the active terminal panel. The tests share
 * process-wide state: the app-data folder cleared by TestAppData.Reset, and environment variables
 * set here. So each test resets first and sets its variables before recording starts. TinyModel
 * builds the model in memory with zeroed weights, so the tests check that text arrives, not which
 * words.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AvaloniaWebView;
using PelriZa.App.Services;
using PelriZa.App.Views;
using PelriZa.Application.VoiceInput;
using PelriZa.Domain.VoiceInput;
using PelriZa.Domain.Workspaces;
using PelriZa.Infrastructure.Persistence;
using PelriZa.Infrastructure.Terminals;
using PelriZa.Infrastructure.VoiceInput;
using PelriZa.Stubs.Microphone;
using Xunit;

namespace PelriZa.Tests;

public class VoiceTests
{
    [Fact]
    public async Task Toggled_recording_with_a_downloaded_model_types_the_text_into_the_active_panel_and_copies_it()
    {
        TestAppData.Reset();
        var manager = new WhisperModelManager();
        // The listener answers only paths ending in /ggml-tiny.bin. Asking for Base therefore gets
        // a 404, which the download must surface as HttpRequestException without leaving a Base
        // model behind. The Tiny download then succeeds from the same base URL, and the listener
        // is disposed when this block ends.
        using (var server = ServeModel(out var baseUrl))
        {
            Environment.SetEnvironmentVariable("PELRIZA_WHISPER_MODEL_URL", baseUrl);
            await Assert.ThrowsAsync<HttpRequestException>(() => manager.DownloadModelAsync(WhisperModelSize.Base));
            Assert.False(manager.IsModelAvailable(WhisperModelSize.Base));
            await manager.DownloadModelAsync(WhisperModelSize.Tiny);
        }
        var dir = UseSpokenWav();
        await using var runtime = new TerminalRuntimeService(new ConPtyTerminalHostFactory());
        var exited = new TaskCompletionSource<int>();
        // The panel's shell copies everything typed into it to said.txt in the temporary folder,
        // which is how the test sees what voice input typed.
        var panel = new PanelDefinition("p1", "bash", "bash", ["-c", "cat > said.txt"], dir);
        await runtime.StartPanelAsync(panel, new WorkspaceDefinition("ws", "ws", dir, new Dictionary<string, string>(),
            [panel], new LeafLayoutNode("p1"), null, 1), _ => { }, code => exited.TrySetResult(code));
        var copied = new TaskCompletionSource<string>();
        // The active-panel callback always names p1, so the transcript goes to this panel.
        // Completing copied tells the test that transcription has finished.
        await using var voice = NewVoice(manager, runtime, () => "p1", text => copied.TrySetResult(text));
        await voice.InitializeAsync(new VoiceInputSettings(IsEnabled: true, ModelSize: WhisperModelSize.Tiny, CopyToClipboard: true));

        // The first toggle starts recording; the 2.5 s wait is longer than the two seconds of
        // generated audio; the second toggle stops and transcribes.
        voice.ToggleRecording();
        await Task.Delay(2500);
        voice.ToggleRecording();

        var text = await copied.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.NotEmpty(text);
        // Two Ctrl-D bytes end cat's input. On a terminal in its default line mode, the first
        // flushes a pending line with no newline and the second, on an empty line, reads as end of
        // file. cat then exits and said.txt is complete before it is compared.
        await runtime.WriteAsync("p1", "\x04\x04");
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(text, File.ReadAllText(Path.Combine(dir, "said.txt")));
    }

    [Fact]
    public async Task Push_to_talk_transcribes_a_hold_skips_a_tap_and_survives_a_failed_microphone_start()
    {
        TestAppData.Reset();
        var manager = new WhisperModelManager();
        // The model file is written directly at the path the manager reports, so the manager finds
        // a Tiny model without any download.
        Directory.CreateDirectory(Path.GetDirectoryName(manager.GetModelPath(WhisperModelSize.Tiny))!);
        File.WriteAllBytes(manager.GetModelPath(WhisperModelSize.Tiny), TinyModel());
        await using var runtime = new TerminalRuntimeService(new ConPtyTerminalHostFactory());
        var copied = new List<string>();
        var mic = new WavFileMicrophoneCaptureService();
        await using var voice = new VoiceInputService(new VoiceInputOrchestrator(mic, new WhisperTranscriptionService(manager), manager),
            runtime, () => null, text => { copied.Add(text); return Task.CompletedTask; });
        await voice.InitializeAsync(new VoiceInputSettings(IsEnabled: true, ModelSize: WhisperModelSize.Tiny, CopyToClipboard: true));
        int chunks = 0, levels = 0;
        // Counters use Interlocked because these events may fire off the test's thread.
        mic.SamplesAvailable += (_, _) => Interlocked.Increment(ref chunks);
        voice.AudioLevelChanged += (_, _) => Interlocked.Increment(ref levels);

        // With no WAV named, starting the microphone fails. StartRecording lets that
        // InvalidOperationException through and leaves IsRecording false. The later starts on the
        // same microphone show the variable is read at each start and that the service still
        // works.
        Environment.SetEnvironmentVariable("PELRIZA_STUB_MIC_WAV", null);
        Assert.Throws<InvalidOperationException>(voice.StartRecording);
        Assert.False(voice.IsRecording);

        UseSpokenWav();
        // Starting and stopping at once is a tap: nothing is transcribed, so copied stays empty.
        voice.StartRecording();
        await voice.StopRecordingAsync();
        Assert.Empty(copied);

        // A 1.5 s hold counts as speech and must give exactly one transcription.
        voice.StartRecording();
        await Task.Delay(1500);
        Assert.True(voice.IsRecording);
        await voice.StopRecordingAsync();
        Assert.False(voice.IsRecording);
        Assert.NotEmpty(Assert.Single(copied));
        Assert.InRange(chunks, 10, 25);
        // One level reading per chunk (the last chunk may land after the level handler is detached).
        Assert.InRange(levels, chunks - 2, chunks);
    }

    [Fact]
    public async Task Without_the_chosen_model_the_status_says_to_download_it_in_Settings()
    {
        TestAppData.Reset();
        var statuses = new List<string>();
        await using var runtime = new TerminalRuntimeService(new ConPtyTerminalHostFactory());
        await using var voice = NewVoice(new WhisperModelManager(), runtime, () => null, _ => { });
        voice.StatusChanged += (_, status) => statuses.Add(status);

        // Toggling before InitializeAsync reports that voice input is disabled. Initializing for
        // Small, which the freshly reset folder lacks, reports the model missing. Toggling again
        // reports that no model is ready and does not start recording. The list must hold exactly
        // these three statuses, in this order.
        voice.ToggleRecording();
        await voice.InitializeAsync(new VoiceInputSettings(IsEnabled: true, ModelSize: WhisperModelSize.Small));
        voice.ToggleRecording();

        Assert.Equal(["Voice input is disabled. Enable it in Settings.", "Model 'Small' not found. Download it in Settings.",
            "No model ready. Download a Whisper model in Settings → Voice Input."], statuses);
        Assert.False(voice.IsRecording);
    }

    [AvaloniaFact]
    public async Task In_the_window_the_voice_button_and_the_pages_push_to_talk_type_into_the_focused_panel()
    {
        TestAppData.Reset();
        var models = new WhisperModelManager();
        Directory.CreateDirectory(Path.GetDirectoryName(models.GetModelPath(WhisperModelSize.Tiny))!);
        // As in the push-to-talk test, the Tiny model is written in place instead of downloaded.
        File.WriteAllBytes(models.GetModelPath(WhisperModelSize.Tiny), TinyModel());
        var dir = UseSpokenWav();
        // stty raw -echo turns off echo and line buffering, so each character voice input types
        // reaches cat and said.txt as soon as it is sent, with no Enter or Ctrl-D needed.
        var panel = new PanelDefinition("p1", "bash", "bash", ["-c", "stty raw -echo; cat > said.txt"], dir);
        // The session saved before start-up holds one workspace with this panel and voice input
        // enabled for Tiny, so the app opens it and readies voice input while loading.
        await new SessionRepository().SaveAsync(new WorkspaceSession(1, "ws", ["ws"], [new WorkspaceDefinition("ws", "ws", dir,
            new Dictionary<string, string>(), [panel], new LeafLayoutNode("p1"), null, 1)], null,
            VoiceInputSettings: new VoiceInputSettings(IsEnabled: true, ModelSize: WhisperModelSize.Tiny)));
        using var provider = SignInTests.StartProvider("curl -s -L -o /dev/null");
        var (window, vm) = AppStartTests.StartApp();
        AppStartTests.WaitFor(() => !vm.IsAppLoading && !vm.IsCheckingAuth);
        vm.LoginCommand.Execute(null);
        // Both conditions are needed: Ready shows the model is loaded, and a rendered
        // TerminalPanelView gives a panel to focus.
        AppStartTests.WaitFor(() => vm.VoiceStatusMessage == "Ready" && window.GetVisualDescendants().OfType<TerminalPanelView>().Any());
        var view = window.GetVisualDescendants().OfType<TerminalPanelView>().Single();
        view.Focus();
        var said = Path.Combine(dir, "said.txt");
        void Hold() { var until = DateTime.UtcNow.AddSeconds(1.5); AppStartTests.WaitFor(() => DateTime.UtcNow > until); }

        var button = window.FindControl<Button>("VoiceInputButton")!;
        // Two clicks on the toolbar button toggle recording on and off around a 1.5 s hold.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Hold();
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        AppStartTests.WaitFor(() => File.Exists(said) && File.ReadAllText(said).Length > 0, 60);
        Hold(); // the rest of the text lands
        var text = File.ReadAllText(said);

        // The page's push-to-talk messages are raised on the panel's web view, which is the
        // content of its WebViewContainer.
        var page = (WebView)view.FindControl<ContentControl>("WebViewContainer")!.Content!;
        PostFromPage(page, """{"type":"voice","action":"ptt-start"}""");
        Hold();
        Assert.True(vm.IsVoiceRecording);
        PostFromPage(page, """{"type":"voice","action":"ptt-stop"}""");
        // The same WAV is transcribed again, so the file must end up holding the first transcript
        // twice in a row.
        AppStartTests.WaitFor(() => File.ReadAllText(said) == text + text, 60);
        window.Close();
        AppStartTests.WaitFor(() => !window.IsVisible);
    }

    /// <summary>
    /// Each call gets a fresh WAV-reading microphone. The synchronous clipboard action is wrapped
    /// to return a completed task, because the service takes an asynchronous callback.
    /// </summary>
    private static VoiceInputService NewVoice(IWhisperModelManager manager, TerminalRuntimeService runtime, Func<string?> activePanel, Action<string> clipboard) =>
        new(new VoiceInputOrchestrator(new WavFileMicrophoneCaptureService(), new WhisperTranscriptionService(manager), manager),
            runtime, activePanel, text => { clipboard(text); return Task.CompletedTask; });

    /// <summary>Serves the tiny model as ggml-tiny.bin on 127.0.0.1 (anything else is 404); returns the base address.</summary>
    private static HttpListener ServeModel(out string baseUrl)
    {
        // A TcpListener on port 0 gets a free loopback port from the system. It is stopped at once
        // so HttpListener can bind that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/models/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The model bytes are built once and served for every request on the tiny path.
        var model = TinyModel();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Only the path suffix decides the answer. Any other file gets 404 with no body.
                var found = context.Request.Url!.AbsolutePath.EndsWith("/ggml-tiny.bin");
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    context.Response.ContentLength64 = model.Length;
                    await context.Response.OutputStream.WriteAsync(model);
                }
                // Closing the response ends this request; the loop then waits for the next one
                // while the listener is listening.
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>Two seconds of a wavering tone with noise, 16 kHz mono 16-bit, named to the stand-in microphone.</summary>
    internal static string UseSpokenWav()
    {
        // The WAV goes into a new folder of its own, which callers also use as the panels' working
        // folder.
        var dir = TestAppData.NewFolder();
        var path = Path.Combine(dir, "spoken.wav");
        // A fixed seed makes the noise, and so the audio, identical on every run.
        var random = new Random(7);
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // 32000 samples at 16000 per second give two seconds.
            const int samples = 32000;
            // The RIFF size is 36 plus the data bytes (36 + 64000). The format chunk that follows
            // is 16 bytes long: PCM format 1, one channel, 16000 samples per second, a byte rate
            // of 32000 (16000 × 2 bytes), block align 2 and 16 bits per sample.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
            for (var i = 0; i < samples; i++)
                w.Write((short)(8000 * Math.Sin(i * (0.15 + 0.05 * Math.Sin(i / 2000.0))) + random.Next(-2000, 2000)));
        }
        Environment.SetEnvironmentVariable("PELRIZA_STUB_MIC_WAV", path);
        return dir;
    }

    /// <summary>
    /// A Whisper model in the legacy ggml layout with one encoder and one decoder layer of width 16 and
    /// all-zero weights: it loads and decodes (to placeholder tokens) in well under a second.
    /// </summary>
    private static byte[] TinyModel()
    {
        // BinaryWriter writes integers little-endian and byte arrays as raw bytes. Every string
        // below therefore carries an explicit length written before it, not the writer's own
        // prefix.
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(0x67676d6c);
        // The values 51865, 1500, 448, 80 and 16 reappear as tensor dimensions below, so changing
        // one means changing the matching shapes.
        foreach (var value in new[] { 51865, 1500, 16, 2, 1, 448, 16, 2, 1, 80, 1 })
            w.Write(value);
        // Next come 80 × 201 four-byte values, all zero, sized by the two counts written just
        // before them.
        w.Write(80); w.Write(201); w.Write(new byte[80 * 201 * 4]);
        string[] vocabulary = ["hi", " ", "there"];
        // The count comes first, then each entry as a length and its bytes. The lengths are char
        // counts, which equal byte counts only because these tokens are ASCII.
        w.Write(vocabulary.Length);
        foreach (var token in vocabulary) { w.Write(token.Length); w.Write(Encoding.UTF8.GetBytes(token)); }

        // Each tensor is written as: dimension count, name length, and a flag (1 for two-byte
        // elements, 0 for four-byte); then the dimensions and the name; then zeroed data of shape
        // product × element size bytes. For example, a 16 × 16 two-byte tensor takes 512 bytes.
        void Tensor(string name, bool half, params int[] shape)
        {
            w.Write(shape.Length); w.Write(name.Length); w.Write(half ? 1 : 0);
            foreach (var n in shape) w.Write(n);
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write(new byte[shape.Aggregate(1, (a, b) => a * b) * (half ? 2 : 4)]);
        }
        void Norm(string name) { Tensor(name + ".weight", false, 16); Tensor(name + ".bias", false, 16); }
        // For each attention name this writes a norm, then 16 × 16 query, key, value and out
        // weights, with biases for all but key. It ends with an MLP whose shapes go from 16 to 64
        // and back.
        void Block(string prefix, params string[] attentions)
        {
            foreach (var attention in attentions)
            {
                Norm($"{prefix}.{attention}_ln");
                foreach (var part in new[] { "query", "key", "value", "out" })
                {
                    Tensor($"{prefix}.{attention}.{part}.weight", true, 16, 16);
                    if (part != "key") Tensor($"{prefix}.{attention}.{part}.bias", false, 16);
                }
            }
            Norm(prefix + ".mlp_ln");
            Tensor(prefix + ".mlp.0.weight", true, 16, 64); Tensor(prefix + ".mlp.0.bias", false, 64);
            Tensor(prefix + ".mlp.2.weight", true, 64, 16); Tensor(prefix + ".mlp.2.bias", false, 16);
        }

        // Encoder tensors come before decoder tensors. The encoder block has one attention, while
        // the decoder block adds cross_attn.
        Tensor("encoder.positional_embedding", false, 16, 1500);
        Tensor("encoder.conv1.weight", true, 3, 80, 16); Tensor("encoder.conv1.bias", false, 1, 16);
        Tensor("encoder.conv2.weight", true, 3, 16, 16); Tensor("encoder.conv2.bias", false, 1, 16);
        Norm("encoder.ln_post");
        Block("encoder.blocks.0", "attn");
        Tensor("decoder.positional_embedding", false, 16, 448);
        Tensor("decoder.token_embedding.weight", true, 16, 51865);
        Norm("decoder.ln");
        Block("decoder.blocks.0", "attn", "cross_attn");
        // Flushing before ToArray puts everything still buffered in the writer into the stream.
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>Plays the page's side: the stand-in web view runs no script, so its message event is raised directly.</summary>
    private static void PostFromPage(WebView page, string message) =>
        ((EventHandler<WebViewCore.Events.WebViewMessageReceivedEventArgs>?)typeof(WebView)
            .GetField(nameof(WebView.WebMessageReceived), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(page))?.Invoke(page, new WebViewCore.Events.WebViewMessageReceivedEventArgs { Message = message });
}
