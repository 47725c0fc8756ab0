/*
 * Exercises the editor's audio services on small WAV files that the class writes into its own
 * temporary folder. The services covered are loudness measurement of a file and of a scene mixing
 * it, the BPM helpers, the per-slice waveform of a clip, and silence splitting, either applied
 * directly or prepared and published later. Every scene comes from CreateScene or
 * CreateSplitScene, so clip lengths are known and the expected times follow from the generated
 * audio. xUnit builds a new instance for each test, so each test gets a fresh folder, and Dispose
 * deletes it with everything in it.
 */
using Beutl;
using Beutl.Audio;
using Beutl.Configuration;
using Beutl.Editor;
using Beutl.Editor.Services;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Editor.Tests;

public class AudioTests : IDisposable
{
    /// <summary>
    /// Created when the instance is constructed; its full path anchors both the scene URIs and the
    /// generated sound files.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("audio").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Loudness_OfAToneFileAndOfTheSceneMixingIt_AndTheSilenceAfterIt()
    {
        // Four seconds of tone followed by 1.5 seconds of silence, so the single silent range is
        // expected from about 4 s to 5.5 s, within 0.05 s either way.
        string path = WriteWave("tone.wav", seconds: 4, silentSeconds: 1.5, amplitude: 0.5);
        var analyzer = new AudioLoudnessAnalyzer(new DecoderRegistry());

        AudioLoudnessAnalysis file = analyzer.AnalyzeFile(path, new AudioLoudnessOptions(), CancellationToken.None);
        string notes = Path.Combine(_directory, "notes.wav");
        // The file has a .wav name but holds text, so the analyzer must refuse it with
        // UnsupportedMediaException instead of measuring it.
        File.WriteAllText(notes, "no audio here");
        Assert.Throws<UnsupportedMediaException>(() => analyzer.AnalyzeFile(notes, new AudioLoudnessOptions(), CancellationToken.None));

        // A mono 1 kHz sine peaking at -6.02 dBFS measures -9.03 LUFS.
        Assert.InRange(file.Overall.IntegratedLufs!.Value, -9.3, -8.8);
        // An amplitude of 0.5 is 20·log10(0.5) ≈ -6.02 dBFS, hence the window from -6.1 to -5.9.
        Assert.InRange(file.Overall.SamplePeakDbfs!.Value, -6.1, -5.9);
        AudioSilence silence = Assert.Single(file.Overall.SilentRanges);
        Assert.InRange(silence.StartSeconds, 3.95, 4.05);
        Assert.InRange(silence.EndSeconds, 5.45, 5.55);

        Scene scene = CreateScene(path, out Element element);
        // Both the scene and the clip are set to 4 s, so the mix covers only the tone, and its
        // reported duration is checked against 4 to three decimal places.
        scene.Duration.Value = element.Length.Value = Seconds(4);
        // The mix is rendered at 48000 Hz, the same rate WriteWave uses.
        AudioLoudnessAnalysis mix = await analyzer.AnalyzeSceneAsync(scene, FontManager.Instance, 48000, new AudioLoudnessOptions(), CancellationToken.None);

        // The mono tone on both channels of the stereo mix is 3 dB louder.
        Assert.InRange(mix.Overall.IntegratedLufs!.Value, -6.3, -5.8);
        Assert.Equal(4, mix.DurationSeconds, 3);

        // A clip whose sound file is gone stops the measurement instead of measuring silence.
        File.Delete(path);
        await Assert.ThrowsAsync<FileNotFoundException>(() => analyzer.AnalyzeSceneAsync(scene, FontManager.Instance, 48000, new AudioLoudnessOptions(), CancellationToken.None));
    }

    [Fact]
    public void BpmEstimate_RefusesAClipWithoutSound_AndFoldsTheBeatIntoOnePeriod()
    {
        // A bare Element has no objects and so is refused, while the first child of a CreateScene
        // scene carries a SourceSound and is accepted.
        Assert.False(BpmEstimateService.CanAnalyze(new Element()));
        Assert.True(BpmEstimateService.CanAnalyze(CreateScene(WriteWave("beat.wav", 1, 0, 0.5), out _).Children[0]));
        // With a 0.5 s period, -0.1 folds to 0.4 and 1.3 folds to 1.3 − 2·0.5 = 0.3. A tiny
        // negative offset of -1e-17 is expected to give exactly 0, the start of the period.
        Assert.Equal(0.4, BpmEstimateService.MapOffsetSeconds(-0.1, 0.5), 9);
        Assert.Equal(0.3, BpmEstimateService.MapOffsetSeconds(1.3, 0.5), 9);
        Assert.Equal(0, BpmEstimateService.MapOffsetSeconds(-1e-17, 0.5));
    }

    [Fact]
    public async Task SilenceWaveform_GivesOneMinMaxPairPerSlice()
    {
        // One second of tone, one second of silence, and a 2 s clip: of the 10 slices, the first
        // five cover tone and the last five cover silence.
        Scene scene = CreateScene(WriteWave("wave.wav", 1, 1, 0.5), out Element element);

        var chunks = new List<WaveformChunk>();
        // Each chunk carries its slice index and the minimum and maximum sample of that slice.
        // Tone slices peak near 0.5, and silent slices are exactly (0, 0).
        await foreach (WaveformChunk chunk in SilenceWaveform.GetChunksAsync(FontManager.Instance, scene, element, 10, decoders: new DecoderRegistry()))
            chunks.Add(chunk);

        Assert.Equal(Enumerable.Range(0, 10), chunks.Select(chunk => chunk.Index));
        Assert.All(chunks.Take(5), chunk => Assert.InRange(chunk.Max, 0.45f, 0.55f));
        Assert.All(chunks.Skip(5), chunk => Assert.Equal((0f, 0f), (chunk.Min, chunk.Max)));
    }

    [Fact]
    public void SilenceSplit_CutsTwoSilentRangesOut_RipplesTheLaterElement_AndUndoesInOneStep()
    {
        (Scene scene, Element element, IReadOnlyList<TimeRange> ranges) = CreateSplitScene();
        var history = new HistoryManager();

        // RippleDelete cuts 2–3 s and 5–6 s out of the 10 s clip and pulls later material left.
        // The pieces 0–2, 3–5 and 6–10 become 0–2, 2–4 and 4–8, and the 2 s element at 10–12 moves
        // to 8–10.
        new SilenceSplitService(history, new EditorConfig(), new DecoderRegistry())
            .Apply(scene, element, ranges, SilenceSplitMode.RippleDelete, includeLinked: false);

        Assert.Equal([(0.0, 2.0), (2, 4), (4, 8), (8, 10)], Spans(scene));
        // One Undo restores both the unsplit clip and the later element's place, so the whole
        // split must be recorded as a single history step.
        Assert.True(history.Undo());
        Assert.Equal([(0.0, 10.0), (10, 12)], Spans(scene));

        // A locked element linked to the target refuses the whole split.
        Element linked = scene.Children[1];
        linked.IsLocked.Value = true;
        // Putting both ids in one group is what links them. The spans are checked afterwards to
        // show that no part of the split was applied.
        scene.Groups.Add([element.Id.Value, linked.Id.Value]);
        Assert.Throws<InvalidOperationException>(() => new SilenceSplitService(history, new EditorConfig(), new DecoderRegistry())
            .Apply(scene, element, ranges, SilenceSplitMode.RippleDelete, includeLinked: true));
        Assert.Equal([(0.0, 10.0), (10, 12)], Spans(scene));
    }

    [Fact]
    public async Task SilenceSplit_PreparedOnADetachedCopy_LeavesTheSceneUntilPublished()
    {
        (Scene scene, Element element, IReadOnlyList<TimeRange> ranges) = CreateSplitScene();
        var service = new SilenceSplitService(new HistoryManager(), new EditorConfig(), new DecoderRegistry());

        // The split is computed without touching the scene. MatchesSceneSettings must hold for the
        // unchanged scene, and Publish then gives the same spans that Apply gives directly.
        SilenceSplitService.PreparedSplit? prepared = await service.PrepareAsync(
            scene, [new SilenceSplitRequest(element, ranges)], SilenceSplitMode.RippleDelete, includeLinked: false, CancellationToken.None);

        Assert.Equal([(0.0, 10.0), (10, 12)], Spans(scene));
        Assert.True(prepared!.MatchesSceneSettings(scene));
        prepared.Publish(scene);
        Assert.Equal([(0.0, 2.0), (2, 4), (4, 8), (8, 10)], Spans(scene));
    }

    private (Scene, Element, IReadOnlyList<TimeRange>) CreateSplitScene()
    {
        var scene = new Scene { Uri = new Uri(Path.Combine(_directory, "main.scene")) };
        var element = new Element { Length = { Value = Seconds(10) } };
        scene.Children.AddRange([element, new Element { Start = { Value = Seconds(10) }, Length = { Value = Seconds(2) } }]);
        // Plan receives the later range first and turns both ranges into those the split uses for
        // this element. The 2 s element at 10 s gives the ripple something to move.
        return (scene, element, SilenceSplitService.Plan(scene, element,
            [TimeRange.FromRange(Seconds(5), Seconds(6)), TimeRange.FromRange(Seconds(2), Seconds(3))]));
    }

    /// <summary>
    /// Ordering the (start, end) tuples keeps the comparison independent of the order in which the
    /// split leaves the children.
    /// </summary>
    private static IEnumerable<(double, double)> Spans(Scene scene)
        => scene.Children.Select(e => (e.Start.Value.ToSeconds(), e.Range.End.ToSeconds())).Order();

    private static MediaTime Seconds(double seconds) => MediaTime.FromSeconds(seconds);

    /// <summary>
    /// One 2 s element whose SourceSound plays the given file, in a scene whose URI lies inside the
    /// test folder.
    /// </summary>
    private Scene CreateScene(string path, out Element element)
    {
        var scene = new Scene { Uri = new Uri(Path.Combine(_directory, "main.scene")) };
        element = new Element { Length = { Value = MediaTime.FromSeconds(2) } };
        element.AddObject(new SourceSound { Source = { Value = new SoundSource(UriHelper.CreateFromPath(path)) } });
        scene.Children.Add(element);
        return scene;
    }

    /// <summary>A 48 kHz mono 16-bit WAV file: a 1 kHz sine of the given peak, then silence.</summary>
    private string WriteWave(string name, double seconds, double silentSeconds, double amplitude)
    {
        const int rate = 48000;
        // Sample counts at 48 kHz: for 4 s of tone and 1.5 s of silence this is 192000 + 72000 =
        // 264000 samples.
        int tone = (int)(seconds * rate), total = tone + (int)(silentSeconds * rate);
        string path = Path.Combine(_directory, name);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size counts the 36 header bytes after this field plus 2 bytes per 16-bit mono
        // sample.
        writer.Write(36 + total * 2);
        writer.Write("WAVEfmt "u8);
        // A 16-byte fmt chunk follows: PCM format 1, one channel, the sample rate, a byte rate of
        // rate·2, a block align of 2, and 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(total * 2);
        // Each tone sample is the 1 kHz sine scaled by amplitude·32767 and rounded; for 0.5 the
        // peak is about 16384.
        for (int i = 0; i < total; i++)
            writer.Write(i < tone ? (short)Math.Round(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 1000 * i / rate)) : (short)0);
        return path;
    }
}
